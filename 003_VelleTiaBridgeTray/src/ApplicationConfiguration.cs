namespace VelleTia.Bridge.Tray;

/// <summary>
/// What newer frameworks generate for <c>ApplicationConfiguration.Initialize()</c>, written out for net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
