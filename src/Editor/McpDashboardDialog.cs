namespace ZalveLia.Editor
{
    /// <summary>
    /// The dialogs that the dashboard window shows; a new window starts on the splash.
    /// </summary>
    public enum McpDashboardDialog
    {
        Splash,
        SignIn,
        SignUp,
        Dashboard
    }
}
