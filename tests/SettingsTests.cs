/*
 * Tests the shell menu install commands and the settings dialog. Registry tests run the app as a
 * separate process and read the per-user Classes keys it writes. Dialog tests build SettingsForm
 * in this process, find controls by name, set one of each kind and press OK or Cancel. The file
 * also defines two xUnit collections: "process" runs tests that change this process or make
 * windows here one at a time, and "alone" turns off parallel runs for tests that click at screen
 * positions.
 */
using Microsoft.Win32;

namespace RoboCopyUI.Tests;

[Collection("process")]
public class SettingsTests
{
    [Fact]
    public void InstallShellAddsTheMenuEntriesAndUninstallShellRemovesThem()
    {
        // ownHome is false because the keys are read back through this process's
        // Registry.CurrentUser.
        using var app = new App(ownHome: false);
        const string copy = @"Software\Classes\*\shell\RoboCopyUI.Copy\command";
        const string paste = @"Software\Classes\Directory\Background\shell\RoboCopyUI.Paste\command";
        Assert.Equal(0, Wait(app.Run("--install-shell")));
        using (var k = Registry.CurrentUser.OpenSubKey(copy))
            Assert.EndsWith("Program.exe\" --copy \"%1\"", (string)k!.GetValue("")!);
        using (var k = Registry.CurrentUser.OpenSubKey(paste))
            Assert.EndsWith("--paste \"%V\"", (string)k!.GetValue("")!);
        Assert.Equal(0, Wait(app.Run("--uninstall-shell")));
        Assert.Null(Registry.CurrentUser.OpenSubKey(copy));
        Assert.Null(Registry.CurrentUser.OpenSubKey(paste));
        // Uninstall removes only the app's keys; Software\Classes must still exist.
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\Classes"));
    }

    /// <summary>
    /// Fails the test if the process runs past 30 seconds, else returns its exit code.
    /// </summary>
    static int Wait(System.Diagnostics.Process p) { Assert.True(p.WaitForExit(30000)); return p.ExitCode; }

    /// <summary>
    /// Searches all nested controls and requires exactly one match.
    /// </summary>
    static T Find<T>(Form f, string name) where T : Control => (T)f.Controls.Find(name, true).Single();

    [Fact]
    public void OkSavesEachKindOfControlAndThePreviewShowsACheckedSwitch()
    {
        // A unique Instance name makes Save and Load use an instances folder named after it; the
        // finally block deletes that folder and clears Instance.
        Program.Instance = "t-settings-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        try
        {
            var s = new Settings();
            using var form = new SettingsForm(s, Palette.Light());
            form.Show();
            Find<NumericUpDown>(form, nameof(Settings.Threads)).Value = 7;
            Find<PicCheck>(form, nameof(Settings.VerifyHash)).Checked = false;
            // Index 3 of the Overwrite list is saved as "skip", as checked below.
            Find<ComboBox>(form, nameof(Settings.Overwrite)).SelectedIndex = 3;
            Find<ComboBox>(form, nameof(Settings.Theme)).SelectedIndex = 2;
            // Each robocopy switch is a PicCheck named by the switch plus a TextBox named switch +
            // ":value". The preview shows /IORATE:50M, the /XF list split on ";" into
            // space-separated names, and ExtraArgs last.
            Find<PicCheck>(form, "/IORATE").Checked = true;
            Find<TextBox>(form, "/IORATE:value").Text = "50M";
            Find<PicCheck>(form, "/XF").Checked = true;
            Find<TextBox>(form, "/XF:value").Text = "*.tmp; Thumbs.db";
            Find<TextBox>(form, nameof(Settings.ExtraArgs)).Text = "/V";
            var preview = Find<TextBox>(form, "Preview").Text;
            Assert.Contains("/IORATE:50M", preview);
            Assert.Contains("/XF *.tmp Thumbs.db", preview);
            Assert.EndsWith("/V", preview);
            Find<Button>(form, "OK").PerformClick();

            var saved = Settings.Load();
            Assert.Equal(7, saved.Threads);
            Assert.False(saved.VerifyHash);
            Assert.Equal("skip", saved.Overwrite);
            Assert.Equal(2, saved.Theme);
            Assert.Equal("50M", saved.Robo["/IORATE"]);
            Assert.Equal("/V", saved.ExtraArgs);
            // /Z was never ticked, so Robo has no key for it.
            Assert.False(saved.Robo.ContainsKey("/Z"));
        }
        finally
        {
            // Rebuilds the instance folder path as the directory of a dummy file inside it; errors
            // are swallowed, so cleanup cannot fail the test.
            try { Directory.Delete(Path.GetDirectoryName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RoboCopyUI", "instances\\" + Program.Instance, "x"))!, true); } catch { }
            Program.Instance = "";
        }
    }

    [Fact]
    public void CancelKeepsNothing()
    {
        var s = new Settings();
        using var form = new SettingsForm(s, Palette.Light());
        form.Show();
        Find<NumericUpDown>(form, nameof(Settings.Threads)).Value = 3;
        Find<Button>(form, "Cancel").PerformClick();
        form.Close();
        // Threads stays at its default of 16 after Cancel, so the value typed into the form was
        // not written to the object.
        Assert.Equal(16, s.Threads);
    }
}

/// <summary>Change this process's environment or make windows in it, so one at a time: libgdiplus is not safe to lay out text on two threads at once.</summary>
[CollectionDefinition("process")]
public class InProcess { }

/// <summary>Clicks at window positions, so nothing else may put a window on top meanwhile.</summary>
[CollectionDefinition("alone", DisableParallelization = true)]
public class Alone { }

[Collection("alone")]
public class LanguageTests
{
    static void Click(string window, int x, int y)
    {
        // Parses xdotool's --shell output, KEY=VALUE lines, into the window's position and clicks
        // at an offset from it; the half-second sleep lets the UI react.
        var at = App.Xdotool("getwindowgeometry --shell " + window).Split('\n').Select(l => l.Split('=')).ToDictionary(kv => kv[0], kv => int.Parse(kv[1]));
        App.Xdotool($"mousemove {at["X"] + x} {at["Y"] + y} click 1");
        Thread.Sleep(500);
    }

    [Fact]
    public void ChoosingAnotherLanguageEndsThisCopyAndStartsOneInThatLanguage()
    {
        using var app = new App();
        app.Settings("{\"Language\":\"es\"}");
        var main = app.Start();
        // The offsets are pixel positions in the Spanish layout, so any layout change moves them.
        Click(App.Window("cola de copia"), 542, 23);     // «Ajustes»
        var dialog = App.Window("Ajustes de RoboCopyUI");
        Click(dialog, 222, 366);                     // «Idioma» opens
        Click(dialog, 124, 405);                     // Русский
        Click(dialog, 618, 619);                     // OK
        // Return answers the message box titled exactly RoboCopyUI, after which the old copy must
        // exit with code 0.
        App.Xdotool("key --window " + App.Window("^RoboCopyUI$") + " Return");
        try
        {
            Assert.True(main.WaitForExit(15000), "the old copy did not end");
            Assert.Equal(0, main.ExitCode);
            var diag = Path.Combine(app.Home, "after.txt");
            // --diag makes a running copy write a report; it is retried until one answers, and the
            // report must not say the previous instance crashed.
            Assert.True(App.WaitFor(() => { app.Run("--diag", diag).WaitForExit(10000); return File.Exists(diag); }, 20000), "no copy answers");
            Assert.DoesNotContain("PREVIOUS INSTANCE CRASHED", File.ReadAllText(diag));
            // xdotool matches names in Latin-1 only, so the Russian title is read back.
            Assert.True(App.WaitFor(() => App.Xdotool("search --onlyvisible --name RoboCopyUI").Split('\n')
                .Any(w => App.Xdotool("getwindowname " + w).StartsWith("RoboCopyUI — очередь копирования")), 20000));
        }
        finally { app.Run("--exit").WaitForExit(20000); }
    }
}
