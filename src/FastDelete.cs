namespace RoboCopyUI;

/// <summary>
/// What may be deleted, long-path forms, and the program's own multi-threaded permanent delete:
/// files in parallel, then folders deepest first; links are removed as links and never entered.
/// </summary>
public static class FastDelete
{
    /// <summary>The \\?\ form of a drive path, \\?\UNC\ for a share; anything else unchanged.</summary>
    public static string Wide(string path)
    {
        if (string.IsNullOrEmpty(path) || path.StartsWith(@"\\?\")) return path;
        if (path.StartsWith(@"\\")) return @"\\?\UNC\" + path.Substring(2);
        if (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\') return @"\\?\" + path;
        return path;
    }

    static string Norm(string p) => Path.GetFullPath(p).TrimEnd('\\', '/');

    static IEnumerable<string> Folders(params Environment.SpecialFolder[] f) =>
        f.Select(Environment.GetFolderPath).Where(p => p.Length > 0).Select(Norm);

    static bool Inside(string path, string folder) =>
        path.StartsWith(folder, StringComparison.OrdinalIgnoreCase) && path.Length > folder.Length && path[folder.Length] is '\\' or '/';

    /// <summary>Null, or why the path is not deleted.</summary>
    public static string? Refuse(string path)
    {
        string full, root;
        try
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathFullyQualified(path))
                return L.T("некорректный путь");
            full = Norm(path);
            root = (Path.GetPathRoot(Path.GetFullPath(path)) ?? "").TrimEnd('\\', '/');
        }
        catch { return L.T("некорректный путь"); }
        if (full.Split('\\', '/').Any(s => s.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)))
            return L.T("содержимое Корзины — это делает Проводник");
        if (full.Length <= root.Length || Folders(Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
                Environment.SpecialFolder.SystemX86, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData)
            .Any(f => f.Equals(full, StringComparison.OrdinalIgnoreCase)))
            return L.T("системная папка");
        return null;
    }

    /// <summary>Inside Windows, Program Files (x86) or ProgramData: deleting there needs administrator rights.</summary>
    public static bool IsInsideProtected(string path)
    {
        try
        {
            string full = Norm(path);
            return Folders(Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData).Any(f => Inside(full, f));
        }
        catch { return false; }
    }

    static bool IsLink(string p) => (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// Deletes the items for good with the given number of workers. onTotal gets the file count
    /// once it is known, onFile each file as it goes. Failures go to log; false when any failed.
    /// </summary>
    public static bool Delete(IReadOnlyList<string> items, int threads, Action<string> log, CancellationToken ct,
        Action<int>? onTotal = null, Action<string>? onFile = null)
    {
        var files = new List<string>();
        var dirs = new List<string>();   // parents before children
        var links = new List<string>();
        bool ok = true;
        foreach (var item in items)
        {
            string w = Wide(item.TrimEnd('\\'));
            try
            {
                if (IsLink(w)) { links.Add(w); continue; }
                if (!Directory.Exists(w)) { files.Add(w); continue; }
                var stack = new Stack<string>(); stack.Push(w);
                while (stack.Count > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    var d = stack.Pop();
                    dirs.Add(d);
                    foreach (var e in Directory.EnumerateFileSystemEntries(d))
                    {
                        if (IsLink(e)) links.Add(e);
                        else if (Directory.Exists(e)) stack.Push(e);
                        else files.Add(e);
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { log(item + ": " + ex.Message); ok = false; }
        }
        onTotal?.Invoke(files.Count + links.Count);
        void One(string p, bool dir, bool counted)
        {
            try
            {
                if (counted) onFile?.Invoke(p);
                var a = File.GetAttributes(p);
                if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(p, a & ~FileAttributes.ReadOnly);
                if (dir) Directory.Delete(p, false); else File.Delete(p);
            }
            catch (Exception ex) { log(p + ": " + ex.Message); ok = false; }
        }
        // A link to a folder is removed as a folder entry of its own, never recursively.
        foreach (var l in links) { ct.ThrowIfCancellationRequested(); One(l, Directory.Exists(l), true); }
        Parallel.ForEach(files, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads), CancellationToken = ct }, f => One(f, false, true));
        for (int i = dirs.Count - 1; i >= 0; i--) { ct.ThrowIfCancellationRequested(); One(dirs[i], true, false); }
        return ok;
    }
}
