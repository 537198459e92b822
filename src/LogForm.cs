using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RoboCopyUI {
  /// <summary>
  /// Полный вывод Robocopy для выбранного задания — с возможностью скопировать
  /// или сохранить в файл.
  /// </summary>
  public class LogForm : Form {
    private readonly RoboJob _job;
    private readonly TextBox _box = new TextBox();
    /// <summary>
    /// Refresh every 500 ms, which is twice a second.
    /// </summary>
    private readonly System.Windows.Forms.Timer _t = new () { Interval = 500 };
    private readonly PicCheck _diag = new () { Sub = "" };
    private int _shown = -1;

    public LogForm (RoboJob job, Palette p) {
      _job = job;
      Text = L.T("Лог — ") + job.Title;
      ClientSize = new Size (980, 560);
      MinimumSize = new Size (600, 300);
      StartPosition = FormStartPosition.CenterParent;
      Font = new Font ("Segoe UI", 9.5f);
      ShowInTaskbar = false;
      Icon = Owner?.Icon;

      Panel bar = new () { Dock = DockStyle.Top, Height = 44, Padding = new Padding (10, 7, 10, 7) };
      var copy = new Button {
        Text = L.T ("Копировать"), AutoSize = true,
        Padding = new Padding (8, 3, 8, 3),
        Cursor = Cursors.Hand, Location = new Point (10, 7)
      };
      var save = new Button {
        Text = L.T ("Сохранить в файл…"), AutoSize = true,
        Padding = new Padding (8, 3, 8, 3),
        Cursor = Cursors.Hand, Location = new Point (130, 7)
      };
      _diag.Text = L.T ("Диагностика перехвата (Ctrl+V / drag&drop / Delete)");
      _diag.Location = new Point (300, 10);
      _diag.Size = _diag.GetPreferredSize (Size.Empty);
      copy.Click += (_, _) => {
        // Clipboard.SetText throws on an empty string, so a single space is copied when the log is
        // empty. A clipboard held by another process also throws, and that is ignored.
        try { Clipboard.SetText (_box.Text.Length > 0 ? _box.Text : " "); } catch { }
      };
      save.Click += (_, _) => {
        using var dlg = new SaveFileDialog {
          Filter = L.T ("Текст|*.txt|Все файлы|*.*"),
          FileName = "RoboCopyUI-" + DateTime.Now.ToString ("yyyyMMdd-HHmmss") + ".txt"
        };
        if (dlg.ShowDialog (this) == DialogResult.OK) {
          try { File.WriteAllText (dlg.FileName, _box.Text); }
          catch (Exception ex) { MessageBox.Show (this, ex.Message, "RoboCopyUI"); }
        }
      };
      // Resetting _shown to -1 makes the next Tick redraw even when the other source has the same
      // length.
      _diag.CheckedChanged += (_, _) => { _shown = -1; Tick (); };
      foreach ((var b, var key) in new [] { (copy, "copy"), (save, "save") }) {
        b.Image = Assets.Get (key, Assets.Dpi (this, 18));
        b.TextImageRelation = TextImageRelation.ImageBeforeText;
        b.ImageAlign = ContentAlignment.MiddleLeft;
      }
      bar.Controls.AddRange (new Control[] { copy, save, _diag });
      // The buttons are AutoSize with localized captions, so their positions are recomputed from
      // the actual widths on every layout.
      bar.Layout += (_, _) => {
        save.Left = copy.Right + 8;
        _diag.Left = save.Right + 20;
        _diag.Size = _diag.GetPreferredSize (Size.Empty);
        _diag.Top = (bar.Height - _diag.Height) / 2;
      };

      _box.Multiline = true;
      _box.ReadOnly = true;
      _box.ScrollBars = ScrollBars.Both;
      _box.WordWrap = false;
      _box.Dock = DockStyle.Fill;
      _box.Font = new Font ("Consolas", 9.5f);
      _box.BorderStyle = BorderStyle.None;

      Controls.Add (_box);
      Controls.Add (bar);
      _t.Tick += (_, _) => Tick ();
      // The first Tick runs before the timer starts, so the text is visible as soon as the window
      // opens.
      Load += (_, _) => { p.Apply (this); Tick (); _t.Start (); };
      FormClosed += (_, _) => _t.Stop ();
      KeyPreview = true;
      KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close (); };
    }

    private void Tick () {
      // хвост показываем, только если пользователь не скроллит вверх
      string txt = _diag.Checked ? ExplorerHook.DebugText : _job.LogText;
      // Only the text length is compared, so a change that keeps the length the same is not shown
      // until the length next differs.
      if (txt.Length == _shown) return;
      // The view is at the end when the last character lies within the client area. Windows
      // gives positions within the view, so the first character lies the scroll offset above it;
      // Mono adds the offset instead: either way that distance is the offset.
      int top = _box.GetPositionFromCharIndex (0).Y;
      bool atEnd = _box.GetPositionFromCharIndex (Math.Max (0, _box.TextLength - 1)).Y - top - Math.Abs (top) < _box.ClientSize.Height;
      // Assigning Text returns the view to the start, so while the user is scrolled up the text
      // waits for the end to come back into view; a forced redraw (_shown = -1) still happens.
      if (!atEnd && _shown >= 0) return;
      _shown = txt.Length;
      _box.Text = txt;
      if (atEnd) { _box.SelectionStart = _box.TextLength; _box.ScrollToCaret (); }
    }
  }
}
