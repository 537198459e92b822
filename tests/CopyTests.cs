/*
 * Tests copying and moving through RoboJob and the app's command line. robocopy.exe comes from
 * stubs/bin put first on PATH, or for one test from a bash script. Quiet gives settings with no
 * retries and no wait, so a failure ends at once. Write creates files with set modification times,
 * so overwrite rules have ages to compare. FakeRobocopy puts a script directory in front of PATH
 * and returns an object that restores the old PATH on Dispose, so each test holds it in a using.
 */
namespace RoboCopyUI.Tests;

/// <summary>RoboJob run in this process; robocopy.exe is the stand-in on PATH (or a script standing in its place).</summary>
[Collection("process")]
public class CopyTests
{
    /// <summary>
    /// The static constructor runs once before the class's first test and prepends stubs/bin with a
    /// ':' separator. Every RoboJob in this process then finds its robocopy.exe there.
    /// </summary>
    static CopyTests() => Environment.SetEnvironmentVariable("PATH", Path.Combine(App.Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));

    /// <summary>
    /// Retries 0 and WaitSec 0 let a failing copy end without waiting; Overwrite defaults to "ask".
    /// </summary>
    static Settings Quiet(string overwrite = "ask") => new() { Overwrite = overwrite, Retries = 0, WaitSec = 0, Threads = 2 };

    static void Write(string path, string text, DateTime time)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // The time is set after writing, because writing the text would change it.
        File.SetLastWriteTime(path, time);
    }

    /// <summary>A script put first on PATH as robocopy.exe for one test.</summary>
    static IDisposable FakeRobocopy(string script)
    {
        var dir = App.Temp();
        var exe = Path.Combine(dir, "robocopy.exe");
        // The shebang lets the .exe name run as bash once chmod marks it executable; WaitForExit
        // makes sure that has happened before the job starts it.
        File.WriteAllText(exe, "#!/bin/bash\n" + script + "\n");
        System.Diagnostics.Process.Start("chmod", "+x " + exe)!.WaitForExit();
        var old = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir + ":" + old);
        // The PATH captured here is restored, not the static constructor's, so nested fakes unwind
        // in order.
        return new Restore(() => Environment.SetEnvironmentVariable("PATH", old));
    }

    /// <summary>
    /// Wraps the restore action as an IDisposable, so a using statement runs it.
    /// </summary>
    sealed class Restore(Action a) : IDisposable { public void Dispose() => a(); }

    [Fact]
    public void ToCopiesAFolderAndTwoFilesAsTheUserStartsIt()
    {
        using var app = new App();
        var src = App.Temp();
        var dest = Path.Combine(App.Temp(), "out");
        Write(Path.Combine(src, "folder", "sub", "deep.txt"), "deep", DateTime.Now);
        Write(Path.Combine(src, "one.txt"), "one", DateTime.Now);
        Write(Path.Combine(src, "two.txt"), "two", DateTime.Now);
        // The app gets --to, the destination, then three sources. The folder is copied with its
        // tree under its own name, and the files land directly in dest.
        app.Start("--to", dest, Path.Combine(src, "folder"), Path.Combine(src, "one.txt"), Path.Combine(src, "two.txt"));
        // The app's output is the failure message, so a timed-out wait shows what the app printed.
        Assert.True(App.WaitFor(() => App.Holds(Path.Combine(dest, "two.txt"), "two") && App.Holds(Path.Combine(dest, "one.txt"), "one")
            && App.Holds(Path.Combine(dest, "folder", "sub", "deep.txt"), "deep")), app.Output.ToString());
        app.Exit();
    }

    [Fact]
    public void ExitCodeBitsMapToTheResult()
    {
        // Codes 0 to 7 count as Done; 8 and above, and -1, count as Failed. 9 is 8+1 and 24 is
        // 16+8, so both carry a failure bit.
        foreach (int ok in new[] { 0, 1, 2, 3, 4, 7 }) Assert.Equal(JobState.Done, RoboJob.Outcome(ok));
        foreach (int bad in new[] { 8, 9, 16, 24, -1 }) Assert.Equal(JobState.Failed, RoboJob.Outcome(bad));
        // 5 (bits 4 and 1) gives the mismatch text and 9 (bits 8 and 1) the copy-errors text, so
        // the higher bits choose the wording.
        Assert.Equal("ничего не скопировано (всё совпадает)", RoboJob.ExitText(0));
        Assert.Equal("OK, есть лишние файлы в пункте назначения", RoboJob.ExitText(2));
        Assert.Equal("OK, есть несовпадения", RoboJob.ExitText(5));
        Assert.Equal("ОШИБКИ копирования", RoboJob.ExitText(9));
        Assert.Equal("фатальная ошибка", RoboJob.ExitText(16));
    }

    [Theory]
    [InlineData("skip", "old-dest", "new-dest")]
    [InlineData("newer", "old-dest", "newer-src")]
    [InlineData("all", "older-src", "newer-src")]
    [InlineData("ask-cancel", "old-dest", "new-dest")]
    public void EachOverwritePolicyLeavesOrReplacesExistingFiles(string policy, string expectOlder, string expectNewer)
    {
        // older.txt is older in src than in dest, newer.txt is newer in src, and fresh.txt exists
        // only in src. "skip" keeps both dest files, "newer" replaces only newer.txt, and "all"
        // replaces both. "ask" with the prompt answering Cancel keeps both and copies nothing.
        var src = App.Temp();
        var dest = App.Temp();
        var now = DateTime.Now;
        Write(Path.Combine(src, "older.txt"), "older-src", now.AddHours(-2));
        Write(Path.Combine(dest, "older.txt"), "old-dest", now.AddHours(-1));
        Write(Path.Combine(src, "newer.txt"), "newer-src", now.AddHours(-1));
        Write(Path.Combine(dest, "newer.txt"), "new-dest", now.AddHours(-2));
        Write(Path.Combine(src, "fresh.txt"), "fresh", now);
        List<FileConflict>? asked = null;
        // AskOverwrite is static, so it is set here before each run; it records the conflicts it
        // was shown and answers Cancel.
        RoboJob.AskOverwrite = (_, c) => { asked = c; return Task.FromResult(OverwriteChoice.Cancel); };
        var job = new RoboJob(new() { Path.Combine(src, "older.txt"), Path.Combine(src, "newer.txt"), Path.Combine(src, "fresh.txt") },
            dest, false, Quiet(policy == "ask-cancel" ? "ask" : policy));
        job.RunAsync().Wait();
        Assert.Equal(expectOlder, File.ReadAllText(Path.Combine(dest, "older.txt")));
        Assert.Equal(expectNewer, File.ReadAllText(Path.Combine(dest, "newer.txt")));
        if (policy == "ask-cancel")
        {
            Assert.Equal(JobState.Cancelled, job.State);
            // Both existing files are conflicts, so two are asked about, and fresh.txt is not
            // copied either, so Cancel stops the whole job.
            Assert.Equal(2, asked!.Count);
            Assert.False(File.Exists(Path.Combine(dest, "fresh.txt")));
        }
        else
        {
            Assert.Equal(JobState.Done, job.State);
            // The other policies decide without prompting, so asked stays null.
            Assert.Null(asked);
            Assert.Equal("fresh", File.ReadAllText(Path.Combine(dest, "fresh.txt")));
        }
    }

    [Fact]
    public void AVerificationMismatchFailsTheJob()
    {
        var src = App.Temp();
        var dest = App.Temp();
        Write(Path.Combine(src, "a.txt"), "right", DateTime.Now);
        // This robocopy writes the wrong bytes and reports the file as copied.
        using var _ = FakeRobocopy($"echo wrong > {dest}/a.txt; printf '\\t    New File  \\t\\t5\\t{src}/a.txt\\n' | iconv -t UTF-16LE; exit 1");
        // The script writes "wrong" into dest, prints a UTF-16LE listing line naming a.txt as a
        // new file, and exits 1. The copy therefore looks successful, and only hash verification
        // catches it. true makes this a move.
        var job = new RoboJob(new() { Path.Combine(src, "a.txt") }, dest, true, Quiet());
        job.RunAsync().Wait();
        Assert.Equal(JobState.Failed, job.State);
        Assert.Contains("VERIFY FAILED: 1 файлов не совпали по хешу:", job.LogText);
        Assert.True(File.Exists(Path.Combine(src, "a.txt")), "a failed move keeps its source");
    }

    [Fact]
    public void AMoveKeepsItsSourcesWhenTheCopyFailed()
    {
        var src = App.Temp();
        Write(Path.Combine(src, "dir", "a.txt"), "a", DateTime.Now);
        var blocker = Path.Combine(App.Temp(), "file");
        File.WriteAllText(blocker, "not a folder");
        // The destination is an existing file, so no folder can be made there; the job fails and
        // the move deletes no source.
        var job = new RoboJob(new() { Path.Combine(src, "dir") }, blocker, true, Quiet());
        job.RunAsync().Wait();
        Assert.Equal(JobState.Failed, job.State);
        Assert.True(File.Exists(Path.Combine(src, "dir", "a.txt")));
    }

    [Fact]
    public void CancelRemovesTheHalfCopiedFiles()
    {
        var src = App.Temp();
        var dest = App.Temp();
        // 100000 bytes with a day-old time; the script copies only 1000 of them, so dest holds a
        // partial file.
        Write(Path.Combine(src, "big.bin"), new string('x', 100000), DateTime.Now.AddDays(-1));
        Write(Path.Combine(dest, "kept.bin"), "there before", DateTime.Now);
        // This robocopy writes part of the file, then hangs as on a slow disk.
        using var _ = FakeRobocopy($"head -c 1000 {src}/big.bin > {dest}/big.bin; exec sleep 60");
        var job = new RoboJob(new() { Path.Combine(src, "big.bin") }, dest, false, Quiet());
        var run = job.RunAsync();
        // Cancelling waits for the partial file to appear, so the job has something to clean up.
        Assert.True(App.WaitFor(() => File.Exists(Path.Combine(dest, "big.bin")), 20000));
        // Cancel has to stop the sleeping script; the run task must then finish within 20 seconds.
        job.Cancel();
        Assert.True(run.Wait(20000));
        Assert.Equal(JobState.Cancelled, job.State);
        Assert.False(File.Exists(Path.Combine(dest, "big.bin")));
        // kept.bin was there before the job, so cleanup removes only the file this job left
        // half-copied.
        Assert.True(File.Exists(Path.Combine(dest, "kept.bin")));
        Assert.Contains("удалено недокопированных файлов: 1", job.LogText);
        Assert.Contains("Отменено пользователем", job.LogText);
    }

    [Fact]
    public void FilesDroppedOnTheWindowAreCopiedWithCtrlAndMovedWithShift()
    {
        using var main = new MainForm();
        DragDropEffects Enter(int keys)
        {
            // Builds a drag event for one file with the given key state and both Copy and Move
            // allowed. It calls the protected OnDragEnter by reflection and returns the effect the
            // form chose.
            var e = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { "/tmp/a.txt" }), keys, 0, 0, DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.None);
            typeof(Control).GetMethod("OnDragEnter", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(main, new object[] { e });
            return e.Effect;
        }
        Assert.Equal(DragDropEffects.Copy, Enter(1 | 8));       // left button and Ctrl
        Assert.Equal(DragDropEffects.Move, Enter(1 | 4));       // left button and Shift
    }
}
