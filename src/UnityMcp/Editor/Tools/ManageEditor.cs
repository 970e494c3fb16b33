using Newtonsoft.Json.Linq;
using UnityEditor;
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Models;

namespace ZalveLia.UnityMcp.Editor.Tools
{
    /// <summary>
    /// Reads the editor's state and controls play mode.
    /// </summary>
    public static class ManageEditor
    {
        public static ToolDefinition ToolDefinition => new ToolDefinition
        {
            Name = "manage_editor",
            Description = "Reads the Unity Editor's state (play mode, pause, compilation, active tool) and enters, pauses or stops play mode.",
            InputSchema = JObject.FromObject(new
            {
                type = "object",
                properties = new
                {
                    action = new { type = "string", description = "The operation to perform. 'pause' toggles the pause.", @enum = new[] { "get_state", "play", "pause", "stop" } }
                },
                required = new[] { "action" }
            })
        };

        public static object HandleCommand(JObject @params)
        {
            string action = @params["action"]?.ToString();

            switch (action)
            {
                case "get_state":
                    return Response.Success("Retrieved editor state.", GetState());

                case "play":
                    if (EditorApplication.isPlaying)
                    {
                        return Response.Success("Already in play mode.", GetState());
                    }
                    EditorApplication.isPlaying = true;
                    return Response.Success("Entered play mode.", GetState());

                case "pause":
                    if (!EditorApplication.isPlaying)
                    {
                        return Response.Error("Cannot pause: the editor is not in play mode.");
                    }
                    EditorApplication.isPaused = !EditorApplication.isPaused;
                    return Response.Success(EditorApplication.isPaused ? "Game paused." : "Game resumed.", GetState());

                case "stop":
                    if (!EditorApplication.isPlaying)
                    {
                        return Response.Success("Already stopped (not in play mode).", GetState());
                    }
                    EditorApplication.isPlaying = false;
                    return Response.Success("Exited play mode.", GetState());

                default:
                    return Response.Error($"Unknown action: '{action}'. Supported actions are 'get_state', 'play', 'pause', 'stop'.");
            }
        }

        private static object GetState()
        {
            return new
            {
                isPlaying = EditorApplication.isPlaying,
                isPaused = EditorApplication.isPaused,
                isCompiling = EditorApplication.isCompiling,
                activeTool = EditorTools.GetActiveToolName()
            };
        }
    }
}
