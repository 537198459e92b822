/*
 * Runs the main window of a queue that executes copy, move and delete jobs, fed by drag and drop,
 * an Explorer hook and a named pipe that delivers JSON requests. Incoming requests collect in
 * _incoming, and a 700 ms debounce timer flushes them as one batch through FlushIncoming into
 * Enqueue or EnqueueDelete. Those add a RoboJob to _jobs with a matching list row and then start
 * Pump. Pump drives two independent lanes, copy/move and delete, each running its queued jobs in
 * order and recording the running job in _active or _activeDel. A 200 ms UI timer polls the
 * running jobs and redraws the rows, progress bar, status text and speed graph, and closing the
 * window only hides it to the tray until an exit is requested.
 */
using Microsoft.Win32;
using System.Drawing;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RoboCopyUI;

public class MainForm : Form
{
    /// <summary>
    /// Win32 WM_SETICON: wParam 1 sets the large window icon and 0 the small one, as used in the
    /// HandleCreated handler.
    /// </summary>
    const int WM_SETICON = 0x80;
    /// <summary>
    /// Base pixel size for toolbar icons before Assets.Dpi scales them; the theme and about icons
    /// use two pixels more.
    /// </summary>
    const int ThemeIconPx = 18;

    /// <summary>
    /// Loaded once here and passed to the hook, every job and the settings dialog; changes are
    /// persisted with _s.Save.
    /// </summary>
    readonly Settings _s = Settings.Load();
    /// <summary>
    /// Jobs in queue order; each also has exactly one row in _list whose Tag points back to it, and
    /// ClearDone trims both collections together.
    /// </summary>
    readonly List<RoboJob> _jobs = new();
    /// <summary>
    /// A request received before the window is initialized; InitOnce adds it to _incoming and
    /// starts the debounce timer.
    /// </summary>
    public JobRequest? PendingRequest;
    ExplorerHook? _hook;
    readonly JobList _list = new();
    readonly SmoothProgress _bar = new();
    readonly Label _status = new(), _file = new();
    readonly Button _bPause = new(), _bCancel = new(), _bClear = new(), _bSettings = new(), _bLog = new(), _bTheme = new(), _bAbout = new();
    readonly Label _ver = new();
    readonly SpeedGraph _graph = new();
    readonly Panel _top = new(), _bottom = new();
    readonly NotifyIcon _tray = new();
    ToolStripItem? _tmShow, _tmExit;
    readonly ToolTip _tip = new();
    /// <summary>
    /// Drives RefreshView five times a second once InitOnce starts it.
    /// </summary>
    readonly System.Windows.Forms.Timer _ui = new() { Interval = 200 };
    /// <summary>
    /// Debounce: each new request restarts it, so requests arriving less than 700 ms apart are
    /// flushed together as one batch.
    /// </summary>
    readonly System.Windows.Forms.Timer _coalesce = new() { Interval = 700 };
    /// <summary>
    /// Requests waiting for the debounce timer; they are added from DragDrop, from the pipe through
    /// BeginInvoke and from InitOnce, all on the UI thread.
    /// </summary>
    readonly List<JobRequest> _incoming = new();
    Palette _p = Palette.Light();
    /// <summary>
    /// Set only by the tray Exit item or an "exit" pipe request; while false, FormClosing hides the
    /// window instead of closing it.
    /// </summary>
    bool _reallyClose;
    /// <summary>
    /// Last byte count and sample time of each running job, keyed by job Id, from which RefreshView
    /// derives the per-row speed.
    /// </summary>
    readonly Dictionary<Guid, (long bytes, DateTime t)> _speed = new();
    (long bytes, DateTime t)? _graphPrev;
    /// <summary>
    /// Job currently run by the copy/move lane of PumpLane, or null when that lane is idle.
    /// </summary>
    RoboJob? _active;
    /// <summary>
    /// Job currently run by the deletion lane, or null when that lane is idle.
    /// </summary>
    RoboJob? _activeDel;
    /// <summary>
    /// Job shown in the progress area; the copy/move job takes precedence when both lanes are
    /// running.
    /// </summary>
    RoboJob? Busy => _active ?? _activeDel;
    /// <summary>
    /// Public flags read by SetVisibleCore and InitOnce: StartInTray keeps the first show hidden,
    /// and AfterCrash adds a warning balloon during initialization.
    /// </summary>
    public bool StartInTray, AfterCrash;
    /// <summary>
    /// Becomes true on the first ordinary show or in ShowMe; until then SetVisibleCore may suppress
    /// showing.
    /// </summary>
    bool _allowVisible;

    /// <summary>
    /// Builds the control tree and wires events and the RoboJob dialog callbacks; work that needs a
    /// window handle or running timers waits for InitOnce.
    /// </summary>
    public MainForm()
    {
        Text = L.T("RoboCopyUI — очередь копирования (robocopy /MT)");
        Width = 1040; Height = 560; MinimumSize = new(780, 420);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = AppIcon();
        AllowDrop = true;
        Font = new Font("Segoe UI", 9.5f);

        _list.Dock = DockStyle.Fill;
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        _list.DoubleClick += (_, _) => OpenLog();

        KeyPreview = true;
        // KeyPreview lets the form see Esc before the focused control does; EmergencyCancel
        // targets the running job even when a different row is selected.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) { EmergencyCancel(); e.Handled = true; }
        };

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, WrapContents = true,
            Padding = new Padding(8, 8, 8, 4)
        };
        Btn(_bPause, L.T("Пауза"), (_, _) => TogglePause());
        Btn(_bCancel, L.T("Отменить"), (_, _) => Selected()?.Cancel());
        Btn(_bClear, L.T("Убрать завершённые"), (_, _) => ClearDone());
        Btn(_bLog, L.T("Лог"), (_, _) => OpenLog());
        Btn(_bSettings, L.T("Настройки"), (_, _) => OpenSettings());
        // Stores an explicit theme opposite to the palette now shown (1 light, 2 dark), which also
        // leaves the follow-system mode 0.
        Btn(_bTheme, "", (_, _) => { _s.Theme = _p.Dark ? 1 : 2; _s.Save(); ApplyTheme(); });
        _bTheme.AutoSize = false;
        _bTheme.Padding = Padding.Empty;
        _bTheme.ImageAlign = System.Drawing.ContentAlignment.MiddleCenter;
        _bTheme.TextImageRelation = TextImageRelation.Overlay;
        // Keeps the theme button square and as tall as the Settings button whenever that height
        // changes with font or DPI.
        _bSettings.SizeChanged += (_, _) => _bTheme.Size = new Size(_bSettings.Height, _bSettings.Height);
        bar.Controls.AddRange([_bPause, _bCancel, _bClear, _bLog, _bSettings, _bTheme]);

        var right = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, FlowDirection = FlowDirection.TopDown,
            AutoSize = true, WrapContents = false, Padding = new Padding(0, 8, 8, 2)
        };

        // Кнопка «О программе» — над меткой версии
        Btn(_bAbout, "", (_, _) => ShowAbout());
        _bAbout.AutoSize = false;
        _bAbout.Padding = Padding.Empty;
        _bAbout.Margin = new Padding(4, 0, 4, 0);
        _bAbout.ImageAlign = ContentAlignment.MiddleCenter;
        _bAbout.TextImageRelation = TextImageRelation.Overlay;
        _ver.AutoSize = false;
        _ver.Height = 15;
        _ver.TextAlign = ContentAlignment.TopCenter;
        _ver.Tag = "muted";
        _ver.Margin = new Padding(0, 1, 0, 0);
        _ver.Font = new Font(Font.FontFamily, 7.5f);
        _ver.Text = $"v{AboutForm.Version}";
        _ver.Cursor = Cursors.Hand;
        _ver.Click += (_, _) => ShowAbout();
        _ver.Margin = Padding.Empty;

        // Sizes the about button the same way and makes the version label 8 px wider than the
        // button height.
        _bSettings.SizeChanged += (_, _) =>
        {
            int h = _bSettings.Height;
            _bAbout.Size = new Size(h, h);
            _ver.Width = h + 8;
        };
        right.Controls.Add(_bAbout);
        right.Controls.Add(_ver);
        _top.Dock = DockStyle.Top; _top.AutoSize = true;
        _top.Controls.Add(bar);
        _top.Controls.Add(right);

        // Raises the top panel's minimum height to the right column's preferred height, so the
        // column is not cut off when the wrapping button bar needs fewer rows.
        void UpdateTopSize()
        {
            int h = right.PreferredSize.Height;
            if (_top.MinimumSize.Height != h) _top.MinimumSize = new Size(0, h);
        }

        right.SizeChanged += (_, _) => UpdateTopSize();
        _ver.SizeChanged += (_, _) => UpdateTopSize();
        _bAbout.SizeChanged += (_, _) => UpdateTopSize();
        UpdateTopSize();

        // Bottom area: fixed rows of 20, 22 and 20 px for current file, progress bar and status
        // line, while the speed graph takes the remaining height.
        var progress = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(10, 6, 10, 8)
        };
        progress.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
        progress.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        progress.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
        progress.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _file.Dock = DockStyle.Fill; _file.AutoEllipsis = true;
        _file.Tag = "muted";
        _bar.Dock = DockStyle.Fill; _bar.Margin = new Padding(0, 3, 0, 3);
        _status.Dock = DockStyle.Fill;
        _status.Text = L.T("Перетащи файлы/папки в окно, Ctrl+V или drag&drop в Проводнике, или контекстное меню.");
        _graph.Dock = DockStyle.Fill;
        _graph.Margin = new Padding(0, 4, 0, 0);
        progress.Controls.Add(_file, 0, 0);
        progress.Controls.Add(_bar, 0, 1);
        progress.Controls.Add(_status, 0, 2);
        progress.Controls.Add(_graph, 0, 3);
        _bottom.Dock = DockStyle.Bottom; _bottom.Height = 190;
        _bottom.Controls.Add(progress);

        // The fill-docked list is brought to front so the top and bottom panels are laid out first
        // and the list takes the space left between them.
        Controls.Add(_list);
        Controls.Add(_top);
        Controls.Add(_bottom);
        _list.BringToFront();

        // The tray icon is visible from the start, even when the window starts hidden; its double
        // click and Show item both go through ShowMe.
        _tray.Icon = Assets.AppIcon(SystemInformation.SmallIconSize.Width);
        _tray.Text = "RoboCopyUI";
        _tray.Visible = true;
        _tray.DoubleClick += (_, _) => ShowMe();
        var tm = new ContextMenuStrip();
        _tmShow = tm.Items.Add(L.T("Показать"), null, (_, _) => ShowMe());
        _tmExit = tm.Items.Add(L.T("Выход"), null, (_, _) => { _reallyClose = true; Close(); });
        _tray.ContextMenuStrip = tm;

        DragEnter += (_, e) =>
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                // Shift (4) moves and Ctrl (8) copies, as in Explorer; Ctrl wins when both are held.
                e.Effect = (e.KeyState & 12) == 4 ? DragDropEffects.Move : DragDropEffects.Copy;
        };
        // A drop becomes a request without a destination, so FlushIncoming later asks for the
        // target folder; the effect chosen in DragEnter decides between copy and move.
        DragDrop += (_, e) =>
        {
            var items = ((string[])e.Data.GetData(DataFormats.FileDrop)).ToList();
            _incoming.Add(new JobRequest { Mode = e.Effect == DragDropEffects.Move ? "move" : "copy", Items = items });
            _coalesce.Stop(); _coalesce.Start();
        };

        _ui.Tick += (_, _) => RefreshView();
        _coalesce.Tick += (_, _) => { _coalesce.Stop(); FlushIncoming(); };

        // Sets explicit 48 px and 16 px window icons once the handle exists; any failure is
        // swallowed and the default icon stays.
        HandleCreated += (_, _) =>
        {
            try
            {
                SendMessage(Handle, WM_SETICON, (nint)1, Assets.AppIcon(48).Handle);
                SendMessage(Handle, WM_SETICON, IntPtr.Zero, Assets.AppIcon(16).Handle);
            }
            catch { }
        };

        // Load fires only when the window is actually shown; when starting in the tray,
        // SetVisibleCore calls InitOnce instead.
        Load += (_, _) => InitOnce();

        // Jobs may call this from any thread: the dialog is posted to the UI thread with
        // BeginInvoke, and the job awaits the returned task, which yields the password, or null on
        // Cancel or on any exception.
        RoboJob.AskPassword = (archive, retry) =>
        {
            var tcs = new TaskCompletionSource<string?>();
            BeginInvoke(() =>
            {
                try
                {
                    using var dlg = new PasswordForm(archive, retry) { Icon = Icon };
                    tcs.TrySetResult(dlg.ShowDialog(this) == DialogResult.OK ? dlg.Password : null);
                }
                catch { tcs.TrySetResult(null); }
            });
            return tcs.Task;
        };

        // Works like AskPassword but shows the window first; a registration on the job's
        // cancellation token closes the dialog if the job is cancelled meanwhile, and the dialog's
        // Choice at that moment is returned. Any exception yields Cancel.
        RoboJob.AskOverwrite = (job, conflicts) =>
        {
            var tcs = new TaskCompletionSource<OverwriteChoice>();
            BeginInvoke(() =>
            {
                try
                {
                    ShowMe();
                    using var dlg = new ConflictForm(job, conflicts, _p) { Icon = Icon };
                    using var reg = job.Token.Register(() =>
                    {
                        try { dlg.BeginInvoke(() => { if (!dlg.IsDisposed) dlg.Close(); }); }
                        catch { }
                    });
                    dlg.ShowDialog(this);
                    tcs.TrySetResult(dlg.Choice);
                }
                catch { tcs.TrySetResult(OverwriteChoice.Cancel); }
            });
            return tcs.Task;
        };

        // Reapplies the theme only in follow-system mode 0; BeginInvoke keeps the work on the UI
        // thread because SystemEvents may raise this on another thread.
        SystemEvents.UserPreferenceChanged += (_, _) =>
        {
            if (_s.Theme == 0) BeginInvoke(ApplyTheme);
        };
        // Type.GetType finds Mono.Runtime only under Mono, so the DPI handler is attached only on
        // other runtimes.
        if (Type.GetType("Mono.Runtime") == null) HookDpiChanged();

        // On a real close the tray icon is removed and the Explorer hook disposed; otherwise the
        // close is cancelled and the window hidden, with a balloon only while a job is running.
        FormClosing += (_, e) =>
        {
            if (_reallyClose)
            {
                _tray.Visible = false;
                _hook?.Dispose();
                return;
            }
            e.Cancel = true;
            Hide();
            if (Busy != null)
                _tray.ShowBalloonTip(1500, "RoboCopyUI",
                    L.T("Работает в фоне. Двойной клик по иконке — показать."), ToolTipIcon.Info);
        };
    }

    /// <summary>
    /// With StartInTray, only the first show is suppressed, but the handle is still created so that
    /// BeginInvoke from the pipe, hook and job callbacks works, and InitOnce runs because Load will
    /// not fire. Later shows go through once ShowMe sets _allowVisible.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (value && !_allowVisible)
        {
            if (!StartInTray) _allowVisible = true;
            else
            {
                value = false;
                if (!IsHandleCreated) CreateHandle();
                // Mono ticks timers only once the main form has loaded, which its OnCreateControl does.
                if (Type.GetType("Mono.Runtime") != null) OnCreateControl();
                InitOnce();
            }
        }
        base.SetVisibleCore(value);
    }

    bool _inited;
    /// <summary>
    /// Reached from both Load and SetVisibleCore; the flag makes whichever comes first do the work
    /// and the other return immediately.
    /// </summary>
    void InitOnce()
    {
        if (_inited) return;
        _inited = true;
        Settings.RemoveLegacyLogs();
        ApplyTheme();
        StartPipe();
        _ui.Start();
        ApplySettings();
        // A request passed in before startup goes through the same debounce path as pipe requests.
        if (PendingRequest != null) { _incoming.Add(PendingRequest); _coalesce.Start(); }
        UpdateButtons();
        FirstRunIntegration();
        if (Program.Instance.Length == 0) BootCheckResult.ReportPendingAsync(this, _p);
        if (AfterCrash)
            _tray.ShowBalloonTip(5000, "RoboCopyUI",
                L.T("RoboCopyUI перезапущен после сбоя. Диагностика — в окне «Лог»."), ToolTipIcon.Warning);
    }

    /// <summary>
    /// The dialog edits _s directly, so AutoStart and AdminNoPrompt are captured first: an
    /// AutoStart change makes ApplySettings sync it as a user action, and an AdminNoPrompt change
    /// starts ApplyAdminMode without awaiting it.
    /// </summary>
    void OpenSettings()
    {
        using var dlg = new SettingsForm(_s, _p) { Icon = Icon };
        dlg.LanguageChanged += Relabel;
        bool anyOld = _s.AutoStart, adminOld = _s.AdminNoPrompt;
        dlg.ShowDialog(this);
        ApplySettings(fromUser: anyOld != _s.AutoStart);
        if (adminOld != _s.AdminNoPrompt) _ = ApplyAdminMode();
    }

    /// <summary>
    /// SetNoPrompt runs on the thread pool; the code after the await continues on the UI thread
    /// because callers start it from UI code.
    /// </summary>
    async Task ApplyAdminMode()
    {
        bool on = _s.AdminNoPrompt;
        string? err = await Task.Run(() => Elevated.SetNoPrompt(on, ExplorerHook.Dbg));
        if (err == null)
        {
            _tray.ShowBalloonTip(3000, "RoboCopyUI",
                on ? L.T("Права администратора без запросов UAC включены.")
                   : L.T("Права администратора без запросов UAC выключены."), ToolTipIcon.Info);
            return;
        }
        // не вышло — убрать флаг, чтобы интерфейс честно отражал состояние системы
        if (on) { _s.AdminNoPrompt = false; _s.Save(); }
        ShowMe();
        MessageBox.Show(this,
            (on ? L.T("Не удалось включить права администратора без запросов UAC:")
                : L.T("Не удалось удалить задачу «RoboCopyUI Admin»:")) + "\n\n" + err,
            "RoboCopyUI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Reassigns every caption set in the constructor, including tray items and tooltips; the idle
    /// hint replaces the status text only when nothing is running and the queue is empty.
    /// </summary>
    public void Relabel()
    {
        _bPause.Text = L.T("Пауза"); _bCancel.Text = L.T("Отменить");
        _bClear.Text = L.T("Убрать завершённые"); _bLog.Text = L.T("Лог");
        _bSettings.Text = L.T("Настройки");
        if (_tmShow != null) _tmShow.Text = L.T("Показать");
        if (_tmExit != null) _tmExit.Text = L.T("Выход");
        _tip.SetToolTip(_bTheme, _p.Dark ? L.T("Ночная тема включена — переключить на дневную")
                                        : L.T("Дневная тема включена — переключить на ночную"));
        _list.Relabel();
        if (Busy == null && _jobs.Count == 0)
            _status.Text = L.T("Перетащи файлы/папки в окно, Ctrl+V или drag&drop в Проводнике, или контекстное меню.");
        RefreshView();
        _list.Invalidate();
        _graph.Invalidate();
    }

    // Mono's Windows Forms has no DpiChanged and fails any method that names it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void HookDpiChanged() => DpiChanged += (_, _) => ApplyTheme();

    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    static Icon AppIcon() => Assets.AppIcon();

    /// <summary>
    /// Theme 2 means dark, 0 follows the system, and any other value means light. Icons are
    /// refetched at the current DPI and buttons resized before the palette is applied to the whole
    /// control tree and everything is repainted.
    /// </summary>
    void ApplyTheme()
    {
        bool dark = _s.Theme == 2 || (_s.Theme == 0 && Palette.SystemIsDark());
        _p = dark ? Palette.DarkP() : Palette.Light();

        int sz = Assets.Dpi(this, ThemeIconPx);
        _bTheme.Image = Assets.Get(dark ? "night" : "day", Assets.Dpi(this, ThemeIconPx + 2));
        _bTheme.Size = new Size(_bSettings.Height, _bSettings.Height);
        _bAbout.Image = Assets.Get("help", Assets.Dpi(this, ThemeIconPx + 2));
        _bAbout.Size = new Size(_bSettings.Height, _bSettings.Height);
        _ver.Width = _bSettings.Height + 8;
        _tip.SetToolTip(_bAbout, L.T("О программе"));
        _tip.SetToolTip(_ver, L.T("О программе"));

        _tip.SetToolTip(_bTheme, dark ? L.T("Ночная тема включена — переключить на дневную")
                                      : L.T("Дневная тема включена — переключить на ночную"));
        _bSettings.Image = Assets.Get("settings", sz);
        _bLog.Image = Assets.Get("log", sz);
        _bClear.Image = Assets.Get("done", sz);
        _bCancel.Image = Assets.Get("cancel", sz);
        _bPause.Image = Assets.Get("pause", sz);

        _p.Apply(this);
        _top.BackColor = _p.Bg;
        _bottom.BackColor = _p.Bg;
        Invalidate(true);
    }

    /// <summary>
    /// Creates the Explorer hook when any of the three hook options is on and Program.NoHooks is
    /// false; an existing hook is kept rather than recreated. Every hook callback is marshalled to
    /// the UI thread with BeginInvoke, and turning all three options off disposes the hook.
    /// </summary>
    void ApplySettings(bool fromUser = false)
    {
        if (!Program.NoHooks && (_s.HookPaste || _s.HookDragDrop || _s.HookDelete))
        {
            _hook ??= new ExplorerHook(_s,
                (items, dest, move) => BeginInvoke(() => Enqueue(items, dest, move)))
            {
                _notify = msg => BeginInvoke(() => _tray.ShowBalloonTip(3000, "RoboCopyUI", msg, ToolTipIcon.Warning)),
                _delete = (items, perm) => BeginInvoke(() => EnqueueDelete(items, perm)),
                _paste = (items, dest, move) => BeginInvoke(() => Enqueue(items, dest, move, fromPaste: true))
            };
        }
        else { _hook?.Dispose(); _hook = null; }
        // fromUser is true only when the settings dialog changed AutoStart; the sync runs on the
        // thread pool.
        if (Program.Instance.Length == 0) Task.Run(() => AutoStartTask.Sync(_s.AutoStart, fromUser));
        if (Program.Instance.Length == 0) BootCheck.SyncMenu(_s.DriveCheckMenu);
        ApplyTheme();
    }

    /// <summary>
    /// Shared button style: auto-size, hand cursor and image left of the text; the theme and about
    /// buttons override size and layout afterwards.
    /// </summary>
    static void Btn(Button b, string text, EventHandler h)
    {
        b.Text = text; b.AutoSize = true; b.Padding = new Padding(6, 3, 6, 3);
        b.Margin = new Padding(0, 0, 6, 4); b.Cursor = Cursors.Hand;
        b.Click += h;
        b.TextImageRelation = TextImageRelation.ImageBeforeText;
        b.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        b.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
    }

    /// <summary>
    /// Called on every initialization from InitOnce and only calls ShellIntegration.Uninstall.
    /// </summary>
    void FirstRunIntegration()
    {
        ShellIntegration.Uninstall();
    }

    /// <summary>
    /// _allowVisible is set before Show so that SetVisibleCore lets it through; the window is then
    /// restored from minimized and activated.
    /// </summary>
    void ShowMe()
    {
        _allowVisible = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    void ShowAbout()
    {
        using var dlg = new AboutForm(_p) { Icon = Icon };
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Endless server loop on the thread pool: one pipe instance at a time, limited to the current
    /// user, reading until the client closes its end and then deserializing the UTF-8 JSON into a
    /// JobRequest. Any error, including bad JSON, drops that request, and the loop retries after
    /// 300 ms.
    /// </summary>
    void StartPipe() => Task.Run(async () =>
    {
        while (true)
        {
            try
            {
                using var s = new NamedPipeServerStream(Program.PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await s.WaitForConnectionAsync();
                using var ms = new MemoryStream();
                await s.CopyToAsync(ms);
                var req = JsonSerializer.Deserialize<JobRequest>(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
                // Control modes act immediately: show, exit, admin-mode (Dest "on" enables) and
                // diag (writes the hook's debug text to the path in Dest); every other request
                // joins the debounced queue.
                if (req != null) BeginInvoke(() =>
                {
                    if (req.Mode == "show") { ShowMe(); return; }
                    if (req.Mode == "exit") { _reallyClose = true; Close(); return; }
                    if (req.Mode == "admin-mode")
                    {
                        _s.AdminNoPrompt = req.Dest == "on"; _s.Save();
                        _ = ApplyAdminMode();
                        return;
                    }
                    if (req.Mode == "diag")
                    {
                        try { if (req.Dest != null) File.WriteAllText(req.Dest, ExplorerHook.DebugText); } catch { }
                        return;
                    }
                    _incoming.Add(req); _coalesce.Stop(); _coalesce.Start();
                });
            }
            catch { await Task.Delay(300); }
        }
    });

    /// <summary>
    /// Handles a batch in four passes: pastes, deletions, requests with an explicit destination,
    /// and then copy or move requests without one. The last kind are merged per mode, duplicates
    /// removed ignoring case, and a single folder picker opens per mode, so dropping A and B and
    /// then A again within 700 ms gives one picker for [A, B].
    /// </summary>
    void FlushIncoming()
    {
        if (_incoming.Count == 0) return;
        var batch = _incoming.ToList(); _incoming.Clear();

        foreach (var r in batch.Where(b => b.Mode == "paste"))
        {
            // An empty paste only reports that the clipboard holds no files; a paste without a
            // destination is dropped.
            if (r.Items.Count == 0)
            {
                ShowMe();
                MessageBox.Show(this, L.T("В буфере обмена нет файлов. Сначала Ctrl+C в Проводнике."), "RoboCopyUI");
            }
            else if (!string.IsNullOrEmpty(r.Dest)) Enqueue(r.Items, r.Dest, r.Mode == "move" || IsMoveInClipboard(), fromPaste: true);
        }

        // Relative paths are resolved against the process's current directory; a path that cannot
        // be resolved is passed on unchanged.
        foreach (var r in batch.Where(b => b.Mode is "delete" or "delete-permanent"))
            EnqueueDelete(r.Items.Select(i =>
            {
                try { return Path.IsPathFullyQualified(i) ? i : Path.GetFullPath(i); }
                catch { return i; }
            }).ToList(), r.Mode == "delete-permanent");

        // Any remaining mode with a destination is queued directly and moves only for "move".
        foreach (var r in batch.Where(b => b.Mode is not ("paste" or "delete" or "delete-permanent") && !string.IsNullOrEmpty(b.Dest)))
            Enqueue(r.Items, r.Dest!, r.Mode == "move");

        foreach (var mode in new[] { "copy", "move" })
        {
            var items = batch.Where(b => b.Mode == mode && string.IsNullOrEmpty(b.Dest))
                .SelectMany(b => b.Items).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (items.Count == 0) continue;
            ShowMe();
            string? dest = PickFolder(mode == "move" ? L.T("Переместить в папку:") : L.T("Копировать в папку:"),
                Path.GetDirectoryName(items[0]));
            if (dest != null) Enqueue(items, dest, mode == "move");
        }
    }

    /// <summary>
    /// Reads Explorer's "Preferred DropEffect" clipboard value as a 32-bit integer with copy bit 1
    /// and move bit 2; it counts as a move only when move is set and copy is clear, so 2 gives
    /// true, while 1, 3 or a missing value gives false.
    /// </summary>
    static bool IsMoveInClipboard()
    {
        try
        {
            var ms = Clipboard.GetDataObject()?.GetData("Preferred DropEffect") as MemoryStream;
            if (ms != null)
            {
                byte[] b = new byte[4]; ms.Read(b, 0, 4);
                int fx = BitConverter.ToInt32(b, 0);
                return (fx & 2) != 0 && (fx & 1) == 0;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Starts in the given folder only if it still exists; returns null when the dialog is
    /// cancelled.
    /// </summary>
    string? PickFolder(string title, string? start)
    {
        using var dlg = new FolderBrowserDialog { Description = title, UseDescriptionForTitle = true, ShowNewFolderButton = true };
        if (start != null && Directory.Exists(start)) dlg.InitialDirectory = start;
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : null;
    }

    /// <summary>
    /// Keeps only items that exist or lie inside an archive and returns silently if none remain. It
    /// then refuses folder nesting and duplicates before adding the job and its row, showing the
    /// window and starting Pump.
    /// </summary>
    void Enqueue(List<string> items, string dest, bool move, bool fromPaste = false)
    {
        items = items.Where(i => File.Exists(FastDelete.Wide(i)) || Directory.Exists(i) || Archive.IsInside(i)).ToList();
        if (items.Count == 0) return;
        foreach (var src in items.Where(Directory.Exists))
        {
            // Trailing backslashes are trimmed before comparing, so source C:\A blocks
            // destinations C:\A and C:\A\B (the next character is a backslash) but not C:\AB.
            var s = src.TrimEnd('\\'); var d = dest.TrimEnd('\\');
            if (d.StartsWith(s, StringComparison.OrdinalIgnoreCase) &&
                (d.Length == s.Length || d[s.Length] == '\\'))
            {
                MessageBox.Show(this, L.F(L.T("Нельзя копировать папку внутрь самой себя:\n{0}"), src), "RoboCopyUI");
                return;
            }
        }

        // A duplicate is an unfinished non-delete job with the same move flag, the same
        // destination and the same item set, all compared ignoring case. For example, a queued
        // move of [C:\a, C:\b] to D:\x blocks a move of [c:\B, c:\A] to d:\X, but not a copy or a
        // move with an extra item.
        var dup = _jobs.FirstOrDefault(j => !j.Delete && j.State is JobState.Queued or JobState.Scanning or JobState.Waiting or JobState.Running or JobState.Paused or JobState.Verifying
            && j.Move == move && string.Equals(j.Dest, dest, StringComparison.OrdinalIgnoreCase)
            && j.Items.Count == items.Count
            && !j.Items.Except(items, StringComparer.OrdinalIgnoreCase).Any());
        if (dup != null)
        {
            ShowMe();
            _tray.ShowBalloonTip(3000, "RoboCopyUI", L.T("Такое задание уже в очереди — повтор не добавлен."), ToolTipIcon.Info);
            _status.Text = L.T("Такое задание уже в очереди — повтор не добавлен.");
            return;
        }

        // With AutoClearHistory on, finished, failed and cancelled rows are removed before the new
        // row is added.
        if (_s.AutoClearHistory) ClearDone();
        var job = new RoboJob(items, dest, move, _s) { FromPaste = fromPaste };
        _jobs.Add(job);
        var it = new ListViewItem(new[] { job.Title, "", "", "", "", "" })
        {
            Tag = job, ToolTipText = string.Join("\n", items) + "\n→ " + job.DestDisplay
        };
        _list.Items.Add(it);
        try { it.EnsureVisible(); } catch { }
        ShowMe();
        // Fire-and-forget: if the lane is already running, Pump returns at once and that lane's
        // loop picks up this job after the current one.
        _ = Pump();
    }

    /// <summary>
    /// Keeps only existing items, then removes items FastDelete.Refuse gives a reason for and asks
    /// about items in protected folders when not elevated. Permanent deletion needs one more
    /// confirmation before the job is queued on the deletion lane.
    /// </summary>
    void EnqueueDelete(List<string> items, bool permanent)
    {
        items = items.Where(i => Directory.Exists(i) || File.Exists(i) || File.Exists(FastDelete.Wide(i))).ToList();
        if (items.Count == 0) return;
        // The DeleteKeyPermanent setting turns every deletion into a permanent one.
        permanent |= _s.DeleteKeyPermanent;
        var refused = items.Select(i => (path: i, why: FastDelete.Refuse(i))).Where(x => x.why != null).ToList();
        if (refused.Count > 0)
        {
            ShowMe();
            MessageBox.Show(this, L.T("Эти объекты RoboCopyUI не удаляет:") + "\n\n" +
                string.Join("\n", refused.Select(r => r.path + " — " + r.why)),
                L.T("RoboCopyUI — удаление"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            items = items.Except(refused.Select(r => r.path)).ToList();
            if (items.Count == 0) return;
        }
        var protect = items.Where(FastDelete.IsInsideProtected).ToList();
        bool elevateThis = false;
        if (protect.Count > 0 && !Elevated.IsAdmin)
        {
            ShowMe();
            string list = string.Join("\n", protect.Take(5).Select(p => "  • " + Path.GetFileName(p.TrimEnd('\\'))));
            // Lists at most five names, so eight protected items give five bullets plus a line
            // saying three more.
            if (protect.Count > 5) list += L.F(L.T("\n  … и ещё {0}"), protect.Count - 5);
            string q = L.F(permanent
                ? L.T("Следующие объекты находятся в системной папке (Program Files и т.п.).\n" +
                      "Для удаления потребуются права администратора.\n\n{0}\n\nПродолжить?")
                : L.T("Следующие объекты находятся в системной папке (Program Files и т.п.).\n" +
                      "Отправка в Корзину потребует прав администратора.\n\n{0}\n\nПродолжить?"), list);
            // No is the default button; answering anything but Yes removes the protected items and
            // continues with the rest.
            if (MessageBox.Show(this, q, L.T("RoboCopyUI — удаление"), MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                items = items.Except(protect).ToList();
                if (items.Count == 0) return;
            }
            else elevateThis = true;
        }
        // elevateThis is used only here: after agreeing to the protected-folder question, the
        // separate permanent-delete confirmation is skipped.
        if (permanent && _s.ConfirmPermanentDelete && !elevateThis)
        {
            ShowMe();
            string what = items.Count == 1 ? "«" + Path.GetFileName(items[0].TrimEnd('\\')) + "»"
                                          : L.F(L.T("{0} объектов"), items.Count);
            if (MessageBox.Show(this,
                    L.F(L.T("Удалить {0} БЕЗВОЗВРАТНО, минуя корзину?"), what),
                    L.T("RoboCopyUI — удаление"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
        }
        if (_s.AutoClearHistory) ClearDone();
        // Delete jobs carry an empty destination and move false; the Delete flag routes them to
        // the deletion lane.
        var job = new RoboJob(items, "", false, _s) { Delete = true, Permanent = permanent };
        _jobs.Add(job);
        var it = new ListViewItem(new[] { job.Title, "", "", "", "", "" })
        {
            Tag = job, ToolTipText = string.Join("\n", items)
        };
        _list.Items.Add(it);
        // Only permanent deletions bring the window up; recycle-bin deletions run without showing
        // it.
        if (permanent) ShowMe();
        _ = Pump();
    }

    /// <summary>
    /// Starts both lanes; a lane that is already running returns immediately, so calling Pump after
    /// every enqueue never runs two jobs in one lane.
    /// </summary>
    Task Pump() => Task.WhenAll(PumpLane(false), PumpLane(true));

    /// <summary>
    /// Each lane runs its queued jobs one at a time in list order and rescans _jobs after every
    /// job, so jobs added meanwhile are picked up. Because Pump is started on the UI thread, the
    /// awaits resume there, so the lane fields and the list change only on that thread.
    /// </summary>
    async Task PumpLane(bool del)
    {
        if ((del ? _activeDel : _active) != null) return;
        var ran = new List<RoboJob>();
        while (true)
        {
            var next = _jobs.FirstOrDefault(j => j.State == JobState.Queued && j.Delete == del);
            if (next == null) break;
            if (del) _activeDel = next; else _active = next;
            ran.Add(next);
            await next.RunAsync();
            if (del) _activeDel = null; else _active = null;
            if (_s.ShowBalloon)
                _tray.ShowBalloonTip(2000, next.State == JobState.Done ? L.T("Готово") : L.T("Задание завершено: ") + StateText(next.State),
                    next.Title, next.State == JobState.Done ? ToolTipIcon.Info : ToolTipIcon.Warning);
        }
        if (ran.Count == 0) return;
        RefreshView();

        // The window is hidden only when both lanes are idle, nothing is queued and every job this
        // loop ran ended Done or Cancelled; one failed job keeps the window open.
        if (Busy != null || _jobs.Any(j => j.State == JobState.Queued)) return;
        if (_s.CloseWhenDone && ran.Count > 0 && ran.All(j => j.State is JobState.Done or JobState.Cancelled))
            HideWhenIdle();
    }

    /// <summary>
    /// One-shot 1.5 s timer that rechecks everything at that moment and keeps the window if it was
    /// hidden, work restarted, or a dialog owned by the form is open.
    /// </summary>
    void HideWhenIdle()
    {
        var t = new System.Windows.Forms.Timer { Interval = 1500 };
        t.Tick += (_, _) =>
        {
            t.Stop(); t.Dispose();
            if (!Visible || Busy != null || _jobs.Any(j => j.State == JobState.Queued)
                || OwnedForms.Any(f => f.Visible)) return;
            Hide();
        };
        t.Start();
    }

    /// <summary>
    /// Polls the running jobs, then refreshes the columns of every row (2 progress, 3 files, 4
    /// speed, 5 time) and the bottom area for Busy.
    /// </summary>
    void RefreshView()
    {
        _active?.Poll();
        _activeDel?.Poll();
        foreach (ListViewItem it in _list.Items)
        {
            var j = (RoboJob)it.Tag!;
            // For example, 1 GB done of 4 GB gives f = 0.25, and the progress column shows "25 %";
            // while scanning it shows the bytes counted so far.
            double f = j.TotalBytes > 0 ? (double)j.DoneBytes / j.TotalBytes : 0;
            it.SubItems[2].Text = j.State == JobState.Scanning ? Fmt(j.TotalBytes)
                : j.State == JobState.Verifying ? L.F(L.T("хеш {0:0} %"), j.TotalBytes > 0 ? 100.0 * j.VerifiedBytes / j.TotalBytes : 0)
                : j.State == JobState.Done ? "100 % ✓"
                : j.TotalBytes > 0 ? $"{f * 100:0.#} %" : "";
            it.SubItems[3].Text = j.State == JobState.Verifying ? $"{j.VerifiedFiles}/{j.TotalFiles}"
                : j.TotalFiles > 0 ? $"{j.DoneFiles}/{j.TotalFiles}" : "";
            it.SubItems[5].Text = JobList.Dur(j.Elapsed)
                + (j.Started == default ? "" : "  " + j.Started.ToString("HH:mm:ss") + (j.Finished is { } e ? " → " + e.ToString("HH:mm:ss") : ""));
            if (j.State is JobState.Running or JobState.Verifying)
            {
                long now = j.State == JobState.Verifying ? j.VerifiedBytes : j.DoneBytes;
                // Speed is resampled only after at least one second; 100 MB at t0 and 160 MB at t0
                // plus 1.2 s give 50 MB per second. The first tick only stores a sample.
                if (_speed.TryGetValue(j.Id, out var p) && (DateTime.Now - p.t).TotalSeconds >= 1)
                {
                    double bps = (now - p.bytes) / (DateTime.Now - p.t).TotalSeconds;
                    it.SubItems[4].Text = Fmt((long)Math.Max(0, bps)) + L.T("/с");
                    _speed[j.Id] = (now, DateTime.Now);
                }
                else if (!_speed.ContainsKey(j.Id)) _speed[j.Id] = (now, DateTime.Now);
            }
            else if (j.State is JobState.Done or JobState.Failed)
                it.SubItems[4].Text = j.Elapsed.TotalSeconds > 0 ? Fmt((long)(j.TotalBytes / j.Elapsed.TotalSeconds)) + L.T("/с") : "";
        }
        _list.Invalidate();

        var cur = Busy;
        if (cur != null)
        {
            bool verify = cur.State == JobState.Verifying;
            long doneB = verify ? cur.VerifiedBytes : cur.DoneBytes;
            // Verification progress uses verified bytes, and the fraction is clamped to the range
            // 0 to 1 for the bar, caption and window title.
            double f = cur.TotalBytes > 0 ? Math.Clamp((double)doneB / cur.TotalBytes, 0, 1) : 0;
            _bar.Caption = cur.TotalBytes > 0 ? (f * 100).ToString("0") + "%" : "";
            _bar.SetTarget(f, cur.State == JobState.Scanning);
            _file.Text = cur.CurrentFile;
            _status.Text = verify
                ? L.F(L.T("Проверка хеша: {0} из {1}, файлов {2}/{3}"),
                    Fmt(cur.VerifiedBytes), Fmt(cur.TotalBytes), cur.VerifiedFiles, cur.TotalFiles)
                : L.F(L.T("{0}: {1} из {2}, файлов {3}/{4}, потоков {5}"),
                    StateText(cur.State), Fmt(cur.DoneBytes), Fmt(cur.TotalBytes), cur.DoneFiles, cur.TotalFiles, _s.Threads);
            int queued = _jobs.Count(j => j.State == JobState.Queued);
            if (queued > 0) _status.Text += L.F(L.T("  ·  в очереди ещё {0}"), queued);
            // While the copy/move job is shown, a running deletion is appended as its file count.
            if (cur != _activeDel && _activeDel is { } del)
                _status.Text += L.F(L.T("  ·  удаление: {0}/{1}"), del.DoneFiles, del.TotalFiles);
            Text = $"RoboCopyUI — {f * 100:0}% {cur.Title}";
            // One graph sample per tick: bytes since the previous tick divided by the elapsed
            // seconds. The previous sample is cleared in other states so the first rate after a
            // pause or scan does not span that gap.
            if (cur.State is JobState.Running or JobState.Verifying)
            {
                if (_graphPrev is (long prev, DateTime t0))
                {
                    double secs = (DateTime.Now - t0).TotalSeconds;
                    if (secs > 0) _graph.Push(Math.Max(0L, doneB - prev) / secs);
                }
                _graphPrev = (doneB, DateTime.Now);
            }
            else _graphPrev = null;
        }
        else
        {
            // Idle: the bar, file line and title are reset, and when jobs remain in the list the
            // status line summarizes done and failed counts.
            _bar.Reset();
            _bar.Caption = "";
            _file.Text = "";
            _graphPrev = null;
            Text = L.T("RoboCopyUI — очередь копирования (robocopy /MT)");
            if (_jobs.Count > 0)
                _status.Text = L.F(L.T("Очередь пуста. Выполнено: {0}, с ошибками: {1}"),
                    _jobs.Count(j => j.State == JobState.Done), _jobs.Count(j => j.State == JobState.Failed));
        }
        UpdateButtons();
    }

    static string StateText(JobState s) => s switch
    {
        JobState.Queued => L.T("в очереди"), JobState.Scanning => L.T("подсчёт…"), JobState.Waiting => L.T("ждёт ответа"),
        JobState.Running => L.T("копирую"), JobState.Paused => L.T("пауза"),
        JobState.Verifying => L.T("проверка хеша"), JobState.Done => L.T("готово"),
        JobState.Failed => L.T("ошибка"), JobState.Cancelled => L.T("отменено"), _ => ""
    };

    /// <summary>
    /// Uses binary thresholds: 1023 gives "1023" bytes, 3000 gives 2.93 rounded to "3" KB, and 5
    /// 242 880 gives "5.0" MB.
    /// </summary>
    internal static string Fmt(long b)
    {
        if (b >= 1_073_741_824) return $"{b / 1073741824.0:0.00} " + L.T("ГБ");
        if (b >= 1_048_576) return $"{b / 1048576.0:0.0} " + L.T("МБ");
        if (b >= 1024) return $"{b / 1024.0:0} " + L.T("КБ");
        return $"{b} " + L.T("Б");
    }

    /// <summary>
    /// Falls back to the Busy job when no row is selected, so the buttons and log act on the
    /// running job.
    /// </summary>
    RoboJob? Selected() => _list.SelectedItems.Count > 0 ? (RoboJob)_list.SelectedItems[0].Tag! : Busy;

    /// <summary>
    /// Pause is enabled only for Running or Paused and its caption switches to resume when paused;
    /// Cancel covers every unfinished state except Waiting, and Log needs at least one job.
    /// </summary>
    void UpdateButtons()
    {
        var j = Selected();
        _bPause.Enabled = j != null && j.State is JobState.Running or JobState.Paused;
        _bPause.Text = j?.State == JobState.Paused ? L.T("Продолжить") : L.T("Пауза");
        _bCancel.Enabled = j != null && j.State is JobState.Queued or JobState.Scanning or JobState.Running or JobState.Paused or JobState.Verifying;
        _bLog.Enabled = (j ?? Busy ?? _jobs.LastOrDefault()) != null;
    }

    void TogglePause()
    {
        var j = Selected();
        if (j == null) return;
        // Pause or Resume, depending on the current state, go to the selected job or, with no
        // selection, to the Busy job.
        if (j.State == JobState.Paused) j.Resume(); else j.Pause();
        UpdateButtons();
    }

    /// <summary>
    /// Iterates over a copy of the rows because it removes them inside the loop; the speed samples
    /// of removed jobs are dropped, and the view scrolls back to the first row.
    /// </summary>
    void ClearDone()
    {
        foreach (var it in _list.Items.Cast<ListViewItem>().ToList())
        {
            var j = (RoboJob)it.Tag!;
            if (j.State is JobState.Done or JobState.Failed or JobState.Cancelled)
            { _list.Items.Remove(it); _jobs.Remove(j); _speed.Remove(j.Id); }
        }
        if (_list.Items.Count > 0) try { _list.TopItem = _list.Items[0]; _list.Items[0].EnsureVisible(); } catch { }
        _list.Invalidate();
        UpdateButtons();
    }

    void OpenLog()
    {
        var j = Selected() ?? Busy ?? _jobs.LastOrDefault();
        // Opens a non-modal log window owned by the main form, for the selection, the Busy job or
        // the last job, in that order.
        if (j != null) new LogForm(j, _p) { Icon = Icon }.Show(this);
    }

    void EmergencyCancel()
    {
        // Prefers the running copy/move job, then the running deletion, and only then the
        // selection; finished jobs are left untouched.
        var j = _active ?? _activeDel ?? Selected();
        if (j == null || j.State is JobState.Done or JobState.Failed or JobState.Cancelled) return;
        j.Cancel();
        _status.Text = L.T("Прервано по Esc: ") + j.Title;
    }
}
