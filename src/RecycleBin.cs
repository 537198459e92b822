using System.Runtime.InteropServices;

namespace RoboCopyUI;
// Move a path to the Recycle Bin - the same feature Explorer's Delete key uses.
public static class RecycleBin
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;     // double-null terminated path list
        public string pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string lpszProgressTitle;
    }
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHFileOperation(ref SHFILEOPSTRUCT op);
    const uint FO_DELETE = 3;
    const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40,
        FOF_NOCONFIRMMKDIR = 0x200, FOF_NOERRORUI = 0x400, FOF_WANTNUKEWARNING = 0x4000;
    /// <summary>0 = sent to the bin, -1 = aborted, otherwise the shell's nonzero return.</summary>
    public static int Delete(IReadOnlyList<string> paths)
    {
        // An empty list returns success without calling the shell, so pFrom is never just the
        // final terminator.
        if (paths.Count == 0) return 0;
        var sb = new System.Text.StringBuilder();
        // Each path ends with a NUL and the list ends with an extra NUL; for example, "C:\a\" and
        // "D:\b" become "C:\a\0D:\b\0\0". Trailing backslashes are trimmed, so "C:\a\" is passed
        // as "C:\a".
        foreach (string p in paths) sb.Append(p.TrimEnd('\\')).Append('\0');
        sb.Append('\0');
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = sb.ToString(),
            // FOF_ALLOWUNDO is what sends to the bin
            fFlags = FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOCONFIRMMKDIR | FOF_NOERRORUI | FOF_WANTNUKEWARNING
        };
        int r = SHFileOperation(ref op);
        // A zero return can still mean the user cancelled, so fAnyOperationsAborted is mapped to
        // -1.
        return r == 0 ? (op.fAnyOperationsAborted ? -1 : 0) : r;
    }
}
