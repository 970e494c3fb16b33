using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using UnityEditor;
using Newtonsoft.Json;
using NetMQ;
using NetMQ.Sockets;
using System.Threading;
using System.Text;
using ZalveLia.UnityMcp.Editor.Models;
using ZalveLia.UnityMcp.Editor.Tools;
using ZalveLia.UnityMcp.Editor.Utils;
using Newtonsoft.Json.Linq;

namespace ZalveLia.UnityMcp.Editor
{
	/// <summary>
	/// A static class that handles the connection to the local ZalveLia MCP Bridge Service
	/// using ZeroMQ (ZMQ) for IPC.
	/// </summary>
	public static class McpZeroMqHubConnector
	{

		/// <summary>
		/// Failed means one full scan of the port range found no hub; the next connection tick
		/// starts a new scan from offset zero.
		/// </summary>
		public enum ZmqState
		{
			Disconnected,
			Connecting,
			Authenticating,
			Registering,
			Connected,
			Failed
		}

		/// <summary>
		/// Written from the poller thread and from the editor thread in Stop, with no lock.
		/// </summary>
		public static ZmqState State { get; private set; } = ZmqState.Disconnected;
		private const int HubBasePort = 5555;
		/// <summary>
		/// Ports tried are HubBasePort plus offset 0 to 10, so 5555 up to and including 5565.
		/// </summary>
		private const int HubPortRange = 11; // 5555 to 5565
		private const string AuthToken = "YOUR_HUB_AUTH_TOKEN";
		private static string _serverName;
		private static string _localPath;
		private const string ServerNamePrefix = "cm-unity-editor-";
		private const double HeartbeatIntervalSeconds = 5.0;
		/// <summary>
		/// The pong timer fires this long after a heartbeat is sent; if no pong has arrived by
		/// then, the link is treated as lost.
		/// </summary>
		private const double HeartbeatTimeoutSeconds = 2.0;
		private const double ConnectionAttemptIntervalSeconds = 2.0;
		private const double PollerThreadJoinTimeoutSeconds = 2.0;
		private const int ResponseSendTimeoutMilliseconds = 100;
		private const double MessageSendTimeoutSeconds = 1.0;
		private const int TcpKeepaliveIdleSeconds = 10;
		private const int TcpKeepaliveIntervalSeconds = 1;
		private const int PortCheckTimeoutMilliseconds = 200;
		private const int DisconnectFlushWaitMilliseconds = 100;
		private const int LingerMilliseconds = 200;
		private static DealerSocket _dealerSocket;
		private static NetMQPoller _poller;
		private static NetMQTimer _connectionTimer;
		private static NetMQTimer _heartbeatTimer;
		private static NetMQTimer _pongTimer;
		private static Thread _pollerThread;
		private static int _currentPortOffset = 0;
		private static string _currentEndpoint = null;
		/// <summary>
		/// Filled on the poller thread and drained on the editor main loop by ProcessCommands, so
		/// tool calls always run on the editor thread.
		/// </summary>
		private static readonly ConcurrentQueue<ZmqResponse> CommandQueue = new ConcurrentQueue<ZmqResponse>();

		/// <summary>
		/// While true, heartbeats are skipped, so a long tool call does not cause a pong timeout.
		/// </summary>
		private static bool _isProcessingCommand = false;
		private static bool _waitingForPong = false;
		/// <summary>
		/// Replies are queued here so only the poller thread writes to the dealer socket;
		/// OnResponseReady drains it there.
		/// </summary>
		private static NetMQQueue<NetMQMessage> _responseQueue;

		public static bool IsConnected => State == ZmqState.Connected;
		public static bool IsAttemptingConnection => State == ZmqState.Connecting || State == ZmqState.Authenticating || State == ZmqState.Registering;

		// Message structure received from the bridge service
		public class ZmqResponse
		{
			[JsonProperty("command")]
			public string Command { get; set; }

			[JsonProperty("request_id")]
			public string RequestId { get; set; }

			[JsonProperty("payload")]
			public JObject Payload { get; set; }

			[JsonProperty("status")]
			public string Status { get; set; }

			[JsonProperty("error")]
			public string Error { get; set; }

		}

		private class ZmqRequest
		{
			[JsonProperty("command")]
			public string Command { get; set; }
			[JsonProperty("payload")]
			public object Payload { get; set; }
		}

		/// <summary>
		/// Starts the ZMQ poller thread that scans the hub's ports, authenticates, registers and
		/// heartbeats; tool calls run on the editor loop through ProcessCommands.
		/// </summary>
		public static void Start()
		{
			if (_poller != null || _pollerThread != null)
			{
				return; // Already running
			}

			// The project folder is the parent of Assets; its hash gives each project its own
			// server id.
			_localPath = System.IO.Path.GetDirectoryName(UnityEngine.Application.dataPath);
			string projectHash = BitConverter.ToString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(_localPath)));
			_serverName = ServerNamePrefix + projectHash.Replace("-", "").Substring(0, 8).ToLowerInvariant();

			_poller = new NetMQPoller();
			_responseQueue = new NetMQQueue<NetMQMessage>();
			_responseQueue.ReceiveReady += OnResponseReady;
			_poller.Add(_responseQueue);

			_connectionTimer = new NetMQTimer(TimeSpan.FromSeconds(ConnectionAttemptIntervalSeconds));
			_connectionTimer.Elapsed += (sender, e) => TryConnectNext();
			_heartbeatTimer = new NetMQTimer(TimeSpan.FromSeconds(HeartbeatIntervalSeconds));
			_heartbeatTimer.Elapsed += (sender, e) => SendHeartbeat();
			_pongTimer = new NetMQTimer(TimeSpan.FromSeconds(HeartbeatTimeoutSeconds)) { Enable = false };
			_pongTimer.Elapsed += OnPongTimeout;
			_poller.Add(_connectionTimer);
			_poller.Add(_heartbeatTimer);
			_poller.Add(_pongTimer);

			_currentPortOffset = 0;
			_waitingForPong = false;
			State = ZmqState.Connecting;
			_pollerThread = new Thread(_poller.Run) { IsBackground = true, Name = "CM Hub Poller" };
			_pollerThread.Start();

			EditorApplication.update += ProcessCommands;
			CustomLogger.Log($"CM Hub Connector started as {_serverName}.");
		}

		/// <summary>
		/// Stops the ZMQ polling and disconnects from the service.
		/// This is called from the manager when the editor state changes.
		/// </summary>
		public static void Stop()
		{
			// Nothing to stop when neither the poller nor its thread was created, so repeated
			// calls are harmless.
			if (_poller == null && _pollerThread == null)
			{
				return; // Not running
			}

			EditorApplication.update -= ProcessCommands;

			// Allows sending a disconnect message to the server, from
			// within the poller thread, before the dealer socket is disposed.
			if (_poller != null && _poller.IsRunning)
			{
				// The disconnect message is only queued when registration finished, because the
				// hub only knows a registered client.
				if (State == ZmqState.Connected && _dealerSocket != null && _responseQueue != null)
				{
					var disconnectRequest = new ZmqRequest
					{
						Command = "disconnect",
						Payload = new { }
					};

					string jsonMessage = JsonConvert.SerializeObject(disconnectRequest);
					var message = new NetMQMessage();
					message.Append(jsonMessage);

					_responseQueue.Enqueue(message);

					CustomLogger.LogDev("CM Hub: Queued disconnect message.");

					// Minimal wait for the disconnect message to be flushed.
					Thread.Sleep(DisconnectFlushWaitMilliseconds);
				}

				// Stopping the poller ends the thread that owns the socket; the socket is disposed
				// only after the join below, so it is never used while being disposed.
				_poller.Stop();
			}

			if (_pollerThread != null)
			{
				// A thread that ignores the timeout is dropped anyway; disposal below still goes
				// ahead.
				if (!_pollerThread.Join(TimeSpan.FromSeconds(PollerThreadJoinTimeoutSeconds)))
				{
					CustomLogger.LogDevWarning(
						$"CM Hub: Poller thread did not terminate within the {PollerThreadJoinTimeoutSeconds}-second timeout.");
				}

				_pollerThread = null;
			}

			if (_dealerSocket != null)
			{
				_dealerSocket.ReceiveReady -= OnMessageReceived;
				_dealerSocket.Dispose();
			}

			_responseQueue?.Dispose();
			_poller?.Dispose();

			// Cleanup(false) does not block waiting for pending messages to go out.
			NetMQConfig.Cleanup(false);

			_poller = null;
			_dealerSocket = null;
			_responseQueue = null;
			_pongTimer = null;
			_heartbeatTimer = null;
			_connectionTimer = null;
			State = ZmqState.Disconnected;
			CustomLogger.Log("CM Hub Connector stopped.");
		}

		/// <summary>
		/// A plain TCP connect with a timeout, so a closed port costs at most 200 ms instead of a
		/// ZeroMQ connect that would keep retrying in the background.
		/// </summary>
		private static bool IsPortOpen(string host, int port, TimeSpan timeout)
		{
			using (TcpClient tcp = new TcpClient())
			{
				try
				{
					var asyncResult = tcp.BeginConnect(host, port, null, null);
					bool success = asyncResult.AsyncWaitHandle.WaitOne(timeout);
					if (success)
					{
						// EndConnect raises if the connect completed with an error, which the
						// catch turns into false.
						tcp.EndConnect(asyncResult);
					}
					return success;
				}
				catch
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Runs once per connection-timer tick and moves through at most one port per call.
		/// </summary>
		private static void TryConnectNext()
		{
			// Any state other than Connected means an attempt is still in progress or has stalled,
			// so the old socket is always thrown away first.
			if (State == ZmqState.Connected)
			{
				return;
			}

			// Cleanup previous connection attempt if it exists
			if (_dealerSocket != null)
			{
				_dealerSocket.ReceiveReady -= OnMessageReceived;
				_poller.Remove(_dealerSocket);
				_dealerSocket.Dispose();
				_dealerSocket = null;
			}

			// Handle timeout case: Service port is open, but auth/registration failed.
			if (State == ZmqState.Authenticating || State == ZmqState.Registering)
			{
				CustomLogger.LogDev($"CM Hub: Timeout on {_currentEndpoint}. Trying next port.");
				_currentPortOffset++;
				State = ZmqState.Connecting; // Move to next port scan
			}

			_waitingForPong = false;
			if (_pongTimer != null)
			{
				_pongTimer.Enable = false;
			}

			// After the last port, one tick is spent in Failed with the offset reset; the
			// following tick scans again from 5555.
			if (_currentPortOffset >= HubPortRange)
			{
				if (State != ZmqState.Failed)
				{
					CustomLogger.LogDev("CM Hub: All connection attempts failed. Will retry periodically.");
					State = ZmqState.Failed;
				}
				_currentPortOffset = 0; // Reset for the next round of attempts
				return;
			}

			// If we land here, we are in the 'Connecting' state and ready to scan the next port.
			if (State == ZmqState.Failed) {
				State = ZmqState.Connecting;
			}

			int portToTry = HubBasePort + _currentPortOffset;

			// Fast check if port is open before letting ZMQ handle the connection.
			if (!IsPortOpen("127.0.0.1", portToTry, TimeSpan.FromMilliseconds(PortCheckTimeoutMilliseconds)))
			{
				CustomLogger.LogDev($"CM Hub: Port {portToTry} is closed. Skipping.");
				_currentPortOffset++; // Port is closed, try next immediately.
				// Let the next timer tick handle the connection attempt.
				return;
			}

			CustomLogger.LogDev($"CM Hub: Port {portToTry} is open. Attempting to connect.");

			_dealerSocket = new DealerSocket();
			// A fresh random identity per attempt, so the hub's ROUTER socket does not confuse
			// this socket with an earlier one.
			_dealerSocket.Options.Identity = Encoding.UTF8.GetBytes(Guid.NewGuid().ToString());
			// With delayed attach, sends fail instead of queueing until the TCP link exists, so
			// TrySendMessage reports a dead peer.
			_dealerSocket.Options.DelayAttachOnConnect = true;
			// Closing discards unsent messages after 200 ms instead of blocking the close
			// indefinitely.
			_dealerSocket.Options.Linger = TimeSpan.FromMilliseconds(LingerMilliseconds);

			_dealerSocket.Options.TcpKeepalive = true;
			// Keepalive probes after 10 idle seconds, then every second, let the OS notice a hub
			// that went away without closing the link.
			_dealerSocket.Options.TcpKeepaliveIdle = TimeSpan.FromSeconds(TcpKeepaliveIdleSeconds);
			_dealerSocket.Options.TcpKeepaliveInterval = TimeSpan.FromSeconds(TcpKeepaliveIntervalSeconds);

			_dealerSocket.ReceiveReady += OnMessageReceived;
			_poller.Add(_dealerSocket);

			_currentEndpoint = $"tcp://127.0.0.1:{portToTry}";
			try
			{
				_dealerSocket.Connect(_currentEndpoint);
				State = ZmqState.Authenticating;
				CustomLogger.LogDev($"CM Hub: Attempting to authenticate on {_currentEndpoint}...");

				// After connecting, send the authentication handshake.
				SendAuthentication();
			}
			catch (Exception e)
			{
				// Catch potential synchronous errors from ZMQ.
				CustomLogger.LogDev($"CM Hub: Connection to {_currentEndpoint} failed synchronously: {e.Message}");
				// The socket stays in place; the next tick disposes it before moving to the
				// following port.
				_currentPortOffset++;
			}
		}

		private static void SendAuthentication()
		{
			var payload = new { token = AuthToken };
			var authRequest = new ZmqRequest { Command = "authenticate", Payload = payload };
			string jsonMessage = JsonConvert.SerializeObject(authRequest);

			if (!TrySendMessage(jsonMessage))
			{
				CustomLogger.LogDev($"CM Hub: Failed to send authentication to {_currentEndpoint}. Advancing to next port.");
				// Advance to next port and rely on timeout to reconnect.
				_currentPortOffset++;
				// Leaving Authenticating means the next tick will not add a second offset
				// increment for the same port.
				State = ZmqState.Connecting;
			}
		}

		private static void SendRegistration()
		{
			// The full tool list goes to the hub in the register payload.
			var tools = McpToolRegistry.GetTools();

			var registrationRequest = new ZmqRequest
			{
				Command = "register",
				Payload = new
				{
					server_id = _serverName,
					local_path = _localPath,
					description = "ZalveLia - Advanced Unity MCP",
					tools = tools
				}
			};
			string jsonMessage = JsonConvert.SerializeObject(registrationRequest);

			if (TrySendMessage(jsonMessage))
			{
				CustomLogger.Log("CM Hub: Sent registration request.");
			}
			else
			{
				CustomLogger.LogWarning("CM Hub: Failed to send registration, connection might be lost.");
				// We are now stuck in Registering, waiting for a reply that will never come.
				// Initiate a full reconnect.
				InitiateReconnect();
			}
		}

		private static void SendHeartbeat()
		{
			// At most one heartbeat is in flight at a time.
			if (State != ZmqState.Connected || _isProcessingCommand || _waitingForPong) return;

			string jsonMessage = JsonConvert.SerializeObject(new ZmqRequest { Command = "heartbeat", Payload = new { } });

			if (TrySendMessage(jsonMessage))
			{
				_waitingForPong = true;
				_pongTimer.Enable = true;
				CustomLogger.LogDev("CM Hub: Sent heartbeat, waiting for pong...");
			}
			else
			{
				CustomLogger.LogWarning("CM Hub: Failed to send heartbeat, connection might be lost.");
				InitiateReconnect();
			}
		}

		private static void OnPongTimeout(object sender, NetMQTimerEventArgs e)
		{
			_pongTimer.Enable = false;
			// The timer may fire once more after a pong has cleared the flag; that tick does
			// nothing.
			if (!_waitingForPong) return;

			_waitingForPong = false;
			CustomLogger.LogWarning($"CM Hub: Connection timed out. No pong received for over {HeartbeatTimeoutSeconds} seconds.");
			InitiateReconnect();
		}

		private static void InitiateReconnect()
		{
			// Only a live or registering link triggers a reset; during authentication the timer
			// timeout path handles failure.
			if (State != ZmqState.Connected && State != ZmqState.Registering)
			{
				return; // Don't try to reconnect if we're already trying
			}

			CustomLogger.LogWarning($"CM Hub: Connection to {_currentEndpoint} lost. Reconnecting...");

			// Disconnect the socket to clear any lingering connection state
			if (_dealerSocket != null)
			{
				_dealerSocket.Disconnect(_currentEndpoint);
			}

			// Set the state to Connecting. The connection timer will start the reconnect process.
			State = ZmqState.Connecting;
			// A lost hub may come back on any port, so the scan starts from the lowest one again.
			_currentPortOffset = 0; // Reset port scan

			// Stop the pong timer until we are reconnected
			_waitingForPong = false;
			if (_pongTimer != null) _pongTimer.Enable = false;
		}

		private static void OnResponseReady(object sender, NetMQQueueEventArgs<NetMQMessage> e)
		{
			// TimeSpan.Zero makes each dequeue non-blocking, so the poller thread is never
			// stalled; a reply that cannot be sent within 100 ms, or while no hub socket is open
			// (between reconnect attempts), is dropped.
			while (e.Queue.TryDequeue(out NetMQMessage message, TimeSpan.Zero))
			{
				_dealerSocket?.TrySendMultipartMessage(TimeSpan.FromMilliseconds(ResponseSendTimeoutMilliseconds), message);
			}
		}

		private static void OnMessageReceived(object sender, NetMQSocketEventArgs e)
		{
			var messageParts = e.Socket.ReceiveMultipartMessage();
			// The hub's replies are single-frame JSON; anything else is ignored.
			if (messageParts.FrameCount != 1)
			{
				CustomLogger.LogDevWarning($"CM Hub: Received unexpected multipart message with {messageParts.FrameCount} parts. Ignoring.");
				return;
			}

			string messageJson = messageParts[0].ConvertToString();

			// First, properly deserialize the response message; one that is not JSON, or whose
			// fields have other types, is dropped here, since a throw would end the poller thread.
			ZmqResponse response;
			try
			{
				response = JsonConvert.DeserializeObject<ZmqResponse>(messageJson);
			}
			catch (JsonException)
			{
				CustomLogger.LogDevError($"CM Hub: Received unreadable message: {messageJson}");
				return;
			}

			// Handle protocol-level errors (like authentication/registration) that don't match the ZmqResponse structure
			if (response == null)
			{
				try
				{
					var jObject = JObject.Parse(messageJson);
					response = new ZmqResponse
					{
						Status = jObject["status"]?.ToString(),
						Error = jObject["error"]?.ToString() ?? jObject["message"]?.ToString()
					};
				}
				catch (JsonReaderException)
				{
					CustomLogger.LogDevError($"CM Hub: Received non-JSON message: {messageJson}");
					return;
				}
			}

			// The server now sends a direct response. Handle it based on the current client state.
			if (State == ZmqState.Authenticating)
			{
				if (response.Status == "success")
				{
					CustomLogger.Log("CM Hub: Authentication successful.");
					State = ZmqState.Registering;
					// After successful authentication, trigger our own registration.
					SendRegistration();
				}
				else
				{
					CustomLogger.LogDevError($"CM Hub: Authentication failed: {response.Error}. Trying next port.");
					_currentPortOffset++;
					State = ZmqState.Connecting; // Scan next port.
				}
			}
			else if (State == ZmqState.Registering)
			{
				if (response.Status == "success")
				{
					CustomLogger.Log("CM Hub: Registration successful. Connection is live.");
					State = ZmqState.Connected;
					// Offset zero means a later lost link scans again from 5555.
					_currentPortOffset = 0; // Resetting current port offset. 
					// Disable heartbeat and pong temporarily, just to make sure everything is clean.
					_waitingForPong = false;
					// The pong timer is switched off here, so no stale timeout from an earlier
					// link can tear down the new one.
					_pongTimer.Enable = false;
				}
				else
				{
					CustomLogger.LogDevError($"CM Hub: Registration failed: {response.Error}. Trying next port.");
					_currentPortOffset++;
					State = ZmqState.Connecting; // Scan next port.
				}
			}
			else if (State == ZmqState.Connected)
			{
				// Handle connected state messages
				if (response.Command == "invoke_tool")
				{
					// Handle command invocation
					CustomLogger.LogDev("CM Hub: Received command: " + messageJson);
					CommandQueue.Enqueue(response);
				}
				else if (response.Command == null)
				{
					// A pong (heartbeat response) has no command field.
					if (response.Status == "success")
					{
						if (_waitingForPong)
						{
							_waitingForPong = false;
							_pongTimer.Enable = false;
							CustomLogger.LogDev("CM Hub: Received pong.");
						}
						else
						{
							CustomLogger.LogDevWarning($"CM Hub: Received unexpected pong: {messageJson}");
						}
					}
					else
					{
						// An error response to a heartbeat indicates a problem. Reconnect.
						CustomLogger.LogWarning($"CM Hub: Received error response for heartbeat: {response.Error}. Reconnecting.");
						InitiateReconnect();
					}
				}
				else
				{
					CustomLogger.LogDevWarning($"CM Hub: Received unexpected message in Connected state: {messageJson}");
				}
			}
		}

		private static void ProcessCommands()
		{
			// Runs on the editor update loop; every command queued so far is handled in one frame.
			while (CommandQueue.TryDequeue(out var command))
			{
				_isProcessingCommand = true;
				try
				{
					var toolName = command.Payload?["tool_name"]?.ToString();
					var args = command.Payload?["args"] as JObject;

					// A missing args object is passed as an empty one, so tools always get a
					// non-null parameter object.
					var result = McpCommandExecutor.ExecuteCommand(new Command { type = toolName, @params = args ?? new JObject() });

					var resultJson = JsonConvert.DeserializeObject<JObject>(result);
					object payload;
					// Any result whose status is not success, including unparsable output, is
					// reported to the hub as an error.
					if (resultJson?["status"]?.ToString() == "success")
					{
						// The request id goes back in the type field, so the hub can match the
						// result to its request.
						payload = new
						{
							type = command.RequestId,
							result = resultJson["result"]
						};
					}
					else
					{
						payload = new
						{
							type = command.RequestId,
							error = resultJson?["error"]?.ToString() ?? resultJson?["result"]?["error"]?.ToString() ?? "An unknown error occurred."
						};
					}

					// Send the result together with the request id.
					var requestResponse = new ZmqRequest { Command = "tool_invocation_result", Payload = payload };
					string responseJson = JsonConvert.SerializeObject(requestResponse);
					CustomLogger.LogDev($"CM Hub: Sending response: {responseJson}");

					var message = new NetMQMessage();
					message.Append(responseJson);
					// Enqueuing wakes the poller, which sends the message from its own thread.
					_responseQueue.Enqueue(message);
				}
				catch (Exception e)
				{
					// Send the error message back to the server.
					CustomLogger.LogError($"Error processing CM command: {e.Message}\n{e.StackTrace}");
					var errorResponse = new { type = command.RequestId, error = e.Message };
					string errorResponseJson = JsonConvert.SerializeObject(new ZmqRequest { Command = "tool_invocation_result", Payload = errorResponse });
					CustomLogger.LogDev($"CM Hub: Sending error response: {errorResponseJson}");
					var message = new NetMQMessage();
					message.Append(errorResponseJson);
					_responseQueue.Enqueue(message);
				}
				finally
				{
					_isProcessingCommand = false;
				}
			}
		}

		private static bool TrySendMessage(string json)
		{
			var message = new NetMQMessage();
			message.Append(json);
			// Sending blocks the caller for at most one second, then reports failure.
			return _dealerSocket.TrySendMultipartMessage(TimeSpan.FromSeconds(MessageSendTimeoutSeconds), message);
		}
	}
}
