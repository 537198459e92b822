/*
 * Turns command-line switches into either a one-shot maintenance action or a JobRequest for the
 * single tray-and-window instance. Main strips the routing switches (--instance, --no-hooks,
 * --restart, --tray, --crashed) in a fixed order. A named mutex then decides whether this process
 * runs MainForm or forwards its request as UTF-8 JSON over the named pipe to the copy already
 * running. Unless NoRelaunch is set, crash handlers relaunch the executable with the exception
 * text attached and then exit; the new process waits for the old one before it takes the mutex.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

namespace RoboCopyUI;
static class Program
{
    public static bool NoHooks = false;
    static Mutex? _mutex;
    static int _crashing;
    public static bool NoRelaunch;
    /// <summary>
    /// With Instance "b" the pipe is RoboCopyUI.v1.b; the default empty Instance gives plain
    /// RoboCopyUI.v1, so each instance listens on its own pipe.
    /// </summary>
    public static string PipeName => "RoboCopyUI.v1" + (Instance.Length > 0 ? "." + Instance : "");
    public static string Instance = "";

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        InstallCrashHandlers();
        int ii = Array.IndexOf(args, "--instance");
        if (ii >= 0 && ii + 1 < args.Length)
        {
            Instance = args[ii + 1];
            // The switch and its value are removed before Maintenance looks at args[0], so
            // maintenance commands also reach the named instance's pipe.
            args = args.Where((a, i) => i != ii && i != ii + 1).ToArray();
        }
        if (args.Contains("--no-hooks"))
        {
            NoHooks = true;
            args = args.Where(a => a != "--no-hooks").ToArray();
        }
        // Only the first remaining argument selects a maintenance command; anything it does not
        // recognise falls through to the normal launch.
        if (args.Length > 0 && Maintenance(args)) return;

        var s = Settings.Load();
        L.Set(s.Language);
        int ri = Array.IndexOf(args, "--restart");
        if (ri >= 0)
        {
            // relaunch: wait for the previous process to actually exit
            if (ri + 1 < args.Length && int.TryParse(args[ri + 1], out int oldPid))
                try { Process.GetProcessById(oldPid).WaitForExit(8000); } catch { }
            args = args.Where((a, i) => i != ri && i != ri + 1).ToArray();
        }
        // Theme 1 forces classic colours, 2 forces dark, and any other value follows the system;
        // failures are ignored.
        try { System.Windows.Forms.Application.SetColorMode(s.Theme == 1 ? System.Windows.Forms.SystemColorMode.Classic : s.Theme == 2 ? System.Windows.Forms.SystemColorMode.Dark : System.Windows.Forms.SystemColorMode.System); } catch { }

        bool tray = args.Contains("--tray");
        bool crashed = args.Contains("--crashed");
        int ci = Array.IndexOf(args, "--crashed");
        // Base64 text never starts with --, so when Crash produced an empty payload, a following
        // switch is not taken as the payload.
        if (ci >= 0 && ci + 1 < args.Length && !args[ci + 1].StartsWith("--"))
        {
            try { ExplorerHook.Dbg("PREVIOUS INSTANCE CRASHED:\r\n" + System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(args[ci + 1]))); } catch { }
            args = args.Where((a, i) => i != ci + 1).ToArray();
        }
        bool crashTest = args.Contains("--crash-test");
        args = args.Where(a => a != "--tray" && a != "--crashed" && a != "--crash-test").ToArray();
        // --crash-test is appended again after the cleanup so the Load hook below still sees it;
        // ParseArgs filters it out of the job.
        if (crashTest) args = args.Append("--crash-test").ToArray();

        var req = ParseArgs(args);
        // Keeping the mutex in a static field holds it for the life of the process; Local\ scopes
        // it to the logon session, and the instance suffix lets separate instances run side by
        // side.
        _mutex = new Mutex(true, "Local\\RoboCopyUI.Single" + (Instance.Length > 0 ? "." + Instance : ""), out bool first);
        // Mono's named mutexes are per process: there a running copy is found by handing it the request.
        if (first && Type.GetType("Mono.Runtime") != null && (req != null || !tray) && TrySend(req ?? new JobRequest { Mode = "show" })) return;
        if (!first)
        {
            // A second launch never opens a window itself: it forwards its job, or a show request
            // unless started with --tray, and exits.
            if (req != null) SendToRunning(req);
            else if (!tray) SendToRunning(new JobRequest { Mode = "show" });
            return;
        }
        var main = new MainForm { StartInTray = tray, AfterCrash = crashed };
        // The timer throws on the UI thread 1.5 seconds after load, and the exception reaches
        // Crash through ThreadException.
        if (args.Contains("--crash-test")) main.Load += (_, _) =>
        {
            var t = new System.Windows.Forms.Timer { Interval = 1500 };
            t.Tick += (_, _) => throw new InvalidOperationException("crash test");
            t.Start();
        };
        if (req != null) main.PendingRequest = req;
        System.Windows.Forms.Application.Run(main);
    }
    // ---------- crash capture: self-restart and tell the new instance what happened ----------
    static void InstallCrashHandlers()
    {
        // CatchException makes UI-thread exceptions go to the ThreadException handler below.
        System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
        System.Windows.Forms.Application.ThreadException += (_, e) => Crash(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Crash(e.ExceptionObject as Exception);
        // Unobserved task faults are only logged and marked observed; they never restart the
        // process.
        TaskScheduler.UnobservedTaskException += (_, e) => { e.SetObserved(); ExplorerHook.Dbg("unobserved task: " + e.Exception.GetBaseException().Message); };
    }
    static void Crash(Exception? ex)
    {
        // Only the first crash is handled; an exception raised while already crashing returns at
        // once.
        if (Interlocked.Exchange(ref _crashing, 1) == 1) return;
        ExplorerHook.Dbg("CRASH: " + ex);
        string b64 = "";
        try
        {
            string text = ex?.ToString() ?? "?";
            // The text is cut to 6000 characters to keep the Base64 command-line argument bounded;
            // if encoding fails the payload stays empty.
            if (text.Length > 6000) text = text[..6000];
            b64 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
        }
        catch { }
        // The relaunched copy gets --restart with this pid so it waits for this process to exit;
        // helper runs set NoRelaunch and simply exit with code 3.
        if (!NoRelaunch)
            try { Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath, Carried + "--tray --crashed " + b64 + " --restart " + Environment.ProcessId) { UseShellExecute = false }); } catch { }
        Environment.Exit(3);
    }
    // A relaunched copy keeps --no-hooks and its --instance.
    static string Carried => (NoHooks ? "--no-hooks " : "") + (Instance.Length > 0 ? "--instance \"" + Instance + "\" " : "");
    public static void RestartSelf(bool tray)
    {
        try { Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath, Carried + (tray ? "--tray " : "") + "--restart " + Environment.ProcessId) { UseShellExecute = false }); } catch { }
    }

    static bool Maintenance(string[] a)
    {
        switch (a[0])
        {
            case "--install-shell": ShellIntegration.Install(); return true;
            case "--uninstall-shell": ShellIntegration.Uninstall(); BootCheck.RemoveMenu(); return true;
            case "--check-at-boot": L.Set(Settings.Load().Language); BootCheck.Menu(a.Length > 1 ? a[1] : ""); return true;
            case "--elevated-op": NoRelaunch = true; L.Set(Settings.Load().Language); Elevated.Helper(a); return true;
            case "--admin-task-selftest":
                {
                    var lines = AdminTask.SelfTest();
                    foreach (string l in lines) Console.WriteLine(l);
                    try { System.IO.File.WriteAllLines(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rcui-admin-selftest.txt"), lines); } catch { }
                    return true;
                }
            case "--elevated-task": NoRelaunch = true; L.Set(Settings.Load().Language); Elevated.TaskMain(a); return true;
            case "--admin-mode":
                {
                    bool on = a.Length > 1 && a[1].Equals("on", StringComparison.OrdinalIgnoreCase);
                    void OnLocal()
                    {
                        L.Set(Settings.Load().Language);
                        string? serr = Elevated.SetNoPrompt(on);
                        var sv = Settings.Load();
                        // The stored flag is on only when switching on succeeded, so a failed
                        // attempt is saved as off.
                        sv.AdminNoPrompt = on && serr == null;
                        sv.Save();
                        if (serr != null) { Environment.ExitCode = 1; Console.Error.WriteLine(serr); }
                    }
                    // --here applies the change in this process; otherwise a running copy is asked
                    // to do it, and the change is applied here only when no pipe answers within
                    // 1.5 seconds.
                    if (a.Any(x => x.Equals("--here", StringComparison.OrdinalIgnoreCase))) { OnLocal(); return true; }
                    if (TrySend(new JobRequest { Mode = "admin-mode", Dest = on ? "on" : "off" })) return true;
                    OnLocal();
                    return true;
                }
            case "--check-result":
                {
                    L.Set(Settings.Load().Language);
                    System.Windows.Forms.Application.EnableVisualStyles();
                    // A non-empty second argument has its first character passed to Latest;
                    // otherwise the first entry from Read(1) is shown.
                    var r = a.Length > 1 && a[1].Length > 0 ? BootCheckResult.Latest(a[1][0]) : BootCheckResult.Read(1).FirstOrDefault();
                    if (r == null)
                    {
                        System.Windows.Forms.MessageBox.Show(L.T("Отчёт о проверке в журнале событий Windows не найден (Microsoft-Windows-Wininit, событие 1001). Возможно, проверка не запускалась."), "RoboCopyUI");
                        return true;
                    }
                    var s = Settings.Load();
                    // Theme 2 is dark, 0 follows the system setting, and 1 is light.
                    bool dark = s.Theme == 2 || (s.Theme == 0 && Palette.SystemIsDark());
                    System.Windows.Forms.Application.Run(new BootCheckResultForm(r, dark ? Palette.DarkP() : Palette.Light()));
                    return true;
                }
            case "--check-at-boot-apply": L.Set(Settings.Load().Language); BootCheck.ApplyElevated(a); return true;
            case "--autostart":
                {
                    bool on = a.Length > 1 && a[1].Equals("on", StringComparison.OrdinalIgnoreCase);
                    // The setting is saved before the task changes and task errors are swallowed,
                    // so the setting is kept even if registration fails.
                    var s = Settings.Load(); s.AutoStart = on; s.Save();
                    try { if (on) AutoStartTask.Enable(); else AutoStartTask.Disable(); } catch { }
                    return true;
                }
            // --diag and --exit each send one message to a running copy and do nothing if none
            // answers within 1.5 seconds.
            case "--diag":
                try
                {
                    using var pd = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                    pd.Connect(1500);
                    var db = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new JobRequest { Mode = "diag", Dest = a.Length > 1 ? a[1] : null }));
                    pd.Write(db, 0, db.Length);
                    pd.Flush();
                }
                catch { }
                return true;
            case "--exit":
                try
                {
                    using var pe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                    pe.Connect(1500);
                    var db = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new JobRequest { Mode = "exit" }));
                    pe.Write(db, 0, db.Length);
                    pe.Flush();
                }
                catch { }
                return true;
            default: return false;
        }
    }

    static JobRequest? ParseArgs(string[] a)
    {
        a = a.Where(x => x != "--crash-test").ToArray();
        if (a.Length == 0) return null;
        var r = new JobRequest();
        switch (a[0])
        {
            case "--copy": r.Mode = "copy"; r.Items = a.Skip(1).ToList(); break;
            case "--move": r.Mode = "move"; r.Items = a.Skip(1).ToList(); break;
            case "--paste": r.Mode = "paste"; r.Dest = a.Length > 1 ? a[1] : null; break;
            // --to D a b becomes a copy of a and b into D; with nothing after the switch, Dest is
            // null and Items is empty.
            case "--to": r.Mode = "copy"; r.Dest = a.Length > 1 ? a[1] : null; r.Items = a.Skip(2).ToList(); break;
            case "--delete": r.Mode = "delete"; r.Items = a.Skip(1).ToList(); break;
            case "--delete-permanent": r.Mode = "delete-permanent"; r.Items = a.Skip(1).ToList(); break;
            // Arguments without a known leading switch, such as bare paths, are all treated as
            // items to copy.
            default: r.Mode = "copy"; r.Items = a.ToList(); break;
        }
        // Reading the clipboard can replace Mode with copy or move and Items with the dropped
        // files, while Dest stays as given.
        if (r.Mode == "paste") r.ReadClipboard();
        return r;
    }
    /// <summary>
    /// Returns false instead of reporting when no copy answers within 1.5 seconds, which lets
    /// callers fall back to handling the request here.
    /// </summary>
    static bool TrySend(JobRequest req)
    {
        try
        {
            using var cp = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            cp.Connect(1500);
            var db = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(req));
            cp.Write(db, 0, db.Length);
            cp.Flush();
            return true;
        }
        catch { return false; }
    }
    static void SendToRunning(JobRequest req)
    {
        try
        {
            using var cp = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Called only when another process holds the mutex, so it waits up to 3 seconds and
            // shows any failure to the user.
            cp.Connect(3000);
            var db = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(req));
            cp.Write(db, 0, db.Length);
            cp.Flush();
        }
        catch (Exception ex) { System.Windows.Forms.MessageBox.Show(L.T("Не удалось передать задание запущенному RoboCopyUI:\n") + ex.Message, "RoboCopyUI"); }
    }
}

/// <summary>
/// Serialized to JSON as the whole pipe message; Mode defaults to copy and Items to an empty list.
/// </summary>
public class JobRequest
{
    public string Mode { get; set; } = "copy";
    public List<string> Items { get; set; } = new();
    public string? Dest { get; set; }
    public void ReadClipboard()
    {
        try
        {
            var d = System.Windows.Forms.Clipboard.GetDataObject();
            if (d is null || !d.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop)) return;
            Items = ((string[])d.GetData(System.Windows.Forms.DataFormats.FileDrop)!).ToList();
            Mode = "copy";
            if (d.GetDataPresent("Preferred DropEffect") && d.GetData("Preferred DropEffect") is System.IO.MemoryStream ms)
            {
                var b = new byte[4]; ms.Read(b, 0, 4);
                // Preferred DropEffect holds a 32-bit drop-effect mask: move is chosen only when
                // the move bit (2) is set and the copy bit (1) is not, so 2 means move while 3 or
                // 5 stay copy.
                if ((BitConverter.ToInt32(b, 0) & 2) != 0 && (BitConverter.ToInt32(b, 0) & 1) == 0) Mode = "move";
            }
        }
        catch { }
    }
}
