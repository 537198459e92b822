// The .NET 9 members that net48 and Polyfill lack, as C# 14 extension members. On net48 the
// DPI and colour modes are no-ops: Palette colours the controls itself.
using System.IO.Pipes;

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
    public enum SystemColorMode { Classic, System, Dark }
}

static class NetCompat
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
        public static void SetColorMode(SystemColorMode mode) { }
    }

    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(PipeOptions)
    {
        public static PipeOptions CurrentUserOnly => PipeOptions.None;
    }

    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) =>
            path.StartsWith(@"\\") || path.StartsWith("/") || (path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/'));
    }

    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle { get => false; set { } }
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }
}
