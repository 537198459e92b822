using Microsoft.Win32;

namespace RoboCopyUI.Tests;

public class SettingsTests
{
    [Fact]
    public void InstallShellAddsTheMenuEntriesAndUninstallShellRemovesThem()
    {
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
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(@"Software\Classes"));
    }

    static int Wait(System.Diagnostics.Process p) { Assert.True(p.WaitForExit(30000)); return p.ExitCode; }

    static T Find<T>(Form f, string name) where T : Control => (T)f.Controls.Find(name, true).Single();

    [Fact]
    public void OkSavesEachKindOfControlAndThePreviewShowsACheckedSwitch()
    {
        Program.Instance = "t-settings-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        try
        {
            var s = new Settings();
            using var form = new SettingsForm(s, Palette.Light());
            form.Show();
            Find<NumericUpDown>(form, nameof(Settings.Threads)).Value = 7;
            Find<PicCheck>(form, nameof(Settings.VerifyHash)).Checked = false;
            Find<ComboBox>(form, nameof(Settings.Overwrite)).SelectedIndex = 3;
            Find<ComboBox>(form, nameof(Settings.Theme)).SelectedIndex = 2;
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
            Assert.False(saved.Robo.ContainsKey("/Z"));
        }
        finally
        {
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
        Assert.Equal(16, s.Threads);
    }
}
