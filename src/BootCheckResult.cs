/*
 * Reads Wininit event 1001 from the Application log, newest first. Each message becomes a result
 * by regex, with English and Russian wording matched for the drive, bad-sector size, outcome flags
 * and duration. Verdict ranks these into one line. ReportPendingAsync links the reports to the
 * schedule BootCheck stored, comparing the stored time with the newest report for that drive and
 * with the time Windows started.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RoboCopyUI;

/// <summary>
/// A report of the boot-time check, from the Application event log (Microsoft-Windows-Wininit,
/// event 1001), with what its English or Russian chkdsk wording says.
/// </summary>
public sealed class BootCheckResult
{
    const string Source = "Microsoft-Windows-Wininit";

    public char Drive { get; private init; }
    public DateTime Time { get; private init; }
    public string Text { get; private init; } = "";
    /// <summary>KB in bad sectors; null when the report does not say.</summary>
    public long? BadKb { get; private init; }
    public bool Fixed { get; private init; }
    public bool NoProblems { get; private init; }
    public bool Stopped { get; private init; }
    public TimeSpan? Duration { get; private init; }

    internal static BootCheckResult Parse(string text, DateTime time)
    {
        // The first "on X:" or "на X:" wins; without one the drive is '?', which Latest never asks
        // for.
        var drive = Regex.Match(text, @"(?:\bon|\bна)\s+([A-Za-z]):");
        // Group separators (spaces, no-break spaces, commas, dots) are stripped before parsing, so
        // "1 234 KB in bad sectors" gives 1234.
        var bad = Regex.Match(text, @"(\d[\d\s\u00A0,.]*)\s*(?:KB|КБ)\s+(?:in bad sectors|в повр[её]жд[её]нных секторах)", RegexOptions.IgnoreCase);
        // "(12345 ms)" gives a duration of 12.345 seconds.
        var ms = Regex.Match(text, @"\((\d+)\s*(?:ms|мс)\)");
        return new BootCheckResult
        {
            Drive = drive.Success ? char.ToUpperInvariant(drive.Groups[1].Value[0]) : '?',
            Time = time,
            Text = text,
            BadKb = bad.Success && long.TryParse(Regex.Replace(bad.Groups[1].Value, @"[\s\u00A0,.]", ""), out long kb) ? kb : null,
            Fixed = Regex.IsMatch(text, @"made corrections to the file system|исправила ошибки|внесла исправления|исправлены", RegexOptions.IgnoreCase),
            NoProblems = Regex.IsMatch(text, @"found no problems|не обнаружила проблем|проблем не обнаружено", RegexOptions.IgnoreCase),
            Stopped = Regex.IsMatch(text, @"cannot continue|was cancelled|aborted|не может продолжить|прервана|отменена", RegexOptions.IgnoreCase),
            Duration = ms.Success && long.TryParse(ms.Groups[1].Value, out long n) ? TimeSpan.FromMilliseconds(n) : null,
        };
    }

    /// <summary>
    /// Order matters: bad sectors outrank a stopped check, and both outrank the clean verdicts; a
    /// null BadKb fails both "&gt; 0" and "== 0", so it falls to the last line.
    /// </summary>
    public string Verdict =>
        BadKb > 0 ? L.F(L.T("⚠ Повреждённые секторы: {0} КБ. Данные из них восстановлены, насколько это было возможно; диск стоит проверить SMART-утилитой и подумать о замене."), BadKb)
        : Stopped ? L.T("✖ Проверка не завершилась — см. текст отчёта.")
        : BadKb == 0 && Fixed ? L.T("✔ Повреждённых секторов нет. В файловой системе были ошибки — исправлены.")
        : BadKb == 0 && NoProblems ? L.T("✔ Повреждённых секторов нет, ошибок файловой системы не найдено.")
        : BadKb == 0 ? L.T("✔ Повреждённых секторов нет.")
        : L.T("Проверка выполнена — см. текст отчёта.");

    /// <summary>The newest n reports, newest first.</summary>
    public static List<BootCheckResult> Read(int n)
    {
        var res = new List<BootCheckResult>();
        try
        {
            using var log = new EventLog("Application");
            // Walks back from the newest entry and stops once n reports are found.
            for (int i = log.Entries.Count - 1; i >= 0 && res.Count < n; i--)
            {
                var e = log.Entries[i];
                // Only the low 16 bits are compared, so the event ID matches whatever qualifier
                // bits sit above it.
                if (e.Source == Source && (e.InstanceId & 0xFFFF) == 1001) res.Add(Parse(e.Message, e.TimeGenerated));
            }
        }
        catch (Exception ex) { ExplorerHook.Dbg("boot check log: " + ex.Message); }
        return res;
    }

    /// <summary>The newest report for that drive, or null.</summary>
    public static BootCheckResult? Latest(char drive) =>
        Read(100).FirstOrDefault(r => r.Drive == char.ToUpperInvariant(drive));

    /// <summary>
    /// At the start: a check scheduled from here that has run since shows its report; one still
    /// scheduled after a restart is reported as skipped. Off the UI thread.
    /// </summary>
    public static Task ReportPendingAsync(Form owner, Palette p) => Task.Run(() =>
    {
        try
        {
            string? drive, at;
            using (var k = Registry.CurrentUser.OpenSubKey(BootCheck.StateKey))
            {
                drive = k?.GetValue("Drive") as string;
                at = k?.GetValue("At") as string;
            }
            // Nothing is reported when no drive is stored or the time cannot be parsed.
            if (string.IsNullOrEmpty(drive) || !DateTime.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var since)) return;
            var r = Latest(drive![0]);
            // A report newer than the scheduling time means the check ran; the state is cleared
            // first, so the report shows once.
            if (r != null && r.Time > since)
            {
                using (var k = Registry.CurrentUser.CreateSubKey(BootCheck.StateKey)) { k.DeleteValue("Drive", false); k.DeleteValue("At", false); }
                // This runs on a pool thread, so the window is created on the owner's UI thread.
                owner.BeginInvoke(() => new BootCheckResultForm(r, p).Show(owner));
                return;
            }
            // Boot time is now minus uptime; the uint cast keeps TickCount's negative wrapped
            // values positive, correct for about 49.7 days of uptime.
            var booted = DateTime.Now - TimeSpan.FromMilliseconds((uint)Environment.TickCount);
            // Scheduled before this boot yet still in the list means the check was skipped; the
            // state stays, so the warning repeats at each start until the check runs or is
            // cancelled.
            if (since < booted && BootCheck.IsScheduled(drive[0]))
                owner.BeginInvoke(() => MessageBox.Show(owner, L.T("Отчёта в журнале нет, а проверка всё ещё запланирована — похоже, при загрузке её пропустили (нажата клавиша во время отсчёта). Она выполнится при следующей перезагрузке."),
                    L.F(L.T("Проверка диска {0}: при загрузке"), drive[0]), MessageBoxButtons.OK, MessageBoxIcon.Warning));
        }
        catch (Exception ex) { ExplorerHook.Dbg("boot check report: " + ex.Message); }
    });
}
