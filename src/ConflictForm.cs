/*
 * Lists destination files that would be overwritten, showing size and time for each side, and asks
 * for one of four choices. Each button sets Choice and a matching DialogResult, then closes the
 * form.
 */
namespace RoboCopyUI;

/// <summary>Files already in the destination: the list with both sides, and four choices.</summary>
public sealed class ConflictForm : Form
{
    /// <summary>Rows shown before «… и ещё {0}».</summary>
    const int ShownRows = 200;

    /// <summary>
    /// Stays Cancel when the form is closed any other way.
    /// </summary>
    public OverwriteChoice Choice { get; private set; } = OverwriteChoice.Cancel;

    public ConflictForm(RoboJob job, List<FileConflict> conflicts, Palette p)
    {
        Text = L.T("RoboCopyUI — файлы уже существуют");
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.5f);
        ClientSize = new Size(860, 520);
        MinimumSize = new Size(640, 420);
        ShowInTaskbar = false;
        MinimizeBox = false;

        // Source-newer uses each conflict's flag, dest-newer compares times, so a conflict with
        // equal times counts in neither.
        var head = new Label
        {
            Dock = DockStyle.Top, Height = 58, Padding = new Padding(12, 10, 12, 4),
            Text = L.F(L.T("В «{0}» уже есть {1} файлов с такими именами (в источнике новее: {2}, в назначении новее: {3}). Одинаковые по размеру и дате не считаются — robocopy их пропускает."),
                job.DestDisplay, conflicts.Count, conflicts.Count(c => c.SourceNewer), conflicts.Count(c => c.DestTime > c.SourceTime))
        };
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
        list.Columns.Add(L.T("Файл"), 330);
        list.Columns.Add(L.T("Источник"), 245);
        list.Columns.Add(L.T("Назначение"), 245);
        string Side(long size, DateTime t, bool newer) => MainForm.Fmt(size) + "  " + t.ToString("yyyy-MM-dd HH:mm:ss") + (newer ? "  " + L.T("новее") : "");
        // Only the first 200 rows are listed; with 250 conflicts a last row reads "… и ещё 50".
        foreach (var c in conflicts.Take(ShownRows))
            list.Items.Add(new ListViewItem(new[] { c.Dest, Side(c.SourceSize, c.SourceTime, c.SourceNewer), Side(c.DestSize, c.DestTime, c.DestTime > c.SourceTime) }));
        if (conflicts.Count > ShownRows) list.Items.Add(L.F(L.T("… и ещё {0}"), conflicts.Count - ShownRows));

        // Each Choose call fills one row, a button in the fixed column and its note beside it, in
        // call order.
        var choices = new TableLayoutPanel { Dock = DockStyle.Bottom, ColumnCount = 2, AutoSize = true, Padding = new Padding(10, 6, 10, 10) };
        choices.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
        choices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        void Choose(OverwriteChoice c, string title, string note)
        {
            var b = new Button { Text = L.T(title), Width = 236, Height = 30, Cursor = Cursors.Hand, Margin = new Padding(0, 3, 10, 3) };
            // Only Cancel maps to DialogResult.Cancel; the other three give OK.
            b.Click += (_, _) => { Choice = c; DialogResult = c == OverwriteChoice.Cancel ? DialogResult.Cancel : DialogResult.OK; Close(); };
            choices.Controls.Add(b);
            choices.Controls.Add(new Label { Text = L.T(note), AutoSize = true, Anchor = AnchorStyles.Left, Tag = "muted" });
            if (c == OverwriteChoice.Cancel) CancelButton = b;
        }
        Choose(OverwriteChoice.Skip, "Пропустить существующие", "Копировать только файлы, которых в назначении нет (robocopy /XC /XN /XO)");
        Choose(OverwriteChoice.Newer, "Заменить только более новыми", "Файлы, которые в назначении новее, остаются (robocopy /XO)");
        Choose(OverwriteChoice.All, "Заменить все", "Все отличающиеся файлы перезаписываются источником");
        Choose(OverwriteChoice.Cancel, "Отмена", "Ничего не копировать, задание отменяется");

        // The Fill list is added first so it keeps only the space between the header and the
        // choice table.
        Controls.Add(list);
        Controls.Add(head);
        Controls.Add(choices);
        Load += (_, _) => p.Apply(this);
    }
}
