/// <summary>
/// Sets WinForms startup options: visual styles, GDI text rendering by default, and system-aware
/// DPI scaling.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
