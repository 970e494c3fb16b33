using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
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
        private readonly SetupEnvironment _environment = new SetupEnvironment();
        private readonly TextWriter _previousOut = Console.Out;
        private readonly StringWriter _console = new StringWriter();
        private readonly string _repository;

        public WindowsTests()
        {
            // A project whose embedded package is this checkout's src/, pinned by git URL at the old hash.
            _repository = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(_repository, "src", "package.json"))) _repository = Path.GetDirectoryName(_repository);
            string packages = Path.Combine(_environment.Project, "Packages");
            File.CreateSymbolicLink(Path.Combine(packages, "com.zalveliaai.advancedunitymcp"), Path.Combine(_repository, "src"));
            File.WriteAllText(Path.Combine(packages, "manifest.json"), new JObject
            {
                ["dependencies"] = new JObject { ["com.zalveliaai.advancedunitymcp"] = $"https://github.com/example-org/advanced-unity-mcp.git?path=Unity2020_2022#{OldHash}" }
            }.ToString());
            Directory.SetCurrentDirectory(_environment.Project);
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
            SetupEnvironment.TickUntil(() => !McpRelayInstaller.IsInstalling && !McpBridgeUpdater.IsCheckingForUpdates);
            EditorApplication.delayCall = null;
            McpZeroMqHubConnector.Stop();
            McpBridgeServer.Stop();
            Console.SetOut(_previousOut);
            _environment.Dispose();
        }

        /// <summary>The screen once it shows the text.</summary>
        private static string ScreenWith(string text, Action eachFrame = null)
        {
            SetupEnvironment.TickUntil(() => EditorHost.Screen().Contains(text), eachFrame);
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

            // The OnGUI passes reuse the window's textures: no object is made between these two.
            int before = new UnityEngine.Texture2D(1, 1).GetInstanceID();
            for (int i = 0; i < 5; i++) EditorHost.Tick();
            Assert.Equal(before + 1, new UnityEngine.Texture2D(1, 1).GetInstanceID());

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
            _environment.Release("v0.9.1", "relay-linux.tar", SetupEnvironment.Tar(("pyproject.toml", "version = \"0.9.1\"\n"), ("launch.sh", "")));
            Assert.Contains("Installing...", Click("Install Now"));
            ScreenWith("Installed" + Environment.NewLine + "Transport: stdio" + Environment.NewLine + "Version: 0.9.1");

            // Each client's Configure button (VS Code's settings file must exist for Copilot).
            string vsCode = Path.Combine(_environment.Home, ".config", "Code", "User");
            Directory.CreateDirectory(vsCode);
            File.WriteAllText(Path.Combine(vsCode, "settings.json"), "{}");
            for (int i = 0; i < 4; i++) screen = Click("Configure");
            Assert.Equal(4, Regex.Matches(screen, @"\[Configured\]").Count);
            Assert.DoesNotContain("[Configure]", screen);
            Assert.Equal(4, Regex.Matches(_console.ToString(), @"\[Dialog\] Configuration Complete: .+ has been configured successfully").Count);
            Assert.True(McpClientConfigurator.IsConfiguredForCursor());

            // Check for Updates Now moves the package to the served commit; the toggle saves the setting.
            _environment.Commit(NewHash);
            Click("Check for Updates Now");
            Assert.True(SetupEnvironment.TickUntil(() => File.ReadAllText("Packages/manifest.json").Contains(NewHash)));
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
