using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

// The tests share the editor's static state (EditorPrefs, the editor loop, the transports), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace McpBridge.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// Prefs, the relay install and client configs go to a fresh HOME, and the two web APIs point at a closed
        /// loopback port unless a test serves them itself.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("mcp-home-").FullName);
            Environment.SetEnvironmentVariable("UNITY_MCP_RELEASES_URL", "http://127.0.0.1:9/releases");
            Environment.SetEnvironmentVariable("UNITY_MCP_COMMITS_URL", "http://127.0.0.1:9/commits/main");
            // Background work (the hub connector's 200 ms port check, the bridge's clients) completes on the thread
            // pool, which tests that block their own thread could otherwise starve on a two-core machine.
            ThreadPool.SetMinThreads(8, 8);
        }
    }
}
