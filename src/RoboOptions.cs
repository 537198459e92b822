//-----------------------------------------------------------------------------
// RoboOptions.cs  —  схема опций robocopy и сборка командной строки
//
// Каждая опция — RoboOpt { Switch, Group, ru-описание, подсказка, риск }.
//
// Значения хранятся в Settings.Robo: switch -> значение.
//-----------------------------------------------------------------------------
using System.Text;

namespace RoboCopyUI;

/// <summary>Каталог robocopy-опций и построитель строки параметров.</summary>
public static class RoboOptions
{
    /// <summary>
    /// Each group label is a RoboOpt's Group value and also the key that Groups collects with
    /// Distinct, so a label no entry in All uses never shows up in Groups, and two entries share a
    /// group only if their strings are exactly equal.
    /// </summary>
    public const string GCopy = "Копирование";
    public const string GThrottle = "Ограничение скорости (I/O)";
    public const string GSelect = "Отбор файлов";
    public const string GRetry = "Повторы";
    public const string GLog = "Вывод";
    /// <summary>
    /// NoMt is the Risk text given to /EFSRAW and /LFSM, and those same two switches are listed in
    /// KillsMt, which DisablesMt checks. A further switch that is incompatible with /MT needs both
    /// this Risk text and an entry in KillsMt to be reported consistently.
    /// </summary>
    public const string NoMt = "несовместимо с многопоточностью: при включении /MT отключается";

    /// <summary>
    /// The single catalogue of switches. Build walks it in declaration order, so the order of
    /// entries here is the order of switches in the generated argument string. Groups is also
    /// derived from it. Entries of kind CopyFlags and DirCopyFlags (/COPY and /DCOPY) are never
    /// emitted by Build; their letters are read through CopyLetters and DirCopyLetters instead.
    /// </summary>
    public static readonly RoboOpt[] All =
    {
        // ---------------- Копирование ----------------
        new("/Z", GCopy, "Возобновляемый режим",
            "Прерванный файл докачивается с места обрыва, а не копируется заново. Медленнее на локальных дисках, полезно по сети."),
        new("/B", GCopy, "Режим резервного копирования (backup)",
            "Игнорирует ограничения ACL на файлах и папках (нужна привилегия SeBackupPrivilege — запуск от администратора)."),
        new("/ZB", GCopy, "Возобновляемый, при отказе в доступе — backup",
            "Сначала /Z, при «отказано в доступе» переключается в /B."),
        new("/J", GCopy, "Небуферизованный ввод-вывод",
            "Рекомендуется для больших файлов (гигабайты): не забивает файловый кэш Windows."),
        new("/EFSRAW", GCopy, "Шифрованные файлы (EFS) копировать как RAW",
            "Копирует EFS-файлы в зашифрованном виде без расшифровки.", Risk: NoMt),
        new("/COPY", GCopy, "Что ещё копировать у файлов",
            "К D (данные), A (атрибуты), T (время) с вкладки «Общие» добавить: " +
            "S — права NTFS (ACL), O — владелец, U — аудит, X — пропустить альтернативные потоки данных.",
            OptKind.CopyFlags, Default: "SOUX"),
        new("/DCOPY", GCopy, "Что ещё копировать у папок",
            "К D, A, T добавить: E — расширенные атрибуты, X — пропустить альтернативные потоки.",
            OptKind.DirCopyFlags, Default: "EX"),
        new("/SECFIX", GCopy, "Исправлять права на всех файлах",
            "Применяет права NTFS даже к пропущенным (уже существующим) файлам. Требует S, O или U в /COPY."),
        new("/TIMFIX", GCopy, "Исправлять время на всех файлах",
            "Ставит время файла даже на пропущенных файлах."),
        new("/PURGE", GCopy, "Удалять в пункте назначения то, чего нет в источнике",
            "Файлы и папки пункта назначения, отсутствующие в источнике, удаляются.",
            Risk: "ОПАСНО: стирает лишние файлы в папке назначения"),
        new("/MIR", GCopy, "Зеркалировать дерево (/E + /PURGE)",
            "Пункт назначения становится точной копией источника.",
            Risk: "ОПАСНО: стирает лишние файлы в папке назначения"),
        new("/NOCOPY", GCopy, "Не копировать содержимое файлов",
            "Полезно только вместе с /PURGE — чтобы лишь удалить лишнее.",
            Risk: "файлы не будут скопированы"),
        new("/A+", GCopy, "Добавить атрибуты скопированным",
            "R — только чтение, A — архивный, S — системный, H — скрытый, C — сжатый," +
            " N — не индексировать, E — шифрованный, T — временный.",
            OptKind.Attr, Default: "RASHCNET"),
        new("/A-", GCopy, "Снять атрибуты со скопированных",
            "R A S H C N E T, O — автономный (offline).", OptKind.Attr, Default: "RASHCNETO"),
        new("/CREATE", GCopy, "Создать только дерево папок и пустые файлы",
            "Файлы нулевой длины — заготовка структуры.", Risk: "данные не копируются"),
        new("/FAT", GCopy, "Имена в формате 8.3 (FAT)",
            "Для очень старых FAT-носителей и устройств."),
        new("/256", GCopy, "Отключить поддержку путей длиннее 256 символов",
            "Обычно не нужно: длинные пути поддерживаются."),
        new("/SJ", GCopy, "Копировать junction-ссылки как ссылки",
            "Вместо содержимого, на которое они указывают."),
        new("/SL", GCopy, "Копировать символические ссылки как ссылки",
            "Не переходить по symlink, создавать копию ссылки."),
        new("/NODCOPY", GCopy, "Не копировать информацию о папках",
            "Папки создаются с атрибутами по умолчанию."),
        new("/NOOFFLOAD", GCopy, "Без Windows Copy Offload (ODX)",
            "Для некоторых СХД/сетевых хранилищ ODX работает хуже обычного копирования."),
        new("/COMPRESS", GCopy, "Сжатие при передаче по сети (SMB)",
            "Если сервер поддерживает SMB compression."),
        new("/SPARSE", GCopy, "Сохранять разрежённость (sparse) файлов",
            "y — да (по умолчанию), n — нет.", OptKind.YesNo),
        new("/NOCLONE", GCopy, "Не использовать блочное клонирование",
            "Отключает block cloning (ReFS/Dev Drive)."),

        // ---------------- Ограничение скорости ----------------
        new("/IOMAXSIZE", GThrottle, "Макс. размер блока ввода-вывода",
            "n[K|M|G] — байт за один цикл чтения/записи, например 4M.", OptKind.Size),
        new("/IORATE", GThrottle, "Ограничить скорость копирования",
            "n[K|M|G] в секунду, например 50M. Минимум 512K.", OptKind.Size),
        new("/THRESHOLD", GThrottle, "Порог размера файла для ограничения",
            "n[K|M|G] — файлы меньше порога не ограничиваются.", OptKind.Size),

        // ---------------- Отбор файлов ----------------
        new("/A", GSelect, "Только файлы с атрибутом «архивный»",
            "Атрибут не сбрасывается."),
        new("/M", GSelect, "Только файлы с атрибутом «архивный», сбрасывать его",
            "Инкрементное копирование по архивному биту."),
        new("/IA", GSelect, "Включать только файлы с атрибутами",
            "Любой из: R A S H C N E T O.", OptKind.Attr, Default: "RASHCNETO"),
        new("/XA", GSelect, "Исключать файлы с атрибутами",
            "Любой из: R A S H C N E T O. Например H — пропускать скрытые.", OptKind.Attr, Default: "RASHCNETO"),
        new("/XF", GSelect, "Исключить файлы (маски)",
            "Через точку с запятой: *.tmp; Thumbs.db; ~$*", OptKind.List),
        new("/XD", GSelect, "Исключить папки (имена/пути)",
            "Через точку с запятой: node_modules; .git; $RECYCLE.BIN", OptKind.List),
        new("/XC", GSelect, "Пропускать «изменённые» (то же время, другой размер)"),
        new("/XN", GSelect, "Пропускать более новые в источнике",
            "Не перезаписывать пункт назначения файлом, который новее в источнике."),
        new("/XX", GSelect, "Не трогать лишние файлы пункта назначения",
            "Файлы, которых нет в источнике, не показывать и не удалять (отменяет /PURGE)."),
        new("/XL", GSelect, "Не добавлять новые файлы",
            "Копировать только то, что уже есть в пункте назначения (обновление)."),
        new("/IM", GSelect, "Включать файлы с другим временем изменения (change time)",
            "Файлы с одинаковыми данными, но другим NTFS change time."),
        new("/IS", GSelect, "Копировать одинаковые файлы",
            "Перезаписывать, даже если имя, размер, время и атрибуты совпадают."),
        new("/IT", GSelect, "Копировать «подправленные» файлы",
            "Те же имя, размер и время, но другие атрибуты."),
        new("/MAX", GSelect, "Макс. размер файла, байт",
            "Файлы больше — пропускаются.", OptKind.Int),
        new("/MIN", GSelect, "Мин. размер файла, байт",
            "Файлы меньше — пропускаются.", OptKind.Int, Min: 0),
        new("/MAXAGE", GSelect, "Макс. возраст, дней (или дата ГГГГММДД)",
            "Файлы старше — пропускаются.", OptKind.Int, Min: 0),
        new("/MINAGE", GSelect, "Мин. возраст, дней (или дата ГГГГММДД)",
            "Файлы новее — пропускаются.", OptKind.Int, Min: 0),
        new("/MAXLAD", GSelect, "Последний доступ не раньше, дней (или дата)",
            "Пропускать файлы, которыми не пользовались дольше n дней.", OptKind.Int,
            Min: 0),
        new("/MINLAD", GSelect, "Последний доступ не позже, дней (или дата)",
            "Пропускать файлы, которыми пользовались в последние n дней.", OptKind.Int,
            Min: 0),
        new("/XJD", GSelect, "Исключать junction-точки папок"),
        new("/XJF", GSelect, "Исключать junction-точки файлов"),
        new("/FFT", GSelect, "Время FAT (точность 2 с)",
            "Для сравнения с FAT/exFAT/Samba/NAS — иначе файлы копируются повторно."),
        new("/DST", GSelect, "Компенсировать разницу в 1 час (летнее время)",
            "Для сравнения времени между томами с разной обработкой DST."),

        // ---------------- Повторы ----------------
        new("/TBD", GRetry, "Ждать определения сетевых имён (ошибка 67)",
            "Повторять, пока сетевая шара не станет доступна."),
        new("/LFSM", GRetry, "Режим малого свободного места",
            "Пауза, когда в пункте назначения остаётся меньше n[K|M|G]; пусто — 10 % тома.",
            OptKind.Size, Risk: NoMt),

        // ---------------- Вывод и журнал ----------------
        new("/V", GLog, "Подробный вывод (показывать пропущенные)",
            "В журнале задания появятся и пропущенные файлы."),
        new("/X", GLog, "Показывать все лишние файлы пункта назначения",
            "Не только выбранные."),
    };

    /// <summary>
    /// Recomputed on each access from All, so adding an entry with a new group label is enough to
    /// add a group; labels are compared as plain strings with the default comparer.
    /// </summary>
    public static IEnumerable<string> Groups => All.Select(o => o.Group).Distinct();

    /// <summary>/EFSRAW и /LFSM принудительно отключают многопоточность robocopy.</summary>
    private static readonly HashSet<string> KillsMt =
        new(StringComparer.OrdinalIgnoreCase) { "/EFSRAW", "/LFSM" };

    /// <summary>
    /// Only the presence of a key counts, not its stored value: a settings dictionary holding
    /// "/LFSM" with an empty string still returns true. KillsMt itself matches keys ignoring case,
    /// so "/efsraw" is recognised as well.
    /// </summary>
    public static bool DisablesMt(Settings s) => s.Robo.Keys.Any(k => KillsMt.Contains(k));

    /// <summary>Буквы ключа /COPY из набора S O U X, без дублей.</summary>
    public static string CopyLetters(Settings s) => s.Robo.TryGetValue("/COPY", out var v)
        ? Clean(v, "SOUX") : "";

    /// <summary>Буквы ключа /DCOPY из набора E X, без дублей.</summary>
    public static string DirCopyLetters(Settings s) => s.Robo.TryGetValue("/DCOPY", out var v)
        ? Clean(v, "EX") : "";

    /// <summary>
    /// Upper-cases the stored value, keeps only characters found in the allowed set, then drops
    /// repeats, keeping each letter's first occurrence. For example "xsx" with "SOUX" becomes
    /// "XSX", filters to X, S, X and ends as "XS". Spaces, digits and letters outside the set are
    /// discarded silently, and an input with no allowed letters gives an empty string.
    /// </summary>
    private static string Clean(string v, string letters) =>
        new(v.ToUpperInvariant().Where(letters.Contains).Distinct().ToArray());

    /// <summary>Дополнительные параметры robocopy одной строкой.</summary>
    public static string Build(Settings s)
    {
        // Each token is appended with a leading space, and the final Trim removes the one before
        // the first token.
        var sb = new StringBuilder();
        foreach (var o in All)
        {
            // This switch only filters out the flag kinds. The continue inside it applies to the
            // enclosing foreach, so /COPY and /DCOPY entries are skipped before their settings are
            // even looked up.
            switch (o.Kind)
            {
                case OptKind.CopyFlags:
                case OptKind.DirCopyFlags:
                    continue;
            }
            // A switch with no key in s.Robo is treated as off and contributes nothing. Only
            // switches that appear in All are considered, so extra keys stored in Robo are ignored
            // here.
            if (!s.Robo.TryGetValue(o.Switch, out var v)) continue;
            // Render is what turns the stored value into the command-line text for this option.
            var token = o.Render(v);
            // An empty token is skipped entirely, so no stray double space appears in the result.
            if (token.Length > 0) sb.Append(' ').Append(token);
        }
        // If Render yields "/Z" and "/J" for two set switches, the builder holds " /Z /J" and this
        // returns "/Z /J". When no catalogue switch is set, or every token is empty, the result is
        // an empty string.
        return sb.ToString().Trim();
    }
}
