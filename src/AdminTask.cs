using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace RoboCopyUI;

// Only the tasks that need administrator rights go through the elevated helper: deleting from
// or copying into protected folders, and the boot-time disk preparation. The helper is started
// through a registered Task Scheduler task, so after the one-time registration every start is a
// plain task run without a UAC prompt. The task is only used when its action points at this very
// executable, and the only argument passed is a freshly generated pipe name ($(Arg0)).
public static class AdminTask
{
    public const string Name = "RoboCopyUI Admin";

    // Every task operation runs on the Task Scheduler service's root folder.
    private static dynamic Root(out dynamic svc)
    {
        svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;
        svc.Connect();
        return svc.GetFolder("\\");
    }

    // The executable path of the registered task's first action. Missing task, a task without
    // actions or any read error: null.
    public static string? TargetPath(string name = Name)
    {
        try
        {
            dynamic root = Root(out dynamic svc);
            dynamic task = root.GetTask(name);
            // Only the first action is read; a task that has no actions skips the loop and falls
            // through to null.
            foreach (dynamic action in task.Definition.Actions)
                return (string)action.Path;
        }
        catch { }
        return null;
    }

    // True if there is a task whose action starts this very RoboCopyUI and that file exists.
    // False otherwise: not present, action changed (another install), file gone or read error.
    public static bool Usable()
    {
        string? target = TargetPath();
        return target != null &&
               string.Equals(target, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) &&
               File.Exists(target);
    }

    // Asks the Task Scheduler to run the registered task now, with the requested argument.
    public static bool Run(string arg, string name = Name)
    {
        try
        {
            dynamic root = Root(out dynamic svc);
            dynamic task = root.GetTask(name);
            task.Run(arg);
            return true;
        }
        catch { return false; }
    }

    // Registers (or re-registers) the task, pointing at this very copy of RoboCopyUI.
    // runLevel = 1: run with highest privileges (1 = TASK_RUNLEVEL_HIGHEST).
    public static void Register(string name = Name, int runLevel = 1)
    {
        dynamic root = Root(out dynamic svc);
        dynamic task = svc.NewTask(0);
        task.RegistrationInfo.Description =
            "RoboCopyUI: administrator part (deleting from and copying into protected folders, " +
            "boot-time disk check) without UAC prompts. Started on demand by RoboCopyUI only.";
        task.RegistrationInfo.Author = Environment.UserName;
        using (System.Security.Principal.WindowsIdentity wi = System.Security.Principal.WindowsIdentity.GetCurrent())
            task.Principal.UserId = wi.Name;
        task.Principal.LogonType = 3; // TASK_LOGON_INTERACTIVE_TOKEN
        task.Principal.RunLevel = runLevel;
        dynamic ts = task.Settings;
        ts.DisallowStartIfOnBatteries = false;
        ts.StopIfGoingOnBatteries = false;
        // PT0S removes the execution time limit, so a long copy or delete is not stopped by the
        // scheduler.
        ts.ExecutionTimeLimit = "PT0S";
        // 0 lets a new instance start while one is still running, so several helpers can serve
        // separate pipes at the same time.
        ts.MultipleInstances = 0; // parallel helpers
        ts.AllowDemandStart = true;
        ts.AllowHardTerminate = true;
        ts.StartWhenAvailable = false;
        ts.Hidden = false;
        ts.IdleSettings.StopOnIdleEnd = false;
        ts.Priority = 5;
        dynamic action = task.Actions.Create(0); // TASK_ACTION_EXEC
        action.Path = Application.ExecutablePath;
        // $(Arg0) is filled in from the argument given to Run, so each start receives the pipe
        // name generated for that run and nothing else.
        action.Arguments = "--elevated-task $(Arg0)";
        action.WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath);
        // TASK_CREATE_OR_UPDATE, TASK_LOGON_INTERACTIVE_TOKEN
        root.RegisterTaskDefinition(name, task, 6, null!, null!, 3, null!);
    }

    // Deletes the task. False if it didn't exist or the deletion failed.
    public static bool Unregister(string name = Name)
    {
        try
        {
            dynamic root = Root(out dynamic svc);
            root.DeleteTask(name, 0);
            return true;
        }
        catch { return false; }
    }

    // Self-test: registers a separate test task, runs it with a fresh pipe name, pings the helper
    // over that pipe, logs connect and round-trip times and unregisters the test task again.
    public static List<string> SelfTest()
    {
        var log = new List<string>();
        try
        {
            // Run level 0 registers the test task without highest privileges, under its own name,
            // so the real task is left untouched.
            Register(Name + " selftest", runLevel: 0);
            log.Add("register: ok, action = " + TargetPath(Name + " selftest"));
            string pipe = "RoboCopyUI.elev." + Guid.NewGuid().ToString("N");
            // Exactly one client may connect, so only the single process that was started for this
            // pipe name can attach.
            using var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var sw = Stopwatch.StartNew();
            log.Add("run: " + Run(pipe, Name + " selftest"));
            // Waits at most 20 seconds for the helper; on a timeout the ping is skipped and the
            // test task is still removed below.
            if (!server.WaitForConnectionAsync().Wait(20000)) { log.Add("connect: TIMEOUT"); }
            else
            {
                log.Add($"connect: {sw.ElapsedMilliseconds} ms");
                // UTF-8 without BOM, LF line endings.
                var utf8 = new UTF8Encoding(false);
                var reader = new StreamReader(server, utf8);
                new StreamWriter(server, utf8) { NewLine = "\n", AutoFlush = true }.WriteLine(
                    JsonSerializer.Serialize(new ElevRequest { Op = "ping" }));
                string? line;
                // Reads until the helper sends a line starting with "X " or closes the pipe; every
                // line received in between is logged.
                while ((line = reader.ReadLine()) != null) { log.Add("helper: " + line); if (line.StartsWith("X ")) break; }
                log.Add($"round trip: {sw.ElapsedMilliseconds} ms");
            }
        }
        catch (Exception ex) { log.Add("EXCEPTION: " + ex.GetType().Name + ": " + ex.Message); }
        // Runs after the try block on every path, including exceptions, and then reads the task
        // back to confirm it is really gone.
        log.Add("unregister: " + Unregister(Name + " selftest") + ", still there: " + (TargetPath(Name + " selftest") != null));
        return log;
    }
}
