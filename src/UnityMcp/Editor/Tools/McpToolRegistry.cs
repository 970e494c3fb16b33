using System.Collections.Generic;
using ZalveLia.UnityMcp.Editor.Models;

namespace ZalveLia.UnityMcp.Editor.Tools
{
    /// <summary>
    /// Lists the definition of every tool that McpCommandExecutor routes, for the hub's registration.
    /// </summary>
    public static class McpToolRegistry
    {
        public static List<ToolDefinition> GetTools()
        {
            return new List<ToolDefinition>
            {
                ExecuteMenuItem.ToolDefinition,
                ManageEditor.ToolDefinition,
                ManageScript.ToolDefinition,
                ManageScene.ToolDefinition,
                ManageGameObject.ToolDefinition,
                ManageAsset.ToolDefinition,
                ManageConsole.ToolDefinition,
                ManagePlatform.ToolDefinition,
                ManageBuild.ToolDefinition,
                ManageProjectSettings.ToolDefinition,
                ManageExternalTools.ToolDefinition,
                ManagePackageManager.ToolDefinition,
                ManageAdb.ToolDefinition,
                ManagePlayerPrefs.ToolDefinition,
                ManageProfiler.ToolDefinition,
                ManageRendering.ToolDefinition,
                ManagePhysics.ToolDefinition
            };
        }
    }
}
