/*
 * Chooses and runs one of two editor transports for MCP traffic, a ZeroMQ hub connector or a TCP
 * bridge server, and keeps one Status value that mirrors the active transport. The static
 * constructor defers Initialize to EditorApplication.delayCall. Initialize forces AsyncIO's .NET
 * mode, hooks the reload, quit and update events, reads the saved ConnectionType from EditorPrefs
 * (hub by default) and starts that transport. The Switch methods stop both services before
 * starting the other and saving the choice, and the reload and quit handlers stop both and unhook
 * all three events.
 */
using UnityEditor;
using UnityEngine;
using System;
using NetMQ;
using AsyncIO;

namespace ZalveLia.UnityMcp.Editor
{
    /// <summary>
    /// The hub values are produced only in hub mode, the two fallback values only in TCP mode, and
    /// Disconnected by either mode and by ShutdownServices.
    /// </summary>
    public enum McpConnectionStatus
    {
        Disconnected,
        ConnectedToHub,
        ConnectingToHub,
        HubConnectionFailed,
        RunningFallbackServer,
        FallbackServerError
    }

    /// <summary>
    /// Saved in EditorPrefs as its int value, so reordering these members changes what a stored
    /// preference selects.
    /// </summary>
    public enum McpConnectionType
    {
        TcpServer,
        ZeroMqHub
    }

    /// <summary>
    /// InitializeOnLoad runs the static constructor when the editor loads and again after every
    /// script reload.
    /// </summary>
    [InitializeOnLoad]
    public static class McpConnectionManager
    {
        private const string ConnectionTypePrefKey = "McpConnectionManager.ConnectionType";
        public static McpConnectionStatus Status { get; private set; }
        public static McpConnectionType ConnectionType { get; private set; }

        static McpConnectionManager()
        {
            // delayCall invokes Initialize once after the inspectors next update, instead of
            // during the load step itself.
            EditorApplication.delayCall += Initialize;
        }

        private static void Initialize()
        {
            // Switches AsyncIO to its managed implementation before any hub socket can be started
            // below.
            AsyncIO.ForceDotNet.Force();
            Utils.CustomLogger.Log("MCP Connection Manager initializing...");
            
            AssemblyReloadEvents.beforeAssemblyReload += OnBeforeAssemblyReload;
            EditorApplication.quitting += OnQuitting;
            EditorApplication.update += UpdateConnectionStatus;

            // Load preference and start the selected connection type.
            ConnectionType = (McpConnectionType)EditorPrefs.GetInt(ConnectionTypePrefKey, (int)McpConnectionType.ZeroMqHub); // Default to ZeroMqHub
            
            // A stored int that matches neither member starts the TCP server, and
            // UpdateConnectionStatus's else branch then treats it as TCP.
            switch (ConnectionType)
            {
                case McpConnectionType.ZeroMqHub:
                    McpZeroMqHubConnector.Start();
                    break;
                case McpConnectionType.TcpServer:
                default:
                    McpBridgeServer.Start();
                    break;
            }
        }

        public static void SwitchToTcpServer()
        {
            // Calling this again while already on TCP is a no-op; ConnectionType and the
            // preference change only after the new server has been started.
            if (ConnectionType == McpConnectionType.TcpServer) return;

            Utils.CustomLogger.Log("Switching connection to TCP Server.");
            // Both services are stopped, not just the current one, so nothing from a half-started
            // hub stays open.
            ShutdownServices();
            McpBridgeServer.Start();

            ConnectionType = McpConnectionType.TcpServer;
            EditorPrefs.SetInt(ConnectionTypePrefKey, (int)ConnectionType);
        }

        public static void SwitchToZeroMqHub()
        {
            if (ConnectionType == McpConnectionType.ZeroMqHub) return;

            Utils.CustomLogger.Log("Switching connection to CM Hub.");
            ShutdownServices();
            McpZeroMqHubConnector.Start();

            ConnectionType = McpConnectionType.ZeroMqHub;
            EditorPrefs.SetInt(ConnectionTypePrefKey, (int)ConnectionType);
        }

        private static void OnBeforeAssemblyReload()
        {
            // This is a critical step. Ensure all sockets are closed BEFORE
            // the script assembly is unloaded from the AppDomain.
            Utils.CustomLogger.Log("MCP Connection Manager: Cleaning up before assembly reload.");
            ShutdownServices();
            
            // Unhooking matters because the static constructor runs again after the reload and
            // would otherwise add a second set of handlers.
            EditorApplication.update -= UpdateConnectionStatus;
            AssemblyReloadEvents.beforeAssemblyReload -= OnBeforeAssemblyReload;
            EditorApplication.quitting -= OnQuitting;
        }

        private static void OnQuitting()
        {
            Utils.CustomLogger.Log("MCP Connection Manager shutting down...");
            ShutdownServices();
            
            EditorApplication.update -= UpdateConnectionStatus;
            AssemblyReloadEvents.beforeAssemblyReload -= OnBeforeAssemblyReload;
            EditorApplication.quitting -= OnQuitting;
        }

        private static void ShutdownServices()
        {
            McpZeroMqHubConnector.Stop();
            McpBridgeServer.Stop();
            // The next editor update recomputes Status from whichever transport is active.
            Status = McpConnectionStatus.Disconnected;
        }

        private static void UpdateConnectionStatus()
        {
            McpConnectionStatus newStatus;

            if (ConnectionType == McpConnectionType.ZeroMqHub)
            {
                switch (McpZeroMqHubConnector.State)
                {
                    case McpZeroMqHubConnector.ZmqState.Connected:
                        newStatus = McpConnectionStatus.ConnectedToHub;
                        break;
                    case McpZeroMqHubConnector.ZmqState.Failed:
                        newStatus = McpConnectionStatus.HubConnectionFailed;
                        break;
                    case McpZeroMqHubConnector.ZmqState.Connecting:
                    case McpZeroMqHubConnector.ZmqState.Authenticating:
                    case McpZeroMqHubConnector.ZmqState.Registering:
                        newStatus = McpConnectionStatus.ConnectingToHub;
                        break;
                    case McpZeroMqHubConnector.ZmqState.Disconnected:
                    default:
                        newStatus = McpConnectionStatus.Disconnected;
                        break;
                }
            }
            else // TcpServer
            {
                // A running server outranks a stored StartErrorMessage, so an old error does not
                // hide a successful start.
                if (McpBridgeServer.IsRunning)
                {
                    newStatus = McpConnectionStatus.RunningFallbackServer;
                }
                else if (!string.IsNullOrEmpty(McpBridgeServer.StartErrorMessage))
                {
                    newStatus = McpConnectionStatus.FallbackServerError;
                }
                else
                {
                    newStatus = McpConnectionStatus.Disconnected;
                }
            }

            // Status is assigned only when the mapped value differs, once per editor update.
            if (Status != newStatus)
            {
                Status = newStatus;
            }
        }
    }
}
