using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Hashing;
using System.Text;
using System.Text.RegularExpressions;

namespace RoboCopyUI;

/// <summary>
/// One job of the queue: a copy or move through robocopy (out of archives through 7-Zip, onto a
/// phone through adb), or a delete. RunAsync does the work off the UI thread; Poll, called on the
/// UI thread, takes robocopy's output into the counters.
/// </summary>
public sealed class RoboJob
{
    /// <summary>Asks for an archive's password (retry after a wrong one); null cancels.</summary>
    public static Func<string, bool, Task<string?>>? AskPassword;
    /// <summary>Asks what to do with files that already exist in the destination.</summary>
    public static Func<RoboJob, List<FileConflict>, Task<OverwriteChoice>>? AskOverwrite;

    /// <summary>Lines LogText keeps; older ones are cut off.</summary>
    const int LogCap = 5000;
    static readonly Regex DosName = new(@"^(nul|con|aux|prn|com[1-9]|lpt[1-9])(\..*)?$", RegexOptions.IgnoreCase);

    readonly Settings _s;
    readonly CancellationTokenSource _cts = new();
    readonly ManualResetEventSlim _go = new(true);          // reset while paused
    readonly Stopwatch _clock = new();                       // Elapsed, without the pauses
    readonly ConcurrentQueue<string> _out = new();           // robocopy's output, not yet parsed
    readonly Queue<string> _log = new();
    int _cut;
    Process? _proc;
    readonly Dictionary<string, string> _plan = new(StringComparer.OrdinalIgnoreCase);   // source file → destination file
    readonly List<string> _new = new();                      // destination files that did not exist before
    readonly List<string> _copied = new();                   // source files robocopy reported
    bool _denied;
    long _totalBytes, _doneBytes, _verifiedBytes;
    int _totalFiles, _doneFiles, _verifiedFiles;
    volatile JobState _state = JobState.Queued;

    public RoboJob(List<string> items, string dest, bool move, Settings s)
    {
        Items = items; Dest = dest; Move = move; _s = s;
    }

    public Guid Id { get; } = Guid.NewGuid();
    public List<string> Items { get; }
    public string Dest { get; }
    public bool Move { get; }
    public bool FromPaste { get; init; }
    public bool Delete { get; init; }
    public bool Permanent { get; init; }
    public JobState State { get => _state; private set => _state = value; }
    public long TotalBytes => Interlocked.Read(ref _totalBytes);
    public long DoneBytes => Interlocked.Read(ref _doneBytes);
    public long VerifiedBytes => Interlocked.Read(ref _verifiedBytes);
    public int TotalFiles => _totalFiles;
    public int DoneFiles => _doneFiles;
    public int VerifiedFiles => _verifiedFiles;
    public string CurrentFile { get; private set; } = "";
    public DateTime Started { get; private set; }
    public DateTime? Finished { get; private set; }
    public TimeSpan Elapsed => _clock.Elapsed;
    public CancellationToken Token => _cts.Token;

    static string Name(string p) => Path.GetFileName(p.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : p;

    string? _title;
    public string Title => _title ??= (Delete ? L.T("Удаление: ") : L.T(Move && !Items.Any(Archive.IsInside) ? "Перемещение" : "Копирование") + ": ")
        + (Items.Count > 0 ? Name(Items[0]) : "") + (Items.Count > 1 ? L.F(L.T("  ·  {0} объектов"), Items.Count) : "")
        + (Delete ? (Permanent ? L.T(" (навсегда)") : L.T(" → Корзина")) : "");

    public string DestDisplay => Delete ? (Permanent ? L.T("→ безвозвратно (мимо корзины)") : L.T("→ Корзина"))
        : AdbTarget.TryParse(Dest)?.Display is { Length: > 0 } d ? d : Dest;

    public string LogText
    {
        get
        {
            lock (_log)
                return (_cut > 0 ? L.F(L.T("… {0} строк вывода пропущено (показаны последние {1}) …"), _cut, _log.Count) + "\r\n" : "")
                    + string.Join("\r\n", _log) + (_log.Count > 0 ? "\r\n" : "");
        }
    }

    void Log(string line)
    {
        lock (_log)
        {
            _log.Enqueue(line);
            if (_log.Count > LogCap) { _log.Dequeue(); _cut++; }
        }
    }

    public Task RunAsync() => Task.Run(Run);

    void Run()
    {
        if (State != JobState.Queued) return;
        Started = DateTime.Now;
        _clock.Start();
        try
        {
            State = Delete ? RunDelete() : RunCopy();
        }
        catch (OperationCanceledException)
        {
            if (!Delete) CleanUp();
            Log(L.T("Отменено пользователем"));
            State = JobState.Cancelled;
        }
        catch (Exception ex)
        {
            Log(ex.Message);
            State = JobState.Failed;
        }
        finally
        {
            _clock.Stop();
            Finished = DateTime.Now;
            Poll();
        }
    }

    /// <summary>Takes robocopy's output lines into the log and the counters.</summary>
    public void Poll()
    {
        lock (_out)
            while (_out.TryDequeue(out var line)) Parse(line);
    }

    void Parse(string line)
    {
        Log(line);
        if (line.Contains("0x00000005")) _denied = true;
        // A file line: "\t    New File  \t\t   1234\tC:\src\file.txt" (/BYTES /FP).
        var parts = line.Split('\t');
        if (parts.Length < 3 || !long.TryParse(parts[^2].Trim(), out long size)) return;
        string path = parts[^1].Trim(), cls = parts.Take(parts.Length - 2).FirstOrDefault(x => x.Trim().Length > 0)?.Trim() ?? "";
        if (path.Length == 0 || cls.IndexOf("xtra", StringComparison.OrdinalIgnoreCase) >= 0 || cls.Equals("same", StringComparison.OrdinalIgnoreCase)) return;
        _copied.Add(path);
        Interlocked.Increment(ref _doneFiles);
        Interlocked.Add(ref _doneBytes, size);
        CurrentFile = path;
    }

    public void Pause()
    {
        if (State != JobState.Running) return;
        State = JobState.Paused;
        _go.Reset();
        _clock.Stop();
        Kill();
    }

    public void Resume()
    {
        if (State != JobState.Paused) return;
        State = JobState.Running;
        _clock.Start();
        _go.Set();
    }

    public void Cancel()
    {
        if (State is JobState.Done or JobState.Failed or JobState.Cancelled) return;
        if (State == JobState.Queued) { Log(L.T("Отменено пользователем")); State = JobState.Cancelled; }
        _cts.Cancel();
        _go.Set();
        Kill();
    }

    void Kill()
    {
        try { lock (_log) _proc?.Kill(); } catch { }
    }

    // ---------- copy and move ----------

    JobState RunCopy()
    {
        State = JobState.Scanning;
        var target = AdbTarget.TryParse(Dest);
        var arc = Items.Where(i => !File.Exists(FastDelete.Wide(i)) && !Directory.Exists(i) && Archive.IsInside(i)).ToList();
        var plain = Items.Except(arc).ToList();
        if (target != null) return RunAdb(target, plain);
        var switches = new List<string>();
        if (plain.Count > 0 && !Scan(plain, switches)) throw new OperationCanceledException();
        State = JobState.Running;
        if (arc.Count > 0 && !Extract(arc)) return JobState.Failed;
        if (plain.Count == 0) return JobState.Done;

        int code = 0;
        foreach (var args in Commands(plain, switches)) code |= Robocopy(args);
        Poll();
        Log("robocopy: " + code + " — " + ExitText(code));
        if (Outcome(code) != JobState.Done) return JobState.Failed;
        if (_s.VerifyHash && !Verify()) return JobState.Failed;
        if (Move && !RemoveSources(plain)) return JobState.Failed;
        if (Move && FromPaste) ClearClipboard();
        return JobState.Done;
    }

    /// <summary>Counts what will be copied and settles the existing files; false when the user cancelled.</summary>
    bool Scan(List<string> items, List<string> switches)
    {
        var conflicts = new List<FileConflict>();
        var dos = new List<string>();
        foreach (var item in items)
        {
            var src = item.TrimEnd('\\', '/');
            if (Directory.Exists(src))
            {
                var root = Path.Combine(Dest, Name(src));
                foreach (var f in Files(src))
                {
                    Token.ThrowIfCancellationRequested();
                    Plan(f, Path.Combine(root, f.Substring(src.Length).TrimStart('\\', '/')), conflicts, dos);
                }
            }
            else Plan(src, Path.Combine(Dest, Name(src)), conflicts, dos);
        }
        if (dos.Count > 0)
            Log(L.F(L.T("Внимание: {0} файлов с именами устройств DOS (nul, con, aux, prn, com1–9, lpt1–9) — обычно мусор, оставленный скриптами («> nul» в bash); копируются как есть: {1}"),
                dos.Count, string.Join(", ", dos.Take(10))));
        if (conflicts.Count == 0) return true;
        var choice = _s.Overwrite switch { "all" => OverwriteChoice.All, "newer" => OverwriteChoice.Newer, "skip" => OverwriteChoice.Skip, _ => (OverwriteChoice?)null };
        if (choice == null)
        {
            State = JobState.Waiting;
            choice = AskOverwrite?.Invoke(this, conflicts).GetAwaiter().GetResult() ?? OverwriteChoice.Cancel;
            if (choice == OverwriteChoice.Cancel || Token.IsCancellationRequested) return false;
        }
        switches.AddRange(Policy(choice.Value));
        // Files robocopy will leave alone no longer count towards the totals.
        foreach (var c in conflicts.Where(c => choice == OverwriteChoice.Skip || (choice == OverwriteChoice.Newer && c.SourceTime < c.DestTime)))
        {
            _plan.Remove(c.Source);
            Interlocked.Decrement(ref _totalFiles);
            Interlocked.Add(ref _totalBytes, -c.SourceSize);
        }
        return true;
    }

    /// <summary>The switches each answer to existing files adds.</summary>
    internal static string[] Policy(OverwriteChoice c) => c switch
    {
        OverwriteChoice.Skip => new[] { "/XC", "/XN", "/XO" },
        OverwriteChoice.Newer => new[] { "/XO" },
        _ => Array.Empty<string>()
    };

    IEnumerable<string> Files(string dir)
    {
        foreach (var e in Directory.EnumerateFileSystemEntries(dir))
        {
            bool link = (File.GetAttributes(e) & FileAttributes.ReparsePoint) != 0;
            if (link && _s.ExcludeJunctions) continue;
            if (Directory.Exists(e)) { foreach (var f in Files(e)) yield return f; }
            else yield return e;
        }
    }

    void Plan(string src, string dst, List<FileConflict> conflicts, List<string> dos)
    {
        var si = new FileInfo(FastDelete.Wide(src));
        var di = new FileInfo(FastDelete.Wide(dst));
        if (DosName.IsMatch(si.Name)) dos.Add(si.Name);
        if (di.Exists)
        {
            // Same size and time: robocopy skips it anyway.
            if (di.Length == si.Length && Math.Abs((di.LastWriteTimeUtc - si.LastWriteTimeUtc).TotalSeconds) < 2) return;
            conflicts.Add(new FileConflict(src, dst, si.Length, si.LastWriteTime, di.Length, di.LastWriteTime));
        }
        else _new.Add(dst);
        _plan[src] = dst;
        Interlocked.Increment(ref _totalFiles);
        Interlocked.Add(ref _totalBytes, si.Length);
    }

    static string Q(string p) => "\"" + (p.EndsWith(":\\") ? p + "." : p.TrimEnd('\\')) + "\"";

    /// <summary>One command per source folder, and one per group of files from one folder.</summary>
    IEnumerable<string> Commands(List<string> items, List<string> policy)
    {
        var sw = new List<string>();
        if (!RoboOptions.DisablesMt(_s)) sw.Add("/MT:" + _s.Threads);
        sw.Add("/R:" + _s.Retries);
        sw.Add("/W:" + _s.WaitSec);
        sw.Add("/COPY:" + (_s.CopyTimestamps ? "DAT" : "D") + RoboOptions.CopyLetters(_s));
        sw.Add("/DCOPY:" + (_s.CopyTimestamps ? "DAT" : "D") + RoboOptions.DirCopyLetters(_s));
        if (_s.ExcludeJunctions) sw.Add("/XJ");
        sw.AddRange(policy);
        sw.Add("/BYTES /FP /NDL /NP /NJH /NJS /UNICODE");
        sw.Add(RoboOptions.Build(_s));
        sw.AddRange(_s.ExtraArgs.Split('\n').Select(l => l.Trim()));
        string tail = string.Join(" ", sw.Where(x => x.Length > 0));
        foreach (var d in items.Where(Directory.Exists))
            yield return Q(d) + " " + Q(Path.Combine(Dest, Name(d))) + " /E " + tail;
        foreach (var g in items.Where(i => !Directory.Exists(i)).GroupBy(i => Path.GetDirectoryName(i.TrimEnd('\\', '/')) ?? ""))
            foreach (var chunk in g.Select((f, i) => (f, i)).GroupBy(x => x.i / 100))
                yield return Q(g.Key) + " " + Q(Dest) + " " + string.Join(" ", chunk.Select(x => Q(Name(x.f)))) + " " + tail;
    }

    /// <summary>Runs one robocopy command; a pause stops it, and Resume starts it again.</summary>
    int Robocopy(string args)
    {
        if (FastDelete.IsInsideProtected(Dest) && !Elevated.IsAdmin)
        {
            Log(L.T("Папка назначения защищена — robocopy запускается с правами администратора"));
            return Elevate(args);
        }
        while (true)
        {
            _go.Wait(Token);
            Log("robocopy " + args);
            using var p = StartRobocopy(args);
            lock (_log) _proc = p;
            p.OutputDataReceived += (_, e) => { if (e.Data != null) _out.Enqueue(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) _out.Enqueue(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.WaitForExit();
            lock (_log) _proc = null;
            Poll();
            Token.ThrowIfCancellationRequested();
            if (State == JobState.Paused) continue;
            int code = p.ExitCode;
            if (code >= 8 && _denied && !Elevated.IsAdmin)
            {
                Log(L.T("Отказано в доступе — повтор с правами администратора"));
                return Elevate(args);
            }
            return code;
        }
    }

    /// <summary>robocopy.exe by name, its output redirected (/UNICODE makes it UTF-16); also the elevated helper's.</summary>
    internal static Process StartRobocopy(string args) => Process.Start(new ProcessStartInfo("robocopy.exe", args)
    {
        UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        StandardOutputEncoding = Encoding.Unicode
    })!;

    int Elevate(string args)
    {
        int code = Elevated.Run(new ElevRequest { Op = "robocopy", Args = args }, _out.Enqueue, _s, Token);
        Poll();
        if (code >= 0) return code;
        Log(L.T("Права администратора не получены — в защищённую папку не скопировано"));
        return 16;
    }

    /// <summary>robocopy's exit-code bits: below 8 the copy went through.</summary>
    internal static JobState Outcome(int code) => code >= 8 || code < 0 ? JobState.Failed : JobState.Done;

    internal static string ExitText(int code) =>
        code >= 16 ? L.T("фатальная ошибка") : code >= 8 ? L.T("ОШИБКИ копирования") : code >= 4 ? L.T("OK, есть несовпадения")
        : code >= 2 ? L.T("OK, есть лишние файлы в пункте назначения") : code == 1 ? L.T("готово") : L.T("ничего не скопировано (всё совпадает)");

    /// <summary>Reads every copied file on both sides and compares them by XxHash3.</summary>
    bool Verify()
    {
        State = JobState.Verifying;
        var bad = new List<string>();
        foreach (var src in _copied.Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            Token.ThrowIfCancellationRequested();
            if (!_plan.TryGetValue(src, out var dst)) continue;
            CurrentFile = dst;
            if (!File.Exists(FastDelete.Wide(dst))) { bad.Add(dst + L.T("  -> в пункте назначения отсутствует")); continue; }
            if (!Hash(src).SequenceEqual(Hash(dst))) bad.Add(dst);
            Interlocked.Increment(ref _verifiedFiles);
            Interlocked.Add(ref _verifiedBytes, new FileInfo(FastDelete.Wide(src)).Length);
        }
        if (bad.Count == 0) return true;
        Log(L.F(L.T("VERIFY FAILED: {0} файлов не совпали по хешу:"), bad.Count));
        foreach (var b in bad) Log(b);
        return false;
    }

    byte[] Hash(string path)
    {
        var h = new XxHash3();
        using var f = new FileStream(FastDelete.Wide(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20);
        var buf = new byte[1 << 20];
        int n;
        while ((n = f.Read(buf, 0, buf.Length)) > 0) { Token.ThrowIfCancellationRequested(); h.Append(buf.AsSpan(0, n)); }
        return h.GetCurrentHash();
    }

    /// <summary>After a cancel: removes the new files robocopy left half-copied.</summary>
    void CleanUp()
    {
        Kill();
        int n = 0;
        foreach (var dst in _new)
        {
            try
            {
                var di = new FileInfo(FastDelete.Wide(dst));
                var src = _plan.FirstOrDefault(kv => kv.Value == dst).Key;
                if (!di.Exists || src == null) continue;
                var si = new FileInfo(FastDelete.Wide(src));
                if (di.Length != si.Length || (_s.CopyTimestamps && Math.Abs((di.LastWriteTimeUtc - si.LastWriteTimeUtc).TotalSeconds) >= 2))
                { di.Delete(); n++; }
            }
            catch { }
        }
        if (n > 0) Log(L.F(L.T("удалено недокопированных файлов: {0}"), n));
    }

    bool RemoveSources(List<string> items)
    {
        var prot = Elevated.IsAdmin ? new List<string>() : items.Where(FastDelete.IsInsideProtected).ToList();
        var rest = items.Except(prot).ToList();
        bool ok = rest.Count == 0 || (_s.DeletePermanently
            ? FastDelete.Delete(rest, _s.Threads, Log, Token)
            : Recycle(rest, Log) == 0);
        return ElevatedDelete(prot, _s.DeletePermanently) && ok;
    }

    static void ClearClipboard()
    {
        // The cut items are gone from their place: the clipboard's file list would point at nothing.
        var t = new Thread(() => { try { if (Clipboard.ContainsFileDropList()) Clipboard.Clear(); } catch { } });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
    }

    // ---------- delete ----------

    JobState RunDelete()
    {
        foreach (var i in Items) Log(i);
        State = JobState.Running;
        var prot = Elevated.IsAdmin ? new List<string>() : Items.Where(FastDelete.IsInsideProtected).ToList();
        var rest = Items.Except(prot).ToList();
        bool ok = true;
        if (rest.Count > 0)
        {
            if (Permanent)
                ok = FastDelete.Delete(rest, _s.Threads, Log, Token, n => Interlocked.Exchange(ref _totalFiles, n), f =>
                {
                    _go.Wait(Token);
                    CurrentFile = f;
                    Interlocked.Increment(ref _doneFiles);
                });
            else
            {
                Interlocked.Exchange(ref _totalFiles, rest.Count);
                int code = Recycle(rest, Log);
                if (code == -1) throw new OperationCanceledException();
                ok = code == 0;
                if (ok) Interlocked.Exchange(ref _doneFiles, rest.Count);
            }
        }
        return ElevatedDelete(prot, Permanent) && ok ? JobState.Done : JobState.Failed;
    }

    bool ElevatedDelete(List<string> prot, bool permanent)
    {
        if (prot.Count == 0) return true;
        int code = Elevated.Run(new ElevRequest { Op = "delete", Items = prot, Permanent = permanent, Threads = _s.Threads }, Log, _s, Token);
        Log(code == 0 ? L.T("Удалено с правами администратора") : L.T("Права администратора не предоставлены — защищённые элементы не удалены"));
        return code == 0;
    }

    /// <summary>
    /// Sends the items to the Recycle Bin: 0 done, -1 aborted, else the shell's code. Items named
    /// like DOS devices, which the shell cannot handle, are deleted directly and the rest sent again.
    /// </summary>
    internal static int Recycle(List<string> items, Action<string> log)
    {
        int code = RecycleBin.Delete(items);
        if (code is 0 or -1) return code;
        var dos = items.Where(i => DosName.IsMatch(Name(i))).ToList();
        if (dos.Count == 0) { log("SHFileOperation: " + code); return code; }
        log(L.F(L.T("Корзина отказалась (код {0}): {1} файлов с именами устройств DOS удалены напрямую — Проводник и Корзина с такими не работают; остальное — повторно в Корзину"), code, dos.Count));
        if (!FastDelete.Delete(dos, 1, log, CancellationToken.None)) return code;
        int again = RecycleBin.Delete(items.Except(dos).ToList());
        if (again != 0) log("SHFileOperation: " + again);
        return again;
    }

    // ---------- archives (7-Zip) ----------

    bool Extract(List<string> items)
    {
        var exe = Archive.SevenZip();
        if (exe == null) { Log(L.T("7-Zip не найден — копирование из архива невозможно")); return false; }
        foreach (var g in items.GroupBy(i => Archive.Split(i).archive, StringComparer.OrdinalIgnoreCase))
        {
            var inner = g.Select(i => Archive.Split(i).inner).ToList();
            Interlocked.Add(ref _totalFiles, inner.Count);
            // Progress counts the archive's own bytes, as far as 7-Zip's percentage has come.
            long size = new FileInfo(g.Key).Length, before = DoneBytes;
            Interlocked.Add(ref _totalBytes, size);
            var stage = Path.Combine(Dest, ".rcui-" + Id.ToString("N").Substring(0, 8));
            string? pw = "";
            bool retry = false;
            int code;
            while (true)
            {
                Directory.CreateDirectory(stage);
                string args = "x -y -bsp1 -bb1 " + Q(g.Key) + " -o" + Q(stage) + " -p" + Q(pw) + " "
                    + string.Join(" ", inner.Select(Q));
                var (c, wrongPassword) = SevenZip(exe, args, pct => Interlocked.Exchange(ref _doneBytes, before + size * pct / 100));
                code = c;
                if (!wrongPassword) break;
                try { Directory.Delete(stage, true); } catch { }
                pw = AskPassword?.Invoke(g.Key, retry).GetAwaiter().GetResult();
                if (pw == null) throw new OperationCanceledException();
                retry = true;
            }
            if (code == 0) Interlocked.Exchange(ref _doneBytes, before + size);
            if (code != 0)
            {
                Log(L.F(L.T("7-Zip: ошибка распаковки (код {0}) — в папку назначения ничего не перенесено"), code));
                try { Directory.Delete(stage, true); } catch { }
                return false;
            }
            foreach (var i in inner)
            {
                var from = Path.Combine(stage, i);
                var to = Path.Combine(Dest, Name(i));
                if (Directory.Exists(to) && Directory.Exists(from)) { CopyTree(from, to); continue; }
                if (File.Exists(to)) File.Delete(to);
                if (Directory.Exists(from)) Directory.Move(from, to); else if (File.Exists(from)) File.Move(from, to);
                Interlocked.Increment(ref _doneFiles);
            }
            try { Directory.Delete(stage, true); } catch { }
            Log(L.T("Проверка: 7-Zip сверил CRC каждого файла при распаковке"));
        }
        return true;
    }

    static void CopyTree(string from, string to)
    {
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var t = Path.Combine(to, f.Substring(from.Length).TrimStart('\\', '/'));
            Directory.CreateDirectory(Path.GetDirectoryName(t)!);
            File.Copy(f, t, true);
        }
    }

    /// <summary>Runs 7-Zip; progress from its percentage lines. True in the second value on a wrong or missing password.</summary>
    (int code, bool wrongPassword) SevenZip(string exe, string args, Action<int> progress)
    {
        Log("7z " + Regex.Replace(args, @" -p""[^""]*""", " -p***"));
        var psi = new ProcessStartInfo(exe, args)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        using var p = Process.Start(psi)!;
        p.StandardInput.Close();
        lock (_log) _proc = p;
        bool wrong = false;
        void Line(string? l)
        {
            if (l == null) return;
            foreach (var part in l.Split('\r', '\b').Select(x => x.Trim()).Where(x => x.Length > 0))
            {
                var m = Regex.Match(part, @"^(\d+)%");
                if (m.Success) { progress(int.Parse(m.Groups[1].Value)); continue; }
                if (part.StartsWith("- ")) CurrentFile = part.Substring(2);
                if (part.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0) wrong = true;
                Log(part);
            }
        }
        p.OutputDataReceived += (_, e) => Line(e.Data);
        p.ErrorDataReceived += (_, e) => Line(e.Data);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        p.WaitForExit();
        lock (_log) _proc = null;
        Token.ThrowIfCancellationRequested();
        return (p.ExitCode, wrong && p.ExitCode != 0);
    }

    // ---------- phones (adb) ----------

    JobState RunAdb(AdbTarget t, List<string> items)
    {
        var exe = Adb.Exe(_s);
        if (exe == null)
        {
            Log(L.T("adb.exe не найден (PATH или Android SDK platform-tools) — папки устройств копирует Проводник по MTP."));
            return JobState.Failed;
        }
        // Local file → remote folder, in the order they are pushed.
        var pushes = new List<(string file, string dir)>();
        var dirs = new List<string> { t.RemoteDir };
        foreach (var item in items.Select(i => i.TrimEnd('\\', '/')))
        {
            if (!Directory.Exists(item)) { pushes.Add((item, t.RemoteDir)); continue; }
            var root = t.RemoteDir.TrimEnd('/') + "/" + Name(item);
            dirs.Add(root);
            foreach (var d in Directory.GetDirectories(item, "*", SearchOption.AllDirectories))
                dirs.Add(root + "/" + d.Substring(item.Length + 1).Replace('\\', '/'));
            foreach (var f in Directory.GetFiles(item, "*", SearchOption.AllDirectories))
                pushes.Add((f, root + (Path.GetDirectoryName(f)!.Length > item.Length ? "/" + Path.GetDirectoryName(f)!.Substring(item.Length + 1).Replace('\\', '/') : "")));
        }
        Interlocked.Exchange(ref _totalFiles, pushes.Count);
        Interlocked.Exchange(ref _totalBytes, pushes.Sum(x => new FileInfo(x.file).Length));
        State = JobState.Running;
        foreach (var d in dirs)
            if (!AdbOk(exe, t.Serial, "shell " + Adb.Q("mkdir -p " + Adb.Sh(d)))) return JobState.Failed;
        foreach (var (file, dir) in pushes)
        {
            _go.Wait(Token);
            CurrentFile = file;
            if (!AdbOk(exe, t.Serial, "push " + Adb.Q(file) + " " + Adb.Q(dir + "/" + Path.GetFileName(file)))) return JobState.Failed;
            Interlocked.Increment(ref _doneFiles);
            Interlocked.Add(ref _doneBytes, new FileInfo(file).Length);
        }
        if (Move && !RemoveSources(items)) return JobState.Failed;
        return JobState.Done;
    }

    bool AdbOk(string exe, string serial, string args)
    {
        Log("adb -s " + serial + " " + args);
        var (code, so, se) = Adb.Run(exe, serial, args, 600_000, Token);
        foreach (var l in (so + "\n" + se).Split('\n').Select(x => x.TrimEnd('\r')).Where(x => x.Length > 0)) Log(l);
        Token.ThrowIfCancellationRequested();
        return code == 0;
    }
}
