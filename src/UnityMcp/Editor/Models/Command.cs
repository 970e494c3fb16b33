using Newtonsoft.Json.Linq;

namespace ZalveLia.UnityMcp.Editor.Models
{
    /// <summary>
    /// A command received from an MCP client: {"type": "...", "params": {...}}.
    /// </summary>
    public class Command
    {
        /// <summary>
        /// The command type, routed by McpCommandExecutor (for example "manage_scene" or "ping").
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// The command's parameters, handed to the tool as they are.
        /// </summary>
        public JObject @params { get; set; }
    }
}
