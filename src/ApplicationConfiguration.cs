namespace NullLauncher;

/// <summary>
/// The WinForms SDK generates this class only for .NET 6 and later; net48 needs it written out.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
