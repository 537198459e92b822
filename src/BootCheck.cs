/*
 * Adds a context-menu entry for drives that relaunches the program with --check-at-boot. It then
 * shows a dialog about a full check of that drive, along with its last report. On confirmation it
 * edits the BootExecute multi-string under Session Manager. The edit runs directly when the
 * process is administrator, otherwise it goes as a "bootcheck" request through Elevated.Run, so
 * both routes end in ApplyElevated with the same arguments. ApplyElevated also records the drive
 * and time under StateKey, where BootCheckResult looks for them at the next start.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace RoboCopyUI;

/// <summary>
/// A full check of a drive (chkdsk /f /r) at the next boot: the drives' context-menu entry, the
/// dialog it opens, and the change of Windows' BootExecute list, which needs administrator rights.
/// </summary>
public static class BootCheck
{
    const string MenuKey = @"Software\Classes\Drive\shell\RoboCopyUI.CheckAtBoot";
    const string SessionManager = @"SYSTEM\CurrentControlSet\Control\Session Manager";
    /// <summary>Where the scheduled drive and time are remembered for the report (HKCU).</summary>
    internal const string StateKey = @"Software\RoboCopyUI\BootCheck";

    /// <summary>The drive menu entry, present exactly while on.</summary>
    public static void SyncMenu(bool on)
    {
        try
        {
            // Turning off only deletes the key tree.
            if (!on) { RemoveMenu(); return; }
            using var k = Registry.CurrentUser.CreateSubKey(MenuKey);
            k.SetValue("", L.T("Проверить при загрузке"));
            using var c = k.CreateSubKey("command");
            // The shell substitutes the drive root for %1, and Menu receives it as its drive
            // argument.
            c.SetValue("", "\"" + Application.ExecutablePath + "\" --check-at-boot \"%1\"");
        }
        catch (Exception ex) { ExplorerHook.Dbg("boot check menu: " + ex.Message); }
    }

    public static void RemoveMenu()
    {
        // With false, a missing key does not throw; every other error is ignored too.
        try { Registry.CurrentUser.DeleteSubKeyTree(MenuKey, false); } catch { }
    }

    /// <summary>
    /// For 'D' this gives "autocheck autochk /r \??\D:", compared trimmed and case-insensitively.
    /// </summary>
    static string Entry(char letter) => @"autocheck autochk /r \??\" + letter + ":";

    static string[] BootExecute()
    {
        using var k = Registry.LocalMachine.OpenSubKey(SessionManager);
        // A missing key or value falls back to the default single entry, so a later rewrite keeps
        // it.
        return k?.GetValue("BootExecute") as string[] ?? new[] { "autocheck autochk *" };
    }

    /// <summary>A full check of this drive is in Windows' BootExecute list.</summary>
    internal static bool IsScheduled(char letter)
    {
        // Any failure reading the list counts as not scheduled.
        try { return BootExecute().Any(e => e.Trim().Equals(Entry(letter), StringComparison.OrdinalIgnoreCase)); }
        catch { return false; }
    }

    /// <summary>The dialog for one drive, from its context menu.</summary>
    public static void Menu(string drive)
    {
        Application.EnableVisualStyles();
        string fs;
        DriveInfo? di = null;
        // A drive that is not ready gets an empty file system name and is refused below.
        try { di = new DriveInfo(drive); fs = di.IsReady ? di.DriveFormat : ""; }
        catch { fs = ""; }
        // Only the first character is used, so "d:\" gives 'D'.
        char letter = drive.Length > 0 ? char.ToUpperInvariant(drive[0]) : '?';
        string title = L.F(L.T("Полная проверка диска {0} при загрузке"), letter + ":");
        // Network drives and file systems outside these four get only a message naming the file
        // system.
        if (di == null || di.DriveType == DriveType.Network || !new[] { "NTFS", "FAT", "FAT32", "exFAT" }.Contains(fs, StringComparer.OrdinalIgnoreCase))
        {
            MessageBox.Show(L.F(L.T("Проверка при загрузке возможна только для локальных дисков NTFS / FAT / exFAT (у этого диска: {0})."),
                fs.Length > 0 ? fs : L.T("нет файловой системы")), title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var s = Settings.Load();
        // Theme 2 forces dark; 0 follows the system setting.
        bool dark = s.Theme == 2 || (s.Theme == 0 && Palette.SystemIsDark());
        var p = dark ? Palette.DarkP() : Palette.Light();
        bool scheduled = IsScheduled(letter);
        var report = BootCheckResult.Latest(letter);
        string? choice = null;
        using (var form = new Form
        {
            Text = title, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 9.5f), ClientSize = new Size(560, 320)
        })
        {
            // Equal roots mean this is the system drive, which adds the note that it can only be
            // checked at boot.
            bool system = string.Equals(Path.GetPathRoot(Environment.SystemDirectory), di.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase);
            string text = scheduled
                ? L.T("Полная проверка этого диска уже запланирована на следующую загрузку Windows.")
                : L.F(L.T("При следующем запуске Windows, до входа в систему, будет выполнена полная проверка тома ({0}, {1}) — как chkdsk /f /r: исправление ошибок файловой системы и поиск повреждённых секторов с восстановлением читаемых данных.\n\nПроверка читает каждый сектор: на SSD это обычно минуты, на большом HDD — до нескольких часов. Компьютер в это время недоступен, прерывать проверку нельзя."),
                    fs, MainForm.Fmt(di.TotalSize))
                  + (system ? "\n\n" + L.T("Это системный диск — его можно проверить только при загрузке.") : "")
                  + "\n\n" + L.T("Отменить можно тем же пунктом меню до перезагрузки.");
            var label = new Label { Text = text, Dock = DockStyle.Fill, Padding = new Padding(14, 12, 14, 4) };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(8) };
            // Each button stores its value and closes; the one with a null value becomes
            // CancelButton, so Escape also leaves no choice. The flow is right to left, so the
            // first button added sits rightmost.
            void Add(string key, string? value)
            {
                var b = new Button { Text = L.T(key), AutoSize = true, Padding = new Padding(6, 2, 6, 2), Cursor = Cursors.Hand };
                b.Click += (_, _) => { choice = value; form.Close(); };
                buttons.Controls.Add(b);
                if (value == null) form.CancelButton = b;
            }
            // A value with a space becomes several arguments, e.g. "on reboot" gives "on",
            // "reboot".
            if (scheduled) { Add("Оставить", null); Add("Отменить проверку", "off"); }
            else { Add("Отмена", null); Add("Запланировать и перезагрузить", "on reboot"); Add("Запланировать", "on"); }
            if (report != null)
            {
                // Added after the buttons, so the report link ends up leftmost in the bar.
                var last = new LinkLabel { Text = L.F(L.T("Последний отчёт ({0})"), report.Time.ToString("g")), AutoSize = true, Margin = new Padding(6, 8, 20, 0) };
                last.LinkClicked += (_, _) => new BootCheckResultForm(report, p).Show(form);
                buttons.Controls.Add(last);
            }
            form.Controls.Add(label);
            form.Controls.Add(buttons);
            form.Load += (_, _) => p.Apply(form);
            // Runs a message loop for the dialog and returns when it closes, with choice set by a
            // button or still null.
            Application.Run(form);
        }
        if (choice == null) return;
        // For D: with "on reboot" this gives "--check-at-boot-apply", "D:", "on", "reboot": the
        // drive at index 1 and on/off at index 2, as ApplyElevated reads them.
        var args = new[] { "--check-at-boot-apply", letter + ":" }.Concat(choice.Split(' ')).ToArray();
        // Through the helper only exit code 0 counts as success; -1 (rights refused) and every
        // other code count as failure.
        bool ok = Elevated.IsAdmin
            ? ApplyElevated(args)
            : Elevated.Run(new ElevRequest { Op = "bootcheck", Items = args.ToList() }, ExplorerHook.Dbg, s) == 0;
        MessageBox.Show(!ok ? L.T("Не удалось изменить расписание проверки (нужны права администратора).")
            : choice == "off" ? L.T("Проверка при загрузке отменена.")
            : L.T("Проверка запланирована — она начнётся при следующей перезагрузке. Отчёт о результатах появится после входа в Windows."),
            title, MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// --check-at-boot-apply DRIVE on|off [reboot]: adds or removes the drive's entry in BootExecute
    /// (administrator rights), remembers the schedule for the report, and restarts Windows on reboot.
    /// </summary>
    public static bool ApplyElevated(string[] args)
    {
        // Too few arguments or an empty drive fails before anything is written.
        if (args.Length < 3 || args[1].Length == 0) return false;
        char letter = char.ToUpperInvariant(args[1][0]);
        // Any word other than "on", such as "off", removes the entry.
        bool on = args[2].Equals("on", StringComparison.OrdinalIgnoreCase);
        try
        {
            // All existing copies of this drive's entry are removed first, so "on" twice leaves
            // one entry and "off" leaves none.
            var list = BootExecute().Where(e => !e.Trim().Equals(Entry(letter), StringComparison.OrdinalIgnoreCase)).ToList();
            if (on) list.Add(Entry(letter));
            using (var k = Registry.LocalMachine.CreateSubKey(SessionManager))
                k.SetValue("BootExecute", list.ToArray(), RegistryValueKind.MultiString);
            using (var st = Registry.CurrentUser.CreateSubKey(StateKey))
            {
                // The "o" round-trip format matches the RoundtripKind parse in ReportPendingAsync.
                if (on) { st.SetValue("Drive", letter.ToString()); st.SetValue("At", DateTime.Now.ToString("o")); }
                else { st.DeleteValue("Drive", false); st.DeleteValue("At", false); }
            }
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return false; }
        // The restart only follows a successful "on" write and starts at once; a failure to launch
        // shutdown is ignored and still returns true.
        if (on && args.Skip(3).Contains("reboot", StringComparer.OrdinalIgnoreCase))
            try { Process.Start(new ProcessStartInfo("shutdown", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true }); } catch { }
        return true;
    }
}
