using System;
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEditor;
using Xunit;
using ZalveLia.UnityMcp.Editor;

namespace McpBridge.Tests
{
    /// <summary>
    /// The relay installer, the bridge updater and client configuration, against files served on a
    /// loopback port, in a temporary HOME and project folder.
    /// </summary>
    public class SetupTests : IDisposable
    {
        private const string Package = "com.zalveliaai.advancedunitymcp";
        private const string GitUrl = "https://github.com/example-org/advanced-unity-mcp.git?path=Unity2020_2022";
        private static readonly string[] Variables = { "HOME", "TMPDIR", "UNITY_MCP_RELEASES_URL", "UNITY_MCP_COMMITS_URL" };
        private static readonly string[] CachedKeys =
        {
            "UnityMcpRelay.LatestReleaseVersion", "UnityMcpRelay.LatestReleaseVersionExpiration", "UnityMcpRelay.LastUpdateCheck",
            "UnityMcpRelay.LatestReleaseDownloadUrl.linux", "UnityMcpRelay.LatestReleaseDownloadUrlExpiration.linux",
            "UnityMcpBridge.LastPackageUpdateCheck", "UnityMcpBridge.LatestCommitHash", "UnityMcpBridge.LatestCommitHashExpiration",
            McpBridgeUpdater.AutoUpdateEnabledKey
        };

        private readonly ConcurrentDictionary<string, byte[]> _files = new ConcurrentDictionary<string, byte[]>();
        private readonly HttpListener _server = new HttpListener();
        private readonly string _root = Path.Combine(Path.GetTempPath(), "SetupTests-" + Guid.NewGuid().ToString("N"));
        private readonly string[] _previous = Array.ConvertAll(Variables, Environment.GetEnvironmentVariable);
        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        private readonly string _home;
        private readonly string _url;

        public SetupTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _server.Prefixes.Add(_url);
            _server.Start();
            _ = Serve();

            // EditorPrefs keep the file under the HOME they first saw, so they are touched before HOME changes.
            ClearCache();
            _home = Path.Combine(_root, "home");
            Directory.CreateDirectory(_home);
            Directory.CreateDirectory(Path.Combine(_root, "tmp"));
            Directory.CreateDirectory(Path.Combine(_root, "project", "Packages"));
            string[] values = { _home, Path.Combine(_root, "tmp"), _url + "releases", _url + "commits/main" };
            for (int i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], values[i]);
        }

        public void Dispose()
        {
            _server.Close();
            for (int i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], _previous[i]);
            Directory.SetCurrentDirectory(_previousFolder);
            ClearCache();
            Directory.Delete(_root, true);
        }

        private static void ClearCache()
        {
            foreach (string key in CachedKeys) EditorPrefs.DeleteKey(key);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _server.GetContextAsync(); } catch { return; }
                bool found = _files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out byte[] body);
                context.Response.StatusCode = found ? 200 : 404;
                if (found) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        private void Release(string tag, string archive, byte[] contents)
        {
            var asset = new JObject { ["name"] = archive, ["browser_download_url"] = _url + archive };
            _files["releases"] = Encoding.UTF8.GetBytes(new JArray(new JObject { ["tag_name"] = tag, ["assets"] = new JArray(asset) }).ToString());
            _files[archive] = contents;
        }

        private static byte[] Tar(params (string name, string text)[] entries)
        {
            var stream = new MemoryStream();
            using (var writer = new TarWriter(stream, TarEntryFormat.Ustar, true))
            {
                foreach (var (name, text) in entries)
                {
                    var entry = new UstarTarEntry(text == null ? TarEntryType.Directory : TarEntryType.RegularFile, name);
                    if (text != null) entry.DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text));
                    writer.WriteEntry(entry);
                }
            }
            return stream.ToArray();
        }

        private static void Install() => McpRelayInstaller.InstallLatestVersion().GetAwaiter().GetResult();

        private static bool CheckForUpdates() => McpRelayInstaller.CheckForUpdates().GetAwaiter().GetResult();

        [Fact]
        public void RelayInstallsTheNewestReleaseAndUpdatesToANewerTag()
        {
            Release("v1.0.0", "UnityMcpRelay-1.0.0-linux.tar", Tar(("pyproject.toml", "[project]\nversion = \"1.0.0\"\n"), ("launch.sh", "echo\n"), ("old.txt", "")));
            Assert.False(McpRelayInstaller.IsInstalled());
            Install();
            string folder = McpRelayInstaller.GetInstallationPath();
            Assert.StartsWith(_home, folder);
            Assert.True(File.Exists(Path.Combine(folder, "launch.sh")));
            Assert.Equal("1.0.0", McpRelayInstaller.GetInstallationVersion());
            Assert.False(CheckForUpdates());

            // A newer tag, once the cached check has run out; its archive is a .zip (the name still
            // matches the platform's "-linux.tar"), and the update replaces the folder.
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("pyproject.toml").Open())) writer.Write("version = \"1.1.0\"\n");
                archive.CreateEntry("launch.sh");
            }
            Release("v1.1.0", "UnityMcpRelay-1.1.0-linux.tar.zip", zip.ToArray());
            EditorPrefs.DeleteKey("UnityMcpRelay.LastUpdateCheck");
            EditorPrefs.DeleteKey("UnityMcpRelay.LatestReleaseVersion");
            Assert.True(CheckForUpdates());
            Install();
            Assert.Equal("1.1.0", McpRelayInstaller.GetInstallationVersion());
            Assert.False(File.Exists(Path.Combine(folder, "old.txt")));
        }

        [Fact]
        public void BuiltInTarParserExtractsNestedFilesAndRefusesAnEntryOutsideTheFolder()
        {
            // A '$' in the archive's name keeps it from system tar, so the built-in parser extracts it.
            Release("v1.0.0", "relay$-linux.tar", Tar(("pyproject.toml", "version = \"1.0.0\"\n"), ("bin/", null), ("bin/launch.sh", "echo\n")));
            Install();
            string folder = McpRelayInstaller.GetInstallationPath();
            Assert.True(new FileInfo(Path.Combine(folder, "bin", "launch.sh")).UnixFileMode.HasFlag(UnixFileMode.UserExecute));

            Directory.Delete(folder, true);
            ClearCache();
            Release("v1.0.1", "evil$-linux.tar", Tar(("pyproject.toml", ""), ("../escaped.txt", "x")));
            Install();
            Assert.True(File.Exists(Path.Combine(folder, "pyproject.toml")));
            Assert.False(File.Exists(Path.Combine(folder, "..", "escaped.txt")));
        }

        [Fact]
        public void UpdaterPinsTheNewestCommitWhenForcedOrDue()
        {
            string manifest = Path.Combine(_root, "project", "Packages", "manifest.json");
            File.WriteAllText(manifest, new JObject { ["dependencies"] = new JObject { ["com.unity.ugui"] = "1.0.0", [Package] = GitUrl + "#aaa111" } }.ToString());
            Directory.SetCurrentDirectory(Path.Combine(_root, "project"));
            string Pinned() => (string)JObject.Parse(File.ReadAllText(manifest))["dependencies"][Package];

            Commit("bbb222");
            Update(true);
            Assert.Equal(GitUrl + "#bbb222", Pinned());
            DateTime written = File.GetLastWriteTimeUtc(manifest);
            Update(true);
            Assert.Equal(written, File.GetLastWriteTimeUtc(manifest));

            // A newer commit waits while auto-update is off, and then for the 30-minute interval.
            Commit("ccc333");
            EditorPrefs.DeleteKey("UnityMcpBridge.LatestCommitHash");
            Update(false);
            McpBridgeUpdater.IsAutoUpdateEnabled = true;
            Update(false);
            Assert.Equal(GitUrl + "#bbb222", Pinned());
            EditorPrefs.SetString("UnityMcpBridge.LastPackageUpdateCheck", DateTime.Now.AddMinutes(-31).ToString("o"));
            Update(false);
            Assert.Equal(GitUrl + "#ccc333", Pinned());
        }

        private void Commit(string sha) => _files["commits/main"] = Encoding.UTF8.GetBytes(new JObject { ["sha"] = sha }.ToString());

        private static void Update(bool force)
        {
            McpBridgeUpdater.UpdateToLatestVersion(force);
            for (int i = 0; i < 500 && McpBridgeUpdater.IsCheckingForUpdates; i++)
            {
                EditorHost.Tick();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void EachClientIsConfiguredOnceIntoHomeAfterTheRelayIsInstalled()
        {
            var clients = new (Action configure, Func<bool> detect, string file, string servers)[]
            {
                (McpClientConfigurator.ConfigureForZalveLia, McpClientConfigurator.IsConfiguredForZalveLia, ".zalvelia/config/mcp_config.json", "mcpServers"),
                (McpClientConfigurator.ConfigureForCopilot, McpClientConfigurator.IsConfiguredForCopilot, ".config/Code/User/settings.json", "mcp.servers"),
                (McpClientConfigurator.ConfigureForCursor, McpClientConfigurator.IsConfiguredForCursor, ".cursor/mcp.json", "mcpServers"),
                (McpClientConfigurator.ConfigureForWindsurf, McpClientConfigurator.IsConfiguredForWindsurf, ".codeium/windsurf/mcp_config.json", "mcpServers"),
                (McpClientConfigurator.ConfigureForClaude, McpClientConfigurator.IsConfiguredForClaude, ".config/Claude/claude_desktop_config.json", "mcpServers")
            };
            foreach (var client in clients)
            {
                Assert.False(client.detect());
                Assert.Throws<Exception>(client.configure);
            }
            Assert.Empty(Directory.GetFileSystemEntries(_home));

            Directory.CreateDirectory(McpRelayInstaller.GetInstallationPath());
            Assert.Throws<FileNotFoundException>(McpClientConfigurator.ConfigureForCopilot);
            string launcher = Path.Combine(McpRelayInstaller.GetInstallationPath(), "launch.sh");
            foreach (var client in clients)
            {
                string file = Path.Combine(_home, client.file);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "{\"editor.fontSize\": 12, \"mcpServers\": {\"other\": {}}, \"mcp\": {\"servers\": {\"other\": {}}}}");
                client.configure();
                string text = File.ReadAllText(file);
                var servers = JObject.Parse(text).SelectToken(client.servers);
                Assert.NotNull(servers["other"]);
                Assert.Contains(launcher, servers[McpClientConfigurator.McpServerName].ToString());
                Assert.True(client.detect());
                client.configure();
                Assert.Equal(text, File.ReadAllText(file));
            }
        }
    }
}
