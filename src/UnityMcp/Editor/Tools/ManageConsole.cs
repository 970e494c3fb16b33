using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEngine;
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Models;

namespace ZalveLia.UnityMcp.Editor.Tools
{
    /// <summary>
    /// Keeps the console's entries from editor load on and reads or clears them.
    /// </summary>
    [InitializeOnLoad]
    public static class ManageConsole
    {
        private class ConsoleEntry
        {
            public string message;
            public string stackTrace;
            public string type;
        }

        private static readonly string[] SupportedTypes = { "log", "warning", "error" };

        // Log messages can arrive from any thread, so every access takes this lock.
        private static readonly object EntriesLock = new object();
        private static readonly List<ConsoleEntry> Entries = new List<ConsoleEntry>();

        static ManageConsole()
        {
            Application.logMessageReceived += OnLogMessageReceived;
        }

        public static ToolDefinition ToolDefinition => new ToolDefinition
        {
            Name = "manage_console",
            Description = "Reads or clears the Unity Editor console's entries (messages, stack traces and types) logged since the editor loaded.",
            InputSchema = JObject.FromObject(new
            {
                type = "object",
                properties = new
                {
                    action = new { type = "string", description = "The operation to perform.", @enum = new[] { "read", "clear" } },
                    types = new { type = "array", items = new { type = "string", @enum = SupportedTypes }, description = "The entry types to read. Defaults to all types. Used by 'read'." },
                    count = new { type = "integer", description = "Reads only the newest N matching entries. Used by 'read'." }
                },
                required = new[] { "action" }
            })
        };

        public static object HandleCommand(JObject @params)
        {
            string action = @params["action"]?.ToString();

            switch (action)
            {
                case "read":
                    return ReadEntries(@params["types"], @params["count"]);

                case "clear":
                    lock (EntriesLock)
                    {
                        Entries.Clear();
                    }
                    return Response.Success("Console cleared.");

                default:
                    return Response.Error($"Unknown action: '{action}'. Supported actions are 'read', 'clear'.");
            }
        }

        private static void OnLogMessageReceived(string condition, string stackTrace, LogType type)
        {
            string entryType = type == LogType.Log ? "log" : type == LogType.Warning ? "warning" : "error";
            lock (EntriesLock)
            {
                Entries.Add(new ConsoleEntry { message = condition, stackTrace = stackTrace, type = entryType });
            }
        }

        private static object ReadEntries(JToken typesToken, JToken countToken)
        {
            string[] types = typesToken?.ToObject<string[]>() ?? SupportedTypes;
            string unknown = types.FirstOrDefault(t => !SupportedTypes.Contains(t));
            if (unknown != null)
            {
                return Response.Error($"Unknown entry type: '{unknown}'. Supported types are 'log', 'warning', 'error'.");
            }

            List<ConsoleEntry> matching;
            lock (EntriesLock)
            {
                matching = Entries.Where(e => types.Contains(e.type)).ToList();
            }

            if (countToken != null)
            {
                int count = countToken.ToObject<int>();
                if (count < 0)
                {
                    return Response.Error("'count' cannot be negative.");
                }
                matching = matching.Skip(Math.Max(0, matching.Count - count)).ToList();
            }

            return Response.Success($"Read {matching.Count} console entries.", new { entries = matching });
        }
    }
}
