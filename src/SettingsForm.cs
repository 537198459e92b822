/*
 * Builds the settings dialog as three tabs and copies the edited values into the given Settings
 * object only when OK is pressed. The helpers Check, Number and Choice each create a control and
 * register a closure in _apply, and Save runs those closures. The robocopy tab records every
 * option's checkbox and value control in _robo. RoboNow turns that list into the switch dictionary
 * used by both the live preview and Save. If Save finds the language changed, it raises
 * LanguageChanged, tells the user, and restarts the process from a deferred call.
 */
namespace RoboCopyUI;

/// <summary>
/// The settings dialog: «Общие», «Проводник» and «Параметры robocopy». It edits the Settings it is
/// given and saves them only on OK; a changed language relabels the main window and restarts.
/// Each control is named after the setting (or the robocopy switch) it edits.
/// </summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// Raised only from Save, after L.Set has switched to the new language and before the restart
    /// message, so a subscriber can relabel its window in the new language.
    /// </summary>
    public event Action? LanguageChanged;

    readonly Settings _s;
    /// <summary>
    /// Each closure reads its control at the moment it runs, not when it was created, so the values
    /// taken are the ones showing when OK is clicked. Cancel closes the dialog without running any
    /// of them, so _s keeps its previous values.
    /// </summary>
    readonly List<Action> _apply = new();                    // control values → settings, on OK
    /// <summary>
    /// One entry per displayed robocopy option, in display order; value is null for Flag options,
    /// which have no value control.
    /// </summary>
    readonly List<(RoboOpt opt, PicCheck check, Control? value)> _robo = new();
    /// <summary>
    /// Warning labels under risky options; they are recoloured in Load after the palette is
    /// applied, so their colour is the last one written.
    /// </summary>
    readonly List<Label> _risks = new();
    /// <summary>
    /// Free-form extra switches; UpdatePreview and Save read its text directly, so it needs no
    /// _apply entry.
    /// </summary>
    readonly TextBox _extra = new() { Name = "ExtraArgs", Multiline = true, Height = 64, Width = 700, ScrollBars = ScrollBars.Vertical };
    readonly TextBox _preview = new() { Name = "Preview", Multiline = true, ReadOnly = true, Height = 64, Width = 700 };

    public SettingsForm(Settings s, Palette p)
    {
        _s = s;
        Text = L.T("Настройки RoboCopyUI");
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.5f);
        ClientSize = new Size(780, 640);
        MinimumSize = new Size(560, 420);
        ShowInTaskbar = false;
        MinimizeBox = false;

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(General());
        tabs.TabPages.Add(Explorer());
        tabs.TabPages.Add(Robocopy());

        var ok = new Button { Name = "OK", Text = "OK", Size = new Size(96, 30), Cursor = Cursors.Hand };
        var cancel = new Button { Name = "Cancel", Text = L.T("Отмена"), DialogResult = DialogResult.Cancel, Size = new Size(96, 30), Cursor = Cursors.Hand };
        // OK has no DialogResult of its own, so clicking it does not close the form; Save sets the
        // result and closes only after everything has been written.
        ok.Click += (_, _) => Save();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 44, Padding = new Padding(8, 6, 8, 6) };
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        Controls.Add(tabs);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;
        // Runs once all three tabs exist, so the preview can read every robocopy control.
        Load += (_, _) =>
        {
            p.Apply(this);
            foreach (var r in _risks) r.ForeColor = Color.IndianRed;
            UpdatePreview();
        };
    }

    /// <summary>
    /// Returns the inner flow panel that callers fill, while the page itself comes back through the
    /// out parameter for the caller to return.
    /// </summary>
    static FlowLayoutPanel Page(out TabPage page, string title)
    {
        page = new TabPage(L.T(title));
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(10) };
        page.Controls.Add(flow);
        return flow;
    }

    /// <summary>
    /// The left margin of 22 lines the note up with the text of the checkbox above it rather than
    /// with its box.
    /// </summary>
    static Label Note(string text, int width = 700) =>
        new() { Text = L.T(text), Tag = "muted", MaximumSize = new Size(width, 0), AutoSize = true, Margin = new Padding(22, 0, 0, 8) };

    static Label Header(string text) =>
        new() { Text = L.T(text), AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold), Margin = new Padding(0, 10, 0, 4) };

    PicCheck Check(string name, string text, bool value, Action<bool> set, string sub = "")
    {
        // An empty sub-caption is left empty rather than passed to L.T.
        var c = new PicCheck { Name = name, Text = L.T(text), Sub = sub.Length > 0 ? L.T(sub) : "", Checked = value, Margin = new Padding(0, 3, 0, 3) };
        c.MaximumSize = new Size(700, 0);
        _apply.Add(() => set(c.Checked));
        return c;
    }

    NumericUpDown Number(string name, int value, int max, Action<int> set)
    {
        // The stored value is clamped to 0..max before it is assigned, because NumericUpDown
        // throws on an out-of-range Value; a stored 200 threads with max 128 shows as 128 and is
        // saved as 128.
        var n = new NumericUpDown { Name = name, Minimum = 0, Maximum = max, Value = Math.Max(0, Math.Min(max, value)), Width = 80 };
        _apply.Add(() => set((int)n.Value));
        return n;
    }

    ComboBox Choice(string name, string[] labels, int index, Action<int> set)
    {
        var c = new ComboBox { Name = name, DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        c.Items.AddRange(labels.Cast<object>().ToArray());
        // Array.IndexOf returns -1 for a stored value that is not in the list, and Math.Max turns
        // that into 0. For example, an unknown Overwrite string opens as "ask" and is saved as
        // "ask" on OK.
        c.SelectedIndex = Math.Max(0, index);
        _apply.Add(() => set(c.SelectedIndex));
        return c;
    }

    static Control Row(string label, Control box)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        row.Controls.Add(new Label { Text = L.T(label), AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 6, 0) });
        row.Controls.Add(box);
        return row;
    }

    TabPage General()
    {
        var f = Page(out var page, "Общие");
        // A thread count of 0 can be picked in the box, but it is saved as 1.
        f.Controls.Add(Row("Потоков robocopy (/MT) — 8–32 для SSD, 4–8 для HDD/USB:", Number(nameof(Settings.Threads), _s.Threads, 128, v => _s.Threads = Math.Max(1, v))));
        f.Controls.Add(Row("Повторов при ошибке (/R):", Number(nameof(Settings.Retries), _s.Retries, 1000, v => _s.Retries = v)));
        f.Controls.Add(Row("Пауза между повторами, сек (/W):", Number(nameof(Settings.WaitSec), _s.WaitSec, 3600, v => _s.WaitSec = v)));
        f.Controls.Add(Check(nameof(Settings.CopyTimestamps), "Сохранять даты и атрибуты файлов и папок", _s.CopyTimestamps, v => _s.CopyTimestamps = v));
        f.Controls.Add(Check(nameof(Settings.ExcludeJunctions), "Не заходить в junction и symlink", _s.ExcludeJunctions, v => _s.ExcludeJunctions = v));
        // The order must match the four labels below, because the selected index is used directly
        // into this array in both directions.
        string[] policies = { "ask", "all", "newer", "skip" };
        f.Controls.Add(Row("Если файл уже есть в назначении:", Choice(nameof(Settings.Overwrite),
            new[] { L.T("спрашивать (как Проводник)"), L.T("заменять все"), L.T("заменять только более новыми (/XO)"), L.T("пропускать существующие (/XC /XN /XO)") },
            Array.IndexOf(policies, _s.Overwrite), i => _s.Overwrite = policies[i])));
        f.Controls.Add(Note("Одинаковые файлы (размер и дата совпадают) robocopy пропускает всегда. Вопрос задаётся один раз на задание, со списком отличающихся файлов и датами с обеих сторон."));
        f.Controls.Add(Check(nameof(Settings.VerifyHash), "Проверять хеш после копирования (XxHash3, источник ↔ назначение)", _s.VerifyHash, v => _s.VerifyHash = v));
        f.Controls.Add(Check(nameof(Settings.DeletePermanently), "При перемещении удалять источники мимо Корзины", _s.DeletePermanently, v => _s.DeletePermanently = v));

        f.Controls.Add(Header("Интерфейс"));
        f.Controls.Add(Row("Тема:", Choice(nameof(Settings.Theme), new[] { L.T("как в Windows"), L.T("дневная"), L.T("ночная") }, _s.Theme, i => _s.Theme = i)));
        // "auto" is put in front so index 0 lines up with the "as in Windows" label, and the
        // remaining codes line up with L.Languages in the same order as the names.
        var codes = new[] { "auto" }.Concat(L.Languages.Select(l => l.Code)).ToArray();
        f.Controls.Add(Row("Язык:", Choice(nameof(Settings.Language), new[] { L.T("как в Windows") }.Concat(L.Languages.Select(l => l.Name)).ToArray(),
            Array.IndexOf(codes, _s.Language), i => _s.Language = codes[i])));
        f.Controls.Add(Check(nameof(Settings.ShowBalloon), "Уведомление в трее по завершении задания", _s.ShowBalloon, v => _s.ShowBalloon = v));
        f.Controls.Add(Check(nameof(Settings.CloseWhenDone), "Закрывать окно после завершения копирования (программа остаётся в трее)", _s.CloseWhenDone, v => _s.CloseWhenDone = v,
            "Если задание завершилось с ошибкой или открыт его лог, окно остаётся на экране."));
        f.Controls.Add(Check(nameof(Settings.AutoClearHistory), "Очищать список: новое задание убирает из окна завершённые", _s.AutoClearHistory, v => _s.AutoClearHistory = v));
        f.Controls.Add(Note("Esc в окне программы — экстренно прервать текущее копирование. Журналы заданий хранятся только в памяти (кнопка «Лог»), на диск не пишутся."));
        return page;
    }

    TabPage Explorer()
    {
        var f = Page(out var page, "Проводник");
        f.Controls.Add(Header("Перехват действий Проводника"));
        f.Controls.Add(Check(nameof(Settings.HookPaste), "Ctrl+V в Проводнике и на рабочем столе", _s.HookPaste, v => _s.HookPaste = v,
            "Пункт «Вставить» в контекстном меню Проводника и на панели команд тоже выполняется через RoboCopyUI — собственных пунктов в меню программа не добавляет."));
        f.Controls.Add(Check(nameof(Settings.HookDragDrop), "Перетаскивание файлов между окнами Проводника", _s.HookDragDrop, v => _s.HookDragDrop = v));
        f.Controls.Add(Check(nameof(Settings.HookDelete), "Delete / Shift+Delete — удаление в Корзину / безвозвратно", _s.HookDelete, v => _s.HookDelete = v));
        f.Controls.Add(Check(nameof(Settings.DeleteKeyPermanent), "Delete удаляет сразу безвозвратно (как Shift+Delete), не в Корзину", _s.DeleteKeyPermanent, v => _s.DeleteKeyPermanent = v));
        f.Controls.Add(Check(nameof(Settings.ConfirmPermanentDelete), "Спрашивать подтверждение перед безвозвратным удалением", _s.ConfirmPermanentDelete, v => _s.ConfirmPermanentDelete = v,
            "Безвозвратное удаление программа выполняет сама, многопоточно (robocopy удалять не умеет, а его обход «зеркалом пустой папки» в тестах в 3 раза медленнее и проходит сквозь junction-ссылки). Ссылки удаляются как ссылки, внутрь программа не заходит. В Корзину объекты умеет класть только Проводник — этот путь остаётся штатным."));
        f.Controls.Add(Note("Перехват работает, пока RoboCopyUI запущен (значок в трее). Ctrl+V в адресной строке или поле поиска Проводника не перехватывается."));

        f.Controls.Add(Header("Запуск"));
        f.Controls.Add(Check(nameof(Settings.AutoStart), "Запускать вместе с Windows (в трее)", _s.AutoStart, v => _s.AutoStart = v,
            "Регистрируется задача Планировщика «при входе пользователя» с автоперезапуском при сбое — надёжнее ключа автозагрузки."));

        f.Controls.Add(Header("Контекстное меню"));
        var menu = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        var add = new Button { Name = "InstallShell", Text = L.T("Добавить пункты RoboCopy в меню Проводника"), AutoSize = true, Cursor = Cursors.Hand };
        var remove = new Button { Name = "UninstallShell", Text = L.T("Убрать пункты RoboCopy из меню Проводника"), AutoSize = true, Cursor = Cursors.Hand };
        // These buttons write or remove registry entries at once; Cancel does not undo them, and
        // no setting records their state.
        add.Click += (_, _) => ShellIntegration.Install();
        remove.Click += (_, _) => ShellIntegration.Uninstall();
        menu.Controls.AddRange(new Control[] { add, remove });
        f.Controls.Add(menu);
        f.Controls.Add(Note("«RoboCopy: копировать в…», «переместить в…», «вставить сюда» — только для текущего пользователя, без прав администратора."));
        f.Controls.Add(Check(nameof(Settings.DriveCheckMenu), "Пункт «Проверить при загрузке» в меню дисков (полная проверка тома, chkdsk /f /r)", _s.DriveCheckMenu, v => _s.DriveCheckMenu = v));
        // Looked up once while the tab is built, only to choose which explanation to show under
        // the checkbox.
        var adb = Adb.Exe(_s);
        f.Controls.Add(Check(nameof(Settings.UseAdb), "Папки телефона/планшета (Android по USB): копировать через adb, минуя MTP", _s.UseAdb, v => _s.UseAdb = v,
            adb != null ? L.F(L.T("adb найден: {0}. Нужна включённая USB-отладка на устройстве и авторизованный ПК; иначе копирует Проводник по MTP."), adb)
                : L.T("adb.exe не найден (PATH или Android SDK platform-tools) — папки устройств копирует Проводник по MTP.")));
        f.Controls.Add(Check(nameof(Settings.AdminNoPrompt), "Права администратора без запросов UAC", _s.AdminNoPrompt, v => _s.AdminNoPrompt = v,
            "Удаление из системных папок и копирование в них (Program Files, Windows, ProgramData…), проверка диска при загрузке — от имени администратора через задачу Планировщика «RoboCopyUI Admin», без окна UAC. При включении Windows один раз спросит подтверждение."));
        f.Controls.Add(Note("Окно и перехват Проводника при этом остаются с обычными правами (процессу администратора Windows не показывает окна Проводника — перехват Ctrl+V и перетаскивания перестал бы работать). Учтите: это обход UAC — любая программа, запущенная под вашей учётной записью, сможет через RoboCopyUI получить права администратора."));
        return page;
    }

    TabPage Robocopy()
    {
        var f = Page(out var page, "Параметры robocopy");
        f.Controls.Add(Note("Каждый ключ включается галочкой и добавляется к команде robocopy. Ключи, которыми программа управляет сама (/E /MT /R /W /COPY /DCOPY /XJ /XO /MOV, /LOG, /NJH /NJS /NDL /NP /BYTES, /L, /MON /MOT, /JOB…), здесь не показаны."));
        foreach (var group in RoboOptions.Groups)
        {
            f.Controls.Add(Header(group));
            // Options are shown grouped in the order of RoboOptions.Groups; an option whose Group
            // is not listed there never gets a control and so is never saved.
            foreach (var o in RoboOptions.All.Where(o => o.Group == group))
            {
                // A switch that is present in the saved dictionary counts as enabled, and v holds
                // its stored value; an absent switch gives on = false.
                bool on = _s.Robo.TryGetValue(o.Switch, out var v);
                var check = new PicCheck { Name = o.Switch, Text = o.Switch + "  " + L.T(o.Title), Sub = o.Help.Length > 0 ? L.T(o.Help) : "", Checked = on, Margin = new Padding(0, 3, 0, 0) };
                check.MaximumSize = new Size(700, 0);
                // Toggling any switch rebuilds the preview at once, without waiting for OK.
                check.CheckedChanged += (_, _) => UpdatePreview();
                f.Controls.Add(check);
                Control? box = null;
                // Only Flag options have no value; every other kind gets a value box that RoboNow
                // reads through Text.
                if (o.Kind != OptKind.Flag)
                {
                    // For YesNo options a stored "n" selects n, and any other stored value, or
                    // none, selects y.
                    box = o.Kind == OptKind.YesNo
                        ? new ComboBox { Name = o.Switch + ":value", DropDownStyle = ComboBoxStyle.DropDownList, Width = 60, Items = { "y", "n" }, SelectedIndex = v == "n" ? 1 : 0 }
                        : new TextBox { Name = o.Switch + ":value", Width = 200, Text = on ? v : "" };
                    box.TextChanged += (_, _) => UpdatePreview();
                    // Size and List options get translated examples, and attribute and copy-flag
                    // options show their default string as it stands.
                    string hint = o.Kind switch { OptKind.Size => L.T("например 50M"), OptKind.List => L.T("через ;"), OptKind.Attr or OptKind.CopyFlags or OptKind.DirCopyFlags => o.Default, _ => "" };
                    var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(22, 0, 0, 2) };
                    row.Controls.Add(box);
                    if (hint.Length > 0) row.Controls.Add(new Label { Text = hint, Tag = "muted", AutoSize = true, Margin = new Padding(6, 6, 0, 0) });
                    f.Controls.Add(row);
                }
                if (o.Risk != null)
                {
                    var risk = new Label { Text = "⚠ " + L.T(o.Risk), AutoSize = true, Margin = new Padding(22, 0, 0, 4) };
                    _risks.Add(risk);
                    f.Controls.Add(risk);
                }
                // Added even when unchecked, so RoboNow can test every option and re-read its
                // value box on save.
                _robo.Add((o, check, box));
            }
        }
        f.Controls.Add(Header("Ещё вручную"));
        f.Controls.Add(Note("Любые дополнительные ключи как есть — добавляются в конец команды."));
        _extra.Text = _s.ExtraArgs;
        _extra.TextChanged += (_, _) => UpdatePreview();
        f.Controls.Add(_extra);
        f.Controls.Add(Header("Итоговая команда"));
        f.Controls.Add(_preview);
        return page;
    }

    /// <summary>The switches as the controls stand now.</summary>
    Dictionary<string, string> RoboNow() =>
        _robo.Where(r => r.check.Checked).ToDictionary(r => r.opt.Switch, r => r.value?.Text ?? "", StringComparer.OrdinalIgnoreCase);

    void UpdatePreview()
    {
        // A throwaway Settings object lets RoboOptions.Build format the current, unsaved control
        // values without touching _s.
        var tmp = new Settings { Robo = RoboNow(), ExtraArgs = _extra.Text };
        // The extra text is split on newlines, and Trim also strips the \r of Windows line ends;
        // blank parts are dropped. "/XF *.tmp\r\n\r\n/FFT" therefore becomes "/XF *.tmp /FFT"
        // after the built switches.
        var extra = string.Join(" ", new[] { RoboOptions.Build(tmp) }.Concat(tmp.ExtraArgs.Split('\n').Select(l => l.Trim())).Where(x => x.Length > 0));
        // The fixed prefix stands for the switches the program sets itself; when nothing is added,
        // a line saying so follows it.
        _preview.Text = L.T("robocopy <источник> <назначение> /E /MT:n /R /W /COPY /DCOPY … ")
            + (extra.Length > 0 ? extra : Environment.NewLine + L.T("Дополнительных ключей нет."));
    }

    void Save()
    {
        // Captured before the _apply closures run, because one of them overwrites _s.Language.
        string oldLanguage = _s.Language;
        // The General and Explorer values are applied first; Robo and ExtraArgs are copied
        // separately because no closure covers them.
        foreach (var a in _apply) a();
        _s.Robo = RoboNow();
        _s.ExtraArgs = _extra.Text;
        // Persisted before the dialog closes, so a restart for a language change starts from the
        // saved file.
        _s.Save();
        DialogResult = DialogResult.OK;
        Close();
        // Without a language change the dialog simply closes here.
        if (_s.Language == oldLanguage) return;
        L.Set(_s.Language);
        LanguageChanged?.Invoke();
        // Shown over the owner because this dialog has already been closed.
        MessageBox.Show(Owner, L.T("Для смены языка программа перезапустится."), "RoboCopyUI");
        // Mono finalizes what is alive at exit in no order, and a form still owned then lays out its
        // owner, whose fonts and images may be gone: so the main window is disposed too, which frees
        // what it owns (Mono never disposes a message box's form). The new copy waits for this
        // one's pid, so it does not hand its start back here. The owner is kept, because the dialog
        // is disposed, and so loses it, before this runs.
        var owner = Owner;
        (owner ?? this).BeginInvoke(() =>
        {
            owner?.Dispose();
            Dispose();
            Program.RestartSelf(false);
            Environment.Exit(0);
        });
    }
}
