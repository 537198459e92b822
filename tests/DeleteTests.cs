/*
 * Tests deletion through the app's command line and two static FastDelete helpers. Trash builds
 * the trash files folder under the app's home, so moved items can be found there by name. The
 * tests cover sending to the trash, permanent delete of a tree holding a read-only file and a
 * symlink, a DOS device name, the reasons Refuse gives, and the long-path forms Wide returns.
 */
namespace RoboCopyUI.Tests;

public class DeleteTests
{
    static string Trash(App app) => Path.Combine(app.Home, ".local", "share", "Trash", "files");

    [Fact]
    public void DeleteSendsToTheTrashAndPermanentDeleteLeavesALinksTarget()
    {
        using var app = new App();
        // The permanent-delete confirmation is turned off, so the later permanent delete needs no
        // dialog.
        app.Settings("{\"ConfirmPermanentDelete\": false}");
        var dir = App.Temp();
        Directory.CreateDirectory(Path.Combine(dir, "folder", "sub"));
        File.WriteAllText(Path.Combine(dir, "folder", "sub", "a.txt"), "a");
        File.WriteAllText(Path.Combine(dir, "file.txt"), "f");
        app.Start("--delete", Path.Combine(dir, "folder"), Path.Combine(dir, "file.txt"));
        // Items keep their names in the trash, and a folder keeps its contents.
        Assert.True(App.WaitFor(() => File.Exists(Path.Combine(Trash(app), "file.txt")) && Directory.Exists(Path.Combine(Trash(app), "folder"))), app.Output.ToString());
        Assert.False(Directory.Exists(Path.Combine(dir, "folder")));
        Assert.False(File.Exists(Path.Combine(dir, "file.txt")));
        Assert.True(File.Exists(Path.Combine(Trash(app), "folder", "sub", "a.txt")));

        var outside = App.Temp();
        File.WriteAllText(Path.Combine(outside, "keep.txt"), "k");
        var tree = Path.Combine(dir, "tree");
        Directory.CreateDirectory(Path.Combine(tree, "deep", "deeper"));
        File.WriteAllText(Path.Combine(tree, "deep", "deeper", "x.txt"), "x");
        // A read-only file deep in the tree and a symlink to an outside folder: permanent delete
        // must remove both from the tree yet leave keep.txt behind the link.
        File.SetAttributes(Path.Combine(tree, "deep", "deeper", "x.txt"), FileAttributes.ReadOnly);
        System.Diagnostics.Process.Start("ln", $"-s {outside} {Path.Combine(tree, "deep", "link")}")!.WaitForExit();
        // The launched process gets up to 20 seconds, then the test polls until the tree is gone.
        app.Run("--delete-permanent", tree).WaitForExit(20000);
        Assert.True(App.WaitFor(() => !Directory.Exists(tree)), app.Output.ToString());
        Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
        // A permanent delete does not go through the trash.
        Assert.False(Directory.Exists(Path.Combine(Trash(app), "tree")));
        app.Exit();
    }

    [Fact]
    public void AnItemNamedLikeADosDeviceIsDeletedDirectlyAndTheRestGoesToTheTrash()
    {
        using var app = new App();
        var dir = App.Temp();
        // "nul" is a device name on Windows; it must be deleted outright and not show up in the
        // trash, while normal.txt goes to the trash.
        File.WriteAllText(Path.Combine(dir, "nul"), "junk");
        File.WriteAllText(Path.Combine(dir, "normal.txt"), "n");
        app.Start("--delete", Path.Combine(dir, "nul"), Path.Combine(dir, "normal.txt"));
        Assert.True(App.WaitFor(() => File.Exists(Path.Combine(Trash(app), "normal.txt"))), app.Output.ToString());
        Assert.False(File.Exists(Path.Combine(dir, "nul")));
        Assert.False(File.Exists(Path.Combine(Trash(app), "nul")));
        app.Exit();
    }

    [Fact]
    public void RefuseNamesWhyAPathIsNotDeleted()
    {
        // Refuse returns a reason, or null when the path may be deleted. Empty and relative paths
        // are invalid, anything under $Recycle.Bin is left to Explorer, and the root and the user
        // profile are system folders.
        Assert.Equal("некорректный путь", FastDelete.Refuse(""));
        Assert.Equal("некорректный путь", FastDelete.Refuse("relative/path"));
        Assert.Equal("содержимое Корзины — это делает Проводник", FastDelete.Refuse("/mnt/c/$Recycle.Bin/S-1-5/x"));
        Assert.Equal("системная папка", FastDelete.Refuse("/"));
        Assert.Equal("системная папка", FastDelete.Refuse(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        Assert.Null(FastDelete.Refuse(Path.Combine(App.Temp(), "x")));
    }

    [Fact]
    public void WideGivesTheLongPathForms()
    {
        // Drive paths get the \\?\ prefix, \\server\share becomes \\?\UNC\server\share, an already
        // prefixed path stays as it is, and POSIX paths come back unchanged.
        Assert.Equal(@"\\?\C:\a\b", FastDelete.Wide(@"C:\a\b"));
        Assert.Equal(@"\\?\UNC\server\share\x", FastDelete.Wide(@"\\server\share\x"));
        Assert.Equal(@"\\?\C:\a", FastDelete.Wide(@"\\?\C:\a"));
        Assert.Equal("/tmp/a", FastDelete.Wide("/tmp/a"));
    }
}
