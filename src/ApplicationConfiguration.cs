/// <summary>
/// Applies WinForms startup settings: visual styles, GDI text rendering and per-monitor-V2 DPI
/// awareness.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
