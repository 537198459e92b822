/*
 * Starts the app and ends it by a second launch with --exit. A --tray instance must take a --to
 * job from a second launch and copy the file.
 */
namespace RoboCopyUI.Tests;

public class StartTests
{
    [Fact]
    public void StartsAndASecondStartWithExitEndsIt()
    {
        using var app = new App();
        var main = app.Start();
        Assert.False(main.HasExited);
        app.Exit();
        Assert.Equal(0, main.ExitCode);
    }

    [Fact]
    public void ATrayStartTakesAHandedOverToJob()
    {
        using var app = new App();
        app.Start("--tray");
        var file = Path.Combine(App.Temp(), "a.txt");
        File.WriteAllText(file, "tray");
        var dest = App.Temp();
        app.Run("--to", dest, file).WaitForExit(20000);
        Assert.True(App.WaitFor(() => File.Exists(Path.Combine(dest, "a.txt")), 20000), app.Output.ToString());
        app.Exit();
    }
}
