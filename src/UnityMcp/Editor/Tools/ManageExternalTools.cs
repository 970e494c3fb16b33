/*
 * Exposes an MCP tool that opens Unity's configured external script editor. HandleCommand checks
 * the "action" parameter and sends "open_ide" to OpenIde. OpenIde reads the editor preference and
 * either starts a per-platform OS command or starts the configured executable directly. Every
 * outcome, including exceptions, is returned as a Response success or error object rather than
 * thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Models;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEngine;

namespace ZalveLia.UnityMcp.Editor.Tools
{
    public static class ManageExternalTools
    {
        /// <summary>
        /// The EditorPrefs key OpenIde reads; its value is either "internal" or a path to an editor
        /// executable.
        /// </summary>
        private const string ExternalEditorPrefKey = "kScriptsDefaultApp";

        /// <summary>
        /// A new definition and schema object is built on each access; the schema's enum advertises
        /// "open_ide" as the only action.
        /// </summary>
        public static ToolDefinition ToolDefinition => new ToolDefinition
        {
            Name = "manage_externaltools",
            Description = "Manages external tools configured in Unity, such as opening the default script editor.",
            InputSchema = JObject.FromObject(new
            {
                type = "object",
                properties = new
                {
                    action = new
                    {
                        type = "string",
                        description = "The operation to perform. Currently, only 'open_ide' is supported.",
                        @enum = new[] { "open_ide" }
                    }
                },
                required = new[] { "action" }
            })
        };

        public static object HandleCommand(JObject @params)
        {
            // A missing "action" key gives null through the null-conditional operator, which the
            // empty check below catches.
            string action = @params["action"]?.ToString();

            if (string.IsNullOrEmpty(action))
            {
                return Response.Error("Action not specified.");
            }

            // The comparison is ordinal and case-sensitive, so "Open_IDE" falls through to the
            // unknown-action error.
            if (action == "open_ide")
            {
                return OpenIde();
            }

            return Response.Error($"Unknown action: '{action}'. Supported action is 'open_ide'.");
        }

        private static object OpenIde()
        {
            try
            {
                // Retrieve the preferred external script editor path from Unity Editor Preferences.
                string externalEditorPath = EditorPrefs.GetString(ExternalEditorPrefKey);

                // Default OS value found; use OS default application.
                if (externalEditorPath.Equals("internal", StringComparison.OrdinalIgnoreCase))
                {
                    string defaultOsCommand;
                    // Only the three editor platforms are mapped; any other value returns an error
                    // before a process is started.
                    switch (Application.platform)
                    {
                        case RuntimePlatform.WindowsEditor:
                            defaultOsCommand = "explorer.exe"; // For general file association.
                            break;
                        case RuntimePlatform.OSXEditor:
                            defaultOsCommand = "open"; // For general file association.
                            break;
                        case RuntimePlatform.LinuxEditor:
                            defaultOsCommand = "xdg-open"; // For general file association.
                            break;
                        default:
                            return Response.Error("Unsupported platform for opening the default IDE.");
                    }

                    // The command is started with no file argument, so no script is handed to the
                    // OS handler.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = defaultOsCommand,
                        UseShellExecute = true,
                    });
                    return Response.Success("Attempting to open the default IDE configured by the OS.");
                }

                // Check if the configured editor path exists.
                if (!File.Exists(externalEditorPath))
                {
                    // An unset preference reads as an empty string, fails File.Exists and ends up
                    // here.
                    return Response.Error(
                        $"Configured IDE path not found: {externalEditorPath}. Please set a valid IDE in Unity preferences.");
                }

                // When UseShellExecute is true, the FileName must be a full path or a command available in the system's PATH.
                Process.Start(new ProcessStartInfo
                {
                    FileName = externalEditorPath,
                    UseShellExecute = true,
                });
                return Response.Success($"Attempting to open IDE: {externalEditorPath}");
            }
            catch (Exception ex)
            {
                // Failures from EditorPrefs, File.Exists or Process.Start are turned into an error
                // response instead of reaching the caller.
                return Response.Error($"Failed to open IDE: {ex.Message}");
            }
        }
    }
}
