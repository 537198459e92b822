//-----------------------------------------------------------------------------
// Settings.cs  —  user settings (JSON)
//-----------------------------------------------------------------------------
using System.Text.Json;

namespace RoboCopyUI;

public class Settings
{
    /// <summary>Количество потоков robocopy /MT.</summary>
    public int Threads { get; set; } = 16;
    /// <summary>Повторы копирования /R и пауза между ними /W, сек.</summary>
    public int Retries { get; set; } = 2;
    /// <summary>
    /// Both values are seconds-based counts passed to /R and /W; zero disables retries or the wait.
    /// </summary>
    public int WaitSec { get; set; } = 2;
    /// <summary>Копировать отметки времени.</summary>
    public bool CopyTimestamps { get; set; } = true;
    /// <summary>Проверять целостность копий по хэшам.</summary>
    public bool VerifyHash { get; set; } = true;
    /// <summary>/XJ — не переходить по junction-ссылкам</summary>
    public bool ExcludeJunctions { get; set; } = true;
    /// <summary>Устаревший флаг; при загрузке переносится в Overwrite = "newer".</summary>
    public bool OverwriteNewerOnly { get; set; } = false;
    /// <summary>Политика при существующем назначении, например ask или newer</summary>
    public string Overwrite { get; set; } = "ask";
    /// <summary>Закрыть программу после завершения копирования</summary>
    public bool CloseWhenDone { get; set; } = false;
    /// <summary>Очищать список копирования после завершения</summary>
    public bool AutoClearHistory { get; set; } = false;
    /// <summary>Привилегии администратора: не спрашивать, а выполнить сразу</summary>
    public bool AdminNoPrompt { get; set; } = false;
    /// <summary>Тема интерфейса: 0 — как в системе, 1 — светлая, 2 — тёмная</summary>
    public int Theme { get; set; } = 0;
    /// <summary>Показывать всплывающую подсказку, если программа уже копирует</summary>
    public bool ShowBalloon { get; set; } = true;
    /// <summary>Дополнительные параметры robocopy построчно (по одному на строку)</summary>
    public string ExtraArgs { get; set; } = "";
    /// <summary>Мгновенное удаление, минуя корзину</summary>
    public bool DeletePermanently { get; set; } = false;
    /// <summary>Мгновенное удаление по клавише, минуя корзину</summary>
    public bool DeleteKeyPermanent { get; set; } = false;
    /// <summary>Перехватывать вставку файлов из Проводника (Ctrl+V) и копировать через RoboCopyUI</summary>
    public bool HookPaste { get; set; } = true;
    /// <summary>Перехватывать перетаскивание файлов и копировать через RoboCopyUI</summary>
    public bool HookDragDrop { get; set; } = true;
    /// <summary>
    /// Keep property names stable: they are the JSON keys, and a renamed property loads as its
    /// default.
    /// </summary>
    public bool DriveCheckMenu { get; set; } = true;
    /// <summary>Copy from/to a USB phone via adb (USB debugging)</summary>
    public bool UseAdb { get; set; } = true;
    /// <summary>Path to adb.exe; empty = use from PATH</summary>
    public string AdbPath { get; set; } = "";
    /// <summary>Подтверждение вечного удаления</summary>
    public bool ConfirmPermanentDelete { get; set; } = true;
    /// <summary>Язык интерфейса: auto | en | ru | zh | ja | de | fr | es | it | ko | tr | pt-BR | uk</summary>
    public string Language { get; set; } = "auto";
    /// <summary>Запускать вместе с Windows</summary>
    public bool AutoStart { get; set; } = true;
    /// <summary>Перехватывать удаление из Проводника (Delete) в RoboCopyUI.</summary>
    public bool HookDelete { get; set; } = true;

    /// <summary>Все robocopy-переключатели со вкладки «Параметры» (ключ — сам переключатель).</summary>
    public Dictionary<string, string> Robo { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Папка настроек: AppData\RoboCopyUI или AppData\RoboCopyUI\instances\N для N-го экземпляра.</summary>
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RoboCopyUI",
        Program.Instance.Length > 0 ? "instances\\" + Program.Instance : "");
    /// <summary>
    /// Recomputed on each access from Program.Instance, so Load and Save must run after the
    /// instance is set or they target different folders.
    /// </summary>
    private static string File => Path.Combine(Dir, "settings.json");

    public static Settings Load()
    {
        // Any read or parse failure (locked file, malformed JSON) silently yields default
        // settings; the broken file stays on disk until the next Save overwrites it.
        try
        {
            if (System.IO.File.Exists(File))
            {
                // A file holding the JSON literal null deserializes to null, so it falls back to
                // defaults rather than returning null.
                var s = JsonSerializer.Deserialize<Settings>(System.IO.File.ReadAllText(File)) ?? new Settings();
                // Migrates the legacy flag only while Overwrite is still the default "ask"; an
                // explicit policy wins and the old flag is then left untouched. The flag is
                // cleared so the next Save no longer carries it.
                if (s.OverwriteNewerOnly && s.Overwrite == "ask") { s.Overwrite = "newer"; s.OverwriteNewerOnly = false; }
                return s;
            }
        }
        catch { }
        return new Settings();
    }

    public void Save()
    {
        // The per-instance subfolder may not exist yet; CreateDirectory is a no-op when it does.
        Directory.CreateDirectory(Dir);
        // Serializes every public property, including the obsolete OverwriteNewerOnly, so older
        // files keep loading. Exceptions are not caught here, unlike Load.
        System.IO.File.WriteAllText(File, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Удаляет устаревшую папку logs в папке настроек.</summary>
    public static void RemoveLegacyLogs()
    {
        // Deletes the logs folder recursively; failures such as a file held open are ignored and
        // the folder may remain.
        try { var d = Path.Combine(Dir, "logs"); if (Directory.Exists(d)) Directory.Delete(d, true); } catch { }
    }
}
