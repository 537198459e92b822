using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace RoboCopyUI;

/// <summary>One request to the elevated helper, sent as a JSON line over its pipe.</summary>
public sealed class ElevRequest
{
    /// <summary>"ping", "delete", "robocopy", "bootcheck" or "register".</summary>
    public string Op { get; set; } = "";
    /// <summary>delete: the items; bootcheck: ApplyElevated's arguments.</summary>
    public List<string> Items { get; set; } = new();
    public bool Permanent { get; set; }
    public int Threads { get; set; } = 8;
    /// <summary>robocopy: the command line the copy job built.</summary>
    public string Args { get; set; } = "";
}

/// <summary>
/// Administrator rights: the helper process that does the protected work (started by the admin
/// task without a prompt, or through UAC), and the caller's side of its pipe.
/// </summary>
public static class Elevated
{
    static readonly UTF8Encoding Utf8 = new(false);

    public static bool IsAdmin
    {
        get
        {
            try { using var id = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }
    }

    /// <summary>--elevated-op PIPE: started through UAC.</summary>
    public static void Helper(string[] args) => Serve(args);

    /// <summary>--elevated-task PIPE: started by the admin task.</summary>
    public static void TaskMain(string[] args) => Serve(args);

    static void Serve(string[] args)
    {
        if (args.Length < 2) return;
        try
        {
            using var pipe = new NamedPipeClientStream(".", args[1], PipeDirection.InOut);
            pipe.Connect(10000);
            var reader = new StreamReader(pipe, Utf8);
            var writer = new StreamWriter(pipe, Utf8) { NewLine = "\n", AutoFlush = true };
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                string result;
                try
                {
                    var req = JsonSerializer.Deserialize<ElevRequest>(line) ?? new ElevRequest();
                    int code = Do(req, writer.WriteLine);
                    result = code == 0 ? "X 0" : "X " + code + " " + req.Op;
                }
                catch (Exception ex) { result = "X 1 " + ex.Message.Replace('\n', ' '); }
                writer.WriteLine(result);
            }
        }
        catch (Exception ex) { ExplorerHook.Dbg("elevated helper: " + ex.Message); }
    }

    /// <summary>Carries out one request; lines before the answer go to send.</summary>
    static int Do(ElevRequest req, Action<string> send)
    {
        switch (req.Op)
        {
            case "ping": return 0;
            case "delete":
                return req.Permanent
                    ? FastDelete.Delete(req.Items, req.Threads, send, CancellationToken.None) ? 0 : 1
                    : RoboJob.Recycle(req.Items, send);
            case "robocopy":
                {
                    using var p = RoboJob.StartRobocopy(req.Args);
                    p.ErrorDataReceived += (_, e) => { if (e.Data != null) Relay(p, send, e.Data); };
                    p.BeginErrorReadLine();
                    string? l;
                    while ((l = p.StandardOutput.ReadLine()) != null) Relay(p, send, l);
                    p.WaitForExit();
                    return p.ExitCode;
                }
            case "bootcheck": return BootCheck.ApplyElevated(req.Items.ToArray()) ? 0 : 1;
            case "register": AdminTask.Register(); return 0;
            default: return 2;
        }
    }

    // A caller that has gone (cancelled) ends the robocopy run too.
    static void Relay(Process p, Action<string> send, string line)
    {
        try { lock (p) send(line); }
        catch { try { p.Kill(); } catch { } }
    }

    /// <summary>
    /// Runs the request in a helper: through the admin task when it is usable and wanted, else
    /// through UAC. Each line the helper sends goes to onLine; returns the code of its "X" line,
    /// or -1 when the rights were not granted.
    /// </summary>
    public static int Run(ElevRequest req, Action<string> onLine, Settings s, CancellationToken ct = default)
        => Run(req, onLine, s.AdminNoPrompt && AdminTask.Usable(), ct);

    static int Run(ElevRequest req, Action<string> onLine, bool viaTask, CancellationToken ct)
    {
        string pipe = "RoboCopyUI.elev." + Guid.NewGuid().ToString("N");
        try
        {
            using var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            bool started = viaTask ? AdminTask.Run(pipe) : StartUac("--elevated-op " + pipe);
            if (!started || !server.WaitForConnectionAsync(ct).Wait(viaTask ? 20000 : 120000))
            {
                onLine(L.T("права администратора не предоставлены (UAC)"));
                return -1;
            }
            using var reg = ct.Register(server.Dispose);
            var reader = new StreamReader(server, Utf8);
            new StreamWriter(server, Utf8) { NewLine = "\n", AutoFlush = true }.WriteLine(JsonSerializer.Serialize(req));
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (!line.StartsWith("X ")) { onLine(line); continue; }
                var parts = line.Split(' ');
                if (parts.Length > 2) onLine(line);
                return int.TryParse(parts[1], out int code) ? code : 1;
            }
            ct.ThrowIfCancellationRequested();
            return 1;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ct.ThrowIfCancellationRequested();
            onLine(L.T("права администратора не предоставлены (UAC)"));
            return -1;
        }
    }

    static bool StartUac(string args)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Application.ExecutablePath, args) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Turns the admin task on (registered, then checked to start the helper without a prompt) or
    /// off. Null, or the error.
    /// </summary>
    public static string? SetNoPrompt(bool on, Action<string>? log = null)
    {
        log ??= _ => { };
        if (!on)
        {
            log("admin task: unregister → " + AdminTask.Unregister());
            return AdminTask.TargetPath() == null ? null : L.T("задача не удалена");
        }
        if (IsAdmin)
        {
            try { AdminTask.Register(); log("admin task: registered"); }
            catch (Exception ex) { log("admin task: register failed: " + ex.Message); }
        }
        else if (Run(new ElevRequest { Op = "register" }, log, false, default) == -1)
            return L.T("права администратора не предоставлены (UAC)");
        if (!AdminTask.Usable()) return L.T("задача Планировщика не создана");
        int ping = Run(new ElevRequest { Op = "ping" }, log, true, default);
        log("admin task: ping → " + ping);
        return ping == 0 ? null : L.T("задача «RoboCopyUI Admin» создана, но не запускается без запроса UAC");
    }
}
