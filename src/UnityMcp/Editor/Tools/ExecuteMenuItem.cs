using Newtonsoft.Json.Linq;
using UnityEditor;
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Models;

namespace ZalveLia.UnityMcp.Editor.Tools
{
    /// <summary>
    /// Runs a Unity Editor menu item by its path.
    /// </summary>
    public static class ExecuteMenuItem
    {
        public static ToolDefinition ToolDefinition => new ToolDefinition
        {
            Name = "execute_menu_item",
            Description = "Executes a Unity Editor menu item by its path (e.g., 'File/Save Project' or 'ZalveLia/MCP Dashboard').",
            InputSchema = JObject.FromObject(new
            {
                type = "object",
                properties = new
                {
                    menuPath = new { type = "string", description = "The full path of the menu item to execute." }
                },
                required = new[] { "menuPath" }
            })
        };

        public static object HandleCommand(JObject @params)
        {
            string menuPath = @params["menuPath"]?.ToString();
            if (string.IsNullOrEmpty(menuPath))
            {
                return Response.Error("Required parameter 'menuPath' is missing.");
            }

            // ExecuteMenuItem returns false both for an unknown path and for an item that could not run.
            if (!EditorApplication.ExecuteMenuItem(menuPath))
            {
                return Response.Error($"Menu item '{menuPath}' was not found or could not be executed.");
            }

            return Response.Success($"Executed menu item '{menuPath}'.", new { menuPath = menuPath });
        }
    }
}
