using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalveLia.UnityMcp.Editor.Models
{
    /// <summary>
    /// Describes one tool to the hub: its name, what it does and the JSON schema of its parameters.
    /// </summary>
    public class ToolDefinition
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("inputSchema")]
        public JObject InputSchema { get; set; }
    }
}
