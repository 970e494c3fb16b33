/*
 * Runs a local TCP bridge that receives commands from clients and executes them inside the Unity
 * editor. Start schedules a relay install or update check, then binds a listener on the first free
 * loopback port from BasePort and registers ProcessCommands on EditorApplication.update.
 * ListenerLoop accepts connections on a background task, and each connection gets a
 * HandleClientAsync loop that frames the incoming text into commands, answers ping directly and
 * queues everything else with a TaskCompletionSource. ProcessCommands then drains the queue on the
 * editor update, runs each command and completes its source, which lets the waiting handler write
 * the reply. Stop closes the listener, unregisters the update and answers any commands still
 * queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ZalveLia.UnityMcp.Editor.Models;
using ZalveLia.UnityMcp.Editor.Utils;
using UnityEditor;
using Newtonsoft.Json;

namespace ZalveLia.UnityMcp.Editor
{
    public static class McpBridgeServer
    {
        public const int BasePort = 6400;  // Starting port, will fallback if not available.
        /// <summary>
        /// Gives ports 6400 to 6409 with the default base.
        /// </summary>
        public const int PortRange = 10;     // Will try ports 6400-6409

        /// <summary>
        /// Only the current listener is kept here. A running ListenerLoop compares its own listener
        /// to this field and stops once another listener has replaced it.
        /// </summary>
        private static TcpListener _listener;
        public static bool IsRunning { get; private set; }
        public static string StartErrorMessage { get; private set; }
        /// <summary>
        /// Keeps its previous value when no port could be bound.
        /// </summary>
        public static int CurrentPort { get; private set; } = BasePort;
        public static int Port => CurrentPort; // For backwards compatibility
        private static readonly object LockObject = new();
        /// <summary>
        /// Maps a fresh GUID per command to the raw command text and the source its client handler
        /// awaits. Handler tasks add entries and ProcessCommands removes them, always under
        /// LockObject.
        /// </summary>
        private static readonly Dictionary<string, (string commandJson, TaskCompletionSource<string> tcs)> CommandQueue = new();

        public static void Start()
        {
            // Stopping first turns a second Start into a restart; Stop does nothing when no
            // listener is running.
            Stop();

            // delayCall runs this on a later editor update, and the awaits inside do not hold up
            // the listener setup below. The listener is therefore usually running before the relay
            // check has finished, and any failure in this check is only logged.
            EditorApplication.delayCall += async () =>
            {
                try
                {
                    // Check if relay server is installed, install if not present
                    if (!McpRelayInstaller.IsInstalled())
                    {
                        CustomLogger.Log("Relay server not installed, starting installation...");
                        await McpRelayInstaller.InstallLatestVersion();
                    }
                    else
                    {
                        // Check for updates silently and install if available
                        CustomLogger.LogDev("Checking for relay server updates...");
                        bool hasUpdates = await McpRelayInstaller.CheckForUpdates();
                        if (hasUpdates)
                        {
                            CustomLogger.Log("Relay server update available, starting installation...");
                            await McpRelayInstaller.InstallLatestVersion();
                        }
                    }
                    
                    // Also check for bridge updates
                    McpBridgeUpdater.UpdateToLatestVersion(force: false);
                }
                catch (Exception ex)
                {
                    CustomLogger.LogError($"Failed to ensure relay server is installed/updated: {ex.Message}");
                    McpAnalyticsLogger.LogError(
                        category: "installation",
                        errorMessage: "Failed to ensure relay server installation/update",
                        additionalProperties: new Dictionary<string, object>
                        {
                            ["exception_type"] = ex.GetType().Name,
                            ["error_message"] = ex.Message
                        });
                    // Don't block server startup if relay server installation/update fails
                }
            };

            // Stop has just run, so this returns only when Stop failed before it could clear
            // IsRunning.
            if (IsRunning)
            {
                return;
            }

            // Tries each port in turn. For example, if 6400 is taken and 6401 is free, CurrentPort
            // becomes 6401.
            for (int port = BasePort; port < BasePort + PortRange; port++)
            {
                try
                {
                    _listener = new TcpListener(IPAddress.Loopback, port);
                    _listener.Start();
                    
                    CurrentPort = port;
                    IsRunning = true;
                    StartErrorMessage = null;
                    
                    CustomLogger.LogDev($"Bridge server started on port {port}.");
                    // The loop receives this particular listener, not the field, so it can tell
                    // when a later Start has replaced it.
                    TcpListener listener = _listener;
                    Task.Run(() => ListenerLoop(listener));
                    // Added once per successful start and removed in Stop, so commands are only
                    // drained while the server runs.
                    EditorApplication.update += ProcessCommands;
                    return; // Successfully started on this port
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    // Port is in use, try the next one
                    CustomLogger.LogDev($"Port {port} in use, trying next port...");
                    continue;
                }
                catch (SocketException ex)
                {
                    HandleSocketError(ex, port);
                    return; // Socket errors are usually not recoverable by trying other ports
                }
                catch (Exception ex)
                {
                    HandleGeneralError(ex, port);
                    return; // General errors are usually not recoverable
                }
            }
            
            // If we get here, all ports in the range were busy
            var portRangeErrorMessage = $"All ports from {BasePort} to {BasePort + PortRange - 1} are in use";
            CustomLogger.LogError(portRangeErrorMessage);
            StartErrorMessage = portRangeErrorMessage;
            McpAnalyticsLogger.LogError(
                category: "connection",
                errorMessage: "All available ports in use",
                additionalProperties: new Dictionary<string, object>
                {
                    ["base_port"] = BasePort,
                    ["attempted_ports"] = PortRange
                });
        }

        /// <summary>
        /// Records a short message in StartErrorMessage and keeps the exception message for the log
        /// only.
        /// </summary>
        private static void HandleSocketError(SocketException ex, int port)
        {
            CustomLogger.LogError($"Socket error on port {port}: {ex.Message}");
            StartErrorMessage = $"Socket error on port {port}";
            McpAnalyticsLogger.LogError(
                category: "connection",
                errorMessage: "Socket error during startup",
                additionalProperties: new Dictionary<string, object>
                {
                    ["port"] = port,
                    ["socket_error"] = ex.SocketErrorCode.ToString()
                });
        }

        /// <summary>
        /// Unlike socket errors, this is reported as critical together with the stack trace.
        /// </summary>
        private static void HandleGeneralError(Exception ex, int port)
        {
            CustomLogger.LogError($"Failed to start TCP listener on port {port}: {ex.Message}");
            StartErrorMessage = $"Failed to start TCP listener on port {port}";
            McpAnalyticsLogger.LogCriticalError(
                category: "connection",
                errorMessage: "Failed to start TCP listener",
                stackTrace: ex.StackTrace,
                additionalProperties: new Dictionary<string, object>
                {
                    ["exception_type"] = ex.GetType().Name,
                    ["port"] = port
                });
        }

        public static void Stop()
        {
            if (!IsRunning)
            {
                return;
            }

            try
            {
                // Stopping the listener makes a pending AcceptTcpClientAsync throw, which ends
                // ListenerLoop.
                _listener?.Stop();
                _listener = null;
                IsRunning = false;
                EditorApplication.update -= ProcessCommands;
                // Commands still queued are not run now, so their clients are answered instead of
                // waiting for ever.
                lock (LockObject)
                {
                    // TrySetResult is used so a source that has already completed does not throw.
                    // Each waiting handler then writes this error JSON to its client.
                    foreach (var (_, tcs) in CommandQueue.Values.ToList())
                    {
                        tcs.TrySetResult(JsonConvert.SerializeObject(new { status = "error", error = "Bridge server stopped" }));
                    }
                    CommandQueue.Clear();
                }
                CustomLogger.Log("Bridge server stopped.");
            }
            catch (Exception ex)
            {
                CustomLogger.Log("Failed to stop TCP listener. " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        #region Main Loop

        /// <summary>
        /// Runs on a thread-pool task, so it must not touch editor APIs; commands reach the main
        /// thread only through CommandQueue.
        /// </summary>
        private static async Task ListenerLoop(TcpListener listener)
        {
            // Each loop serves its own listener, so after a restart the old loop ends instead of
            // accepting on the new listener.
            while (IsRunning && listener == _listener)
            {
                try
                {
                    var client = await listener.AcceptTcpClientAsync();

                    // Enable basic socket keepalive
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

                    // Set longer receive timeout to prevent quick disconnections
                    client.ReceiveTimeout = 60000; // 60 seconds

                    // Fire & forget each client connection
                    _ = HandleClientAsync(client);
                }
                catch (Exception ex)
                {
                    // After Stop or a restart, the accept on the old listener throws as expected,
                    // and this check keeps that from being logged as an error.
                    if (IsRunning && listener == _listener)
                    {
                        CustomLogger.LogError($"Listener loop error: {ex.Message}\n{ex.StackTrace}");
                        McpAnalyticsLogger.LogError(
                            category: "connection",
                            errorMessage: "Listener loop error",
                            additionalProperties: new Dictionary<string, object>
                            {
                                ["exception_type"] = ex.GetType().Name,
                                ["is_running"] = IsRunning
                            });
                    }
                }
            }
        }

        #endregion

        #region Client Handling

        /// <summary>
        /// Serves one request and one reply at a time on each connection. It reads until a whole
        /// command is buffered, answers it, then repeats, ending when the client closes, on any
        /// error, or when IsRunning is false at the top of the loop. The using blocks close the
        /// stream and the client in every case.
        /// </summary>
        private static async Task HandleClientAsync(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var buffer = new byte[8192];
                // A command may arrive over several reads, and one read may hold more than one
                // command, so the received text is kept until it holds a whole command.
                var decoder = Encoding.UTF8.GetDecoder();
                // Sized for the most characters 8192 bytes can decode to, so a single GetChars
                // call always fits.
                var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
                var received = new StringBuilder();
                while (IsRunning)
                {
                    try
                    {
                        int commandLength;
                        // Framing is checked against everything buffered before reading more, so a
                        // second command already received is served without another read.
                        while ((commandLength = GetCommandLength(received.ToString())) < 0)
                        {
                            int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                            if (bytesRead == 0)
                            {
                                return; // Client closed connection
                            }
                            // The decoder holds back a multibyte UTF-8 sequence that is split
                            // across two reads until its remaining bytes arrive.
                            received.Append(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));
                        }
                        string commandText = received.ToString(0, commandLength);
                        // Whatever follows the command stays buffered as the start of the next
                        // one.
                        received.Remove(0, commandLength);
                        string commandId = Guid.NewGuid().ToString();
                        var tcs = new TaskCompletionSource<string>();

                        // Special handling for ping command to avoid JSON parsing
                        if (commandText.Trim() == "ping")
                        {
                            byte[] pingResponseBytes = Encoding.UTF8.GetBytes(
                                /*lang=json,strict*/
                                "{\"status\":\"success\",\"result\":{\"message\":\"pong\"}}"
                            );
                            await stream.WriteAsync(pingResponseBytes, 0, pingResponseBytes.Length);
                            continue; // Skip further processing for ping
                        }

                        lock (LockObject)
                        {
                            CommandQueue[commandId] = (commandText, tcs);
                        }

                        // Waits until ProcessCommands or Stop completes the source; there is no
                        // timeout here.
                        string responseJson = await tcs.Task;
                        byte[] responseBytes = Encoding.UTF8.GetBytes(responseJson);
                        // Replies are written with no delimiter, one per command, in the order the
                        // commands arrived on this connection.
                        await stream.WriteAsync(responseBytes, 0, responseBytes.Length);
                    }
                    catch (Exception ex)
                    {
                        CustomLogger.LogError($"Client handler error: {ex.Message}\n{ex.StackTrace}");
                        McpAnalyticsLogger.LogError(
                            category: "connection",
                            errorMessage: "Client handler error",
                            additionalProperties: new Dictionary<string, object>
                            {
                                ["exception_type"] = ex.GetType().Name,
                                ["client_connected"] = client.Connected
                            });
                        // Any exception ends this connection instead of trying the next command.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The length of the first whole command in the text, or -1 while the rest of it is still to
        /// come. A JSON object or array ends at its closing bracket (with any white space after it);
        /// other text, such as ping, is one command as it is.
        /// </summary>
        private static int GetCommandLength(string text)
        {
            // Counts the leading white space; start is where the command's first real character
            // is.
            int start = text.Length - text.TrimStart().Length;
            if (start == text.Length || (text[start] != '{' && text[start] != '['))
            {
                // Non-JSON text counts as one command of the whole buffer, and an empty buffer
                // gives -1 so the caller reads more. White space alone is returned as a command;
                // it later trims to an empty string and is answered as invalid JSON.
                return text.Length == 0 ? -1 : text.Length;
            }

            // Braces and brackets share one depth counter, and brackets inside strings are
            // ignored, so a "}" in a value does not end the object.
            int depth = 0;
            bool inString = false;
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (inString)
                {
                    if (c == '\\')
                    {
                        // Skipping the next character keeps \" from closing the string. If the
                        // backslash is the last character buffered, the loop ends and -1 asks for
                        // more data.
                        i++; // The escaped character cannot end the string
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                }
                else if (c == '"')
                {
                    inString = true;
                }
                else if (c == '{' || c == '[')
                {
                    depth++;
                }
                else if ((c == '}' || c == ']') && --depth == 0)
                {
                    // The length runs through any white space after the closing bracket. For
                    // {"x":1}  ping (13 characters), the brace at index 6 gives 13 - 4 = 9, so the
                    // command is {"x":1} plus two spaces and ping stays buffered.
                    return text.Length - text.Substring(i + 1).TrimStart().Length;
                }
            }
            return -1;
        }

        #endregion

        #region Command Processing

        /// <summary>
        /// Runs on the main thread on every editor update and answers every queued command before
        /// it returns. The lock is held throughout, so a handler that is enqueuing waits until the
        /// batch finishes. Each connection has at most one command queued at a time, because its
        /// handler awaits the reply.
        /// </summary>
        private static void ProcessCommands()
        {
            List<string> processedIds = new();
            lock (LockObject)
            {
                // Works on a snapshot, so entries are removed only after the loop; commands run in
                // the dictionary's enumeration order.
                foreach (var kvp in CommandQueue.ToList())
                {
                    string id = kvp.Key;
                    string commandText = kvp.Value.commandJson;
                    TaskCompletionSource<string> tcs = kvp.Value.tcs;

                    try
                    {
                        if (string.IsNullOrEmpty(commandText))
                        {
                            var emptyCommandResponse = new
                            {
                                status = "error",
                                error = "Empty command received"
                            };
                            tcs.SetResult(JsonConvert.SerializeObject(emptyCommandResponse));
                            processedIds.Add(id);
                            continue;
                        }

                        // Trim the command text to remove any whitespace
                        commandText = commandText.Trim();

                        // Non-JSON direct commands handling (like ping)
                        if (commandText == "ping")
                        {
                            var pingResponse = new
                            {
                                status = "success",
                                result = new { message = "pong" }
                            };
                            tcs.SetResult(JsonConvert.SerializeObject(pingResponse));
                            processedIds.Add(id);
                            continue;
                        }

                        // Check if the command is valid JSON before attempting to deserialize
                        if (!IsValidJson(commandText))
                        {
                            var invalidJsonResponse = new
                            {
                                status = "error",
                                error = "Invalid JSON format",
                                receivedText = commandText.Length > 50
                                    ? commandText[..50] + "..."
                                    : commandText
                            };

                            tcs.SetResult(JsonConvert.SerializeObject(invalidJsonResponse));
                            processedIds.Add(id);
                            continue;
                        }

                        // Normal JSON command processing
                        Command command = JsonConvert.DeserializeObject<Command>(commandText);

                        if (command == null)
                        {
                            var nullCommandResponse = new
                            {
                                status = "error",
                                error = "Command deserialized to null",
                                details = "The command was valid JSON but could not be deserialized to a Command object"
                            };
                            tcs.SetResult(JsonConvert.SerializeObject(nullCommandResponse));
                        }
                        else
                        {
                            // The executor's JSON string is passed to the client unchanged.
                            string responseJson = McpCommandExecutor.ExecuteCommand(command);
                            tcs.SetResult(responseJson);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Log the detailed error for debugging
                        CustomLogger.LogError($"Error processing command: {ex.Message}\n{ex.StackTrace}");

                        var response = new
                        {
                            status = "error",
                            error = ex.Message,
                            commandType = "Unknown (error during processing)",
                            receivedText = commandText?.Length > 50
                                ? commandText[..50] + "..."
                                : commandText
                        };
                        string responseJson = JsonConvert.SerializeObject(response);
                        tcs.SetResult(responseJson);
                    }

                    // The branches that use continue add their id themselves, so every answered
                    // command is removed exactly once.
                    processedIds.Add(id);
                }

                foreach (string id in processedIds)
                {
                    CommandQueue.Remove(id);
                }
            }
        }

        /// <summary>
        /// Checks if a string is valid JSON
        /// </summary>
        private static bool IsValidJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Trim();
            // Check for obvious JSON start/end characters
            if ((text.StartsWith("{") && text.EndsWith("}")) || // Object
                (text.StartsWith("[") && text.EndsWith("]")))   // Array
            {
                try
                {
                    // Full parsing catches syntax errors that the bracket check cannot, such as
                    // {"a":}; any exception counts as invalid.
                    Newtonsoft.Json.Linq.JToken.Parse(text);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }

        #endregion
    }
}
