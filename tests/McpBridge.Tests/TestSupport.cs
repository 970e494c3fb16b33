/*
 * Holds the shared test helpers. ToolCalls sends a command to McpCommandExecutor and asserts on
 * its status. SetupEnvironment builds an isolated home, temp and project tree and points the
 * installer and updater at an in-process HTTP server through environment variables; the server
 * returns whatever bytes tests place in its Files dictionary. TickUntil polls a condition while
 * ticking the editor.
 */
using System;
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEditor;
using Xunit;
using ZalveLia.UnityMcp.Editor;
using ZalveLia.UnityMcp.Editor.Models;

namespace McpBridge.Tests
{
    /// <summary>
    /// Runs a tool command through McpCommandExecutor as the transports do; parameters are a JSON text or an object.
    /// </summary>
    internal static class ToolCalls
    {
        /// <summary>
        /// JSON text is parsed; any other object is serialized with JObject.FromObject, which
        /// throws for a value that is not a JSON object, such as a plain number.
        /// </summary>
        public static JObject Run(string type, object @params)
        {
            var parameters = @params is string text ? JObject.Parse(text) : JObject.FromObject(@params);
            // The executor returns JSON text, which is parsed back so callers can index into the
            // response.
            return JObject.Parse(McpCommandExecutor.ExecuteCommand(new Command { type = type, @params = parameters }));
        }

        public static JToken Ok(string type, object @params)
        {
            JObject response = Run(type, @params);
            // The whole response becomes the assertion message, so an unexpected error shows its
            // details.
            Assert.True((string)response["status"] == "success", response.ToString());
            // A successful response carries its payload under result.data.
            return response["result"]["data"];
        }

        public static string Fails(string type, object @params)
        {
            JObject response = Run(type, @params);
            Assert.True((string)response["status"] == "error", response.ToString());
            // The message is taken from result.error if present, otherwise from the top-level
            // error; the cast yields null when neither exists.
            return (string)(response["result"]?["error"] ?? response["error"]);
        }
    }

    /// <summary>
    /// A temporary HOME, TMPDIR and project folder, with the releases and commits APIs served from memory on a free
    /// loopback port; the EditorPrefs keys that cache what the APIs said are cleared before and after.
    /// </summary>
    internal sealed class SetupEnvironment : IDisposable
    {
        /// <summary>
        /// Matched by index with the values set in the constructor, so the two arrays must keep the
        /// same order.
        /// </summary>
        private static readonly string[] Variables = { "HOME", "TMPDIR", "UNITY_MCP_RELEASES_URL", "UNITY_MCP_COMMITS_URL" };
        /// <summary>
        /// The EditorPrefs keys cleared around each test: cached release data, commit hashes, check
        /// times and the auto-update switch.
        /// </summary>
        private static readonly string[] CachedKeys =
        {
            "UnityMcpRelay.LatestReleaseVersion", "UnityMcpRelay.LatestReleaseVersionExpiration", "UnityMcpRelay.LastUpdateCheck",
            "UnityMcpRelay.LatestReleaseDownloadUrl.linux", "UnityMcpRelay.LatestReleaseDownloadUrlExpiration.linux",
            "UnityMcpBridge.LastPackageUpdateCheck", "UnityMcpBridge.LatestCommitHash", "UnityMcpBridge.LatestCommitHashExpiration",
            McpBridgeUpdater.AutoUpdateEnabledKey
        };

        private readonly HttpListener _server = new HttpListener();
        /// <summary>
        /// Saved before any change so Dispose can restore them; setting a variable back to null
        /// removes it again.
        /// </summary>
        private readonly string[] _previous = Array.ConvertAll(Variables, Environment.GetEnvironmentVariable);
        private readonly string _previousFolder = Directory.GetCurrentDirectory();

        /// <summary>
        /// Keyed by request path without the leading slash; a concurrent dictionary because the
        /// server loop reads it while tests write to it.
        /// </summary>
        public ConcurrentDictionary<string, byte[]> Files { get; } = new ConcurrentDictionary<string, byte[]>();
        public string Root { get; } = Directory.CreateTempSubdirectory("McpSetup-").FullName;
        public string Home => Path.Combine(Root, "home");
        public string Project => Path.Combine(Root, "project");
        public string Url { get; }

        public SetupEnvironment()
        {
            // Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can bind
            // that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _server.Prefixes.Add(Url);
            _server.Start();
            // Serve runs unawaited for the environment's lifetime and ends when Close makes
            // GetContextAsync throw.
            _ = Serve();

            // EditorPrefs keep the file under the HOME they first saw, so they are touched before HOME changes.
            ClearCache();
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(Path.Combine(Root, "tmp"));
            Directory.CreateDirectory(Path.Combine(Project, "Packages"));
            Directory.CreateDirectory(Path.Combine(Project, "Assets"));
            // The order matches Variables: HOME, TMPDIR, the releases URL and the commits URL.
            string[] values = { Home, Path.Combine(Root, "tmp"), Url + "releases", Url + "commits/main" };
            for (int i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], values[i]);
        }

        public void Dispose()
        {
            // Closed first, which ends the Serve loop before the folders go away.
            _server.Close();
            for (int i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], _previous[i]);
            Directory.SetCurrentDirectory(_previousFolder);
            // Cleared again so no cached answer from this test reaches the next one.
            ClearCache();
            Directory.Delete(Root, true);
        }

        public static void ClearCache()
        {
            foreach (string key in CachedKeys) EditorPrefs.DeleteKey(key);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // Any failure, including the one after Close, ends the loop.
                try { context = await _server.GetContextAsync(); } catch { return; }
                // AbsolutePath leaves out the query string, so a request with query parameters
                // still finds its file.
                bool found = Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out byte[] body);
                context.Response.StatusCode = found ? 200 : 404;
                // An unknown path gets a 404 with an empty body.
                if (found) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        /// <summary>Serves one release with one archive as the newest.</summary>
        public void Release(string tag, string archive, byte[] contents)
        {
            // The download URL points back at this server, where the archive is stored under its
            // own name.
            var asset = new JObject { ["name"] = archive, ["browser_download_url"] = Url + archive };
            // releases always holds a one-element array, replacing any earlier release, so the
            // most recent Release call is the newest.
            Files["releases"] = Encoding.UTF8.GetBytes(new JArray(new JObject { ["tag_name"] = tag, ["assets"] = new JArray(asset) }).ToString());
            Files[archive] = contents;
        }

        /// <summary>
        /// The commits endpoint answers with an object holding only the sha, replacing any earlier
        /// commit.
        /// </summary>
        public void Commit(string sha) => Files["commits/main"] = Encoding.UTF8.GetBytes(new JObject { ["sha"] = sha }.ToString());

        /// <summary>A tar archive of text files; a null text makes a folder.</summary>
        public static byte[] Tar(params (string name, string text)[] entries)
        {
            var stream = new MemoryStream();
            // leaveOpen true keeps the stream readable after the writer finishes the archive on
            // dispose.
            using (var writer = new TarWriter(stream, TarEntryFormat.Ustar, true))
            {
                foreach (var (name, text) in entries)
                {
                    var entry = new UstarTarEntry(text == null ? TarEntryType.Directory : TarEntryType.RegularFile, name);
                    // A file entry's body is its text as UTF-8; a folder entry gets no data
                    // stream.
                    if (text != null) entry.DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text));
                    writer.WriteEntry(entry);
                }
            }
            return stream.ToArray();
        }

        /// <summary>Ticks the editor (running the action each frame) until the condition holds, for up to 10 s.</summary>
        public static bool TickUntil(Func<bool> condition, Action eachFrame = null)
        {
            // The deadline is fixed before the first check, and the loop gives up at the first
            // check after 10 s, however long each tick took.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                // The per-frame action runs before each tick, not after the condition becomes
                // true.
                eachFrame?.Invoke();
                EditorHost.Tick();
                Thread.Sleep(5);
            }
            return true;
        }
    }
}
