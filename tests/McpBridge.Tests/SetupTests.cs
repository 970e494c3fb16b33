/*
 * Drives the relay installer, the bridge package updater and the client configurator against a
 * SetupEnvironment, whose loopback server answers the release and commit lookups and whose
 * temporary HOME and project receive every file written. Each test first publishes a release or
 * commit on the server and then calls the code under test. Where the code would otherwise reuse a
 * cached answer, the tests delete or backdate the EditorPrefs cache keys. The installer's async
 * calls are blocked on, while the updater is driven by ticking the editor until it stops checking.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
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
        /// <summary>
        /// The dependency name whose manifest entry the updater rewrites.
        /// </summary>
        private const string Package = "com.zalveliaai.advancedunitymcp";
        /// <summary>
        /// The git dependency without a commit; the updater test expects it to be pinned by
        /// appending # and the commit sha.
        /// </summary>
        private const string GitUrl = "https://github.com/example-org/advanced-unity-mcp.git?path=Unity2020_2022";
        /// <summary>
        /// A new environment for each test instance, undone in Dispose.
        /// </summary>
        private readonly SetupEnvironment _environment = new SetupEnvironment();

        public void Dispose() => _environment.Dispose();

        /// <summary>
        /// Blocks on the async install so the assertions see its finished result.
        /// </summary>
        private static void Install() => McpRelayInstaller.InstallLatestVersion().GetAwaiter().GetResult();

        /// <summary>
        /// True when the server reports a newer release than the installed version.
        /// </summary>
        private static bool CheckForUpdates() => McpRelayInstaller.CheckForUpdates().GetAwaiter().GetResult();

        [Fact]
        public void RelayInstallsTheNewestReleaseAndUpdatesToANewerTag()
        {
            // old.txt exists only in this first release, so the later update can show that the
            // folder is replaced rather than merged.
            _environment.Release("v1.0.0", "UnityMcpRelay-1.0.0-linux.tar", SetupEnvironment.Tar(("pyproject.toml", "[project]\nversion = \"1.0.0\"\n"), ("launch.sh", "echo\n"), ("old.txt", "")));
            Assert.False(McpRelayInstaller.IsInstalled());
            Install();
            string folder = McpRelayInstaller.GetInstallationPath();
            // The installation lands under the temporary HOME.
            Assert.StartsWith(_environment.Home, folder);
            Assert.True(File.Exists(Path.Combine(folder, "launch.sh")));
            Assert.Equal("1.0.0", McpRelayInstaller.GetInstallationVersion());
            // The installed version is already the newest release, so no update is reported.
            Assert.False(CheckForUpdates());

            // A newer tag, once the cached check has run out; its archive is a .zip (the name still
            // matches the platform's "-linux.tar"), and the update replaces the folder.
            var zip = new MemoryStream();
            // leaveOpen true keeps the MemoryStream usable after the archive is disposed, and
            // disposing is what writes the zip's closing directory before ToArray.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                // A bare version line, with no [project] header, is enough for the version to be
                // read back as 1.1.0.
                using (var writer = new StreamWriter(archive.CreateEntry("pyproject.toml").Open())) writer.Write("version = \"1.1.0\"\n");
                archive.CreateEntry("launch.sh");
            }
            _environment.Release("v1.1.0", "UnityMcpRelay-1.1.0-linux.tar.zip", zip.ToArray());
            // Both cache keys are cleared so CheckForUpdates asks the server again instead of
            // reusing the cached 1.0.0.
            EditorPrefs.DeleteKey("UnityMcpRelay.LastUpdateCheck");
            EditorPrefs.DeleteKey("UnityMcpRelay.LatestReleaseVersion");
            Assert.True(CheckForUpdates());
            Install();
            Assert.Equal("1.1.0", McpRelayInstaller.GetInstallationVersion());
            Assert.False(File.Exists(Path.Combine(folder, "old.txt")));

            // An installation that lost its version file is installed again.
            File.Delete(Path.Combine(folder, "pyproject.toml"));
            // With the last check time cleared, Install looks again and reinstalls because the
            // version file is gone, even though 1.1.0 is still the newest.
            EditorPrefs.DeleteKey("UnityMcpRelay.LastUpdateCheck");
            Install();
            Assert.Equal("1.1.0", McpRelayInstaller.GetInstallationVersion());
        }

        [Fact]
        public void BuiltInTarParserExtractsNestedFilesAndRefusesAnEntryOutsideTheFolder()
        {
            // A '$' in the archive's name keeps it from system tar, so the built-in parser extracts it.
            _environment.Release("v1.0.0", "relay$-linux.tar", SetupEnvironment.Tar(("pyproject.toml", "version = \"1.0.0\"\n"), ("bin/", null), ("bin/launch.sh", "echo\n")));
            Install();
            string folder = McpRelayInstaller.GetInstallationPath();
            // The extracted launch.sh must be executable for its owner.
            Assert.True(new FileInfo(Path.Combine(folder, "bin", "launch.sh")).UnixFileMode.HasFlag(UnixFileMode.UserExecute));

            // The installation and the cached release data are removed, so the next Install
            // fetches v1.0.1 afresh.
            Directory.Delete(folder, true);
            SetupEnvironment.ClearCache();
            // An entry that climbs out of the folder with ../ makes the install fail as a whole.
            _environment.Release("v1.0.1", "evil$-linux.tar", SetupEnvironment.Tar(("pyproject.toml", ""), ("../escaped.txt", "x")));
            Install();
            Assert.False(McpRelayInstaller.IsInstalled());
            // The escaped file must not appear next to the installation folder either.
            Assert.False(File.Exists(Path.Combine(folder, "..", "escaped.txt")));
        }

        [Fact]
        public void UpdaterPinsTheNewestCommitWhenForcedOrDue()
        {
            string manifest = Path.Combine(_environment.Project, "Packages", "manifest.json");
            // The manifest pins the package to commit aaa111, alongside another dependency that
            // must survive the rewrite.
            File.WriteAllText(manifest, new JObject { ["dependencies"] = new JObject { ["com.unity.ugui"] = "1.0.0", [Package] = GitUrl + "#aaa111" } }.ToString());
            // The updater finds Packages/manifest.json from the current folder.
            Directory.SetCurrentDirectory(_environment.Project);
            string Pinned() => (string)JObject.Parse(File.ReadAllText(manifest))["dependencies"][Package];

            _environment.Commit("bbb222");
            // A forced update pins the server's newest commit.
            Update(true);
            Assert.Equal(GitUrl + "#bbb222", Pinned());
            DateTime written = File.GetLastWriteTimeUtc(manifest);
            Update(true);
            // A second forced update with the same newest commit leaves the file untouched, as its
            // unchanged write time shows.
            Assert.Equal(written, File.GetLastWriteTimeUtc(manifest));

            // A newer commit waits while auto-update is off, and then for the 30-minute interval.
            _environment.Commit("ccc333");
            // The cached hash is cleared so the updater asks the server again.
            EditorPrefs.DeleteKey("UnityMcpBridge.LatestCommitHash");
            // Auto-update is still off, so this call changes nothing.
            Update(false);
            McpBridgeUpdater.IsAutoUpdateEnabled = true;
            // Auto-update is now on, but the last check is recent, so the pin stays at bbb222.
            Update(false);
            Assert.Equal(GitUrl + "#bbb222", Pinned());
            // Backdating the last check by 31 minutes puts it past the 30-minute interval, so the
            // next call updates to ccc333.
            EditorPrefs.SetString("UnityMcpBridge.LastPackageUpdateCheck", DateTime.Now.AddMinutes(-31).ToString("o"));
            Update(false);
            Assert.Equal(GitUrl + "#ccc333", Pinned());
        }

        /// <summary>
        /// Starts an update and ticks the editor while it is still checking, for at most 500 rounds
        /// of about 10 ms each, roughly 5 s; on timeout it returns quietly and the next assertion
        /// reports the failure.
        /// </summary>
        private static void Update(bool force)
        {
            McpBridgeUpdater.UpdateToLatestVersion(force);
            for (int i = 0; i < 500 && McpBridgeUpdater.IsCheckingForUpdates; i++)
            {
                // Each tick advances the editor, so queued update work can continue.
                EditorHost.Tick();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void EachClientIsConfiguredOnceIntoHomeAfterTheRelayIsInstalled()
        {
            // Each entry pairs a client's configure and detect methods with its config file under
            // HOME and the JSON path to its server map; one client keeps its servers under
            // mcp.servers instead of mcpServers.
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
                // Before the relay is installed, no client reports itself configured and configure
                // throws exactly Exception, because xUnit's Throws does not accept a subtype.
                Assert.False(client.detect());
                Assert.Throws<Exception>(client.configure);
            }
            // The failed attempts created nothing under HOME.
            Assert.Empty(Directory.GetFileSystemEntries(_environment.Home));

            // An installation folder without a launcher makes configuring fail with
            // FileNotFoundException.
            Directory.CreateDirectory(McpRelayInstaller.GetInstallationPath());
            Assert.Throws<FileNotFoundException>(McpClientConfigurator.ConfigureForCopilot);
            string launcher = Path.Combine(McpRelayInstaller.GetInstallationPath(), "launch.sh");
            foreach (var client in clients)
            {
                string file = Path.Combine(_environment.Home, client.file);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Each file starts with an unrelated setting and an other server under both map
                // layouts, so the test can check that configure keeps existing entries.
                File.WriteAllText(file, "{\"editor.fontSize\": 12, \"mcpServers\": {\"other\": {}}, \"mcp\": {\"servers\": {\"other\": {}}}}");
                client.configure();
                string text = File.ReadAllText(file);
                // SelectToken treats a dotted path such as mcp.servers as nested properties.
                var servers = JObject.Parse(text).SelectToken(client.servers);
                Assert.NotNull(servers["other"]);
                // The added server entry must point at the installation's launch.sh.
                Assert.Contains(launcher, servers[McpClientConfigurator.McpServerName].ToString());
                Assert.True(client.detect());
                client.configure();
                // A second configure leaves the text unchanged, so configuring twice adds nothing.
                Assert.Equal(text, File.ReadAllText(file));
            }
        }
    }
}
