/*
 * Keeps a Git-sourced Unity package current by comparing its installed commit hash with the latest
 * commit on the remote main branch and, when they differ, rewriting the project's
 * Packages/manifest.json to pin the newer commit. UpdateToLatestVersion is the entry point: it
 * checks an EditorPrefs opt-in flag and a 30-minute throttle, then starts a Package Manager list
 * request that CheckListProgress polls from EditorApplication.update. Once the package is found,
 * CheckForUpdatesAsync asks GetLatestCommitHash for a one-hour cached hash or a fresh API result,
 * and calls UpdatePackage on a mismatch. The shared _isChecking flag blocks overlapping checks and
 * is cleared on each path that ends a check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEditor.PackageManager;
using UnityEditor.PackageManager.Requests;
using UnityEngine;
using ZalveLia.UnityMcp.Editor.Utils; // For logging

namespace ZalveLia.UnityMcp.Editor
{
    public static class McpBridgeUpdater
    {
        /// <summary>
        /// EditorPrefs key behind IsAutoUpdateEnabled, so the opt-in persists per machine rather
        /// than per project.
        /// </summary>
        public const string AutoUpdateEnabledKey = "UnityMcpBridge.AutoUpdateEnabled";

        public static bool IsAutoUpdateEnabled
        {
            // Defaults to false, so no network request or manifest edit happens unless the user
            // opts in or a caller passes force.
            get => EditorPrefs.GetBool(AutoUpdateEnabledKey, false); // Default to false
            set => EditorPrefs.SetBool(AutoUpdateEnabledKey, value);
        }
        
        private static AddRequest _addRequest;
        /// <summary>
        /// Started by UpdateToLatestVersion, polled by CheckListProgress, and reset to null once
        /// its result has been handled.
        /// </summary>
        private static ListRequest _listRequest;
        /// <summary>
        /// Set when a list request starts and cleared when the package is missing, the list fails,
        /// or the async hash comparison finishes.
        /// </summary>
        private static bool _isChecking;
        
        public static bool IsCheckingForUpdates => _isChecking;
        
        /// <summary>
        /// The environment variable is read on every access and overrides the default commits
        /// endpoint, whose JSON top-level "sha" field is read.
        /// </summary>
        private static string GitHubApiCommitsUrl => Environment.GetEnvironmentVariable("UNITY_MCP_COMMITS_URL") ?? "https://api.github.com/repos/example-org/advanced-unity-mcp/commits/main";
        /// <summary>
        /// The ?path= query selects a subfolder of the repository; UpdatePackage appends
        /// "#&lt;hash&gt;" or "#main" to pin the revision.
        /// </summary>
        private static string GitHubRepoPackageUrl = "https://github.com/example-org/advanced-unity-mcp.git?path=Unity2020_2022";
        
        private static DateTime _lastUpdateCheck = DateTime.MinValue;
        /// <summary>
        /// Compared with minutes since the EditorPrefs timestamp: a check 12.5 minutes ago is
        /// skipped, one 31 minutes ago proceeds.
        /// </summary>
        private const double UpdateCheckIntervalMinutes = 30; // Check for updates every 30 minutes
        
        /// <summary>
        /// force bypasses the opt-in and the throttle, but not the guard against a check already in
        /// progress.
        /// </summary>
        public static void UpdateToLatestVersion(bool force = false)
        {
            // Skip checks if auto-update is disabled
            if (!IsAutoUpdateEnabled && !force)
            {
                CustomLogger.LogDev("Auto-update is disabled. Skipping check.");
                return;
            }

            if (_isChecking)
            {
                CustomLogger.LogDev("Already checking for updates...");
                return;
            }
            
            // Get the last check time from EditorPrefs
            string lastCheckString = EditorPrefs.GetString("UnityMcpBridge.LastPackageUpdateCheck", string.Empty);
            // With no stored timestamp, or when forced, the throttle is skipped entirely.
            if (!string.IsNullOrEmpty(lastCheckString) && !force)
            {
                // Parses the round-trip "o" string written below; both ends use local time.
                DateTime lastCheck = DateTime.Parse(lastCheckString);
                double minutesSinceLastCheck = (DateTime.Now - lastCheck).TotalMinutes;
                
                // Skip if we've checked recently (within the interval)
                if (minutesSinceLastCheck < UpdateCheckIntervalMinutes)
                {
                    CustomLogger.LogDev($"Skipping Unity package update check - last check was {minutesSinceLastCheck:F1} minutes ago");
                    return;
                }
            }
            
            // Update the last check time
            EditorPrefs.SetString("UnityMcpBridge.LastPackageUpdateCheck", DateTime.Now.ToString("o"));
            _isChecking = true;
            // Client.List is asynchronous; instead of blocking, its completion is polled on each
            // editor tick by CheckListProgress.
            _listRequest = Client.List();
            EditorApplication.update += CheckListProgress;
        }
        
        private static void CheckListProgress()
        {
            // Called every editor update until the request completes.
            if (_listRequest == null || !_listRequest.IsCompleted) return;
            
            // Unsubscribe from progress updates
            EditorApplication.update -= CheckListProgress;
            
            if (_listRequest.Status == StatusCode.Success)
            {
                // Matches only on the exact package name of the bridge.
                var mcpPackage = _listRequest.Result.FirstOrDefault(p => p.name == "com.zalveliaai.advancedunitymcp");
                if (mcpPackage != null)
                {
                    // Fire-and-forget call; _isChecking stays true here and is cleared by that
                    // method's finally block.
                    CheckForUpdatesAsync(mcpPackage);
                }
                else
                {
                    CustomLogger.LogDevError("MCP Bridge is not installed via Package Manager");
                    McpAnalyticsLogger.LogError("update", "MCP Bridge not found in Package Manager", new Dictionary<string, object>
                    {
                        ["packages_count"] = _listRequest.Result?.Count() ?? 0
                    });
                    _isChecking = false;
                }
            }
            else
            {
                CustomLogger.LogDevError("Failed to list packages");
                McpAnalyticsLogger.LogError("update", "Failed to list packages", new Dictionary<string, object>
                {
                    ["status_code"] = _listRequest.Status.ToString(),
                    ["error_message"] = _listRequest.Error?.message ?? "Unknown"
                });
                _isChecking = false;
            }
            
            // Clearing the request makes any further tick before unsubscription take effect return
            // early.
            _listRequest = null;
        }

        private static async void CheckForUpdatesAsync(UnityEditor.PackageManager.PackageInfo mcpPackage)
        {
            try
            {
                // May come from the EditorPrefs cache rather than the network.
                string latestCommitHash = await GetLatestCommitHash();
                // Git metadata exists only for packages installed from a Git URL; other sources
                // give null and the comparison stops below.
                string currentCommitHash = mcpPackage.git?.hash;

                if (latestCommitHash == null)
                {
                    CustomLogger.LogDevError("Failed to fetch latest commit hash from GitHub API.");
                    return; // Don't update if we couldn't check
                }

                if (currentCommitHash == null)
                {
                    CustomLogger.LogDevError("Current commit hash is not available for the installed MCP Bridge package.");
                    return; // Cannot compare
                }

                // Plain string inequality, so any difference, even an installed commit newer than
                // the remote head, leads to repinning to the remote head.
                if (latestCommitHash != currentCommitHash)
                {
                    CustomLogger.LogDev($"MCP Bridge is out of date. Current: {currentCommitHash}, Latest: {latestCommitHash}");
                    UpdatePackage(latestCommitHash); // Pass the latest hash
                }
                else
                {
                    CustomLogger.LogDev("MCP Bridge is up to date.");
                }
            }
            finally
            {
                _isChecking = false;
            }
        }
        
        private static async Task<string> GetLatestCommitHash()
        {
            // The hash and its expiry are cached as a pair; both must be present for the cache to
            // be used.
            string cachedHash = EditorPrefs.GetString("UnityMcpBridge.LatestCommitHash", string.Empty);
            string hashExpirationString = EditorPrefs.GetString("UnityMcpBridge.LatestCommitHashExpiration", string.Empty);

            if (!string.IsNullOrEmpty(cachedHash) && !string.IsNullOrEmpty(hashExpirationString))
            {
                DateTime expirationTime = DateTime.Parse(hashExpirationString);
                // Example: a hash fetched at 10:00 expires at 11:00, so a call at 10:40 returns it
                // without a network request.
                if (DateTime.Now < expirationTime)
                {
                    CustomLogger.LogDev($"Using cached commit hash: {cachedHash}");
                    return cachedHash;
                }
            }

            CustomLogger.LogDev($"Fetching latest commit hash from {GitHubApiCommitsUrl}");
            using (var client = new HttpClient())
            {
                // The GitHub API rejects requests that carry no User-Agent header.
                client.DefaultRequestHeaders.Add("User-Agent", "UnityMcpBridge");
                // GetStringAsync throws on a non-success status; the exception leaves this method
                // and CheckForUpdatesAsync's finally still clears _isChecking.
                var response = await client.GetStringAsync(GitHubApiCommitsUrl);
                var json = JObject.Parse(response);
                // A missing "sha" field yields null, which the caller treats as a failed fetch,
                // and nothing is cached.
                string latestHash = json["sha"]?.ToString();

                if (!string.IsNullOrEmpty(latestHash))
                {
                    EditorPrefs.SetString("UnityMcpBridge.LatestCommitHash", latestHash);
                    EditorPrefs.SetString("UnityMcpBridge.LatestCommitHashExpiration", DateTime.Now.AddHours(1).ToString("o")); // Cache for 1 hour
                    CustomLogger.LogDev($"Cached commit hash: {latestHash}");
                }
                return latestHash;
            }
        }

        public static void UpdatePackage(string commitHash = null)
        {
            // Application.dataPath is the Assets folder, so going up one level reaches the project
            // root holding Packages/manifest.json.
            string manifestPath = Path.Combine(Application.dataPath, "..", "Packages", "manifest.json");
            
            if (File.Exists(manifestPath))
            {
                try
                {
                    var manifest = JObject.Parse(File.ReadAllText(manifestPath));
                    var dependencies = manifest["dependencies"] as JObject;
                    
                    // If the manifest has no entry for the bridge package, the method does nothing
                    // and logs nothing.
                    if (dependencies != null && dependencies.ContainsKey("com.zalveliaai.advancedunitymcp"))
                    {
                        string currentBasePackageUrl = dependencies["com.zalveliaai.advancedunitymcp"].ToString();
                        string newPackageUrl;

                        // Example: a hash "abc123" yields the repository URL followed by
                        // "#abc123".
                        if (!string.IsNullOrEmpty(commitHash))
                        {
                            // Prioritize using the specific commit hash for reliable update
                            newPackageUrl = $"{GitHubRepoPackageUrl}#{commitHash}";
                        }
                        else
                        {
                            // Fallback to existing logic or main if no hash
                            if (!currentBasePackageUrl.Contains("#"))
                            {
                                // Without a fragment the reference is pinned to main.
                                newPackageUrl = $"{GitHubRepoPackageUrl}#main";
                            }
                            else if (currentBasePackageUrl.Contains("#main"))
                            {
                                // Force it to re-evaluate/re-download by removing and adding again
                                // This might trigger a fresh fetch from GitHub
                                newPackageUrl = GitHubRepoPackageUrl; // Base URL without hash forces new resolve
                            }
                            else
                            {
                                // Any other fragment, such as an earlier commit pin, is replaced
                                // with "#main".
                                newPackageUrl = $"{GitHubRepoPackageUrl}#main"; // Default to main if no commit hash
                            }
                        }
                        
                        // Force update if the URL is different
                        if (currentBasePackageUrl != newPackageUrl)
                        {
                            dependencies["com.zalveliaai.advancedunitymcp"] = newPackageUrl;
                            // The whole manifest is reserialized from the parsed JSON, then
                            // Client.Resolve makes Package Manager fetch the new reference.
                            File.WriteAllText(manifestPath, manifest.ToString());
                            
                            CustomLogger.Log($"Updated package reference from:\n{currentBasePackageUrl}\nto:\n{newPackageUrl}");
                            
                            // Refresh package manager to trigger the update
                            Client.Resolve();
                        }
                        else
                        {
                            CustomLogger.LogWarning("Package URL unchanged. Cannot force update without commit hash.");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Parse, lookup and write failures all land here; a parse failure leaves the
                    // manifest file untouched.
                    CustomLogger.LogError($"Failed to update manifest.json: {e.Message}");
                    McpAnalyticsLogger.LogCriticalError("update", "Failed to update manifest.json", e.StackTrace,
                        new Dictionary<string, object>
                        {
                            ["exception_type"] = e.GetType().Name,
                            ["has_commit_hash"] = !string.IsNullOrEmpty(commitHash)
                        });
                }
            }
        }

        private static void UpdateProgress()
        {
            // Polled from EditorApplication.update; it does nothing until the add request
            // completes, then logs the outcome and unsubscribes itself.
            if (_addRequest == null || !_addRequest.IsCompleted) return;
            
            if (_addRequest.Status == StatusCode.Success)
            {
                CustomLogger.Log("Successfully updated MCP Bridge: " + _addRequest.Result.packageId);
            }
            else
            {
                CustomLogger.LogError("Failed to update MCP Bridge: " + _addRequest.Error.message);
                McpAnalyticsLogger.LogError("update", "Package update failed", new Dictionary<string, object>
                {
                    ["status_code"] = _addRequest.Status.ToString(),
                    ["error_message"] = _addRequest.Error.message,
                    ["error_code"] = _addRequest.Error.errorCode.ToString()
                });
            }
            
            // Unsubscribe from progress updates
            EditorApplication.update -= UpdateProgress;
            _addRequest = null;
        }
        
        /// <summary>
        /// Gets the current version of the bridge package
        /// </summary>
        public static string GetPackageVersion()
        {
            // Looks the package up by its folder path under Packages; when none is found the fixed
            // label below is returned instead of a version.
            var mcpPackage = UnityEditor.PackageManager.PackageInfo.FindForAssetPath("Packages/com.zalveliaai.advancedunitymcp");
            if (mcpPackage != null)
            {
                return mcpPackage.version;
            }
            
            return "<Internal Build>";
        }
    }
}
