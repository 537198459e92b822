/*
 * Finds the 7z.exe tool and splits paths that run through an existing archive file into the
 * archive and the path inside it. It also reads the current selection from another process's
 * window of class WinRarWindow. It finds that window's path combo and list view among its
 * descendants. It then gets each selected item's text by writing an LVITEM into memory allocated
 * in that process, sending list-view messages, and reading the text back. Split serves both
 * IsInside and the check that the window's path points at an archive.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace RoboCopyUI;

/// <summary>Archives: finding 7-Zip, paths inside archives, and WinRAR's selection.</summary>
public static class Archive
{
    /// <summary>
    /// Matched case-insensitively against the end of each path prefix in Split; a match only counts
    /// when that prefix is an existing file.
    /// </summary>
    static readonly string[] Exts =
    {
        ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".tbz2", ".xz", ".txz", ".zst", ".lzma", ".iso", ".cab", ".wim",
        ".arj", ".lzh", ".z", ".cpio", ".rpm", ".deb", ".vhd", ".vhdx", ".dmg", ".jar", ".apk"
    };

    /// <summary>7z.exe: 7-Zip's own registry entry, Program Files\7-Zip, then PATH; null when none.</summary>
    public static string? SevenZip()
    {
        // Candidates in order of preference: the registry value first, then the program folders,
        // then PATH; the first one that exists is returned.
        var cands = new List<string?>();
        try
        {
            // Opens the 64-bit view explicitly so a 32-bit process also finds a 64-bit install's
            // key; any failure only drops this candidate.
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\7-Zip");
            if (k?.GetValue("Path") is string p) cands.Add(Path.Combine(p, "7z.exe"));
        }
        catch { }
        foreach (var pf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var dir = Environment.GetFolderPath(pf);
            // GetFolderPath gives an empty string when the folder is unavailable, and that case is
            // skipped.
            if (dir.Length > 0) cands.Add(Path.Combine(dir, "7-Zip", "7z.exe"));
        }
        // Each PATH entry is trimmed and empty ones are skipped, so "a;;b" yields two candidates
        // and a missing PATH yields none.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            if (dir.Trim().Length > 0) cands.Add(Path.Combine(dir.Trim(), "7z.exe"));
        return cands.FirstOrDefault(c => c != null && File.Exists(c));
    }

    /// <summary>The archive file a path starts with, and the rest inside it; null archive when none.</summary>
    internal static (string? archive, string inner) Split(string path)
    {
        // The scan runs left to right, so the first archive prefix wins and nested archives stay
        // in the inner part: "C:\a\b.zip\d\f.txt" gives ("C:\a\b.zip", "d\f.txt"), while a bare
        // "C:\a\b.zip\" has no separator after the extension and gives (null, "").
        var p = path.TrimEnd('\\', '/');
        for (int i = 0; i < p.Length; i++)
        {
            if (p[i] != '\\' && p[i] != '/') continue;
            var head = p.Substring(0, i);
            if (Exts.Any(e => head.EndsWith(e, StringComparison.OrdinalIgnoreCase)) && File.Exists(head))
                return (head, p.Substring(i + 1));
        }
        return (null, "");
    }

    /// <summary>A leading part of the path is an existing archive and the path goes on inside it.</summary>
    public static bool IsInside(string path)
    {
        // A path naming the archive itself does not count; file checks that throw on a malformed
        // path count as not inside.
        try { var (a, inner) = Split(path); return a != null && inner.Length > 0; }
        catch { return false; }
    }

    /// <summary>
    /// Imports used to walk child windows and to read another process's list view through its
    /// memory.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(nint h, StringBuilder sb, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint h, StringBuilder sb, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern nint FindWindowEx(nint parent, nint after, string? cls, string? title);
    [DllImport("user32.dll")] static extern nint SendMessage(nint h, int msg, nint w, nint l);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("kernel32.dll")] static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll")] static extern nint VirtualAllocEx(nint p, nint addr, nint size, uint type, uint protect);
    [DllImport("kernel32.dll")] static extern bool VirtualFreeEx(nint p, nint addr, nint size, uint type);
    [DllImport("kernel32.dll")] static extern bool WriteProcessMemory(nint p, nint addr, byte[] buf, nint size, out nint written);
    [DllImport("kernel32.dll")] static extern bool ReadProcessMemory(nint p, nint addr, byte[] buf, nint size, out nint read);

    /// <summary>
    /// Class names longer than 255 characters are cut; a failed call leaves an empty string.
    /// </summary>
    static string ClassOf(nint h) { var sb = new StringBuilder(256); GetClassName(h, sb, 256); return sb.ToString(); }

    /// <summary>WinRAR's main window, by its class name.</summary>
    public static bool IsWinRar(nint hwnd)
    {
        try { return hwnd != 0 && ClassOf(hwnd) == "WinRarWindow"; }
        catch { return false; }
    }

    /// <summary>
    /// The items selected in WinRAR's file list, as paths inside the archive it has open: the
    /// archive and its current folder from the path combo, each selected name from the list view.
    /// </summary>
    public static List<string> WinRarSelection(nint hwnd, Action<string> log)
    {
        var res = new List<string>();
        try
        {
            // The path combo holds the archive and the folder open inside it.
            nint combo = FindChild(hwnd, "ComboBoxEx32") is var c && c != 0 ? c : FindChild(hwnd, "ComboBox");
            var cb = new StringBuilder(1024); if (combo != 0) GetWindowText(combo, cb, 1024);
            string full = cb.ToString().Trim();
            log($"winrar: path='{full}'");
            // The text must be an existing file (the archive at its root) or a path Split places
            // inside an archive; anything else returns the empty list.
            if (full.Length == 0 || (!File.Exists(full) && Split(full).archive == null)) return res;
            nint lv = FindChild(hwnd, "SysListView32");
            if (lv == 0) return res;
            // The ".." entry is dropped; each name is joined to the combo path, e.g.
            // "C:\a.rar\docs" + "x.txt" gives "C:\a.rar\docs\x.txt".
            foreach (var name in SelectedNames(lv).Where(n => n != ".."))
                res.Add(Path.Combine(full, name));
            log($"winrar: {res.Count} selected");
        }
        catch (Exception ex) { log("winrar selection err " + ex.Message); }
        return res;
    }

    /// <summary>
    /// Depth-first: a child is tested, then its whole subtree, before the next sibling; returns the
    /// first match, or 0.
    /// </summary>
    static nint FindChild(nint parent, string cls)
    {
        for (nint c = FindWindowEx(parent, 0, null, null); c != 0; c = FindWindowEx(parent, c, null, null))
        {
            if (ClassOf(c) == cls) return c;
            var deep = FindChild(c, cls);
            if (deep != 0) return deep;
        }
        return 0;
    }

    /// <summary>Selected item texts of another process's list view, read through its memory.</summary>
    static List<string> SelectedNames(nint lv)
    {
        const int LVM_GETNEXTITEM = 0x100C, LVM_GETITEMTEXTW = 0x1073, LVNI_SELECTED = 2;
        var names = new List<string>();
        GetWindowThreadProcessId(lv, out uint pid);
        // The list view can only read and write its own address space, so the item and its text
        // buffer must live inside that process.
        nint proc = OpenProcess(0x0008 | 0x0010 | 0x0020 /* VM_OPERATION | VM_READ | VM_WRITE */, false, pid);
        if (proc == 0) return names;
        // 1040 bytes give 520 UTF-16 characters for cchTextMax; the text area starts right after
        // the struct.
        int itemSize = Marshal.SizeOf<LVITEM>(), textBytes = 1040;
        nint mem = VirtualAllocEx(proc, 0, itemSize + textBytes, 0x1000 | 0x2000, 0x04);
        try
        {
            // Starting from -1 returns the first selected index, then each one after i, until -1
            // ends the loop.
            for (int i = (int)SendMessage(lv, LVM_GETNEXTITEM, -1, LVNI_SELECTED); i >= 0; i = (int)SendMessage(lv, LVM_GETNEXTITEM, i, LVNI_SELECTED))
            {
                // A mask of 1 asks for the text only, written to the remote area behind the
                // struct.
                var item = new LVITEM { mask = 1, iItem = i, pszText = mem + itemSize, cchTextMax = textBytes / 2 };
                var buf = new byte[itemSize];
                var h = GCHandle.Alloc(buf, GCHandleType.Pinned);
                // The struct is marshalled into a pinned byte array so its bytes can be copied
                // into the other process.
                try { Marshal.StructureToPtr(item, h.AddrOfPinnedObject(), false); } finally { h.Free(); }
                WriteProcessMemory(proc, mem, buf, itemSize, out _);
                SendMessage(lv, LVM_GETITEMTEXTW, i, mem);
                var text = new byte[textBytes];
                ReadProcessMemory(proc, mem + itemSize, text, textBytes, out _);
                var s = Encoding.Unicode.GetString(text);
                // Cut at the first NUL; a buffer without one gives IndexOf -1, which Math.Max
                // turns into an empty name.
                names.Add(s.Substring(0, Math.Max(0, s.IndexOf('\0'))));
            }
        }
        finally { VirtualFreeEx(proc, mem, 0, 0x8000); CloseHandle(proc); }
        return names;
    }

    /// <summary>
    /// Sequential layout with pointer-sized fields, so its marshalled size, and with it the text
    /// offset, follows this process's bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct LVITEM
    {
        public uint mask; public int iItem, iSubItem; public uint state, stateMask;
        public nint pszText; public int cchTextMax, iImage; public nint lParam;
        public int iIndent, iGroupId; public uint cColumns; public nint puColumns, piColFmt; public int iGroup;
    }
}
