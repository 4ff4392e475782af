namespace NortaNo.Windows.App;

/// <summary>
/// What the Windows Forms template's generated Initialize does on .NET Framework.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
