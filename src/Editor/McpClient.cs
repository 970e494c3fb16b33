namespace ZalveLia.Editor
{
    /// <summary>
    /// The MCP clients that the dashboard can configure.
    /// </summary>
    public enum McpClient
    {
        ZalveLiaDesktop,
        GitHubCopilot,
        Cursor,
        Windsurf,
        ClaudeDesktop
    }
}
