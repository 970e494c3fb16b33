using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NetMQ;
using NetMQ.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEditor;
using Xunit;
using ZalveLia.UnityMcp.Editor;
using ZalveLia.UnityMcp.Editor.Tools;

namespace McpBridge.Tests
{
    /// <summary>
    /// The ZeroMQ hub connector against a RouterSocket that plays the hub on the first ports of the
    /// scanned range. The connector tries a port every 2 s and heartbeats every 5 s, so the hubs
    /// are bound before Start and each test waits for as few of those ticks as it can.
    /// </summary>
    public class HubConnectorTests : IDisposable
    {
        private readonly List<TestHub> _hubs = new List<TestHub>();

        public HubConnectorTests()
        {
            McpZeroMqHubConnector.Stop();
        }

        public void Dispose()
        {
            // The hubs go before the connector: its Stop ends NetMQ's context, which would
            // otherwise leave their ports bound.
            _hubs.ForEach(hub => hub.Dispose());
            McpZeroMqHubConnector.Stop();
        }

        [Fact]
        public void RegistersRunsToolCallsOnTheEditorLoopAndSendsDisconnectOnStop()
        {
            var hub = Hub(5555);
            McpZeroMqHubConnector.Start();

            var register = Connect(hub)["payload"];
            Assert.StartsWith("cm-unity-editor-", (string)register["server_id"]);
            Assert.Equal(Directory.GetCurrentDirectory(), (string)register["local_path"]);
            Assert.Equal(McpToolRegistry.GetTools().Select(tool => tool.Name), register["tools"].Select(tool => (string)tool["name"]));

            // Messages that cannot be read are dropped, and the calls after them still run.
            hub.Send("not json");
            hub.Send(new { command = "invoke_tool", request_id = "req-0", payload = "not an object" });
            hub.Send(Invoke("req-1", new { action = "exists_key", key = "hub_test_key" }));
            hub.Send(Invoke("req-2", new { action = "read_key", key = "hub_test_key" }));
            Assert.Null(hub.Receive("tool_invocation_result", 0.3, tick: false));
            var result = hub.Receive("tool_invocation_result")["payload"];
            Assert.Equal("req-1", (string)result["type"]);
            Assert.False((bool)result["result"]["data"]["exists"]);
            var error = hub.Receive("tool_invocation_result")["payload"];
            Assert.Equal("req-2", (string)error["type"]);
            Assert.Equal("Key 'hub_test_key' does not exist", (string)error["error"]);

            var stopping = new Thread(McpZeroMqHubConnector.Stop);
            stopping.Start();
            Assert.NotNull(hub.Receive("disconnect", 2, tick: false));
            hub.Dispose();
            stopping.Join();
            Assert.Equal(McpZeroMqHubConnector.ZmqState.Disconnected, McpZeroMqHubConnector.State);
        }

        [Fact]
        public void ResultOfACallThatOutlivedTheHubIsDropped()
        {
            var hub = Hub(5555);
            McpZeroMqHubConnector.Start();
            Connect(hub);

            // The call waits for the editor loop while the hub stops answering and goes away; once a
            // connection tick has thrown the socket away, the result has nowhere to go.
            hub.Send(Invoke("req-1", new { action = "exists_key", key = "hub_test_key" }));
            Assert.NotNull(hub.Receive("heartbeat", tick: false));
            hub.Dispose();
            Assert.True(WaitFor(() => !McpZeroMqHubConnector.IsConnected, 3));
            Thread.Sleep(2500);
            EditorHost.Tick();
            // The poller thread takes the result from the queue meanwhile; a throw there ends the process.
            Thread.Sleep(500);
            Assert.False(McpZeroMqHubConnector.IsConnected);
        }

        [Fact]
        public void WrongTokenMovesOnToTheNextPort()
        {
            var refusing = Hub(5555);
            var hub = Hub(5556);
            McpZeroMqHubConnector.Start();

            Assert.NotNull(refusing.Receive("authenticate"));
            refusing.Send(new { status = "error", error = "Invalid token" });
            Connect(hub);
        }

        [Fact]
        public void HubThatStopsAnsweringHeartbeatsIsDroppedAndFoundAgain()
        {
            var hub = Hub(5555);
            McpZeroMqHubConnector.Start();
            Connect(hub);

            Assert.NotNull(hub.Receive("heartbeat"));
            Assert.True(WaitFor(() => !McpZeroMqHubConnector.IsConnected, 3));
            Connect(hub);
        }

        private TestHub Hub(int port)
        {
            var hub = new TestHub(port);
            _hubs.Add(hub);
            return hub;
        }

        /// <summary>
        /// Answers the connector's authenticate and register with success and waits until it is connected.
        /// </summary>
        private static JObject Connect(TestHub hub)
        {
            Assert.NotNull(hub.Receive("authenticate"));
            hub.Send(new { status = "success" });
            var register = hub.Receive("register");
            Assert.NotNull(register);
            hub.Send(new { status = "success" });
            Assert.True(WaitFor(() => McpZeroMqHubConnector.IsConnected, 2));
            return register;
        }

        private static object Invoke(string requestId, object args)
        {
            return new { command = "invoke_tool", request_id = requestId, payload = new { tool_name = "manage_playerprefs", args } };
        }

        private static bool WaitFor(Func<bool> condition, double seconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }
            return condition();
        }

        private sealed class TestHub : IDisposable
        {
            private readonly RouterSocket _router = new RouterSocket();
            private byte[] _client;

            public TestHub(int port)
            {
                // A port given up by the previous test is freed by NetMQ a few milliseconds later.
                var deadline = DateTime.UtcNow.AddSeconds(1);
                while (true)
                {
                    try
                    {
                        _router.Bind($"tcp://127.0.0.1:{port}");
                        return;
                    }
                    catch (AddressAlreadyInUseException) when (DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(20);
                    }
                }
            }

            /// <summary>
            /// The next message carrying this command (others are skipped), or null after the
            /// timeout; the editor loop ticks meanwhile unless told not to.
            /// </summary>
            public JObject Receive(string command, double seconds = 5, bool tick = true)
            {
                var deadline = DateTime.UtcNow.AddSeconds(seconds);
                while (DateTime.UtcNow < deadline)
                {
                    if (tick)
                    {
                        EditorHost.Tick();
                    }
                    NetMQMessage message = null;
                    if (_router.TryReceiveMultipartMessage(TimeSpan.FromMilliseconds(20), ref message))
                    {
                        _client = message[0].ToByteArray();
                        var json = JObject.Parse(message.Last.ConvertToString());
                        if ((string)json["command"] == command)
                        {
                            return json;
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Sends to the connector that sent the last message; a string goes as it is.
            /// </summary>
            public void Send(object message)
            {
                _router.SendMoreFrame(_client).SendFrame(message as string ?? JsonConvert.SerializeObject(message));
            }

            public void Dispose()
            {
                _router.Dispose();
            }
        }
    }
}
