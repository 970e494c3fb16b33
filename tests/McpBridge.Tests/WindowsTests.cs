using System;
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NetMQ;
using NetMQ.Sockets;
using Newtonsoft.Json.Linq;
using UnityEditor;
using Xunit;
using ZalveLia.Editor;
using ZalveLia.UnityMcp.Editor;

namespace McpBridge.Tests
{
    /// <summary>
    /// The dashboard and the manual configuration window as a user goes through them in the editor host:
    /// clicks by label and the text of each OnGUI pass, in a temporary HOME and project folder, with the
    /// releases and commits APIs served on a loopback port.
    /// </summary>
    public class WindowsTests : IDisposable
    {
        private const string OldHash = "1111111111111111111111111111111111111111";
        private const string NewHash = "2222222222222222222222222222222222222222";
        private static readonly string[] Variables = { "HOME", "UNITY_MCP_RELEASES_URL", "UNITY_MCP_COMMITS_URL" };
        private static readonly string[] CachedKeys =
        {
            "UnityMcpRelay.LatestReleaseVersion", "UnityMcpRelay.LatestReleaseVersionExpiration", "UnityMcpRelay.LastUpdateCheck",
            "UnityMcpRelay.LatestReleaseDownloadUrl.linux", "UnityMcpRelay.LatestReleaseDownloadUrlExpiration.linux",
            "UnityMcpBridge.LastPackageUpdateCheck", "UnityMcpBridge.LatestCommitHash", "UnityMcpBridge.LatestCommitHashExpiration",
            McpBridgeUpdater.AutoUpdateEnabledKey
        };

        private readonly ConcurrentDictionary<string, byte[]> _files = new ConcurrentDictionary<string, byte[]>();
        private readonly HttpListener _server = new HttpListener();
        private readonly string _root = Directory.CreateTempSubdirectory("WindowsTests-").FullName;
        private readonly string[] _previous = Array.ConvertAll(Variables, Environment.GetEnvironmentVariable);
        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        private readonly TextWriter _previousOut = Console.Out;
        private readonly StringWriter _console = new StringWriter();
        private readonly string _url;
        private readonly string _repository;

        public WindowsTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _server.Prefixes.Add(_url);
            _server.Start();
            _ = Serve();

            // EditorPrefs keep the file under the HOME they first saw, so they are touched before HOME changes.
            foreach (string key in CachedKeys) EditorPrefs.DeleteKey(key);
            string[] values = { Directory.CreateDirectory(Path.Combine(_root, "home")).FullName, _url + "releases", _url + "commits/main" };
            for (int i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], values[i]);

            // A project whose embedded package is this checkout's src/, pinned by git URL at the old hash.
            _repository = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(_repository, "src", "package.json"))) _repository = Path.GetDirectoryName(_repository);
            string packages = Path.Combine(_root, "project", "Packages");
            Directory.CreateDirectory(packages);
            Directory.CreateDirectory(Path.Combine(_root, "project", "Assets"));
            File.CreateSymbolicLink(Path.Combine(packages, "com.zalveliaai.advancedunitymcp"), Path.Combine(_repository, "src"));
            File.WriteAllText(Path.Combine(packages, "manifest.json"), new JObject
            {
                ["dependencies"] = new JObject { ["com.zalveliaai.advancedunitymcp"] = $"https://github.com/example-org/advanced-unity-mcp.git?path=Unity2020_2022#{OldHash}" }
            }.ToString());
            Directory.SetCurrentDirectory(Path.Combine(_root, "project"));
            Console.SetOut(_console);

            // The manager's delayed start runs first; the windows are then opened in the TCP server mode.
            RuntimeHelpers.RunClassConstructor(typeof(McpConnectionManager).TypeHandle);
            EditorHost.Tick();
            McpConnectionManager.SwitchToTcpServer();
        }

        public void Dispose()
        {
            EditorWindow.GetWindow<McpManualConfigWindow>("").Close();
            EditorWindow.GetWindow<McpDashboardWindow>("").Close();
            TickUntil(() => !McpRelayInstaller.IsInstalling && !McpBridgeUpdater.IsCheckingForUpdates);
            EditorApplication.delayCall = null;
            McpZeroMqHubConnector.Stop();
            McpBridgeServer.Stop();
            _server.Close();
            Console.SetOut(_previousOut);
            for (int i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], _previous[i]);
            Directory.SetCurrentDirectory(_previousFolder);
            foreach (string key in CachedKeys) EditorPrefs.DeleteKey(key);
            Directory.Delete(_root, true);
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

        /// <summary>Ticks the editor (running the action each frame) until the condition holds, for up to 10 s.</summary>
        private static bool TickUntil(Func<bool> condition, Action eachFrame = null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                eachFrame?.Invoke();
                EditorHost.Tick();
                Thread.Sleep(5);
            }
            return true;
        }

        /// <summary>The screen once it shows the text.</summary>
        private static string ScreenWith(string text, Action eachFrame = null)
        {
            TickUntil(() => EditorHost.Screen().Contains(text), eachFrame);
            string screen = EditorHost.Screen();
            Assert.Contains(text, screen);
            return screen;
        }

        /// <summary>Clicks, then ticks the frame that answers the click and the one that runs what it delayed.</summary>
        private static string Click(string label)
        {
            EditorHost.Click(label);
            EditorHost.Tick();
            EditorHost.Tick();
            return EditorHost.Screen();
        }

        /// <summary>Opens the dashboard from its menu: the splash with the version, then the dashboard after the fade.</summary>
        private string OpenDashboard()
        {
            Assert.True(EditorApplication.ExecuteMenuItem("ZalveLia/MCP Dashboard"));
            EditorHost.Tick();
            Assert.Equal($"=== ZalveLia ==={Environment.NewLine}{Footer()}", EditorHost.Screen());
            return ScreenWith("MCP Dashboard");
        }

        private string Footer() =>
            $"Version {JObject.Parse(File.ReadAllText(Path.Combine(_repository, "src", "package.json")))["version"]}{Environment.NewLine}";

        [Fact]
        public void Dashboard_SwitchesModesShowsStatusInstallsRelayConfiguresClientsAndRunsTheUpdater()
        {
            Assert.EndsWith(Footer(), OpenDashboard());

            // The hub mode: connecting, then connected to a hub that accepts everything, then disconnected.
            using (var hub = new RouterSocket("@tcp://127.0.0.1:5555"))
            {
                Assert.Contains("Connecting to ZalveLia Desktop App...", Click("ZalveLia Desktop App"));
                ScreenWith("Connected to ZalveLia Desktop App", () =>
                {
                    NetMQMessage message = null;
                    while (hub.TryReceiveMultipartMessage(ref message)) hub.SendMoreFrame(message[0].ToByteArray()).SendFrame("{\"status\":\"success\"}");
                });
            }
            McpZeroMqHubConnector.Stop();
            EditorHost.Tick();
            Assert.Contains("Disconnected from ZalveLia Desktop App", EditorHost.Screen());

            // The TCP mode with every port taken: the error and its retry; the relay cannot be fetched yet.
            var taken = new TcpListener[10];
            for (int i = 0; i < taken.Length; i++)
            {
                taken[i] = new TcpListener(IPAddress.Loopback, 6400 + i);
                try { taken[i].Start(); } catch (SocketException) { }
            }
            string screen = Click("Other Clients");
            Assert.Contains("TCP Server Error" + Environment.NewLine + "! All ports from 6400 to 6409 are in use" + Environment.NewLine + "[Retry TCP Server]", screen);
            Array.ForEach(taken, listener => listener.Stop());
            screen = Click("Retry TCP Server");
            Assert.Contains("Running TCP Server" + Environment.NewLine + "Port: " + McpBridgeServer.Port, screen);
            Assert.Contains("Not Installed", ScreenWith("[Install Now]"));

            // Install Now with the release served.
            var tar = new MemoryStream();
            using (var writer = new TarWriter(tar, TarEntryFormat.Ustar, true))
            {
                writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, "pyproject.toml") { DataStream = new MemoryStream(Encoding.UTF8.GetBytes("version = \"0.9.1\"\n")) });
                writer.WriteEntry(new UstarTarEntry(TarEntryType.RegularFile, "launch.sh") { DataStream = new MemoryStream() });
            }
            _files["relay-linux.tar"] = tar.ToArray();
            _files["releases"] = Encoding.UTF8.GetBytes($"[{{\"tag_name\":\"v0.9.1\",\"assets\":[{{\"name\":\"relay-linux.tar\",\"browser_download_url\":\"{_url}relay-linux.tar\"}}]}}]");
            Assert.Contains("Installing...", Click("Install Now"));
            ScreenWith("Installed" + Environment.NewLine + "Transport: stdio" + Environment.NewLine + "Version: 0.9.1");

            // Each client's Configure button (VS Code's settings file must exist for Copilot).
            string vsCode = Path.Combine(_root, "home", ".config", "Code", "User");
            Directory.CreateDirectory(vsCode);
            File.WriteAllText(Path.Combine(vsCode, "settings.json"), "{}");
            for (int i = 0; i < 4; i++) screen = Click("Configure");
            Assert.Equal(4, Regex.Matches(screen, @"\[Configured\]").Count);
            Assert.DoesNotContain("[Configure]", screen);
            Assert.Equal(4, Regex.Matches(_console.ToString(), @"\[Dialog\] Configuration Complete: .+ has been configured successfully").Count);
            Assert.True(McpClientConfigurator.IsConfiguredForCursor());

            // Check for Updates Now moves the package to the served commit; the toggle saves the setting.
            _files["commits/main"] = Encoding.UTF8.GetBytes($"{{\"sha\":\"{NewHash}\"}}");
            Click("Check for Updates Now");
            Assert.True(TickUntil(() => File.ReadAllText("Packages/manifest.json").Contains(NewHash)));
            Assert.Contains("[x]  Automatically check for updates", Click("Automatically check for updates"));
            Assert.True(McpBridgeUpdater.IsAutoUpdateEnabled);
        }

        [Fact]
        public void ManualConfigWindow_ShowsTheValuesCopiesEachAndCloses()
        {
            OpenDashboard();
            string launcher = Path.Combine(McpRelayInstaller.GetInstallationPath(), "launch.sh");
            string screen = Click("Manual Configuration for Other Clients");
            Assert.Contains("=== Manual MCP Configuration ===", screen);
            Assert.Contains($"Server Name{Environment.NewLine}ZalveLia - Advanced Unity MCP{Environment.NewLine}Command{Environment.NewLine}bash{Environment.NewLine}" +
                $"Arguments{Environment.NewLine}[\"{launcher}\"]{Environment.NewLine}Transport{Environment.NewLine}stdio", screen);

            Click("Copy Name");
            Assert.Equal("ZalveLia - Advanced Unity MCP", EditorGUIUtility.systemCopyBuffer);
            Click("Copy Command");
            Assert.Equal("bash", EditorGUIUtility.systemCopyBuffer);
            Click("Copy Arguments");
            Assert.Equal($"[\"{launcher}\"]", EditorGUIUtility.systemCopyBuffer);

            screen = Click("Close");
            Assert.DoesNotContain("Manual MCP Configuration", screen);
            Assert.Contains("MCP Dashboard", screen);
        }
    }
}
