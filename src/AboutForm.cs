/*
 * Builds a fixed-size modal About dialog. It shows the app icon, the name, the version from
 * assembly metadata, a description, an author line, a clickable site link and build details.
 * Controls are placed at fixed pixel positions. The palette passed in is applied only once the
 * form loads, and the link and icon colours are then set from it.
 */
namespace RoboCopyUI;

public sealed class AboutForm : Form
{
    public const string Author = "Иван Петров";
    public const string Site = "https://author.example";

    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public AboutForm(Palette p)
    {
        Text = L.T("О программе");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.5f);
        ClientSize = new Size(460, 300);

        var icon = new PictureBox
        {
            Image = Assets.AppIcon(64).ToBitmap(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(64, 64),
            Location = new Point(22, 22)
        };
        var title = new Label { Text = "RoboCopyUI", Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Location = new Point(104, 18) };
        var ver = new Label { Text = L.F(L.T("Версия {0}"), Version), AutoSize = true, Location = new Point(106, 54), Tag = "muted" };
        // UseMnemonic is off so the "&" in "drag&drop" is shown as a literal character instead of
        // underlining the next letter as an access key.
        var desc = new Label
        {
            Text = L.T("Замена штатного копировщика Проводника: копирование и перемещение через robocopy /MT с проверкой хеша, многопоточное удаление, перехват Ctrl+C/V, «Вставить», drag&drop и Delete."),
            AutoSize = false,
            Location = new Point(22, 100),
            Size = new Size(416, 76),
            UseMnemonic = false
        };
        var author = new Label { Text = L.F(L.T("Автор: {0}"), Author), AutoSize = true, Location = new Point(22, 184) };
        var link = new LinkLabel { Text = Site.Replace("https://", ""), AutoSize = true, Location = new Point(22, 206), LinkBehavior = LinkBehavior.HoverUnderline };
        // UseShellExecute hands the URL to the shell, which opens it with the default handler. Any
        // failure to start is swallowed, so a click never throws out of the dialog.
        link.LinkClicked += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Site) { UseShellExecute = true }); } catch { } };
        var build = new Label { Text = L.F(L.T("Сборка: .NET {0} · robocopy из состава Windows · © {1}"), Environment.Version.ToString(2), DateTime.Now.Year), AutoSize = true, Location = new Point(22, 232), Tag = "muted", Font = new Font("Segoe UI", 8.5f) };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(96, 30), Location = new Point(342, 256), Cursor = Cursors.Hand };
        Controls.AddRange(new Control[] { icon, title, ver, desc, author, link, build, ok });
        // OK is both the accept and cancel button, so Enter and Esc both close the dialog with
        // DialogResult.OK.
        AcceptButton = ok;
        CancelButton = ok;
        Load += (_, _) =>
        {
            p.Apply(this);
            // These assignments come after p.Apply, so the accent colour overrides whatever Apply
            // set for all three link states.
            link.LinkColor = link.ActiveLinkColor = link.VisitedLinkColor = p.Accent;
            icon.BackColor = p.Bg;
        };
    }
}
