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
}
