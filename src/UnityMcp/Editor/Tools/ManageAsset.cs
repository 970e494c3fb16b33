using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEditor;
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Models;

namespace ZalveLia.UnityMcp.Editor.Tools
{
    /// <summary>
    /// Searches, inspects, creates folders for, moves and deletes project assets through AssetDatabase.
    /// </summary>
    public static class ManageAsset
    {
        public static ToolDefinition ToolDefinition => new ToolDefinition
        {
            Name = "manage_asset",
            Description = "Manages project assets through the AssetDatabase: searches assets, reads an asset's name, type and GUID, creates folders, and moves or deletes assets.",
            InputSchema = JObject.FromObject(new
            {
                type = "object",
                properties = new
                {
                    action = new { type = "string", description = "The operation to perform.", @enum = new[] { "search", "get_info", "create_folder", "move", "delete" } },
                    filter = new { type = "string", description = "The search filter as AssetDatabase.FindAssets takes it (e.g., 't:Material wood'). Required for 'search'." },
                    folder = new { type = "string", description = "The folder to search in (e.g., 'Assets/Materials'). Used by 'search'." },
                    path = new { type = "string", description = "The project-relative asset path. Required for 'get_info', 'move' and 'delete'." },
                    parent = new { type = "string", description = "The parent folder of the new folder (e.g., 'Assets'). Required for 'create_folder'." },
                    name = new { type = "string", description = "The name of the new folder. Required for 'create_folder'." },
                    destination = new { type = "string", description = "The new project-relative path of the asset. Required for 'move'." }
                },
                required = new[] { "action" }
            })
        };

        public static object HandleCommand(JObject @params)
        {
            string action = @params["action"]?.ToString();

            switch (action)
            {
                case "search":
                    return Search(@params["filter"]?.ToString(), @params["folder"]?.ToString());

                case "get_info":
                    return GetInfo(@params["path"]?.ToString());

                case "create_folder":
                    return CreateFolder(@params["parent"]?.ToString(), @params["name"]?.ToString());

                case "move":
                    return Move(@params["path"]?.ToString(), @params["destination"]?.ToString());

                case "delete":
                    return Delete(@params["path"]?.ToString());

                default:
                    return Response.Error($"Unknown action: '{action}'. Supported actions are 'search', 'get_info', 'create_folder', 'move', 'delete'.");
            }
        }

        private static object Search(string filter, string folder)
        {
            if (filter == null)
            {
                return Response.Error("Required parameter 'filter' is missing for 'search'.");
            }
            if (!string.IsNullOrEmpty(folder) && !AssetDatabase.IsValidFolder(folder))
            {
                return Response.Error($"Folder '{folder}' does not exist.");
            }

            string[] guids = string.IsNullOrEmpty(folder) ? AssetDatabase.FindAssets(filter) : AssetDatabase.FindAssets(filter, new[] { folder });
            string[] paths = guids.Select(AssetDatabase.GUIDToAssetPath).ToArray();
            return Response.Success($"Found {paths.Length} assets.", new { paths = paths });
        }

        private static object GetInfo(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return Response.Error("Required parameter 'path' is missing for 'get_info'.");
            }
            // AssetPathToGUID is empty for a path that holds no asset.
            string guid = AssetDatabase.AssetPathToGUID(path);
            UnityEngine.Object asset = string.IsNullOrEmpty(guid) ? null : AssetDatabase.LoadAssetAtPath<UnityEngine.Object>(path);
            if (asset == null)
            {
                return Response.Error($"No asset found at '{path}'.");
            }
            return Response.Success($"Retrieved info for '{path}'.", new
            {
                path = path,
                name = Path.GetFileNameWithoutExtension(path),
                type = asset.GetType().Name,
                guid = guid
            });
        }

        private static object CreateFolder(string parent, string name)
        {
            if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(name))
            {
                return Response.Error("Required parameters 'parent' and 'name' are missing for 'create_folder'.");
            }
            if (!AssetDatabase.IsValidFolder(parent))
            {
                return Response.Error($"Parent folder '{parent}' does not exist.");
            }
            // CreateFolder returns the new folder's GUID, or an empty string when it fails.
            string guid = AssetDatabase.CreateFolder(parent, name);
            if (string.IsNullOrEmpty(guid))
            {
                return Response.Error($"Could not create folder '{name}' in '{parent}'.");
            }
            string path = AssetDatabase.GUIDToAssetPath(guid);
            return Response.Success($"Created folder '{path}'.", new { path = path, guid = guid });
        }

        private static object Move(string path, string destination)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(destination))
            {
                return Response.Error("Required parameters 'path' and 'destination' are missing for 'move'.");
            }
            // MoveAsset returns an empty string on success, and its error text otherwise.
            string error = AssetDatabase.MoveAsset(path, destination);
            if (!string.IsNullOrEmpty(error))
            {
                return Response.Error(error);
            }
            return Response.Success($"Moved '{path}' to '{destination}'.", new { path = destination });
        }

        private static object Delete(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return Response.Error("Required parameter 'path' is missing for 'delete'.");
            }
            if (!AssetDatabase.DeleteAsset(path))
            {
                return Response.Error($"Could not delete '{path}': no asset found there.");
            }
            return Response.Success($"Deleted '{path}'.", new { path = path });
        }
    }
}
