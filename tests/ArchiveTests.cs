using System.Diagnostics;

namespace RoboCopyUI.Tests;

/// <summary>
/// Tests in the "process" collection run one at a time, because they change process-wide state such
/// as PATH and the static RoboJob hooks.
/// </summary>
[Collection("process")]
public class ArchiveTests
{
    static readonly string SevenZipDir = Path.Combine(App.Root, "stubs", "7z");

    /// <summary>
    /// The stubs/7z folder goes first on the colon-separated PATH, so that folder's 7z is found
    /// before any other, both here and by Archive.SevenZip.
    /// </summary>
    static ArchiveTests() => Environment.SetEnvironmentVariable("PATH", SevenZipDir + ":" + Environment.GetEnvironmentVariable("PATH"));

    /// <summary>docs/x.txt packed into NAME.zip in a new folder, with a password when given.</summary>
    static string Zip(string name, string? password = null)
    {
        var dir = App.Temp();
        Directory.CreateDirectory(Path.Combine(dir, "docs"));
        File.WriteAllText(Path.Combine(dir, "docs", "x.txt"), "inside");
        var p = Process.Start(new ProcessStartInfo("7z", $"a -bd {(password != null ? "-p" + password : "")} {name}.zip docs") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true })!;
        // Output is drained before WaitForExit so a full pipe cannot block 7z and hang the wait.
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return Path.Combine(dir, name + ".zip");
    }

    [Fact]
    public void ToCopiesOutOfAZipAndOntoThePhone()
    {
        using var app = new App();
        app.Settings("{\"AdbPath\": \"" + Path.Combine(App.Root, "stubs", "bin", "adb.exe") + "\"}");
        Directory.CreateDirectory(Path.Combine(app.Home, "phone", "sdcard", "Download"));
        var dest = App.Temp();
        // The source path runs through the .zip file, so the file has to be extracted before it is
        // copied.
        app.Start("--to", dest, Path.Combine(Zip("a"), "docs", "x.txt"));
        Assert.True(App.WaitFor(() => App.Holds(Path.Combine(dest, "x.txt"), "inside")), app.Output.ToString());
        Assert.True(App.WaitFor(() => Directory.GetDirectories(dest).Length == 0), "the staging folder is removed");

        var photos = Path.Combine(App.Temp(), "photos");
        Directory.CreateDirectory(Path.Combine(photos, "2026"));
        File.WriteAllText(Path.Combine(photos, "a.jpg"), "a");
        File.WriteAllText(Path.Combine(photos, "2026", "b.jpg"), "b");
        app.Run("--to", "adb://STANDIN01/sdcard/Download?Phone", photos).WaitForExit(20000);
        var pushed = Path.Combine(app.Home, "phone", "sdcard", "Download", "photos");
        Assert.True(App.WaitFor(() => App.Holds(Path.Combine(pushed, "2026", "b.jpg"), "b") && App.Holds(Path.Combine(pushed, "a.jpg"), "a")), app.Output.ToString());
        app.Exit();
    }

    [Fact]
    public void AWrongPasswordAsksAgainAndTheRightOneExtracts()
    {
        var zip = Zip("enc", "secret");
        var dest = App.Temp();
        var asked = new List<bool>();
        // The first ask comes with retry false and gets a wrong password, the second with retry
        // true, so the record must read false, true.
        RoboJob.AskPassword = (archive, retry) => { asked.Add(retry); return Task.FromResult<string?>(retry ? "secret" : "wrong"); };
        var job = new RoboJob(new() { Path.Combine(zip, "docs", "x.txt") }, dest, true, new Settings());
        job.RunAsync().Wait();
        Assert.Equal(JobState.Done, job.State);
        Assert.Equal(new[] { false, true }, asked);
        Assert.Equal("inside", File.ReadAllText(Path.Combine(dest, "x.txt")));
        Assert.True(File.Exists(zip), "archive items are copied, never moved");
        Assert.Contains("Проверка: 7-Zip сверил CRC каждого файла при распаковке", job.LogText);

        // A null answer to the prompt ends the job as Cancelled, not Failed.
        RoboJob.AskPassword = (_, _) => Task.FromResult<string?>(null);
        var cancelled = new RoboJob(new() { Path.Combine(zip, "docs", "x.txt") }, App.Temp(), false, new Settings());
        cancelled.RunAsync().Wait();
        Assert.Equal(JobState.Cancelled, cancelled.State);
    }

    [Fact]
    public void IsInsideNeedsAnExistingArchiveAndAPathInsideIt()
    {
        var zip = Zip("b");
        Assert.True(Archive.IsInside(Path.Combine(zip, "docs", "x.txt")));
        Assert.True(Archive.IsInside(Path.Combine(zip, "docs")));
        // The archive itself is not inside, and neither is a path under a missing zip or a plain
        // folder.
        Assert.False(Archive.IsInside(zip));
        Assert.False(Archive.IsInside(Path.Combine(Path.GetDirectoryName(zip)!, "missing.zip", "x.txt")));
        Assert.False(Archive.IsInside(Path.Combine(Path.GetDirectoryName(zip)!, "docs", "x.txt")));
    }

    [Fact]
    public void SevenZipIsFoundOnPathOrNotAtAll()
    {
        Assert.Equal(Path.Combine(SevenZipDir, "7z.exe"), Archive.SevenZip());
        var old = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // With only system folders on PATH no 7z is found; finally restores PATH for the rest
            // of the collection.
            Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
            Assert.Null(Archive.SevenZip());
        }
        finally { Environment.SetEnvironmentVariable("PATH", old); }
    }
}
