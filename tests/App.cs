using System.Diagnostics;

namespace RoboCopyUI.Tests;

/// <summary>
/// The built program started as a user starts it: under Mono with --no-hooks, a home folder and an
/// --instance of its own, the stand-ins on PATH and LD_LIBRARY_PATH.
/// </summary>
sealed class App : IDisposable
{
    public static readonly string Root = FindRoot();
    /// <summary>src/bin/CONFIG/net48/Program.exe, built with its binding redirects in the same configuration as the tests.</summary>
    public static string Exe => Path.Combine(Root, "src", "bin", Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!), "net48", "Program.exe");
    public readonly string Home;
    readonly bool _ownHome;
    public readonly string Instance = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
    Process? _main;
    /// <summary>What the started processes printed. Their lines arrive on other threads, so it is written and read under a lock.</summary>
    public readonly Printed Output = new();

    public sealed class Printed
    {
        readonly System.Text.StringBuilder _text = new();
        public void Add(string? line) { lock (_text) _text.AppendLine(line); }
        public override string ToString() { lock (_text) return _text.ToString(); }
    }

    /// <summary>With ownHome false the program shares this process's home, and so its Mono registry.</summary>
    public App(bool ownHome = true)
    {
        _ownHome = ownHome;
        Home = ownHome ? Temp() : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    static string FindRoot()
    {
        var d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "src", "Program.csproj"))) d = Path.GetDirectoryName(d.TrimEnd('/'))!;
        return d;
    }

    public static string Temp()
    {
        var d = Path.Combine(Path.GetTempPath(), "rcui-" + Guid.NewGuid().ToString("N").Substring(0, 10));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>This instance's settings.json (Mono keeps the instance folder name with its backslash).</summary>
    public string SettingsFile => Path.Combine(Home, ".config", "RoboCopyUI", "instances\\" + Instance, "settings.json");

    public void Settings(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, json);
    }

    static void Env(System.Collections.Specialized.StringDictionary env, string home)
    {
        env["HOME"] = home;
        env["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        env["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        env["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Path.Combine(Root, "stubs", "7z") + ":" + Environment.GetEnvironmentVariable("PATH");
        env["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "bin");
        env["ADB_STANDIN_DEVICE"] = Path.Combine(home, "phone");
        env["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(home, ".eventlog");
    }

    /// <summary>Starts the program with these arguments and returns its process.</summary>
    public Process Run(params string[] args)
    {
        var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { Exe, "--no-hooks", "--instance", Instance }.Concat(args).Select(a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        if (_ownHome) Env(psi.EnvironmentVariables, Home);
        var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, e) => Output.Add(e.Data);
        p.ErrorDataReceived += (_, e) => Output.Add(e.Data);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    /// <summary>Starts the main copy and waits until its pipe answers.</summary>
    public Process Start(params string[] args)
    {
        _main = Run(args);
        var probe = Path.Combine(Home, "diag.txt");
        Assert.True(WaitFor(() => { Run("--diag", probe).WaitForExit(10000); return File.Exists(probe) || _main.HasExited; }), "the window did not start: " + Output);
        Assert.False(_main.HasExited, "the program ended at start: " + Output);
        return _main;
    }

    /// <summary>A second start with --exit ends the running copy.</summary>
    public void Exit()
    {
        Run("--exit").WaitForExit(20000);
        Assert.True(_main!.WaitForExit(30000), "--exit did not end the program");
    }

    public static bool WaitFor(Func<bool> condition, int ms = 60000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { if (condition()) return true; Thread.Sleep(200); }
        return condition();
    }

    /// <summary>Runs xdotool on the test display and returns what it printed.</summary>
    public static string Xdotool(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(30000)) { p.Kill(); Assert.Fail("xdotool " + args + " did not finish"); }
        return output.Result.Trim();
    }

    /// <summary>The first window of that name, or "" after 30 s. A search ends empty when another window goes away
    /// meanwhile, so it is repeated.</summary>
    public static string Window(string name)
    {
        var window = "";
        WaitFor(() => (window = Xdotool("search --onlyvisible --name \"" + name + "\"").Split('\n')[0]) != "", 30000);
        return window;
    }

    /// <summary>A copy's file is seen before its bytes are written, so tests wait for the content.</summary>
    public static bool Holds(string path, string text) => File.Exists(path) && File.ReadAllText(path) == text;

    public void Dispose()
    {
        if (_main is { HasExited: false })
        {
            Run("--exit").WaitForExit(10000);
            if (!_main.WaitForExit(10000)) try { _main.Kill(); } catch { }
        }
        if (_ownHome) try { Directory.Delete(Home, true); } catch { }
    }
}
