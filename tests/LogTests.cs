/*
 * Checks how the log window follows a growing log. It has to open at the end, keep its place while
 * the user has scrolled up, and follow new lines again once scrolled back down. Lines come from
 * ExplorerHook.Dbg and show after the form's only PicCheck is ticked. Pump runs the message loop
 * so the form's updates take effect.
 */
using System.Reflection;

namespace RoboCopyUI.Tests;

[Collection("process")]
public class LogTests
{
    /// <summary>
    /// Every descendant control, each one before its own children.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    static void Pump(int ms)
    {
        // Runs the message loop for ms milliseconds, in 20 ms sleeps.
        for (var sw = System.Diagnostics.Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms;) { Application.DoEvents(); Thread.Sleep(20); }
    }

    [Fact]
    public void AGrowingLogStaysWhereTheUserScrolledUpWithTheWheelAndFollowsAgainAtTheEnd()
    {
        using var form = new LogForm(new RoboJob(new List<string> { "/tmp/a" }, "/tmp/b", false, new Settings()), Palette.Light());
        form.Show();
        for (int i = 0; i < 300; i++) ExplorerHook.Dbg("line " + i);
        All(form).OfType<PicCheck>().Single().Checked = true;      // the log shows the hook's diagnostics
        var box = All(form).OfType<TextBox>().Single();
        // Mono's TextBox reports no view position, so its scroll bar is read.
        var bar = (ScrollBar)typeof(TextBoxBase).GetField("vscroll", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box);
        void Wheel(int delta, int times)
        {
            for (int i = 0; i < times; i++)
                typeof(Control).GetMethod("OnMouseWheel", BindingFlags.NonPublic | BindingFlags.Instance)!
                    .Invoke(box, new object[] { new MouseEventArgs(MouseButtons.None, 0, 10, 10, delta) });
        }
        Assert.True(bar.Value > bar.Maximum / 2, "the log did not open at its end");
        // 40 notches up leave the view away from the end; a new line must then not move it.
        Wheel(120, 40);
        int scrolled = bar.Value;
        ExplorerHook.Dbg("one more line");
        Pump(1200);
        Assert.Equal(scrolled, bar.Value);
        // 80 notches down reach the end again, so the next line is followed and the bar moves past
        // the scrolled-up position.
        Wheel(-120, 80);
        Pump(1200);
        Assert.EndsWith("one more line\r\n", box.Text);
        ExplorerHook.Dbg("and another");
        Pump(1200);
        Assert.EndsWith("and another\r\n", box.Text);
        Assert.True(bar.Value > scrolled);
    }
}
