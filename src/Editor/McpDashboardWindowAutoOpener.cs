using UnityEditor;
using UnityEngine;

namespace ZalveLia.Editor
{
    /// <summary>
    /// Auto-opens MCP Dashboard on first Unity load after installation.
    /// </summary>
    [InitializeOnLoad]
    public static class McpDashboardWindowAutoOpener
    {
        /// <summary>
        /// Runs on every editor load and every domain reload because of InitializeOnLoad, so the
        /// EditorPrefs flag alone keeps the window from opening again.
        /// </summary>
        static McpDashboardWindowAutoOpener()
        {
            // Only open dashboard once after first installation
            if (EditorPrefs.GetBool(McpDashboardWindow.FirstTimeOpenKey, false) == false)
            {
                // The flag is set before the window opens, so if opening fails the dashboard is
                // never retried.
                EditorPrefs.SetBool(McpDashboardWindow.FirstTimeOpenKey, true);
                
                // Delay opening to allow Unity to finish loading
                EditorApplication.delayCall += McpDashboardWindow.ShowWindow;
            }
        }
    }
}
