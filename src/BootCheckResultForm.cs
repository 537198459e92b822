/*
 * Shows one boot-check report: its verdict in bold, a line with time and duration, and the full
 * log text, themed by the given palette.
 */
namespace RoboCopyUI;

/// <summary>The report of a boot-time check: its verdict, when and how long, and the report's text.</summary>
public sealed class BootCheckResultForm : Form
{
    public BootCheckResultForm(BootCheckResult r, Palette p)
    {
        Text = L.F(L.T("Проверка диска {0} при загрузке — результат"), r.Drive + ":");
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.5f);
        ClientSize = new Size(760, 520);
        MinimumSize = new Size(480, 320);
        Icon = Assets.AppIcon();
        var verdict = new Label
        {
            Name = "Verdict", Text = r.Verdict, Dock = DockStyle.Top, Height = 52, Padding = new Padding(12, 10, 12, 0),
            Font = new Font("Segoe UI", 11f, FontStyle.Bold)
        };
        // Rounded to whole minutes with at least 1, so 20 seconds shows 1 and 200 seconds shows 3.
        string duration = r.Duration is { } d ? L.F(L.T(", длительность {0}"), $"{Math.Max(1, (int)Math.Round(d.TotalMinutes))} {L.T("мин")}") : "";
        var when = new Label
        {
            Text = L.F(L.T("{0} · {1}{2}"), r.Time.ToString("g"), L.T("полная проверка (chkdsk /f /r)"), duration),
            Dock = DockStyle.Top, Height = 26, Padding = new Padding(12, 0, 12, 4), Tag = "muted"
        };
        var text = new TextBox
        {
            Text = r.Text.Replace("\r\n", "\n").Replace("\n", "\r\n"), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
            WordWrap = false, Dock = DockStyle.Fill, Font = new Font("Consolas", 9.5f)
        };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Size = new Size(96, 30) };
        ok.Click += (_, _) => Close();
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(8, 6, 8, 6) };
        bar.Controls.Add(ok);
        // The Fill box is added first so it takes only the space left by the bar and the two
        // labels; verdict is added after when, so it docks above it.
        Controls.Add(text);
        Controls.Add(when);
        Controls.Add(verdict);
        Controls.Add(bar);
        AcceptButton = ok;
        CancelButton = ok;
        // The palette is applied once the controls exist, and focus goes to OK.
        Load += (_, _) => { p.Apply(this); ActiveControl = ok; };
    }
}
