/*
 * Tests the elevated helper. The test is the pipe server: it starts the app with --elevated-task
 * and the pipe name, then sends JSON requests one per line. Ask writes one request and reads reply
 * lines until one starting with "X ", which carries the status; "X 0" means success. A second test
 * checks that admin mode without Task Scheduler fails and leaves AdminNoPrompt false.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace RoboCopyUI.Tests;

public class ElevatedTests
{
    /// <summary>The caller's side of the helper's pipe, as AdminTask.SelfTest has it: one request, the lines up to "X ".</summary>
    static List<string> Ask(NamedPipeServerStream server, ElevRequest req)
    {
        // UTF-8 without a BOM and "\n" line ends, so the helper reads the bare JSON as one line.
        var utf8 = new UTF8Encoding(false);
        new StreamWriter(server, utf8) { NewLine = "\n", AutoFlush = true }.WriteLine(JsonSerializer.Serialize(req));
        var reader = new StreamReader(server, utf8);
        var lines = new List<string>();
        string? line;
        // Reading stops at the first "X " line, so the next request starts on a clean stream; a
        // null line means the helper closed the pipe.
        while ((line = reader.ReadLine()) != null) { lines.Add(line); if (line.StartsWith("X ")) break; }
        return lines;
    }

    [Fact]
    public void TheHelperAnswersPingDeletesForRealAndRefusesAnUnknownOp()
    {
        using var app = new App();
        // A GUID in the name keeps separate runs from sharing a pipe.
        string pipe = "RoboCopyUI.elev." + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var helper = app.Run("--elevated-task", pipe);
        Assert.True(server.WaitForConnectionAsync().Wait(30000), app.Output.ToString());
        Assert.Equal("X 0", Ask(server, new ElevRequest { Op = "ping" }).Last());

        var dir = App.Temp();
        Directory.CreateDirectory(Path.Combine(dir, "victim", "sub"));
        File.WriteAllText(Path.Combine(dir, "victim", "sub", "a.txt"), "a");
        Assert.Equal("X 0", Ask(server, new ElevRequest { Op = "delete", Items = { Path.Combine(dir, "victim") }, Permanent = true }).Last());
        Assert.False(Directory.Exists(Path.Combine(dir, "victim")));

        var answer = Ask(server, new ElevRequest { Op = "no-such-op" }).Last();
        Assert.StartsWith("X ", answer);
        Assert.NotEqual("X 0", answer);
        server.Dispose();
        // Once the pipe is closed, the helper must exit within 20 seconds.
        Assert.True(helper.WaitForExit(20000));
    }

    [Fact]
    public void AdminModeHereFailsWithoutTaskScheduler()
    {
        using var app = new App();
        app.Settings("{\"Language\": \"ru\"}");
        var p = app.Run("--admin-mode", "on", "--here");
        Assert.True(p.WaitForExit(30000));
        Assert.Equal(1, p.ExitCode);
        // Exit code 1, the Russian error text and AdminNoPrompt saved as false together show the
        // setting was not turned on.
        Assert.Contains("задача Планировщика не создана", app.Output.ToString());
        Assert.Contains("\"AdminNoPrompt\": false", File.ReadAllText(app.SettingsFile));
    }
}
