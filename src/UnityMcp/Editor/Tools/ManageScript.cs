using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEditor;
using UnityEngine;
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Models;

namespace ZalveLia.UnityMcp.Editor.Tools
{
    /// <summary>
    /// Creates, reads, updates and deletes C# scripts under Assets/, through AssetDatabase so the editor sees each change.
    /// </summary>
    public static class ManageScript
    {
        public static ToolDefinition ToolDefinition => new ToolDefinition
        {
            Name = "manage_script",
            Description = "Creates, reads, updates or deletes a C# script in the Unity project's Assets folder.",
            InputSchema = JObject.FromObject(new
            {
                type = "object",
                properties = new
                {
                    action = new { type = "string", description = "The operation to perform.", @enum = new[] { "create", "read", "update", "delete" } },
                    path = new { type = "string", description = "The project-relative path of the script, under 'Assets/' and ending in '.cs' (e.g., 'Assets/Scripts/Player.cs')." },
                    contents = new { type = "string", description = "The script's source code. Required for 'create' and 'update'." }
                },
                required = new[] { "action", "path" }
            })
        };

        public static object HandleCommand(JObject @params)
        {
            string action = @params["action"]?.ToString();
            string path = @params["path"]?.ToString();
            string contents = @params["contents"]?.ToString();

            if (action != "create" && action != "read" && action != "update" && action != "delete")
            {
                return Response.Error($"Unknown action: '{action}'. Supported actions are 'create', 'read', 'update', 'delete'.");
            }

            if (string.IsNullOrEmpty(path))
            {
                return Response.Error("Required parameter 'path' is missing.");
            }

            path = path.Replace('\\', '/');
            string fullPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Application.dataPath), path));
            if (!path.StartsWith("Assets/") || !path.EndsWith(".cs") || !fullPath.StartsWith(Application.dataPath + Path.DirectorySeparatorChar))
            {
                return Response.Error($"Invalid path '{path}': a script path must lie under 'Assets/' and end in '.cs'.");
            }

            if ((action == "create" || action == "update") && contents == null)
            {
                return Response.Error($"Required parameter 'contents' is missing for '{action}'.");
            }

            bool exists = File.Exists(fullPath);
            if (action == "create" && exists)
            {
                return Response.Error($"Script already exists at '{path}'. Use 'update' to change it.");
            }
            if (action != "create" && !exists)
            {
                return Response.Error($"Script not found at '{path}'.");
            }

            try
            {
                switch (action)
                {
                    case "create":
                        Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                        File.WriteAllText(fullPath, contents);
                        AssetDatabase.ImportAsset(path);
                        return Response.Success($"Script created at '{path}'.", new { path = path });

                    case "read":
                        return Response.Success($"Script read from '{path}'.", new { path = path, contents = File.ReadAllText(fullPath) });

                    case "update":
                        File.WriteAllText(fullPath, contents);
                        AssetDatabase.ImportAsset(path);
                        return Response.Success($"Script updated at '{path}'.", new { path = path });

                    default:
                        if (!AssetDatabase.DeleteAsset(path))
                        {
                            return Response.Error($"Could not delete script at '{path}'.");
                        }
                        return Response.Success($"Script deleted at '{path}'.", new { path = path });
                }
            }
            catch (Exception e)
            {
                return Response.Error($"Failed to {action} script at '{path}': {e.Message}");
            }
        }
    }
}
