// Stand-in for Windows' robocopy.exe, which is not here. It really copies, for the command lines
// RoboCopyUI builds: source, destination, file names and wildcards, /E, /MOV, /XO /XC /XN, /XJ,
// /COPY: and /DCOPY: (data, times, the attributes Mono can set), /MT:n, /R:n, /W:n, /XF and /XD,
// /MAX and /MIN, /L, and the output switches /BYTES /FP /NDL /NP /NJH /NJS /UNICODE. It prints
// robocopy's line forms and returns its exit-code bits (1 copied, 2 extra files, 8 failures,
// 16 fatal). Any other switch is refused as an invalid parameter, exit 16.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

static class Robocopy
{
    static readonly string[] Flags = { "/E", "/MOV", "/XO", "/XC", "/XN", "/XJ", "/L", "/BYTES", "/FP", "/NDL", "/NP", "/NJH", "/NJS", "/UNICODE" };
    static readonly string[] Valued = { "/COPY", "/DCOPY", "/MT", "/R", "/W", "/MAX", "/MIN" };

    static TextWriter Out = Console.Out;
    static readonly object Lock = new();
    static readonly HashSet<string> On = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, string> Val = new(StringComparer.OrdinalIgnoreCase);
    static readonly List<string> Specs = new(), ExcludeFiles = new(), ExcludeDirs = new();
    static int _copied, _failed, _extras, _skipped;
    static long _bytes;

    static bool IsSwitch(string a) => Regex.IsMatch(a, @"^/[A-Za-z0-9+\-]+(:.*)?$");

    static int Main(string[] args)
    {
        if (args.Any(a => a.Equals("/UNICODE", StringComparison.OrdinalIgnoreCase)))
            Out = new StreamWriter(Console.OpenStandardOutput(), new UnicodeEncoding(false, false)) { AutoFlush = true };
        if (args.Length < 2) { Out.WriteLine("ERROR : No Destination Directory Specified."); return 16; }
        string src = args[0].TrimEnd('\\', '/'), dst = args[1].TrimEnd('\\', '/');
        List<string>? list = Specs;
        for (int i = 2; i < args.Length; i++)
        {
            var a = args[i];
            if (!IsSwitch(a)) { list?.Add(a); continue; }
            var name = a.Split(':')[0].ToUpperInvariant();
            list = null;
            if (name is "/XF" or "/XD") { list = name == "/XF" ? ExcludeFiles : ExcludeDirs; continue; }
            if (Flags.Contains(name) && !a.Contains(':')) On.Add(name);
            else if (Valued.Contains(name) && (a.Contains(':') || name == "/MT")) Val[name] = a.Contains(':') ? a.Substring(a.IndexOf(':') + 1) : "8";
            else { Out.WriteLine($"ERROR : Invalid Parameter #{i + 1} : \"{a}\""); Out.WriteLine(); Out.WriteLine("       Simple Usage :: ROBOCOPY source destination /MIR"); return 16; }
        }
        if (Specs.Count == 0) Specs.Add("*.*");
        if (!On.Contains("/NJH"))
        {
            Out.WriteLine(new string('-', 79));
            Out.WriteLine("   ROBOCOPY     ::     Robust File Copy for Windows (stand-in)");
            Out.WriteLine(new string('-', 79));
            Out.WriteLine();
            Out.WriteLine("  Started : " + DateTime.Now.ToString("dddd, d MMMM yyyy HH:mm:ss"));
            Out.WriteLine("   Source : " + src + Path.DirectorySeparatorChar);
            Out.WriteLine("     Dest : " + dst + Path.DirectorySeparatorChar);
            Out.WriteLine();
            Out.WriteLine("    Files : " + string.Join(" ", Specs));
            Out.WriteLine();
            Out.WriteLine("  Options : " + string.Join(" ", args.Skip(2 + Specs.Count(s => s != "*.*"))));
            Out.WriteLine();
            Out.WriteLine(new string('-', 79));
            Out.WriteLine();
        }
        if (!Directory.Exists(src))
        {
            Out.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " ERROR 2 (0x00000002) Accessing Source Directory " + src + Path.DirectorySeparatorChar);
            Out.WriteLine("The system cannot find the file specified.");
            return 16;
        }
        var jobs = new List<(FileInfo f, string to, string cls)>();
        Walk(new DirectoryInfo(src), dst, jobs);
        int threads = Val.TryGetValue("/MT", out var mt) && int.TryParse(mt, out int n) ? Math.Max(1, n) : 1;
        Parallel.ForEach(jobs, new ParallelOptions { MaxDegreeOfParallelism = threads }, j => CopyOne(j.f, j.to, j.cls));
        if (Val.TryGetValue("/DCOPY", out var dc) && dc.ToUpperInvariant().Contains('T')) DirTimes(new DirectoryInfo(src), dst);
        if (!On.Contains("/NJS"))
        {
            Out.WriteLine();
            Out.WriteLine(new string('-', 79));
            Out.WriteLine();
            Out.WriteLine("               Total    Copied   Skipped  Mismatch    FAILED    Extras");
            Out.WriteLine($"   Files : {jobs.Count + _skipped,9} {_copied,9} {_skipped,9} {0,9} {_failed,9} {_extras,9}");
            Out.WriteLine($"   Bytes : {_bytes,9}");
            Out.WriteLine("   Ended : " + DateTime.Now.ToString("dddd, d MMMM yyyy HH:mm:ss"));
        }
        Out.Flush();
        return (_copied > 0 ? 1 : 0) | (_extras > 0 ? 2 : 0) | (_failed > 0 ? 8 : 0);
    }

    static bool Like(string name, string mask) =>
        Regex.IsMatch(name, "^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase)
        || (mask == "*.*");

    static bool IsLink(FileSystemInfo i) => (i.Attributes & FileAttributes.ReparsePoint) != 0;

    static string Size(long b) => On.Contains("/BYTES") ? b.ToString() : b >= 1L << 30 ? $"{b / 1073741824.0:0.0} g" : b >= 1 << 20 ? $"{b / 1048576.0:0.0} m" : b.ToString();

    static void Line(string cls, string size, string path)
    {
        lock (Lock) Out.WriteLine($"\t    {cls,-10}\t\t{size,15}\t{path}");
    }

    static void Walk(DirectoryInfo dir, string to, List<(FileInfo, string, string)> jobs)
    {
        var files = dir.GetFiles().Where(f => Specs.Any(s => Like(f.Name, s)) && !ExcludeFiles.Any(x => Like(f.Name, x))).ToList();
        bool newDir = !Directory.Exists(to);
        if (!On.Contains("/NDL")) Out.WriteLine($"\t  {(newDir ? "New Dir" : ""),-10}\t{files.Count,8}\t{dir.FullName}{Path.DirectorySeparatorChar}");
        foreach (var f in files)
        {
            if (On.Contains("/XJ") && IsLink(f)) continue;
            if (Val.TryGetValue("/MAX", out var max) && long.TryParse(max, out long mx) && f.Length > mx) { _skipped++; continue; }
            if (Val.TryGetValue("/MIN", out var min) && long.TryParse(min, out long mn) && f.Length < mn) { _skipped++; continue; }
            var t = new FileInfo(Path.Combine(to, f.Name));
            string cls;
            if (!t.Exists) cls = "New File";
            else
            {
                double dt = (f.LastWriteTimeUtc - t.LastWriteTimeUtc).TotalSeconds;
                cls = dt >= 2 ? "Newer" : dt <= -2 ? "Older" : f.Length != t.Length ? "Changed" : "same";
            }
            if (cls == "same" || (cls == "Older" && On.Contains("/XO")) || (cls == "Newer" && On.Contains("/XN")) || (cls == "Changed" && On.Contains("/XC")))
            { _skipped++; continue; }
            jobs.Add((f, t.FullName, cls));
        }
        if (Directory.Exists(to))
            foreach (var extra in new DirectoryInfo(to).GetFiles().Where(e => !File.Exists(Path.Combine(dir.FullName, e.Name)) && Specs.Any(s => Like(e.Name, s))))
            { _extras++; Line("*EXTRA File", Size(extra.Length), On.Contains("/FP") ? extra.FullName : extra.Name); }
        if (!On.Contains("/E")) return;
        if (!On.Contains("/L")) Directory.CreateDirectory(to);
        foreach (var d in dir.GetDirectories())
        {
            if (On.Contains("/XJ") && IsLink(d)) continue;
            if (ExcludeDirs.Any(x => Like(d.Name, x) || string.Equals(d.FullName.TrimEnd('\\', '/'), x.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))) continue;
            Walk(d, Path.Combine(to, d.Name), jobs);
        }
    }

    static void CopyOne(FileInfo f, string to, string cls)
    {
        string shown = On.Contains("/FP") ? f.FullName : f.Name;
        if (On.Contains("/L")) { Line(cls, Size(f.Length), shown); return; }
        string copy = Val.TryGetValue("/COPY", out var c) ? c.ToUpperInvariant() : "DAT";
        int retries = Val.TryGetValue("/R", out var r) && int.TryParse(r, out int rn) ? rn : 1000000;
        int wait = Val.TryGetValue("/W", out var w) && int.TryParse(w, out int wn) ? wn : 30;
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                if (File.Exists(to)) File.SetAttributes(to, FileAttributes.Normal);
                using (var i = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var o = new FileStream(to, FileMode.Create, FileAccess.Write))
                {
                    var buf = new byte[1 << 16];
                    int n;
                    while ((n = i.Read(buf, 0, buf.Length)) > 0) o.Write(buf, 0, n);
                }
                if (copy.Contains('T')) File.SetLastWriteTimeUtc(to, f.LastWriteTimeUtc);
                if (copy.Contains('A')) File.SetAttributes(to, f.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.Archive));
                if (On.Contains("/MOV")) f.Delete();
                Line(cls, Size(f.Length), shown);
                if (!On.Contains("/NP") && !Val.ContainsKey("/MT")) lock (Lock) Out.WriteLine("100%");
                Interlocked.Increment(ref _copied);
                Interlocked.Add(ref _bytes, f.Length);
                return;
            }
            catch (Exception ex)
            {
                int code = ex is UnauthorizedAccessException ? 5 : 32;
                lock (Lock)
                {
                    Out.WriteLine($"{DateTime.Now:yyyy/MM/dd HH:mm:ss} ERROR {code} (0x{code:X8}) Copying File {f.FullName}");
                    Out.WriteLine(ex.Message);
                }
                if (attempt >= retries) { Interlocked.Increment(ref _failed); return; }
                lock (Lock) Out.WriteLine($"Waiting {wait} seconds... Retrying...");
                Thread.Sleep(wait * 1000);
            }
        }
    }

    static void DirTimes(DirectoryInfo dir, string to)
    {
        if (!On.Contains("/E") || !Directory.Exists(to)) return;
        foreach (var d in dir.GetDirectories()) DirTimes(d, Path.Combine(to, d.Name));
        try { Directory.SetLastWriteTimeUtc(to, dir.LastWriteTimeUtc); } catch { }
    }
}
