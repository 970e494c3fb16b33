/*
 * Tests the command path twice: once by calling McpCommandExecutor directly, and once through
 * McpBridgeServer on a loopback TCP socket. The socket requests are answered only after the editor
 * loop has been ticked by Roundtrip. Dispose stops the server after every test, so each test that
 * starts it binds a port of its own.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEditor;
using Xunit;
using ZalveLia.UnityMcp.Editor;
using ZalveLia.UnityMcp.Editor.Models;

namespace McpBridge.Tests
{
    public class BridgeTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so this Stop also
        /// runs after tests that never started the server.
        /// </summary>
        public void Dispose() => McpBridgeServer.Stop();

        /// <summary>
        /// A null parameters string sends a command without a params object, which differs from
        /// "{}" (an empty object). The executor's JSON answer is parsed for the asserts.
        /// </summary>
        private static JObject Execute(string type, string parameters = null) =>
            JObject.Parse(McpCommandExecutor.ExecuteCommand(new Command { type = type, @params = parameters == null ? null : JObject.Parse(parameters) }));

        [Fact]
        public void Executor_AnswersPingAndReportsEmptyUnknownAndToolErrors()
        {
            // The mixed-case "PiNg" checks that command types are matched without regard to case.
            Assert.Equal("pong", (string)Execute("PiNg")["result"]["message"]);

            var empty = Execute("");
            Assert.Equal("error", (string)empty["status"]);
            Assert.Equal("Command type cannot be empty", (string)empty["error"]);

            var unknown = Execute("manage_nothing", "{}");
            Assert.Equal("error", (string)unknown["status"]);
            Assert.Contains("manage_nothing", (string)unknown["error"]);

            // A known tool that fails puts its message under result.error, while the executor's
            // own errors above (empty or unknown type) sit in the top-level error field.
            var toolError = Execute("manage_platform", "{\"action\":\"fly\"}");
            Assert.Equal("error", (string)toolError["status"]);
            Assert.Contains("Unknown action: 'fly'", (string)toolError["result"]["error"]);
        }

        /// <summary>Sends one request and ticks the editor loop until the answer arrives.</summary>
        private static JObject Roundtrip(NetworkStream stream, string request)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(request);
            stream.Write(bytes, 0, bytes.Length);
            var clock = Stopwatch.StartNew();
            // Waits at most ten seconds for the first bytes of the answer, ticking the editor loop
            // and sleeping 5 ms between checks.
            while (!stream.DataAvailable && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                EditorHost.Tick();
                System.Threading.Thread.Sleep(5);
            }
            var buffer = new byte[65536];
            // Only one Read is made, so the answer is parsed from whatever bytes that call
            // returns, up to 64 KB.
            return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
        }

        [Fact]
        public void Server_AnswersPingJsonCommandsAndInvalidJsonOnLoopback()
        {
            McpBridgeServer.Start();
            Assert.True(McpBridgeServer.IsRunning);
            using var client = new TcpClient("127.0.0.1", McpBridgeServer.Port);
            var stream = client.GetStream();

            // Plain "ping" is sent as bare text rather than JSON and is still answered with pong.
            Assert.Equal("pong", (string)Roundtrip(stream, "ping")["result"]["message"]);

            var platform = Roundtrip(stream, "{\"type\":\"manage_platform\",\"params\":{\"action\":\"get_current\"}}");
            Assert.Equal("success", (string)platform["status"]);
            Assert.Equal(EditorUserBuildSettings.activeBuildTarget.ToString(), (string)platform["result"]["data"]["platform"]);

            // A command longer than one 8 KB read is run once, whole.
            var large = Roundtrip(stream, "{\"type\":\"manage_playerprefs\",\"params\":{\"action\":\"write_key\",\"key\":\"tcp_large\",\"value\":\"" + new string('x', 20000) + "\",\"valueType\":\"string\"}}");
            Assert.Equal("success", (string)large["status"]);

            var invalid = Roundtrip(stream, "not json at all");
            Assert.Equal("error", (string)invalid["status"]);
            Assert.Equal("Invalid JSON format", (string)invalid["error"]);
        }

        [Fact]
        public void Server_TakesTheNextPortWhenTheFirstIsBusy()
        {
            // The lowest free port of the range is taken here, so the server must go on to a higher one.
            TcpListener busy = null;
            // Scans upward from BasePort and keeps the first port it can bind; a SocketException
            // means that port is taken, so the loop tries the next one.
            for (int port = McpBridgeServer.BasePort; busy == null; port++)
            {
                try { busy = new TcpListener(IPAddress.Loopback, port); busy.Start(); } catch (SocketException) { busy = null; }
            }
            try
            {
                McpBridgeServer.Start();
                Assert.True(McpBridgeServer.IsRunning);
                // The server must have skipped the port held here and settled above it.
                Assert.True(McpBridgeServer.CurrentPort > ((IPEndPoint)busy.LocalEndpoint).Port);
            }
            finally
            {
                busy.Stop();
            }
        }
    }
}
