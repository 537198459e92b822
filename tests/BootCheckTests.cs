/*
 * Tests the boot-time disk check. Reports in chkdsk wording are written through Report into a Mono
 * local event log in a folder that an environment variable selects. BootCheckResult.Latest, Read
 * and Parse read those reports and turn their wording into verdicts. Other tests answer a check
 * request for a non-NTFS root, and add and remove the drive menu entry and the BootExecute
 * schedule in the registry. The class is in the "process" collection because Report changes this
 * process's environment.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace RoboCopyUI.Tests;

[Collection("process")]
public class BootCheckTests
{
    /// <summary>
    /// English report for drive C with 64 KB in bad sectors and corrections made; the test expects
    /// BadKb 64 and the bad-sector verdict from it.
    /// </summary>
    const string BadSectors = "Checking file system on C:\r\nThe type of the file system is NTFS.\r\n\r\nStage 4: Looking for bad clusters in user file data ...\r\n" +
        "Windows has made corrections to the file system.\r\nNo further action is required.\r\n\r\n 488384000 KB total disk space.\r\n       64 KB in bad sectors.\r\n" +
        "Total duration: 12.50 minutes (750000 ms).";
    /// <summary>
    /// Russian-worded report for drive D with 0 KB in bad sectors, corrections made and 180000 ms,
    /// which must be read back as a Duration of exactly three minutes.
    /// </summary>
    const string FixedRu = "Проверка файловой системы на D:\r\nТип файловой системы: NTFS.\r\n\r\nWindows исправила ошибки в файловой системе.\r\n" +
        "Дальнейшие действия не требуются.\r\n\r\n 976760000 КБ всего на диске.\r\n        0 КБ в поврежденных секторах.\r\nОбщая продолжительность: 3.00 мин (180000 мс).";

    /// <summary>Writes a report into Mono's local event log, where the program reads Windows' Application log.</summary>
    static void Report(string folder, string text)
    {
        // Setting the variable before each EventLog call points Mono at this folder's log, so the
        // reports land there and not in a shared one.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
        // The source is registered under Application only when this folder's log lacks it, so a
        // second Report into the same folder reuses it.
        if (!EventLog.SourceExists("Microsoft-Windows-Wininit")) EventLog.CreateEventSource("Microsoft-Windows-Wininit", "Application");
        // Each report becomes one Information entry with event id 1001 under that source.
        EventLog.WriteEntry("Microsoft-Windows-Wininit", text, EventLogEntryType.Information, 1001);
    }

    [Fact]
    public void ReportsAreReadFromTheEventLogWithTheirVerdicts()
    {
        // Both reports go into one fresh folder, D's last, so Latest has to pick by drive and
        // Read(1) returns D's.
        var folder = App.Temp();
        Report(folder, BadSectors);
        Report(folder, FixedRu);
        // The lookup is given lowercase 'c' and the result's Drive is 'C', so the drive match
        // ignores case.
        var c = BootCheckResult.Latest('c')!;
        Assert.Equal('C', c.Drive);
        Assert.Equal(64, c.BadKb);
        Assert.StartsWith("⚠ Повреждённые секторы: 64 КБ.", c.Verdict);
        var d = BootCheckResult.Latest('D')!;
        Assert.Equal("✔ Повреждённых секторов нет. В файловой системе были ошибки — исправлены.", d.Verdict);
        Assert.Equal(TimeSpan.FromMinutes(3), d.Duration);
        Assert.Equal('D', BootCheckResult.Read(1).Single().Drive);
        using var form = new BootCheckResultForm(d, Palette.Light());
        Assert.Equal(d.Verdict, form.Controls.Find("Verdict", true).Single().Text);
        // No report for E was written, so Latest returns null.
        Assert.Null(BootCheckResult.Latest('E'));
    }

    [Fact]
    public void VerdictsFollowTheReportsWording()
    {
        // Minimal reports show which wording selects which verdict: "cannot continue" gives the
        // failure verdict, a no-problems line plus 0 KB gives the full clean verdict, 0 KB alone
        // gives the shorter one, and a bare header falls back to the neutral see-the-report
        // verdict.
        Assert.Equal("✖ Проверка не завершилась — см. текст отчёта.", BootCheckResult.Parse("Checking file system on C:\nChkdsk cannot continue.", DateTime.Now).Verdict);
        Assert.Equal("✔ Повреждённых секторов нет, ошибок файловой системы не найдено.",
            BootCheckResult.Parse("Checking file system on C:\nWindows has scanned the file system and found no problems.\n0 KB in bad sectors.", DateTime.Now).Verdict);
        Assert.Equal("✔ Повреждённых секторов нет.", BootCheckResult.Parse("Checking file system on C:\n0 KB in bad sectors.", DateTime.Now).Verdict);
        Assert.Equal("Проверка выполнена — см. текст отчёта.", BootCheckResult.Parse("Checking file system on C:", DateTime.Now).Verdict);
    }

    [Fact]
    public void CheckAtBootOfAnExt4DriveAnswersWithTheFileSystemMessage()
    {
        using var app = new App();
        using var p = app.Run("--check-at-boot", "/");
        // The message box carries the dialog's title; Enter closes it.
        var window = App.Window("/:");
        // The process is killed before failing, so a hung dialog does not outlive the test.
        if (window == "") { p.Kill(); Assert.Fail("no message box"); }
        Assert.False(p.HasExited);
        App.Xdotool("key --window " + window + " Return");
        Assert.True(p.WaitForExit(20000));
        Assert.Equal(0, p.ExitCode);
    }

    [Fact]
    public void TheDriveMenuAndTheBootExecuteEntryComeAndGo()
    {
        const string menu = @"Software\Classes\Drive\shell\RoboCopyUI.CheckAtBoot\command";
        // SyncMenu(true) writes a per-user Drive shell command that passes the drive as %1 after
        // --check-at-boot; SyncMenu(false) deletes the key.
        BootCheck.SyncMenu(true);
        using (var k = Registry.CurrentUser.OpenSubKey(menu)) Assert.Contains("--check-at-boot \"%1\"", (string)k!.GetValue("")!);
        BootCheck.SyncMenu(false);
        Assert.Null(Registry.CurrentUser.OpenSubKey(menu));

        // ApplyElevated takes the argument array an elevated copy gets: the flag, a drive with a
        // colon, and on or off. 'on' adds an autochk /r entry for Q: to BootExecute, which
        // IsScheduled reads back.
        Assert.True(BootCheck.ApplyElevated(new[] { "--check-at-boot-apply", "Q:", "on" }));
        Assert.True(BootCheck.IsScheduled('Q'));
        using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
            Assert.Contains(@"autocheck autochk /r \??\Q:", (string[])k!.GetValue("BootExecute")!);
        // 'off' removes the Q: entry again, so IsScheduled turns false.
        Assert.True(BootCheck.ApplyElevated(new[] { "--check-at-boot-apply", "Q:", "off" }));
        Assert.False(BootCheck.IsScheduled('Q'));
    }
}
