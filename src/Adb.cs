using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace RoboCopyUI;

public sealed record MtpInfo(string DeviceName, string? DeviceParsingPath, string StorageName, ulong? StorageCapacity, List<string> Folders)
{
    /// <summary>
    /// Joins the parts with backslashes. For example, device "Phone", storage "Internal" and
    /// folders [DCIM, Camera] give "Phone\Internal\DCIM\Camera".
    /// </summary>
    public string Display => DeviceName + "\\" + StorageName + (Folders.Count > 0 ? "\\" + string.Join("\\", Folders) : "");
}

public sealed record AdbTarget(string Serial, string RemoteDir, string Display)
{
    public const string Scheme = "adb://";
    public string ToDest() => Scheme + Serial + "/" + Uri.EscapeDataString(RemoteDir.TrimStart('/')) + "?" + Uri.EscapeDataString(Display);
    /// <summary>
    /// Reverses ToDest. It splits the display off at the first '?', takes the serial up to the
    /// first '/', and puts the leading slash back on the path. It returns null for a null input, a
    /// wrong scheme, an empty serial or a missing slash, and also when unescaping throws.
    /// </summary>
    public static AdbTarget? TryParse(string dest)
    {
        if (dest == null || !dest.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            string rest = dest[Scheme.Length..];
            int q = rest.IndexOf('?');
            string disp = q >= 0 ? Uri.UnescapeDataString(rest[(q + 1)..]) : "";
            if (q >= 0) rest = rest[..q];
            int slash = rest.IndexOf('/');
            if (slash <= 0) return null;
            return new AdbTarget(rest[..slash], "/" + Uri.UnescapeDataString(rest[(slash + 1)..]), disp);
        }
        catch { return null; }
    }
    /// <summary>
    /// Emulated storage, and any path not under a XXXX-XXXX volume, gives "external_primary".
    /// Otherwise the volume id is lowercased, so "/storage/1A2B-3C4D/Music" gives "1a2b-3c4d".
    /// </summary>
    public string Volume
    {
        get
        {
            if (RemoteDir.StartsWith("/storage/emulated/", StringComparison.OrdinalIgnoreCase)) return "external_primary";
            var m = Regex.Match(RemoteDir, @"^/storage/([0-9A-Fa-f]{4}-[0-9A-Fa-f]{4})");
            return m.Success ? m.Groups[1].Value.ToLowerInvariant() : "external_primary";
        }
    }
}

public static class Adb
{
    /// <summary>
    /// Keyed by parsing path + "|" + storage name. It holds the base target (volume root only) and
    /// when it was stored. All access happens under a lock on the dictionary.
    /// </summary>
    static readonly Dictionary<string, (AdbTarget t, DateTime at)> _cache = new();
    /// <summary>
    /// A zero return from these configuration-manager calls means success; the code treats any
    /// other value as failure.
    /// </summary>
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);
    [DllImport("cfgmgr32.dll")] static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] static extern int CM_Get_Device_IDW(uint devInst, StringBuilder buffer, uint len, uint flags);

    /// <summary>
    /// Candidates in order are: the configured path, adb.exe in each PATH directory, the
    /// LocalAppData SDK, then ANDROID_HOME and ANDROID_SDK_ROOT. The first one that exists wins,
    /// and blank entries are skipped.
    /// </summary>
    public static string? Exe(Settings s)
    {
        var cands = new List<string> { s.AdbPath };
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)) cands.Add(Path.Combine(dir.Trim(), "adb.exe"));
        cands.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk", "platform-tools", "adb.exe"));
        foreach (var k in new[] { "ANDROID_HOME", "ANDROID_SDK_ROOT" })
        {
            var v = Environment.GetEnvironmentVariable(k);
            if (!string.IsNullOrEmpty(v)) cands.Add(Path.Combine(v, "platform-tools", "adb.exe"));
        }
        return cands.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c) && File.Exists(c));
    }
    /// <summary>
    /// Both output streams are read asynchronously before waiting, so a full pipe cannot stall the
    /// child. On timeout the whole process tree is killed and the result is code -1, with
    /// "&lt;timeout&gt;" appended to stderr.
    /// </summary>
    public static (int code, string stdout, string stderr) Run(string exe, string? serial, string args, int timeoutMs = 20000, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(exe, (serial != null ? "-s " + serial + " " : "") + args)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        psi.EnvironmentVariables["ADB_TRACE"] = "";
        using var p = Process.Start(psi)!;
        var so = p.StandardOutput.ReadToEndAsync();
        var se = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(timeoutMs))
        {
            try { p.Kill(true); } catch { }
            return (-1, so.Result, se.Result + "\n<timeout>");
        }
        return (p.ExitCode, so.Result, se.Result);
    }
    /// <summary>
    /// Single-quotes for a POSIX shell and rewrites each embedded quote as '\'', so it's becomes
    /// 'it'\''s'.
    /// </summary>
    public static string Sh(string s) => "'" + s.Replace("'", "'\\''") + "'";
    /// <summary>
    /// Wraps a whole shell command in double quotes and escapes inner double quotes. Callers pass
    /// it commands whose paths were already quoted by Sh.
    /// </summary>
    public static string Q(string s) => "\"" + s.Replace("\"", "\\\"") + "\"";
    public static List<(string serial, string state)> Devices(string exe)
    {
        var (_, o, _) = Run(exe, null, "devices", 15000);
        var res = new List<(string, string)>();
        // Skip(1) drops the header line. Each remaining line yields its first two tokens, so "R58M
        // device" gives ("R58M", "device"), while blank trailing lines don't match.
        foreach (var line in o.Split('\n').Skip(1))
        {
            var mm = Regex.Match(line.Trim(), @"^(\S+)\s+(\S+)");
            if (mm.Success) res.Add((mm.Groups[1].Value, mm.Groups[2].Value));
        }
        return res;
    }
    // MTP parsing path (\\?\USB#VID_...#...#{guid}) -> last segment of the parent USB device id
    static string? SerialFromParsingPath(string parsing)
    {
        try
        {
            // In "\\?\USB#VID_x&PID_y#inst#{guid}", the first three '#' parts become the child id
            // "USB\VID_X&PID_Y\INST".
            int i = parsing.IndexOf(@"\\?\", StringComparison.Ordinal); if (i < 0) return null;
            var parts = parsing[(i + 4)..].Split('#');
            if (parts.Length < 3) return null;
            var childId = (parts[0] + @"\" + parts[1] + @"\" + parts[2]).ToUpperInvariant();
            if (CM_Locate_DevNodeW(out uint child, childId, 0) != 0) return null;
            if (CM_Get_Parent(out uint par, child, 0) != 0) return null;
            var sb = new StringBuilder(512);
            if (CM_Get_Device_IDW(par, sb, 512, 0) != 0) return null;
            var pid = sb.ToString();
            int il = pid.LastIndexOf('\\');
            var serial = il >= 0 ? pid[(il + 1)..] : pid;
            // The last segment of the parent's device id is the serial. A segment containing '&'
            // is rejected and gives null, as does any failed lookup.
            return serial.Contains('&') ? null : serial;
        }
        catch { return null; }
    }
    static string? VolumeRoot(string exe, string serial, MtpInfo mtp, Action<string>? log)
    {
        // Keeps only XXXX-XXXX entries. Internal storage is put first in the candidate list, so it
        // wins a capacity tie.
        var vols = Run(exe, serial, "shell ls /storage", 15000).stdout.Split('\n').Select(l => l.Trim()).Where(l => Regex.IsMatch(l, @"^[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}$")).ToList();
        var candidates = new List<string> { "/storage/emulated/0" };
        candidates.AddRange(vols.Select(u => "/storage/" + u));
        // match the MTP storage to the physical volume by capacity (within 0.5%)
        // (robust for card/USB drives; avoids depending on locale-specific names like "Armazenamento interno")
        if (mtp.StorageCapacity is ulong cap && cap > 0)
        {
            foreach (var root in candidates)
            {
                // Takes the second column of the last non-blank df line as kilobytes. For example,
                // 119,000,000 KB is 121,856,000,000 bytes, which matches an MTP capacity within
                // 0.5% of that.
                var lines = Run(exe, serial, "shell " + Q("df -k " + Sh(root)), 15000).stdout.Split('\n').Where(l => l.Trim().Length > 0).ToList();
                var last = lines.LastOrDefault()?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>();
                if (last.Length >= 2 && ulong.TryParse(last[1], out var kb))
                {
                    ulong bytes = kb * 1024UL;
                    if (Math.Abs((double)bytes - cap) / cap < 0.005)
                    {
                        log?.Invoke($"adb: storage '{mtp.StorageName}' = {root} (capacity match {bytes})");
                        return root;
                    }
                }
            }
            log?.Invoke($"adb: no volume matches capacity {cap} for '{mtp.StorageName}', falling back to the name");
        }
        // Name fallback: a card-like name takes the single public volume, or the first of several
        // with a log line, or null if there are none. Any other name maps to internal storage.
        if (Regex.IsMatch(mtp.StorageName, @"карт|card|\bsd\b|cart[aã]o|tarjeta|extern|внешн", RegexOptions.IgnoreCase))
        {
            if (vols.Count == 1) return "/storage/" + vols[0];
            log?.Invoke($"adb: '{mtp.StorageName}' looks like a card but device has {vols.Count} public volumes");
            return vols.Count > 0 ? "/storage/" + vols[0] : null;
        }
        return "/storage/emulated/0";
    }

    public static AdbTarget? Map(MtpInfo mtp, Settings s, Action<string>? log = null)
    {
        try
        {
            var exe = Exe(s);
            if (exe == null) { log?.Invoke("adb: adb.exe not found"); return null; }
            var key = (mtp.DeviceParsingPath ?? "") + "|" + mtp.StorageName;
            AdbTarget? t = null;
            // Only entries younger than five minutes are reused. Because folders are appended on
            // every call, any folder under the same storage shares one entry.
            lock (_cache) if (_cache.TryGetValue(key, out var ent) && (DateTime.Now - ent.at).TotalMinutes < 5) t = ent.t;
            if (t == null)
            {
                var serial = SerialFromParsingPath(mtp.DeviceParsingPath ?? "");
                var dev = Devices(exe);
                // A PnP serial that adb does not list always fails. With no PnP serial, exactly
                // one online device is used; zero or several return null.
                if (serial == null || !dev.Any(d => d.serial.Equals(serial, StringComparison.OrdinalIgnoreCase)))
                {
                    // PnP serial unavailable: fall back to the only online adb device
                    var online = dev.Where(d => d.state == "device").ToList();
                    if (serial == null && online.Count == 1) { serial = online[0].serial; log?.Invoke("adb: serial not resolvable via PnP, using the only online device " + serial); }
                    else { log?.Invoke($"adb: no adb device for '{mtp.DeviceName}' (pnp serial={serial ?? "?"}, online={online.Count})"); return null; }
                }
                else if (dev.First(d => d.serial.Equals(serial, StringComparison.OrdinalIgnoreCase)).state != "device") { log?.Invoke("adb: device " + serial + " is not online (unauthorized/offline)"); return null; }
                var volRoot = VolumeRoot(exe, serial, mtp, log);
                if (volRoot == null) return null;
                // The cached base uses "device\storage" as its display; the returned target
                // carries the full folder display instead.
                t = new AdbTarget(serial, volRoot, mtp.DeviceName + "\\" + mtp.StorageName);
                lock (_cache) _cache[key] = (t, DateTime.Now);
            }
            var remote = t.RemoteDir + (mtp.Folders.Count > 0 ? "/" + string.Join("/", mtp.Folders) : "");
            // Success is judged by the OK marker in stdout. A missing folder returns null but
            // leaves the cache entry in place.
            var chk = Run(exe, t.Serial, "shell " + Q("test -d " + Sh(remote) + " && echo OK"), 15000).stdout;
            if (!chk.Contains("OK")) { log?.Invoke("adb: remote folder not found: " + remote); return null; }
            return new AdbTarget(t.Serial, remote, mtp.Display);
        }
        catch (Exception ex) { log?.Invoke("adb map err " + ex.Message); return null; }
    }
}
