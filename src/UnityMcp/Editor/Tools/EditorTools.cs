using UnityEditor; // Required for Tools enum

namespace ZalveLia.UnityMcp.Editor.Tools
{
    /// <summary>
    /// Provides static helper methods for Editor tools.
    /// </summary>
    internal static class EditorTools
    {
        /// <summary>
        /// Gets a display name for the currently active tool, handling custom tools.
        /// </summary>
        public static string GetActiveToolName()
        {
            Tool currentTool = UnityEditor.Tools.current;
            
            switch (currentTool)
            {
                // Tool.Custom carries no tool name of its own, so a fixed label is returned
                // instead of "Custom".
                case Tool.Custom:
                    return "Unknown Custom Tool";
                default:
                    // Built-in tools report their enum name, such as "Move" or "Rotate".
                    return currentTool.ToString();
            }
        }
    }
}
