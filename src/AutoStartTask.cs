/*
 * Keeps a per-user Windows Task Scheduler task that starts the running executable with --tray when
 * the current user logs on. Each call opens its own scheduler connection through Root. Enable
 * builds the whole definition and registers or overwrites it, Disable deletes it, and both clear a
 * same-named value under the user's Run registry key. Sync brings the task in line with a wanted
 * on/off flag and re-registers it when it is missing or its first action points at a file that no
 * longer exists.
 */
using System;
using System.IO;

namespace RoboCopyUI
{
    /// <summary>
    /// Registers/unregisters the per-user logon task that starts the tray.
    /// </summary>
    public static class AutoStartTask
    {
        private const string Name = "RoboCopyUI";

        // Task Scheduler 2.0 COM API, late-bound.
        private static dynamic Root(out dynamic svc)
        {
            // Each call makes a fresh Schedule.Service connection as the current user; svc is
            // handed out so Enable can create its definition on that same service.
            svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
            svc.Connect();
            return svc.GetFolder("\\");
        }

        public static bool IsEnabled()
        {
            // Any exception from connecting or from the lookup counts as not enabled.
            try { return Root(out _).GetTask(Name) != null; }
            catch { return false; }
        }

        public static void Enable()
        {
            dynamic root = Root(out var svc);
            dynamic definition = svc.NewTask(0);
            definition.RegistrationInfo.Description = "RoboCopyUI — robocopy /MT front-end; Explorer copy/move/delete interception (tray)";
            definition.RegistrationInfo.Author = Environment.UserName;
            definition.Principal.LogonType = 3 /* TASK_LOGON_INTERACTIVE_TOKEN */;
            definition.Principal.RunLevel  = 0 /* TASK_RUNLEVEL_LUA */;
            dynamic settings = definition.Settings;
            settings.DisallowStartIfOnBatteries = false; settings.StopIfGoingOnBatteries = false;
            // PT0S removes the run-time limit, so the scheduler never stops the long-lived tray
            // process; a failed start is retried up to 3 times, one minute apart.
            settings.ExecutionTimeLimit = "PT0S"; settings.StartWhenAvailable = true;
            settings.RestartCount = 3; settings.RestartInterval = "PT1M";
            settings.MultipleInstances = 2 /* TASK_INSTANCES_IGNORE_NEW */; settings.Hidden = false;
            settings.AllowDemandStart = true; settings.AllowHardTerminate = true;
            settings.IdleSettings.StopOnIdleEnd = false;
            settings.Priority = 5;
            dynamic trigger = definition.Triggers.Create(9 /* TASK_TRIGGER_LOGON */);
            trigger.UserId = Environment.UserDomainName + "\\" + Environment.UserName;
            trigger.Delay = "PT3S";
            dynamic action = definition.Actions.Create(0 /* TASK_ACTION_EXEC */);
            action.Path             = System.Windows.Forms.Application.ExecutablePath;
            action.Arguments        = "--tray";
            action.WorkingDirectory = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            // The logon type 3 passed here matches the principal's interactive-token logon, so no
            // password is needed; unlike Disable, failures here propagate to the caller.
            root.RegisterTaskDefinition(Name, definition, 6 /* TASK_CREATE_OR_UPDATE */, null, null, 3, null);
            RemoveRunKey();
        }

        public static void Disable()
        {
            // Delete errors are swallowed so the Run value is still removed.
            try { Root(out _).DeleteTask(Name, 0); } catch { }
            RemoveRunKey();
        }

        // The legacy Run-key entry is removed together with the task.
        private static void RemoveRunKey()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    k?.DeleteValue(Name, false);
            }
            catch { }
        }

        public static void Sync(bool wanted, bool force = false)
        {
            try
            {
                if (!wanted) { Disable(); return; }
                if (!IsEnabled() || force) { Enable(); return; }
                string target = TargetPath();
                // Only existence is checked, so a task pointing at another existing copy of the
                // executable is left as is.
                if (target == null || !File.Exists(target))
                    Enable();
            }
            catch { }
        }

        // Path of the registered task's first action, or null.
        private static string TargetPath()
        {
            try
            {
                var t = Root(out _).GetTask(Name);
                // Returns on the first iteration; a task with no actions falls through to null.
                foreach (dynamic act in t.Definition.Actions)
                    return (string)act.Path;
            }
            catch { }
            return null;
        }
    }
}
