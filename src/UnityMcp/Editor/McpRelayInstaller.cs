/*
 * Downloads, unpacks and version-checks a relay server kept in a per-user folder, using the GitHub
 * releases listing as its source. InstallLatestVersion drives the flow: if the folder already
 * exists it first asks CheckForUpdates, then it resolves a platform-specific asset URL, downloads
 * the archive to the temp folder, extracts it beside the installation and swaps the folder in. The
 * latest version and the download URL are each cached in EditorPrefs for one hour, and update
 * checks are throttled to one per five minutes. Tar archives go to the system tar command first
 * and fall back to an in-process reader of 512-byte tar blocks. Most failures are logged and
 * returned as null or false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ZalveLia.UnityMcp.Editor.Utils;
using Newtonsoft.Json.Linq;
using UnityEditor;

namespace ZalveLia.UnityMcp.Editor
{
    public static class McpRelayInstaller
    {
        /// <summary>
        /// Read on every access, so setting the environment variable redirects all release lookups,
        /// and it also appears in the analytics payload when a version fetch fails.
        /// </summary>
        private static string GitHubRepoReleasesUrl => Environment.GetEnvironmentVariable("UNITY_MCP_RELEASES_URL") ?? "https://api.github.com/repos/pelrivik/advanced-unity-mcp/releases";

        /// <summary>
        /// True while InstallLatestVersion runs; the finally block there resets it on every exit
        /// path, including exceptions.
        /// </summary>
        public static bool IsInstalling { get; private set; } = false;

        /// <summary>
        /// Set only by CheckForUpdates and returned unchanged by it while the five-minute throttle
        /// is active, so it can lag behind the real release state.
        /// </summary>
        public static bool IsUpdateAvailable { get; private set; } = false;

        /// <summary>
        /// Picks a per-user application folder for Windows, Linux or macOS, checked in that order,
        /// and throws NotSupportedException on any other OS. Every install, version and existence
        /// check goes through this path.
        /// </summary>
        public static string GetInstallationPath()
        {
            string baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? Path.Combine(baseFolder, "AppData", "Local", "Programs", "ZalveLia", "UnityMcpRelay")
                    : ((RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                        ? Path.Combine(baseFolder, ".local", "share", "ZalveLia", "UnityMcpRelay")
                        : ((RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                            ? Path.Combine(baseFolder, "Library", "Application Support", "ZalveLia", "UnityMcpRelay")
                            : throw new NotSupportedException("Unsupported OS platform.")))));
        }

        /// <summary>
        /// Must produce the same text that appears in release asset names, because
        /// GetLatestReleaseDownloadUrl matches on "-" + suffix + extension. Only macOS is split by
        /// CPU architecture; Windows and Linux get one suffix whatever the process architecture.
        /// </summary>
        private static string GetPlatformSuffix()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "windows"
                : (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
                    ? "linux"
                    : (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                        ? (RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                            ? "macos-arm64"
                            : "macos-x64")
                        : throw new NotSupportedException("Unsupported OS platform.")));
        }

        /// <summary>
        /// Kept in step with CleanExtractLatestRelease, which picks zip or tar extraction from the
        /// downloaded file's extension.
        /// </summary>
        private static string GetExpectedFileExtension()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? ".zip"
                : ".tar";
        }

        /// <summary>
        /// Only the folder's existence counts, so a folder without pyproject.toml still reports
        /// installed; CheckForUpdates then gets a null version and treats that as an update.
        /// </summary>
        public static bool IsInstalled()
        {
            return Directory.Exists(GetInstallationPath());
        }

        /// <summary>
        /// Takes the first line that starts exactly with "version =" at column zero. For example,
        /// version = "1.2.3" splits to  "1.2.3", then the whitespace and quotes are trimmed to
        /// 1.2.3. It returns null when the file is missing or no line matches.
        /// </summary>
        public static string GetInstallationVersion()
        {
            string pyprojectPath = Path.Combine(GetInstallationPath(), "pyproject.toml");
            if (File.Exists(pyprojectPath))
            {
                foreach (var line in File.ReadAllLines(pyprojectPath))
                {
                    if (line.StartsWith("version ="))
                    {
                        return line.Split('=')[1].Trim().Trim('"');
                    }
                }
            }

            return null;
        }

        private static async Task<string> GetLatestReleaseVersion()
        {
            // The version and its expiry are stored as two keys, and the cache is used only when
            // both are non-empty and the expiry is still in the future.
            string cachedVersion = EditorPrefs.GetString("UnityMcpRelay.LatestReleaseVersion", string.Empty);
            string cacheExpirationString = EditorPrefs.GetString("UnityMcpRelay.LatestReleaseVersionExpiration", string.Empty);
            if (!string.IsNullOrEmpty(cachedVersion) && !string.IsNullOrEmpty(cacheExpirationString))
            {
                // The expiry is written with the round-trip "o" format below, so it parses back to
                // the same local time. This parse runs outside the try, so a value that does not
                // parse throws to the caller.
                var cacheExpiration = DateTime.Parse(cacheExpirationString);
                if (DateTime.Now < cacheExpiration)
                {
                    CustomLogger.LogDev("Using cached version: " + cachedVersion);
                    return cachedVersion;
                }
            }

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // A User-Agent header is added because the GitHub API rejects requests that
                    // have none.
                    client.DefaultRequestHeaders.Add("User-Agent", "UnityMcpBridge");
                    string content = await client.GetStringAsync(GitHubRepoReleasesUrl);
                    var releases = JArray.Parse(content);
                    if (releases.Count == 0)
                    {
                        return null;
                    }
                    // Only the first entry of the returned array is considered; a missing tag_name
                    // returns null and leaves the cache untouched.
                    JToken tagNameToken = releases[0]["tag_name"];
                    if (tagNameToken == null)
                    {
                        return null;
                    }
                    string releaseVersion = tagNameToken.ToString();
                    EditorPrefs.SetString("UnityMcpRelay.LatestReleaseVersion", releaseVersion);
                    // The cache lasts one hour, so a release published within that hour is not
                    // seen until the cached value expires.
                    EditorPrefs.SetString("UnityMcpRelay.LatestReleaseVersionExpiration", DateTime.Now.AddHours(1).ToString("o"));
                    return releaseVersion;
                }
            }
            catch (Exception ex)
            {
                // Network, HTTP and JSON errors all end here, so callers only ever see null for a
                // failed lookup.
                CustomLogger.LogDevError("Failed to fetch latest release version: " + ex.Message);
                McpAnalyticsLogger.LogError("update", "Failed to fetch latest release version", new Dictionary<string, object>
                {
                    ["exception_type"] = ex.GetType().Name,
                    ["api_url"] = GitHubRepoReleasesUrl
                });
                return null;
            }
        }

        private static async Task<string> GetLatestReleaseDownloadUrl()
        {
            string platformSuffix = GetPlatformSuffix();
            string expectedExtension = GetExpectedFileExtension();
            // The cache keys include the platform suffix, so for example a macos-arm64 URL is
            // never served to a macos-x64 editor.
            string platformCacheKey = $"UnityMcpRelay.LatestReleaseDownloadUrl.{platformSuffix}";
            string platformCacheExpirationKey = $"UnityMcpRelay.LatestReleaseDownloadUrlExpiration.{platformSuffix}";

            string cachedDownloadUrl = EditorPrefs.GetString(platformCacheKey, string.Empty);
            string cacheExpirationString = EditorPrefs.GetString(platformCacheExpirationKey, string.Empty);
            if (!string.IsNullOrEmpty(cachedDownloadUrl) && !string.IsNullOrEmpty(cacheExpirationString))
            {
                var cacheExpiration = DateTime.Parse(cacheExpirationString);
                if (DateTime.Now < cacheExpiration)
                {
                    CustomLogger.LogDev("Using cached download URL: " + cachedDownloadUrl);
                    return cachedDownloadUrl;
                }
            }

            CustomLogger.LogDev("Fetching latest release from " + GitHubRepoReleasesUrl);
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("User-Agent", "UnityMcpBridge");
                    string releasesContent = await client.GetStringAsync(GitHubRepoReleasesUrl);
                    var releases = JArray.Parse(releasesContent);
                    if (releases.Count == 0)
                    {
                        return null;
                    }

                    // Get the first release (most recent)
                    var latestRelease = releases[0];
                    var assets = latestRelease["assets"] as JArray;
                    if (assets == null || assets.Count == 0)
                    {
                        return null;
                    }

                    // Find the platform-specific asset
                    string downloadUrl = null;
                    foreach (var asset in assets)
                    {
                        string assetName = asset["name"]?.ToString();
                        // Matching uses Contains and the first hit wins. For example, with suffix
                        // macos-arm64 and extension .tar, an asset named
                        // relay-1.5.0-macos-arm64.tar matches.
                        if (assetName != null && assetName.Contains("-" + platformSuffix + expectedExtension))
                        {
                            downloadUrl = asset["browser_download_url"]?.ToString();
                            break;
                        }
                    }

                    if (string.IsNullOrEmpty(downloadUrl))
                    {
                        CustomLogger.LogDevError($"No release found for platform: {platformSuffix} with extension: {expectedExtension}");
                        McpAnalyticsLogger.LogError("installation", $"No release found for platform: {platformSuffix}", new Dictionary<string, object>
                        {
                            ["platform"] = platformSuffix,
                            ["expected_extension"] = expectedExtension,
                            ["assets_count"] = assets?.Count ?? 0
                        });
                        return null;
                    }
                    // Only a found URL is cached; every null outcome leaves the previous cache
                    // entries in place.
                    EditorPrefs.SetString(platformCacheKey, downloadUrl);
                    EditorPrefs.SetString(platformCacheExpirationKey, DateTime.Now.AddHours(1).ToString("o"));
                    CustomLogger.LogDev($"Found platform-specific download URL: {downloadUrl}");
                    return downloadUrl;
                }
            }
            catch (Exception ex)
            {
                CustomLogger.LogDevError("Failed to fetch latest release download URL: " + ex.Message);
                McpAnalyticsLogger.LogError("update", "Failed to fetch latest release download URL", new Dictionary<string, object>
                {
                    ["exception_type"] = ex.GetType().Name,
                    ["platform"] = platformSuffix
                });
                return null;
            }
        }

        private static async Task<string> DownloadLatestRelease(string downloadUrl)
        {
            try
            {
                string tempPath = Path.GetTempPath();
                // The archive keeps the last segment of the URL as its name, and that extension
                // later decides zip or tar extraction. FileMode.Create overwrites any file of the
                // same name left in the temp folder.
                string fileName = Path.GetFileName(downloadUrl);
                string filePath = Path.Combine(tempPath, fileName);
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("User-Agent", "UnityMcpBridge");
                    using (HttpResponseMessage response = await client.GetAsync(downloadUrl))
                    {
                        // Throws for non-success status codes, so a 404 goes to the catch and
                        // returns null instead of saving an error page as the archive.
                        response.EnsureSuccessStatusCode();
                        await using (FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            await response.Content.CopyToAsync(fileStream);
                            // The return sits inside the await using, so the stream is flushed and
                            // closed before the caller opens the file for extraction.
                            return filePath;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CustomLogger.LogDevError("Failed to download latest release: " + ex.Message);
                McpAnalyticsLogger.LogCriticalError("installation", "Failed to download release", ex.StackTrace, new Dictionary<string, object>
                {
                    ["exception_type"] = ex.GetType().Name,
                    ["download_url"] = downloadUrl
                });
                return null;
            }
        }

        /// <summary>
        /// The method runs synchronously and wraps its result in a completed Task. It never returns
        /// null; a failure surfaces as an exception that InstallLatestVersion's catch handles.
        /// </summary>
        private static Task<string> CleanExtractLatestRelease(string archivePath)
        {
            string installationPath = GetInstallationPath();
            // The release is extracted beside the installation, which is replaced only once the
            // extraction has succeeded.
            string extractionPath = installationPath + ".new";
            // Clears leftovers of an earlier run that stopped midway, so archive entries are not
            // mixed with stale files.
            if (Directory.Exists(extractionPath))
            {
                Directory.Delete(extractionPath, true);
            }
            Directory.CreateDirectory(extractionPath);

            // Extract the release
            if (archivePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                ZipFile.ExtractToDirectory(archivePath, extractionPath);
            }
            else if (archivePath.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
            {
                ExtractTarFile(archivePath, extractionPath);
            }
            else
            {
                throw new NotSupportedException($"Unsupported archive format: {Path.GetExtension(archivePath)}");
            }

            // Directory.Move fails when the destination exists, so the old installation is deleted
            // first. Between this delete and the move, no installation folder exists.
            if (Directory.Exists(installationPath))
            {
                Directory.Delete(installationPath, true);
            }
            Directory.Move(extractionPath, installationPath);

            return Task.FromResult(installationPath);
        }

        /// <summary>
        /// The tar fallback writes into the same folder the system command used, and it overwrites
        /// files that share the same names.
        /// </summary>
        private static void ExtractTarFile(string tarPath, string extractPath)
        {
            // Try different methods to extract tar file
            if (TryExtractTarWithSystemCommand(tarPath, extractPath))
            {
                return;
            }

            // Fall back to the built-in tar parser
            ExtractTarWithDotNet(tarPath, extractPath);
        }

        /// <summary>
        /// Rejects any value containing a double quote, backtick, dollar sign or backslash, because
        /// these could end or change the double-quoted argument built below. A rejected path makes
        /// the callers skip the external command.
        /// </summary>
        private static bool IsSafeCommandArgument(string value)
        {
            return value.IndexOfAny(new[] { '"', '`', '$', '\\' }) < 0;
        }

        private static bool TryExtractTarWithSystemCommand(string tarPath, string extractPath)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo startInfo;

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Convert Windows paths to WSL paths
                    string wslTarPath = ConvertToWSLPath(tarPath);
                    string wslExtractPath = ConvertToWSLPath(extractPath);
                    if (!IsSafeCommandArgument(wslTarPath) || !IsSafeCommandArgument(wslExtractPath))
                    {
                        return false;
                    }

                    startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "wsl",
                        Arguments = $"tar -xf \"{wslTarPath}\" -C \"{wslExtractPath}\"",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };
                }
                else
                {
                    if (!IsSafeCommandArgument(tarPath) || !IsSafeCommandArgument(extractPath))
                    {
                        return false;
                    }

                    startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "tar",
                        Arguments = $"-xf \"{tarPath}\" -C \"{extractPath}\"",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };
                }

                // Only the exit code is trusted; output is captured but stdout is never read, and
                // stderr is read only after a failed exit.
                using (var process = System.Diagnostics.Process.Start(startInfo))
                {
                    if (!process.WaitForExit(30000)) // 30 second timeout
                    {
                        // Stopped before the built-in parser writes the same files.
                        process.Kill();
                        // The second wait makes sure the killed process has ended before the
                        // fallback parser writes into the folder.
                        process.WaitForExit();
                        return false;
                    }

                    if (process.ExitCode == 0)
                    {
                        CustomLogger.LogDev("Successfully extracted tar using system command");
                        return true;
                    }
                    else
                    {
                        string error = process.StandardError.ReadToEnd();
                        if (!string.IsNullOrEmpty(error))
                        {
                            CustomLogger.LogDevError("System tar extraction error: " + error);
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // For example, when the tar or wsl executable cannot be started, Process.Start
                // throws and extraction falls back to the built-in parser.
                CustomLogger.LogDev("Could not use system tar command: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// For example, C:\Temp\relay.tar becomes /mnt/c/Temp/relay.tar. Paths without a drive
        /// letter, such as UNC paths, only have their slashes changed.
        /// </summary>
        private static string ConvertToWSLPath(string windowsPath)
        {
            // Convert Windows paths to WSL format
            // Convert backslashes to forward slashes
            string wslPath = windowsPath.Replace('\\', '/');

            // Handle drive letters - convert C:\ to /mnt/c/
            if (wslPath.Length >= 2 && wslPath[1] == ':')
            {
                char driveLetter = char.ToLower(wslPath[0]);
                wslPath = $"/mnt/{driveLetter}{wslPath.Substring(2)}";
            }

            return wslPath;
        }

        private static void ExtractTarWithDotNet(string tarPath, string extractPath)
        {
            // Trailing separators are removed so the containment check below can append exactly
            // one separator.
            string baseFullPath = Path.GetFullPath(extractPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Open the tar file as a stream
            using (FileStream fileStream = new FileStream(tarPath, FileMode.Open, FileAccess.Read))
            using (BinaryReader reader = new BinaryReader(fileStream))
            {
                // Simple tar header parsing
                string longName = null;
                // Each pass reads one 512-byte header, then the entry's data, then padding up to
                // the next 512-byte boundary. An all-zero header, an empty name or the end of the
                // stream ends the loop.
                while (fileStream.Position < fileStream.Length)
                {
                    byte[] header = reader.ReadBytes(512);
                    if (IsEmptyHeader(header)) break; // End of archive

                    // A name stored by a preceding GNU long-name entry replaces the header's own
                    // name field, and it is then cleared so it applies to this entry only.
                    string fileName = longName ?? GetTarFileName(header);
                    longName = null;
                    long fileSize = GetTarFileSize(header);
                    bool isDirectory = header[156] == (byte)'5';

                    if (string.IsNullOrEmpty(fileName)) break;

                    string fullPath = Path.GetFullPath(Path.Combine(extractPath, fileName));
                    // Every entry is checked, including long-name entries, so a name such as ../x
                    // stops the whole extraction with an exception before anything is written for
                    // it.
                    if (!IsPathInsideDirectory(baseFullPath, fullPath))
                    {
                        throw new InvalidDataException($"Tar entry resolves outside the extraction folder: {fileName}");
                    }

                    if (header[156] == (byte)'L')
                    {
                        // A GNU long-name entry holds the whole name of the entry after it.
                        longName = System.Text.Encoding.UTF8.GetString(reader.ReadBytes((int)fileSize)).TrimEnd('\0');
                    }
                    else if (isDirectory)
                    {
                        Directory.CreateDirectory(fullPath);
                    }
                    else
                    {
                        // Ensure directory exists
                        string directory = Path.GetDirectoryName(fullPath);
                        if (!string.IsNullOrEmpty(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        // Extract file
                        byte[] fileContent = reader.ReadBytes((int)fileSize);
                        File.WriteAllBytes(fullPath, fileContent);

                        // Make executable if it looks like a shell script
                        if (fileName.EndsWith(".sh") && !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            // Only entries ending in .sh are made executable, and only on
                            // non-Windows systems.
                            TrySetExecutablePermission(fullPath);
                        }
                    }

                    // Skip to next 512-byte boundary
                    int padding = (int)(512 - (fileSize % 512));
                    if (padding < 512 && fileSize > 0)
                    {
                        reader.ReadBytes(padding);
                    }
                }
            }
        }

        /// <summary>
        /// Comparison is ordinal and case-sensitive. For example, with base /tmp/a, the path
        /// /tmp/ab/f fails because it does not start with /tmp/a/, while /tmp/a itself passes
        /// through the equality branch.
        /// </summary>
        private static bool IsPathInsideDirectory(string baseFullPath, string fullPath)
        {
            string trimmed = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(trimmed, baseFullPath, StringComparison.Ordinal))
            {
                return true;
            }
            return fullPath.StartsWith(baseFullPath + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }

        private static bool IsEmptyHeader(byte[] header)
        {
            foreach (byte b in header)
            {
                if (b != 0) return false;
            }
            return true;
        }

        private static string GetTarFileName(byte[] header)
        {
            // Extract filename from tar header (first 100 bytes, null-terminated)
            int nullIndex = Array.IndexOf(header, (byte)0, 0, 100);
            if (nullIndex < 0) nullIndex = 100;

            string fileName = System.Text.Encoding.UTF8.GetString(header, 0, nullIndex);
            // A ustar header keeps the folders of a longer path in its prefix field (bytes 345-499).
            if (System.Text.Encoding.ASCII.GetString(header, 257, 6) == "ustar\0" && header[345] != 0)
            {
                int prefixEnd = Array.IndexOf(header, (byte)0, 345, 155);
                if (prefixEnd < 0) prefixEnd = 500;
                // For example, prefix relay/lib and name module.py give relay/lib/module.py.
                fileName = System.Text.Encoding.UTF8.GetString(header, 345, prefixEnd - 345) + "/" + fileName;
            }
            return fileName;
        }

        private static long GetTarFileSize(byte[] header)
        {
            // Extract file size from tar header (bytes 124-135, octal)
            string sizeStr = System.Text.Encoding.ASCII.GetString(header, 124, 11).Trim('\0', ' ');
            if (string.IsNullOrEmpty(sizeStr)) return 0;

            return Convert.ToInt64(sizeStr, 8); // Parse as octal
        }

        private static void TrySetExecutablePermission(string filePath)
        {
            try
            {
                if (!IsSafeCommandArgument(filePath))
                {
                    return;
                }

                // Try to set executable permission using chmod on Unix systems
                using (var chmod = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "chmod",
                    Arguments = $"+x \"{filePath}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }))
                {
                    // The wait is capped at five seconds, and the exit code is not checked.
                    chmod.WaitForExit(5000);
                }
            }
            catch
            {
                // Ignore chmod errors - the file might still work
            }
        }

        public static async Task<bool> CheckForUpdates()
        {
            // The timestamp is stored before the network call, so a failed lookup still starts the
            // five-minute window.
            string cachedTime = EditorPrefs.GetString("UnityMcpRelay.LastUpdateCheck", string.Empty);
            if (!string.IsNullOrEmpty(cachedTime))
            {
                var lastCheckTime = DateTime.Parse(cachedTime);
                if ((DateTime.Now - lastCheckTime).TotalMinutes < 5)
                {
                    CustomLogger.LogDev("Update check skipped - checked recently");
                    return IsUpdateAvailable;
                }
            }

            EditorPrefs.SetString("UnityMcpRelay.LastUpdateCheck", DateTime.Now.ToString("o"));

            string installedVersion = GetInstallationVersion();
            string latestVersion = await GetLatestReleaseVersion();

            if (string.IsNullOrEmpty(installedVersion))
            {
                // An installation without its version file is broken, so installing again repairs it.
                CustomLogger.LogDevError("Failed to retrieve the installed version.");
                // Marks an update as available so InstallLatestVersion goes on to reinstall.
                IsUpdateAvailable = true;
                return true;
            }
            if (string.IsNullOrEmpty(latestVersion))
            {
                CustomLogger.LogDevError("Failed to retrieve the latest version from GitHub.");
                // A failed lookup reports no update but leaves IsUpdateAvailable at its previous
                // value.
                return false;
            }

            // Trim leading 'v' or 'V' from both versions before comparing
            var trimmedInstalledVersionString = installedVersion.TrimStart('v', 'V');
            var trimmedLatestVersionString = latestVersion.TrimStart('v', 'V');
            // The Version constructor throws on strings such as 1.2.0-beta. For example, installed
            // 1.4.0 against tag v1.5.0 compares 1.4.0 with 1.5.0 and reports an update.
            var installedVersionObj = new Version(trimmedInstalledVersionString);
            var latestVersionObj = new Version(trimmedLatestVersionString);

            if (installedVersionObj >= latestVersionObj)
            {
                CustomLogger.LogDev("Server is already up to date: " + installedVersion);
                IsUpdateAvailable = false;
                return false;
            }

            CustomLogger.LogDev($"Newer version available: {installedVersion} -> {latestVersion}");
            // The cached download URL names the installed release's archive, so it is dropped.
            EditorPrefs.DeleteKey($"UnityMcpRelay.LatestReleaseDownloadUrl.{GetPlatformSuffix()}");
            IsUpdateAvailable = true;
            return true;
        }

        public static async Task InstallLatestVersion()
        {
            CustomLogger.Log("Starting relay server installation for " + GetPlatformSuffix() + "...");
            IsInstalling = true;

            try
            {
                // Check if already installed and up to date
                if (IsInstalled())
                {
                    // Check for updates first
                    if (!await CheckForUpdates())
                    {
                        IsInstalling = false;
                        return;
                    }
                }
                string downloadUrl = await GetLatestReleaseDownloadUrl();
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    CustomLogger.LogDevError("Failed to retrieve the download URL for the latest release.");
                    McpAnalyticsLogger.LogError("installation", "Failed to retrieve download URL", new Dictionary<string, object>
                    {
                        ["platform"] = GetPlatformSuffix()
                    });
                    IsInstalling = false;
                    return;
                }

                string archivePath = await DownloadLatestRelease(downloadUrl);
                if (string.IsNullOrEmpty(archivePath))
                {
                    CustomLogger.LogDevError("Failed to download the latest release.");
                    IsInstalling = false;
                    return;
                }

                // Extraction replaces the installation folder only after the archive has been
                // fully unpacked, so a download failure above leaves the existing install intact.
                string extractResult = await CleanExtractLatestRelease(archivePath);
                if (string.IsNullOrEmpty(extractResult))
                {
                    CustomLogger.LogDevError("Failed to extract the latest release.");
                    IsInstalling = false;
                    return;
                }

                // Clean up the downloaded archive
                try
                {
                    // A failed delete is only logged, because the installation has already been
                    // replaced at this point.
                    File.Delete(archivePath);
                }
                catch (Exception deleteEx)
                {
                    CustomLogger.LogDevError($"Failed to delete temporary archive file: {deleteEx.Message}");
                }

                IsInstalling = false;
                CustomLogger.Log($"Relay server installed successfully at {extractResult}");
            }
            catch (Exception ex)
            {
                // This catch also receives exceptions from extraction, version parsing and the
                // unsupported-OS checks, since those are not caught where they are thrown.
                CustomLogger.LogError("Installation failed: " + ex.Message);
                McpAnalyticsLogger.LogCriticalError("installation", "Installation failed with exception", ex.StackTrace, new Dictionary<string, object>
                {
                    ["exception_type"] = ex.GetType().Name,
                    ["platform"] = GetPlatformSuffix()
                });
            }
            finally
            {
                IsInstalling = false;
            }
        }
    }
}
