namespace RoboCopyUI;

/// <summary>
/// The job list: a details view whose items carry their RoboJob in Tag. MainForm fills the
/// columns 0 and 2–5; the list draws column 1, the job's state, itself.
/// </summary>
public class JobList : ListView
{
    static readonly string[] Headers = { "Задание", "Состояние", "Прогресс", "Файлы", "Скорость", "Время" };
    static readonly int[] Shares = { 34, 12, 14, 10, 12, 18 };

    public JobList()
    {
        View = View.Details;
        FullRowSelect = true;
        MultiSelect = false;
        HideSelection = false;
        ShowItemToolTips = true;
        OwnerDraw = true;
        DoubleBuffered = true;
        foreach (var h in Headers) Columns.Add(L.T(h));
        DrawColumnHeader += (_, e) => e.DrawDefault = true;
        DrawItem += (_, _) => { };
        DrawSubItem += (_, e) =>
        {
            if (e.ColumnIndex != 1 || e.Item?.Tag is not RoboJob j) { e.DrawDefault = true; return; }
            bool sel = e.Item.Selected;
            using (var b = new SolidBrush(sel ? SystemColors.Highlight : BackColor)) e.Graphics.FillRectangle(b, e.Bounds);
            var color = sel ? SystemColors.HighlightText : j.State switch
            {
                JobState.Done => Color.SeaGreen,
                JobState.Failed => Color.IndianRed,
                JobState.Running or JobState.Verifying => ForeColor,
                _ => Color.Gray
            };
            TextRenderer.DrawText(e.Graphics, StateText(j), Font, e.Bounds, color,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
        };
    }

    /// <summary>The short state shown in column 1.</summary>
    public static string StateText(RoboJob j) => j.State switch
    {
        JobState.Queued => L.T("в очереди"), JobState.Scanning => L.T("подсчёт"), JobState.Waiting => L.T("ждёт ответа"),
        JobState.Running => j.Delete ? L.T("удаляю") : L.T("копирую"), JobState.Paused => L.T("пауза"),
        JobState.Verifying => L.T("проверка"), JobState.Done => L.T("готово"),
        JobState.Failed => L.T("ошибка"), JobState.Cancelled => L.T("отменено"), _ => ""
    };

    public void Relabel()
    {
        for (int i = 0; i < Headers.Length && i < Columns.Count; i++) Columns[i].Text = L.T(Headers[i]);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        int w = ClientSize.Width - 4, total = Shares.Sum();
        if (w <= 0) return;
        for (int i = 0; i < Columns.Count; i++) Columns[i].Width = w * Shares[i] / total;
    }

    /// <summary>Elapsed time: «12 с», «3 мин 05 с», «1 ч 02 мин».</summary>
    public static string Dur(TimeSpan t)
    {
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} {L.T("ч")} {t.Minutes:00} {L.T("мин")}";
        if (t.TotalMinutes >= 1) return $"{t.Minutes} {L.T("мин")} {t.Seconds:00} {L.T("с")}";
        return $"{t.Seconds} {L.T("с")}";
    }
}
