// Stand-in for adb (Android Debug Bridge) and one connected device, which are not here. The
// device's storage is the folder named by ADB_STANDIN_DEVICE (its "/" is that folder), its serial
// ADB_STANDIN_SERIAL (default "STANDIN01"). It answers what RoboCopyUI sends, on that folder for
// real: devices; with -s SERIAL: shell "ls PATH", "df -k PATH", "test -d PATH && echo OK",
// "mkdir -p PATH", and push LOCAL REMOTE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

static class AdbStandIn
{
    static readonly string Serial = Environment.GetEnvironmentVariable("ADB_STANDIN_SERIAL") is { Length: > 0 } s ? s : "STANDIN01";
    static readonly string Root = Environment.GetEnvironmentVariable("ADB_STANDIN_DEVICE") ?? "";

    static string Local(string remote) => Path.Combine(Root, remote.TrimStart('/'));

    static int Main(string[] args)
    {
        var a = args.ToList();
        if (a.Count >= 2 && a[0] == "-s")
        {
            if (a[1] != Serial || !Directory.Exists(Root)) { Console.Error.WriteLine($"adb: device '{a[1]}' not found"); return 1; }
            a.RemoveRange(0, 2);
        }
        if (a.Count == 0) { Console.Error.WriteLine("adb: no command"); return 1; }
        switch (a[0])
        {
            case "devices":
                Console.WriteLine("List of devices attached");
                if (Directory.Exists(Root)) Console.WriteLine(Serial + "\tdevice");
                Console.WriteLine();
                return 0;
            case "shell": return Shell(Words(string.Join(" ", a.Skip(1))));
            case "push" when a.Count == 3: return Push(a[1], a[2]);
            default: Console.Error.WriteLine("adb: unknown command " + a[0]); return 1;
        }
    }

    /// <summary>The device shell's words: single quotes (with '\'' inside), double quotes, and &&.</summary>
    static List<string> Words(string line)
    {
        var words = new List<string>();
        var cur = new StringBuilder();
        bool any = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '\'') { int j = line.IndexOf('\'', i + 1); cur.Append(line, i + 1, j - i - 1); i = j; any = true; }
            else if (c == '"') { int j = line.IndexOf('"', i + 1); cur.Append(line, i + 1, j - i - 1); i = j; any = true; }
            else if (c == '\\' && i + 1 < line.Length) { cur.Append(line[++i]); any = true; }
            else if (char.IsWhiteSpace(c)) { if (any) words.Add(cur.ToString()); cur.Clear(); any = false; }
            else { cur.Append(c); any = true; }
        }
        if (any) words.Add(cur.ToString());
        return words;
    }

    static int Shell(List<string> w)
    {
        if (w.Count == 2 && w[0] == "ls")
        {
            var d = Local(w[1]);
            if (!Directory.Exists(d)) { Console.WriteLine($"ls: {w[1]}: No such file or directory"); return 1; }
            foreach (var e in Directory.EnumerateFileSystemEntries(d).Select(Path.GetFileName).OrderBy(n => n)) Console.WriteLine(e);
            return 0;
        }
        if (w.Count == 3 && w[0] == "df" && w[1] == "-k")
        {
            var d = Local(w[2]);
            if (!Directory.Exists(d)) { Console.WriteLine($"df: {w[2]}: No such file or directory"); return 1; }
            var di = new DriveInfo(d);
            long total = di.TotalSize / 1024, free = di.AvailableFreeSpace / 1024;
            Console.WriteLine("Filesystem     1K-blocks     Used Available Use% Mounted on");
            Console.WriteLine($"/dev/fuse {total} {total - free} {free} {(total > 0 ? (total - free) * 100 / total : 0)}% {w[2]}");
            return 0;
        }
        if (w.Count == 6 && w[0] == "test" && w[1] == "-d" && w[3] == "&&" && w[4] == "echo")
        {
            if (!Directory.Exists(Local(w[2]))) return 1;
            Console.WriteLine(w[5]);
            return 0;
        }
        if (w.Count == 3 && w[0] == "mkdir" && w[1] == "-p")
        {
            Directory.CreateDirectory(Local(w[2]));
            return 0;
        }
        Console.WriteLine("/system/bin/sh: " + string.Join(" ", w) + ": not supported by the stand-in");
        return 127;
    }

    static int Push(string local, string remote)
    {
        var target = Local(remote);
        if (Directory.Exists(target) || remote.EndsWith("/")) target = Path.Combine(target, Path.GetFileName(local.TrimEnd('/', '\\')));
        var start = DateTime.Now;
        long bytes = 0;
        int files = 0;
        try
        {
            if (Directory.Exists(local))
                foreach (var f in Directory.GetFiles(local, "*", SearchOption.AllDirectories))
                {
                    var t = Path.Combine(target, f.Substring(local.TrimEnd('/', '\\').Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(t)!);
                    File.Copy(f, t, true); bytes += new FileInfo(f).Length; files++;
                }
            else
            {
                if (!File.Exists(local)) { Console.Error.WriteLine($"adb: error: cannot stat '{local}': No such file or directory"); return 1; }
                if (!Directory.Exists(Path.GetDirectoryName(target))) { Console.Error.WriteLine($"adb: error: failed to copy '{local}' to '{remote}': remote couldn't create file: No such file or directory"); return 1; }
                File.Copy(local, target, true); bytes = new FileInfo(local).Length; files = 1;
            }
        }
        catch (Exception ex) { Console.Error.WriteLine($"adb: error: failed to copy '{local}' to '{remote}': {ex.Message}"); return 1; }
        double secs = Math.Max(0.001, (DateTime.Now - start).TotalSeconds);
        Console.WriteLine($"{local}: {files} file pushed, 0 skipped. {bytes / secs / 1048576:0.0} MB/s ({bytes} bytes in {secs:0.000}s)");
        return 0;
    }
}
