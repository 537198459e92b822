/*
 * Translates interface text from the Russian phrase written at each call site into English,
 * Spanish or Portuguese, falling back to the Russian phrase itself. Set must run first; until then
 * Code is "ru" and _idx is -1, so T and F return their input unchanged. Set turns a settings value
 * or the detected UI culture into Code and into _idx, a column number into the three-entry arrays
 * of _t. T looks up the exact Russian phrase and takes that column. F builds on T and fills
 * placeholders with invariant-culture formatting. All state is static and shared by every caller
 * in the process.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RoboCopyUI;

/// Локализация интерфейса. Словарь перевода ru → en/es/pt; русский — исходный текст прямо в коде,
/// он же ключ перевода и запасной вариант, если перевода нет. Язык — в настройках программы (Общие →
/// «Язык»), по умолчанию русский.
public static class L
{
    /// <summary>
    /// Current language code, always one of the codes in Languages. It starts as "ru" and only Set
    /// changes it. Changing it does not re-translate strings already handed out; only later T and F
    /// calls see the new language.
    /// </summary>
    public static string Code { get; private set; } = "ru";

    /// <summary>
    /// Languages offered in settings, as pairs of code and native name. Set and Detect accept only
    /// codes listed here; anything else becomes "en". The order here does not match the columns of
    /// _t: "en" is the second pair but column 0 in the arrays. The column comes from the switch in
    /// Set, so a new language needs a pair here, a case in that switch and one more string in every
    /// array of _t.
    /// </summary>
    public static readonly (string Code, string Name)[] Languages =
    {
        ("ru", "Русский"), ("en", "English"), ("es", "Español"), ("pt", "Português"),
    };

    /// <summary>
    /// Column into each translation array: 0 for en, 1 for es, 2 for pt. T treats any negative
    /// value as "return the Russian text unchanged", so no array slot is ever used for Russian.
    /// </summary>
    static int _idx = -1;   // -1 = русский
    /// <summary>
    /// Key is the exact Russian text passed to T or F, value holds translations in the order en,
    /// es, pt. Lookup uses the default ordinal, case-sensitive string comparer, so "Пауза" and
    /// "пауза", or "Удаление" and "Удаление: " with its trailing space, are separate entries, and a
    /// key differing from the call site by one character silently falls back to Russian. Entries
    /// use indexer syntax, so a repeated key overwrites the earlier one instead of throwing. Every
    /// array needs all three strings; a shorter one throws IndexOutOfRangeException in T for the
    /// missing column.
    /// </summary>
    static readonly Dictionary<string, string[]> _t = new()
    {
        // ── очередь ──────────────────────────────────────────────────────────────────
        ["RoboCopyUI — очередь копирования (robocopy /MT)"] =
            new[] { "RoboCopyUI — copy queue (robocopy /MT)", "RoboCopyUI — cola de copia (robocopy /MT)", "RoboCopyUI — fila de cópia (robocopy /MT)" },
        ["Пауза"]                       = new[] { "Pause", "Pausa", "Pausa" },
        ["Продолжить"]                  = new[] { "Resume", "Continuar", "Continuar" },
        ["Отменить"]                    = new[] { "Cancel", "Cancelar", "Cancelar" },
        ["Убрать завершённые"]          = new[] { "Clear finished", "Quitar terminadas", "Remover concluídas" },
        ["Лог"]                         = new[] { "Log", "Registro", "Log" },
        ["Настройки"]                   = new[] { "Settings", "Ajustes", "Configurações" },
        ["Перетащи файлы/папки в окно, Ctrl+V или drag&drop в Проводнике, или контекстное меню."] =
            new[] { "Drop files/folders here, use Ctrl+V or drag&drop in Explorer, or the context menu.",
                    "Arrastra archivos/carpetas aquí, usa Ctrl+V o arrastrar y soltar en el Explorador, o el menú contextual.",
                    "Arraste arquivos/pastas aqui, use Ctrl+V ou arrastar e soltar no Explorador, ou o menu de contexto." },
        ["Показать"]                    = new[] { "Show", "Mostrar", "Mostrar" },
        ["Выход"]                       = new[] { "Exit", "Salir", "Sair" },
        ["Работает в фоне. Двойной клик по иконке — показать."] =
            new[] { "Running in the background. Double-click the tray icon to show.", "Se ejecuta en segundo plano. Doble clic en el icono para mostrar.", "Em execução em segundo plano. Clique duas vezes no ícone para mostrar." },
        ["Ночная тема включена — переключить на дневную"] =
            new[] { "Dark theme is on — switch to light", "Tema oscuro activo — cambiar a claro", "Tema escuro ativo — mudar para claro" },
        ["Дневная тема включена — переключить на ночную"] =
            new[] { "Light theme is on — switch to dark", "Tema claro activo — cambiar a oscuro", "Tema claro ativo — mudar para escuro" },
        ["Добавить пункты RoboCopy в контекстное меню Проводника?\n(только для текущего пользователя, без прав администратора; снимается в Настройках)"] =
            new[] { "Add RoboCopy items to the Explorer context menu?\n(current user only, no admin rights; can be removed in Settings)",
                    "¿Añadir los elementos RoboCopy al menú contextual del Explorador?\n(solo usuario actual, sin derechos de administrador; se quita en Ajustes)",
                    "Adicionar itens RoboCopy ao menu de contexto do Explorador?\n(apenas usuário atual, sem direitos de administrador; removível em Configurações)" },
        ["В буфере обмена нет файлов. Сначала Ctrl+C в Проводнике."] =
            new[] { "No files in the clipboard. Press Ctrl+C in Explorer first.", "No hay archivos en el portapapeles. Primero Ctrl+C en el Explorador.", "Não há arquivos na área de transferência. Primeiro Ctrl+C no Explorador." },
        ["Переместить в папку:"]        = new[] { "Move to folder:", "Mover a la carpeta:", "Mover para a pasta:" },
        ["Копировать в папку:"]         = new[] { "Copy to folder:", "Copiar a la carpeta:", "Copiar para a pasta:" },
        ["Нельзя копировать папку внутрь самой себя:\n{0}"] =
            new[] { "A folder cannot be copied into itself:\n{0}", "No se puede copiar una carpeta dentro de sí misma:\n{0}", "Uma pasta não pode ser copiada para dentro de si mesma:\n{0}" },
        ["{0} объектов"]                = new[] { "{0} items", "{0} elementos", "{0} itens" },
        ["Удалить {0} БЕЗВОЗВРАТНО, минуя корзину?"] =
            new[] { "Delete {0} PERMANENTLY, bypassing the Recycle Bin?", "¿Eliminar {0} PERMANENTEMENTE, sin pasar por la Papelera?", "Excluir {0} PERMANENTEMENTE, sem passar pela Lixeira?" },
        ["RoboCopyUI — удаление"]       = new[] { "RoboCopyUI — delete", "RoboCopyUI — eliminar", "RoboCopyUI — excluir" },
        ["Готово"]                      = new[] { "Done", "Listo", "Concluído" },
        ["Задание завершено: "]         = new[] { "Job finished: ", "Tarea terminada: ", "Tarefa concluída: " },
        ["хеш {0:0} %"]                 = new[] { "hash {0:0} %", "hash {0:0} %", "hash {0:0} %" },
        ["/с"]                          = new[] { "/s", "/s", "/s" },
        ["Проверка хеша: {0} из {1}, файлов {2}/{3}"] =
            new[] { "Hash check: {0} of {1}, files {2}/{3}", "Comprobando hash: {0} de {1}, archivos {2}/{3}", "Verificação de hash: {0} de {1}, arquivos {2}/{3}" },
        ["{0}: {1} из {2}, файлов {3}/{4}, потоков {5}"] =
            new[] { "{0}: {1} of {2}, files {3}/{4}, threads {5}", "{0}: {1} de {2}, archivos {3}/{4}, hilos {5}", "{0}: {1} de {2}, arquivos {3}/{4}, threads {5}" },
        ["Очередь пуста. Выполнено: {0}, с ошибками: {1}"] =
            new[] { "Queue empty. Done: {0}, failed: {1}", "Cola vacía. Hechas: {0}, con errores: {1}", "Fila vazia. Concluídas: {0}, com erros: {1}" },

        // ── статусы заданий ──────────────────────────────────────────────────────────
        ["в очереди"]                   = new[] { "queued", "en cola", "na fila" },
        ["подсчёт…"]                    = new[] { "counting…", "contando…", "contando…" },
        ["подсчёт"]                     = new[] { "counting", "contando", "contando" },
        ["копирую"]                     = new[] { "copying", "copiando", "copiando" },
        ["удаляю"]                      = new[] { "deleting", "eliminando", "excluindo" },
        ["пауза"]                       = new[] { "paused", "pausa", "pausa" },
        ["проверка хеша"]               = new[] { "hash check", "comprobando hash", "verificando hash" },
        ["проверка"]                    = new[] { "verifying", "verificando", "verificando" },
        ["готово"]                      = new[] { "done", "listo", "concluído" },
        ["ошибка"]                      = new[] { "error", "error", "erro" },
        ["отменено"]                    = new[] { "cancelled", "cancelado", "cancelado" },
        ["ГБ"] = new[] { "GB", "GB", "GB" }, ["МБ"] = new[] { "MB", "MB", "MB" },
        ["КБ"] = new[] { "KB", "KB", "KB" }, ["Б"] = new[] { "B", "B", "B" },
        ["Прервано по Esc: "]           = new[] { "Aborted with Esc: ", "Interrumpido con Esc: ", "Interrompido com Esc: " },

        // ── метки списка и пропорции ─────────────────────────────────────────────────
        ["Задание"]                     = new[] { "Job", "Tarea", "Tarefa" },
        ["Состояние"]                   = new[] { "State", "Estado", "Estado" },
        ["Прогресс"]                    = new[] { "Progress", "Progreso", "Progresso" },
        ["Файлы"]                       = new[] { "Files", "Archivos", "Arquivos" },
        ["Скорость"]                    = new[] { "Speed", "Velocidad", "Velocidade" },
        ["Время"]                       = new[] { "Time", "Tiempo", "Tempo" },
        ["Удаление"]                    = new[] { "Delete", "Eliminación", "Exclusão" },
        ["Перемещение"]                 = new[] { "Move", "Mover", "Mover" },
        ["Копирование"]                 = new[] { "Copy", "Copia", "Cópia" },
        ["  ·  {0} объектов"]           = new[] { "  ·  {0} items", "  ·  {0} elementos", "  ·  {0} itens" },
        ["→ безвозвратно (мимо корзины)"] =
            new[] { "→ permanently (bypassing the Recycle Bin)", "→ permanentemente (sin Papelera)", "→ permanentemente (sem Lixeira)" },
        ["→ Корзина"]                   = new[] { "→ Recycle Bin", "→ Papelera", "→ Lixeira" },
        ["сейчас {0}/с   пик {1}/с"]   = new[] { "now {0}/s   peak {1}/s", "ahora {0}/s   pico {1}/s", "agora {0}/s   pico {1}/s" },
        ["… {0} строк вывода пропущено (показаны последние {1}) …"] =
            new[] { "… {0} output lines skipped (last {1} shown) …", "… {0} líneas omitidas (se muestran las últimas {1}) …", "… {0} linhas omitidas (mostradas as últimas {1}) …" },
        ["Удаление: "]                  = new[] { "Delete: ", "Eliminar: ", "Excluir: " },
        [" (навсегда)"]                 = new[] { " (permanently)", " (permanente)", " (permanente)" },
        [" → Корзина"]                  = new[] { " → Recycle Bin", " → Papelera", " → Lixeira" },

        // ── лог ──────────────────────────────────────────────────────────────────────
        ["VERIFY FAILED: {0} файлов не совпали по хешу:"] =
            new[] { "VERIFY FAILED: {0} files differ by hash:", "VERIFICACIÓN FALLIDA: {0} archivos con hash distinto:", "VERIFICAÇÃO FALHOU: {0} arquivos com hash diferente:" },
        ["  -> в пункте назначения отсутствует"] =
            new[] { "  -> missing in the destination", "  -> falta en el destino", "  -> ausente no destino" },
        ["ничего не скопировано (всё совпадает)"] =
            new[] { "nothing copied (everything matches)", "nada copiado (todo coincide)", "nada copiado (tudo igual)" },
        ["OK, есть лишние файлы в пункте назначения"] =
            new[] { "OK, extra files in the destination", "OK, hay archivos extra en el destino", "OK, há arquivos extras no destino" },
        ["OK, есть несовпадения"]       = new[] { "OK, some mismatches", "OK, hay discrepancias", "OK, há divergências" },
        ["ОШИБКИ копирования"]          = new[] { "copy ERRORS", "ERRORES de copia", "ERROS de cópia" },
        ["фатальная ошибка"]            = new[] { "fatal error", "error fatal", "erro fatal" },
        ["ошибки"]                      = new[] { "errors", "errores", "erros" },

        // ── меню, перехват, интерфейс ──────────────────────────────────────────────
        ["Не удалось определить папку назначения — перетаскивание отменено. Повтори или используй Ctrl+V."] =
            new[] { "Could not determine the destination folder — drop cancelled. Retry or use Ctrl+V.",
                    "No se pudo determinar la carpeta de destino — arrastre cancelado. Reintenta o usa Ctrl+V.",
                    "Não foi possível determinar a pasta de destino — arrasto cancelado. Tente de novo ou use Ctrl+V." },
        ["RoboCopy: копировать в…"]     = new[] { "RoboCopy: copy to…", "RoboCopy: copiar a…", "RoboCopy: copiar para…" },
        ["RoboCopy: переместить в…"]    = new[] { "RoboCopy: move to…", "RoboCopy: mover a…", "RoboCopy: mover para…" },
        ["RoboCopy: вставить сюда"]     = new[] { "RoboCopy: paste here", "RoboCopy: pegar aquí", "RoboCopy: colar aqui" },
        ["RoboCopy: вставить в эту папку"] = new[] { "RoboCopy: paste into this folder", "RoboCopy: pegar en esta carpeta", "RoboCopy: colar nesta pasta" },
        ["RoboCopy: вставить в корень диска"] = new[] { "RoboCopy: paste into the drive root", "RoboCopy: pegar en la raíz de la unidad", "RoboCopy: colar na raiz da unidade" },
        ["Не удалось передать задание запущенному RoboCopyUI:\n"] =
            new[] { "Could not hand the job to the running RoboCopyUI:\n", "No se pudo pasar la tarea al RoboCopyUI en ejecución:\n", "Não foi possível passar a tarefa ao RoboCopyUI em execução:\n" },
        ["Лог — "]                      = new[] { "Log — ", "Registro — ", "Log — " },
        ["Копировать"]                  = new[] { "Copy", "Copiar", "Copiar" },
        ["Сохранить в файл…"]           = new[] { "Save to file…", "Guardar en archivo…", "Salvar em arquivo…" },
        ["Диагностика перехвата (Ctrl+V / drag&drop / Delete)"] =
            new[] { "Hook diagnostics (Ctrl+V / drag&drop / Delete)", "Diagnóstico de intercepción (Ctrl+V / arrastrar / Delete)", "Diagnóstico de interceptação (Ctrl+V / arrastar / Delete)" },
        ["Текст|*.txt|Все файлы|*.*"]   = new[] { "Text|*.txt|All files|*.*", "Texto|*.txt|Todos los archivos|*.*", "Texto|*.txt|Todos os arquivos|*.*" },

        // ── окно настроек ──────────────────────────────────────────────────────────
        ["Настройки RoboCopyUI"]        = new[] { "RoboCopyUI settings", "Ajustes de RoboCopyUI", "Configurações do RoboCopyUI" },
        ["Общие"]                       = new[] { "General", "General", "Geral" },
        ["Проводник"]                   = new[] { "Explorer", "Explorador", "Explorador" },
        ["Параметры robocopy"]          = new[] { "robocopy switches", "Parámetros de robocopy", "Parâmetros do robocopy" },
        ["как в Windows"]               = new[] { "as in Windows", "como en Windows", "como no Windows" },
        ["дневная"] = new[] { "light", "claro", "claro" }, ["ночная"] = new[] { "dark", "oscuro", "escuro" },
        ["Потоков robocopy (/MT) — 8–32 для SSD, 4–8 для HDD/USB:"] =
            new[] { "robocopy threads (/MT) — 8–32 for SSD, 4–8 for HDD/USB:", "Hilos de robocopy (/MT) — 8–32 para SSD, 4–8 para HDD/USB:", "Threads do robocopy (/MT) — 8–32 para SSD, 4–8 para HDD/USB:" },
        ["Повторов при ошибке (/R):"]   = new[] { "Retries on error (/R):", "Reintentos en error (/R):", "Tentativas em erro (/R):" },
        ["Пауза между повторами, сек (/W):"] = new[] { "Wait between retries, s (/W):", "Espera entre reintentos, s (/W):", "Espera entre tentativas, s (/W):" },
        ["Сохранять даты и атрибуты файлов и папок"] =
            new[] { "Keep file and folder timestamps and attributes", "Conservar fechas y atributos de archivos y carpetas", "Manter datas e atributos de arquivos e pastas" },
        ["Не заходить в junction и symlink"] =
            new[] { "Do not follow junctions and symlinks", "No seguir junctions ni symlinks", "Não seguir junctions e symlinks" },
        ["Не перезаписывать более новые файлы в пункте назначения"] =
            new[] { "Do not overwrite newer files in the destination", "No sobrescribir archivos más nuevos en el destino", "Não sobrescrever arquivos mais novos no destino" },
        ["Проверять хеш после копирования (XxHash3, источник ↔ назначение)"] =
            new[] { "Verify hash after copying (XxHash3, source ↔ destination)", "Verificar hash tras copiar (XxHash3, origen ↔ destino)", "Verificar hash após copiar (XxHash3, origem ↔ destino)" },
        ["При перемещении удалять источники мимо Корзины"] =
            new[] { "When moving, delete sources bypassing the Recycle Bin", "Al mover, eliminar los orígenes sin pasar por la Papelera", "Ao mover, excluir as origens sem passar pela Lixeira" },
        ["Интерфейс"]                   = new[] { "Interface", "Interfaz", "Interface" },
        ["Тема:"]                       = new[] { "Theme:", "Tema:", "Tema:" },
        ["Язык:"]                       = new[] { "Language:", "Idioma:", "Idioma:" },
        ["Уведомление в трее по завершении задания"] =
            new[] { "Tray notification when a job finishes", "Notificación en la bandeja al terminar", "Notificação na bandeja ao concluir" },
        ["Скрывать окно, когда очередь выполнена"] =
            new[] { "Hide the window when the queue is done", "Ocultar la ventana al terminar la cola", "Ocultar a janela quando a fila terminar" },
        ["Esc в окне программы — экстренно прервать текущее копирование. Журналы заданий хранятся только в памяти (кнопка «Лог»), на диск не пишутся."] =
            new[] { "Esc in the program window — abort the current copy immediately. Job logs live in memory only (the “Log” button) and are never written to disk.",
                    "Esc en la ventana — interrumpir la copia actual de inmediato. Los registros viven solo en memoria (botón «Registro») y no se escriben en disco.",
                    "Esc na janela — interromper a cópia atual imediatamente. Os logs ficam apenas na memória (botão “Log”) e não são gravados em disco." },
        ["Перехват действий Проводника"] = new[] { "Explorer interception", "Intercepción del Explorador", "Interceptação do Explorador" },
        ["Ctrl+V в Проводнике и на рабочем столе"] =
            new[] { "Ctrl+V in Explorer and on the Desktop", "Ctrl+V en el Explorador y el Escritorio", "Ctrl+V no Explorador e na Área de trabalho" },
        ["Перетаскивание файлов между окнами Проводника"] =
            new[] { "Drag & drop between Explorer windows", "Arrastrar y soltar entre ventanas del Explorador", "Arrastar e soltar entre janelas do Explorador" },
        ["Delete / Shift+Delete — удаление в Корзину / безвозвратно"] =
            new[] { "Delete / Shift+Delete — to the Recycle Bin / permanently", "Delete / Shift+Delete — a la Papelera / permanente", "Delete / Shift+Delete — para a Lixeira / permanente" },
        ["Перехват работает, пока RoboCopyUI запущен (значок в трее). Ctrl+V в адресной строке или поле поиска Проводника не перехватывается."] =
            new[] { "Interception works while RoboCopyUI is running (tray icon). Ctrl+V in the Explorer address bar or search box is not intercepted.",
                    "La intercepción funciona mientras RoboCopyUI está en ejecución (icono en la bandeja). Ctrl+V en la barra de direcciones o la búsqueda no se intercepta.",
                    "A interceptação funciona enquanto o RoboCopyUI está em execução (ícone na bandeja). Ctrl+V na barra de endereços ou na busca não é interceptado." },
        ["Запуск"]                      = new[] { "Startup", "Inicio", "Inicialização" },
        ["Запускать вместе с Windows (в трее)"] =
            new[] { "Start with Windows (in the tray)", "Iniciar con Windows (en la bandeja)", "Iniciar com o Windows (na bandeja)" },
        ["Регистрируется задача Планировщика «при входе пользователя» с автоперезапуском при сбое — надёжнее ключа автозагрузки."] =
            new[] { "Registers a Task Scheduler task “at user logon” with automatic restart on failure — more reliable than a Run key.",
                    "Registra una tarea del Programador «al iniciar sesión» con reinicio automático ante fallos — más fiable que la clave de inicio.",
                    "Registra uma tarefa do Agendador “ao fazer logon” com reinício automático em falha — mais confiável que a chave de inicialização." },
        ["Контекстное меню"]            = new[] { "Context menu", "Menú contextual", "Menu de contexto" },
        ["Убрать пункты RoboCopy из меню Проводника"] =
            new[] { "Remove RoboCopy items from the Explorer menu", "Quitar los elementos RoboCopy del menú del Explorador", "Remover itens RoboCopy do menu do Explorador" },
        ["Добавить пункты RoboCopy в меню Проводника"] =
            new[] { "Add RoboCopy items to the Explorer menu", "Añadir elementos RoboCopy al menú del Explorador", "Adicionar itens RoboCopy ao menu do Explorador" },
        ["«RoboCopy: копировать в…», «переместить в…», «вставить сюда» — только для текущего пользователя, без прав администратора."] =
            new[] { "“RoboCopy: copy to…”, “move to…”, “paste here” — current user only, no admin rights.",
                    "«RoboCopy: copiar a…», «mover a…», «pegar aquí» — solo usuario actual, sin derechos de administrador.",
                    "“RoboCopy: copiar para…”, “mover para…”, “colar aqui” — apenas usuário atual, sem direitos de administrador." },
        ["Каждый ключ включается галочкой и добавляется к команде robocopy. Ключи, которыми программа управляет сама (/E /MT /R /W /COPY /DCOPY /XJ /XO /MOV, /LOG, /NJH /NJS /NDL /NP /BYTES, /L, /MON /MOT, /JOB…), здесь не показаны."] =
            new[] { "Each switch is enabled with a check mark and appended to the robocopy command. Switches the program manages itself (/E /MT /R /W /COPY /DCOPY /XJ /XO /MOV, /LOG, /NJH /NJS /NDL /NP /BYTES, /L, /MON /MOT, /JOB…) are not listed.",
                    "Cada parámetro se activa con una marca y se añade al comando robocopy. Los que el programa gestiona por sí mismo (/E /MT /R /W /COPY /DCOPY /XJ /XO /MOV, /LOG, /NJH /NJS /NDL /NP /BYTES, /L, /MON /MOT, /JOB…) no se muestran.",
                    "Cada parâmetro é ativado com uma marca e adicionado ao comando robocopy. Os que o programa gerencia sozinho (/E /MT /R /W /COPY /DCOPY /XJ /XO /MOV, /LOG, /NJH /NJS /NDL /NP /BYTES, /L, /MON /MOT, /JOB…) não são mostrados." },
        ["Ещё вручную"]                 = new[] { "More, by hand", "Más, a mano", "Mais, manualmente" },
        ["Любые дополнительные ключи как есть — добавляются в конец команды."] =
            new[] { "Any extra switches verbatim — appended to the end of the command.", "Cualquier parámetro adicional tal cual — se añade al final del comando.", "Quaisquer parâmetros adicionais como estão — adicionados ao fim do comando." },
        ["Итоговая команда"]            = new[] { "Resulting command", "Comando resultante", "Comando resultante" },
        ["например 50M"] = new[] { "e.g. 50M", "p. ej. 50M", "ex.: 50M" },
        ["через ;"] = new[] { "separated by ;", "separados por ;", "separados por ;" },
        ["robocopy <источник> <назначение> /E /MT:n /R /W /COPY /DCOPY … "] =
            new[] { "robocopy <source> <destination> /E /MT:n /R /W /COPY /DCOPY … ",
                    "robocopy <origen> <destino> /E /MT:n /R /W /COPY /DCOPY … ",
                    "robocopy <origem> <destino> /E /MT:n /R /W /COPY /DCOPY … " },
        ["Дополнительных ключей нет."]  = new[] { "No extra switches.", "Sin parámetros adicionales.", "Sem parâmetros adicionais." },
        ["Для смены языка программа перезапустится."] =
            new[] { "The program will restart to apply the language.", "El programa se reiniciará para aplicar el idioma.", "O programa será reiniciado para aplicar o idioma." },

        // ── группы параметров и подсказки ──────────────────────────────────────────
        ["Ограничение скорости (I/O)"]  = new[] { "I/O throttling", "Limitación de velocidad (E/S)", "Limitação de velocidade (E/S)" },
        ["Отбор файлов"]                = new[] { "File selection", "Selección de archivos", "Seleção de arquivos" },
        ["Повторы"]                     = new[] { "Retries", "Reintentos", "Tentativas" },
        ["Вывод"]                       = new[] { "Output", "Salida", "Saída" },
        ["несовместимо с многопоточностью: при включении /MT отключается"] =
            new[] { "incompatible with multithreading: /MT is dropped when enabled", "incompatible con multihilo: /MT se desactiva al activarlo", "incompatível com multithreading: /MT é desativado ao ativar" },
        ["ОПАСНО: стирает лишние файлы в папке назначения"] =
            new[] { "DANGER: deletes extra files in the destination folder", "PELIGRO: borra los archivos extra en la carpeta de destino", "PERIGO: apaga arquivos extras na pasta de destino" },
        ["файлы не будут скопированы"]  = new[] { "files will not be copied", "los archivos no se copiarán", "os arquivos não serão copiados" },
        ["данные не копируются"]        = new[] { "data is not copied", "los datos no se copian", "os dados não são copiados" },
        ["Возобновляемый режим"]        = new[] { "Restartable mode", "Modo reanudable", "Modo retomável" },
        ["Прерванный файл докачивается с места обрыва, а не копируется заново. Медленнее на локальных дисках, полезно по сети."] =
            new[] { "An interrupted file resumes from where it stopped instead of being recopied. Slower on local disks, useful over the network.",
                    "Un archivo interrumpido se reanuda donde se cortó en vez de copiarse de nuevo. Más lento en discos locales, útil en red.",
                    "Um arquivo interrompido continua de onde parou em vez de ser copiado de novo. Mais lento em discos locais, útil em rede." },
        ["Режим резервного копирования (backup)"] =
            new[] { "Backup mode", "Modo de copia de seguridad (backup)", "Modo de backup" },
        ["Игнорирует ограничения ACL на файлах и папках (нужна привилегия SeBackupPrivilege — запуск от администратора)."] =
            new[] { "Overrides ACL restrictions on files and folders (needs SeBackupPrivilege — run as administrator).",
                    "Ignora las restricciones ACL de archivos y carpetas (requiere SeBackupPrivilege — ejecutar como administrador).",
                    "Ignora restrições de ACL em arquivos e pastas (requer SeBackupPrivilege — executar como administrador)." },
        ["Возобновляемый, при отказе в доступе — backup"] =
            new[] { "Restartable; backup mode on access denied", "Reanudable; backup si se deniega el acceso", "Retomável; backup se o acesso for negado" },
        ["Сначала /Z, при «отказано в доступе» переключается в /B."] =
            new[] { "/Z first, switches to /B on “access denied”.", "Primero /Z; con «acceso denegado» pasa a /B.", "Primeiro /Z; com “acesso negado” passa a /B." },
        ["Небуферизованный ввод-вывод"] = new[] { "Unbuffered I/O", "E/S sin búfer", "E/S sem buffer" },
        ["Рекомендуется для больших файлов (гигабайты): не забивает файловый кэш Windows."] =
            new[] { "Recommended for large files (gigabytes): does not flood the Windows file cache.", "Recomendado para archivos grandes (gigabytes): no satura la caché de archivos de Windows.", "Recomendado para arquivos grandes (gigabytes): não lota o cache de arquivos do Windows." },
        ["Шифрованные файлы (EFS) копировать как RAW"] =
            new[] { "Copy encrypted (EFS) files in RAW mode", "Copiar archivos cifrados (EFS) en modo RAW", "Copiar arquivos criptografados (EFS) em modo RAW" },
        ["Копирует EFS-файлы в зашифрованном виде без расшифровки."] =
            new[] { "Copies EFS files encrypted, without decrypting them.", "Copia los archivos EFS cifrados, sin descifrarlos.", "Copia arquivos EFS criptografados, sem descriptografar." },
        ["Что ещё копировать у файлов"] = new[] { "What else to copy for files", "Qué más copiar de los archivos", "O que mais copiar dos arquivos" },
        ["К D (данные), A (атрибуты), T (время) с вкладки «Общие» добавить: S — права NTFS (ACL), O — владелец, U — аудит, X — пропустить альтернативные потоки данных."] =
            new[] { "In addition to D (data), A (attributes), T (times) from the General tab: S — NTFS permissions (ACL), O — owner, U — auditing, X — skip alternate data streams.",
                    "Además de D (datos), A (atributos), T (fechas) de la pestaña General: S — permisos NTFS (ACL), O — propietario, U — auditoría, X — omitir flujos alternativos.",
                    "Além de D (dados), A (atributos), T (datas) da aba Geral: S — permissões NTFS (ACL), O — proprietário, U — auditoria, X — pular fluxos alternativos." },
        ["Что ещё копировать у папок"]  = new[] { "What else to copy for folders", "Qué más copiar de las carpetas", "O que mais copiar das pastas" },
        ["К D, A, T добавить: E — расширенные атрибуты, X — пропустить альтернативные потоки."] =
            new[] { "In addition to D, A, T: E — extended attributes, X — skip alternate data streams.", "Además de D, A, T: E — atributos extendidos, X — omitir flujos alternativos.", "Além de D, A, T: E — atributos estendidos, X — pular fluxos alternativos." },
        ["Исправлять права на всех файлах"] = new[] { "Fix permissions on all files", "Corregir permisos en todos los archivos", "Corrigir permissões em todos os arquivos" },
        ["Применяет права NTFS даже к пропущенным (уже существующим) файлам. Требует S, O или U в /COPY."] =
            new[] { "Applies NTFS permissions even to skipped (existing) files. Requires S, O or U in /COPY.", "Aplica permisos NTFS incluso a archivos omitidos (existentes). Requiere S, O o U en /COPY.", "Aplica permissões NTFS mesmo a arquivos pulados (existentes). Requer S, O ou U em /COPY." },
        ["Исправлять время на всех файлах"] = new[] { "Fix timestamps on all files", "Corregir fechas en todos los archivos", "Corrigir datas em todos os arquivos" },
        ["Ставит время файла даже на пропущенных файлах."] = new[] { "Sets file times even on skipped files.", "Establece las fechas incluso en archivos omitidos.", "Define as datas mesmo em arquivos pulados." },
        ["Удалять в пункте назначения то, чего нет в источнике"] = new[] { "Delete destination files missing from the source", "Eliminar en el destino lo que no existe en el origen", "Excluir no destino o que não existe na origem" },
        ["Файлы и папки пункта назначения, отсутствующие в источнике, удаляются."] = new[] { "Destination files and folders that do not exist in the source are deleted.", "Se eliminan los archivos y carpetas del destino que no existen en el origen.", "Arquivos e pastas do destino que não existem na origem são excluídos." },
        ["Зеркалировать дерево (/E + /PURGE)"] = new[] { "Mirror the tree (/E + /PURGE)", "Reflejar el árbol (/E + /PURGE)", "Espelhar a árvore (/E + /PURGE)" },
        ["Пункт назначения становится точной копией источника."] = new[] { "The destination becomes an exact copy of the source.", "El destino se convierte en una copia exacta del origen.", "O destino se torna uma cópia exata da origem." },
        ["Не копировать содержимое файлов"] = new[] { "Do not copy file contents", "No copiar el contenido de los archivos", "Não copiar o conteúdo dos arquivos" },
        ["Полезно только вместе с /PURGE — чтобы лишь удалить лишнее."] = new[] { "Only useful with /PURGE — to delete extras only.", "Solo útil con /PURGE — para eliminar únicamente lo sobrante.", "Útil apenas com /PURGE — para excluir somente os extras." },
        ["Добавить атрибуты скопированным"] = new[] { "Add attributes to copied files", "Añadir atributos a los archivos copiados", "Adicionar atributos aos arquivos copiados" },
        ["R — только чтение, A — архивный, S — системный, H — скрытый, C — сжатый, N — не индексировать, E — шифрованный, T — временный."] = new[] { "R — read-only, A — archive, S — system, H — hidden, C — compressed, N — not indexed, E — encrypted, T — temporary.", "R — solo lectura, A — archivo, S — sistema, H — oculto, C — comprimido, N — sin indexar, E — cifrado, T — temporal.", "R — somente leitura, A — arquivo, S — sistema, H — oculto, C — compactado, N — não indexado, E — criptografado, T — temporário." },
        ["Снять атрибуты со скопированных"] = new[] { "Remove attributes from copied files", "Quitar atributos de los archivos copiados", "Remover atributos dos arquivos copiados" },
        ["R A S H C N E T, O — автономный (offline)."] = new[] { "R A S H C N E T, O — offline.", "R A S H C N E T, O — sin conexión (offline).", "R A S H C N E T, O — offline." },
        ["Создать только дерево папок и пустые файлы"] = new[] { "Create the folder tree and zero-length files only", "Crear solo el árbol de carpetas y archivos vacíos", "Criar apenas a árvore de pastas e arquivos vazios" },
        ["Файлы нулевой длины — заготовка структуры."] = new[] { "Zero-length files — a skeleton of the structure.", "Archivos de longitud cero — esqueleto de la estructura.", "Arquivos de tamanho zero — esqueleto da estrutura." },
        ["Имена в формате 8.3 (FAT)"] = new[] { "8.3 (FAT) file names", "Nombres en formato 8.3 (FAT)", "Nomes no formato 8.3 (FAT)" },
        ["Для очень старых FAT-носителей и устройств."] = new[] { "For very old FAT media and devices.", "Para medios y dispositivos FAT muy antiguos.", "Para mídias e dispositivos FAT muito antigos." },
        ["Отключить поддержку путей длиннее 256 символов"] = new[] { "Disable paths longer than 256 characters", "Desactivar rutas de más de 256 caracteres", "Desativar caminhos com mais de 256 caracteres" },
        ["Обычно не нужно: длинные пути поддерживаются."] = new[] { "Normally not needed: long paths are supported.", "Normalmente innecesario: las rutas largas se admiten.", "Normalmente desnecessário: caminhos longos são suportados." },
        ["Копировать junction-ссылки как ссылки"] = new[] { "Copy junctions as links", "Copiar junctions como enlaces", "Copiar junctions como links" },
        ["Вместо содержимого, на которое они указывают."] = new[] { "Instead of the content they point to.", "En lugar del contenido al que apuntan.", "Em vez do conteúdo para o qual apontam." },
        ["Копировать символические ссылки как ссылки"] = new[] { "Copy symbolic links as links", "Copiar enlaces simbólicos como enlaces", "Copiar links simbólicos como links" },
        ["Не переходить по symlink, создавать копию ссылки."] = new[] { "Do not follow symlinks; create a copy of the link.", "No seguir los symlinks; crear una copia del enlace.", "Não seguir symlinks; criar uma cópia do link." },
        ["Не копировать информацию о папках"] = new[] { "Do not copy folder information", "No copiar información de carpetas", "Não copiar informações de pastas" },
        ["Папки создаются с атрибутами по умолчанию."] = new[] { "Folders are created with default attributes.", "Las carpetas se crean con atributos predeterminados.", "As pastas são criadas com atributos padrão." },
        ["Без Windows Copy Offload (ODX)"] = new[] { "Without Windows Copy Offload (ODX)", "Sin Windows Copy Offload (ODX)", "Sem Windows Copy Offload (ODX)" },
        ["Для некоторых СХД/сетевых хранилищ ODX работает хуже обычного копирования."] = new[] { "On some storage arrays/NAS, ODX performs worse than a plain copy.", "En algunos sistemas de almacenamiento/NAS, ODX rinde peor que la copia normal.", "Em alguns storages/NAS, o ODX é pior que a cópia comum." },
        ["Сжатие при передаче по сети (SMB)"] = new[] { "Network compression (SMB)", "Compresión en la red (SMB)", "Compressão na rede (SMB)" },
        ["Если сервер поддерживает SMB compression."] = new[] { "If the server supports SMB compression.", "Si el servidor admite compresión SMB.", "Se o servidor suportar compressão SMB." },
        ["Сохранять разрежённость (sparse) файлов"] = new[] { "Keep sparse files sparse", "Conservar archivos dispersos (sparse)", "Manter arquivos esparsos (sparse)" },
        ["y — да (по умолчанию), n — нет."] = new[] { "y — yes (default), n — no.", "y — sí (predeterminado), n — no.", "y — sim (padrão), n — não." },
        ["Не использовать блочное клонирование"] = new[] { "Do not use block cloning", "No usar clonación de bloques", "Não usar clonagem de blocos" },
        ["Отключает block cloning (ReFS/Dev Drive)."] = new[] { "Disables block cloning (ReFS/Dev Drive).", "Desactiva la clonación de bloques (ReFS/Dev Drive).", "Desativa a clonagem de blocos (ReFS/Dev Drive)." },
        ["Макс. размер блока ввода-вывода"] = new[] { "Max I/O block size", "Tamaño máx. de bloque de E/S", "Tamanho máx. do bloco de E/S" },
        ["n[K|M|G] — байт за один цикл чтения/записи, например 4M."] = new[] { "n[K|M|G] — bytes per read/write cycle, e.g. 4M.", "n[K|M|G] — bytes por ciclo de lectura/escritura, p. ej. 4M.", "n[K|M|G] — bytes por ciclo de leitura/gravação, ex.: 4M." },
        ["Ограничить скорость копирования"] = new[] { "Limit copy speed", "Limitar la velocidad de copia", "Limitar a velocidade de cópia" },
        ["n[K|M|G] в секунду, например 50M. Минимум 512K."] = new[] { "n[K|M|G] per second, e.g. 50M. Minimum 512K.", "n[K|M|G] por segundo, p. ej. 50M. Mínimo 512K.", "n[K|M|G] por segundo, ex.: 50M. Mínimo 512K." },
        ["Порог размера файла для ограничения"] = new[] { "File size threshold for throttling", "Umbral de tamaño para la limitación", "Limite de tamanho para a limitação" },
        ["n[K|M|G] — файлы меньше порога не ограничиваются."] = new[] { "n[K|M|G] — files below the threshold are not throttled.", "n[K|M|G] — los archivos menores no se limitan.", "n[K|M|G] — arquivos menores não são limitados." },
        ["Только файлы с атрибутом «архивный»"] = new[] { "Only files with the Archive attribute", "Solo archivos con el atributo «archivo»", "Apenas arquivos com o atributo “arquivo”" },
        ["Атрибут не сбрасывается."] = new[] { "The attribute is not reset.", "El atributo no se restablece.", "O atributo não é redefinido." },
        ["Только файлы с атрибутом «архивный», сбрасывать его"] = new[] { "Only files with the Archive attribute, then reset it", "Solo archivos con el atributo «archivo», y restablecerlo", "Apenas arquivos com o atributo “arquivo”, e redefini-lo" },
        ["Инкрементное копирование по архивному биту."] = new[] { "Incremental copy by archive bit.", "Copia incremental por el bit de archivo.", "Cópia incremental pelo bit de arquivo." },
        ["Включать только файлы с атрибутами"] = new[] { "Include only files with attributes", "Incluir solo archivos con atributos", "Incluir apenas arquivos com atributos" },
        ["Любой из: R A S H C N E T O."] = new[] { "Any of: R A S H C N E T O.", "Cualquiera de: R A S H C N E T O.", "Qualquer de: R A S H C N E T O." },
        ["Исключать файлы с атрибутами"] = new[] { "Exclude files with attributes", "Excluir archivos con atributos", "Excluir arquivos com atributos" },
        ["Любой из: R A S H C N E T O. Например H — пропускать скрытые."] = new[] { "Any of: R A S H C N E T O. E.g. H — skip hidden files.", "Cualquiera de: R A S H C N E T O. P. ej. H — omitir ocultos.", "Qualquer de: R A S H C N E T O. Ex.: H — pular ocultos." },
        ["Исключить файлы (маски)"] = new[] { "Exclude files (masks)", "Excluir archivos (máscaras)", "Excluir arquivos (máscaras)" },
        ["Через точку с запятой: *.tmp; Thumbs.db; ~$*"] = new[] { "Semicolon-separated: *.tmp; Thumbs.db; ~$*", "Separados por punto y coma: *.tmp; Thumbs.db; ~$*", "Separados por ponto e vírgula: *.tmp; Thumbs.db; ~$*" },
        ["Исключить папки (имена/пути)"] = new[] { "Exclude folders (names/paths)", "Excluir carpetas (nombres/rutas)", "Excluir pastas (nomes/caminhos)" },
        ["Через точку с запятой: node_modules; .git; $RECYCLE.BIN"] = new[] { "Semicolon-separated: node_modules; .git; $RECYCLE.BIN", "Separados por punto y coma: node_modules; .git; $RECYCLE.BIN", "Separados por ponto e vírgula: node_modules; .git; $RECYCLE.BIN" },
        ["Пропускать «изменённые» (то же время, другой размер)"] = new[] { "Skip “changed” files (same time, different size)", "Omitir «modificados» (misma fecha, distinto tamaño)", "Pular “alterados” (mesma data, tamanho diferente)" },
        ["Пропускать более новые в источнике"] = new[] { "Skip files newer in the source", "Omitir los más nuevos en el origen", "Pular os mais novos na origem" },
        ["Не перезаписывать пункт назначения файлом, который новее в источнике."] = new[] { "Do not overwrite the destination with a file that is newer in the source.", "No sobrescribir el destino con un archivo más nuevo en el origen.", "Não sobrescrever o destino com um arquivo mais novo na origem." },
        ["Не трогать лишние файлы пункта назначения"] = new[] { "Leave extra destination files alone", "No tocar los archivos extra del destino", "Não mexer nos arquivos extras do destino" },
        ["Файлы, которых нет в источнике, не показывать и не удалять (отменяет /PURGE)."] = new[] { "Files missing from the source are neither listed nor deleted (overrides /PURGE).", "Los archivos que no están en el origen no se muestran ni se eliminan (anula /PURGE).", "Arquivos ausentes na origem não são listados nem excluídos (anula /PURGE)." },
        ["Не добавлять новые файлы"]    = new[] { "Do not add new files", "No añadir archivos nuevos", "Não adicionar arquivos novos" },
        ["Копировать только то, что уже есть в пункте назначения (обновление)."] = new[] { "Copy only what already exists in the destination (update).", "Copiar solo lo que ya existe en el destino (actualización).", "Copiar apenas o que já existe no destino (atualização)." },
        ["Включать файлы с другим временем изменения (change time)"] = new[] { "Include files with a different change time", "Incluir archivos con distinta hora de cambio (change time)", "Incluir arquivos com change time diferente" },
        ["Файлы с одинаковыми данными, но другим NTFS change time."] = new[] { "Files with identical data but a different NTFS change time.", "Archivos con los mismos datos pero distinto change time NTFS.", "Arquivos com os mesmos dados, mas change time NTFS diferente." },
        ["Копировать одинаковые файлы"] = new[] { "Copy identical files", "Copiar archivos idénticos", "Copiar arquivos idênticos" },
        ["Перезаписывать, даже если имя, размер, время и атрибуты совпадают."] = new[] { "Overwrite even if name, size, times and attributes match.", "Sobrescribir aunque coincidan nombre, tamaño, fechas y atributos.", "Sobrescrever mesmo que nome, tamanho, datas e atributos coincidam." },
        ["Копировать «подправленные» файлы"] = new[] { "Copy “tweaked” files", "Copiar archivos «retocados»", "Copiar arquivos “ajustados”" },
        ["Те же имя, размер и время, но другие атрибуты."] = new[] { "Same name, size and times, but different attributes.", "Mismo nombre, tamaño y fechas, pero distintos atributos.", "Mesmo nome, tamanho e datas, mas atributos diferentes." },
        ["Макс. размер файла, байт"]    = new[] { "Max file size, bytes", "Tamaño máx. de archivo, bytes", "Tamanho máx. do arquivo, bytes" },
        ["Файлы больше — пропускаются."] = new[] { "Larger files are skipped.", "Los archivos mayores se omiten.", "Arquivos maiores são pulados." },
        ["Мин. размер файла, байт"]     = new[] { "Min file size, bytes", "Tamaño mín. de archivo, bytes", "Tamanho mín. do arquivo, bytes" },
        ["Файлы меньше — пропускаются."] = new[] { "Smaller files are skipped.", "Los archivos menores se omiten.", "Arquivos menores são pulados." },
        ["Макс. возраст, дней (или дата ГГГГММДД)"] = new[] { "Max age, days (or date YYYYMMDD)", "Antigüedad máx., días (o fecha AAAAMMDD)", "Idade máx., dias (ou data AAAAMMDD)" },
        ["Файлы старше — пропускаются."] = new[] { "Older files are skipped.", "Los archivos más antiguos se omiten.", "Arquivos mais antigos são pulados." },
        ["Мин. возраст, дней (или дата ГГГГММДД)"] = new[] { "Min age, days (or date YYYYMMDD)", "Antigüedad mín., días (o fecha AAAAMMDD)", "Idade mín., dias (ou data AAAAMMDD)" },
        ["Файлы новее — пропускаются."] = new[] { "Newer files are skipped.", "Los archivos más nuevos se omiten.", "Arquivos mais novos são pulados." },
        ["Последний доступ не раньше, дней (или дата)"] = new[] { "Last access no earlier than, days (or date)", "Último acceso no anterior a, días (o fecha)", "Último acesso não anterior a, dias (ou data)" },
        ["Пропускать файлы, которыми не пользовались дольше n дней."] = new[] { "Skip files unused for more than n days.", "Omitir archivos sin uso durante más de n días.", "Pular arquivos sem uso há mais de n dias." },
        ["Последний доступ не позже, дней (или дата)"] = new[] { "Last access no later than, days (or date)", "Último acceso no posterior a, días (o fecha)", "Último acesso não posterior a, dias (ou data)" },
        ["Пропускать файлы, которыми пользовались в последние n дней."] = new[] { "Skip files used in the last n days.", "Omitir archivos usados en los últimos n días.", "Pular arquivos usados nos últimos n dias." },
        ["Исключать junction-точки папок"] = new[] { "Exclude folder junction points", "Excluir junctions de carpetas", "Excluir junctions de pastas" },
        ["Исключать junction-точки файлов"] = new[] { "Exclude file junction points", "Excluir junctions de archivos", "Excluir junctions de arquivos" },
        ["Время FAT (точность 2 с)"]    = new[] { "FAT file times (2-second precision)", "Fechas FAT (precisión de 2 s)", "Datas FAT (precisão de 2 s)" },
        ["Для сравнения с FAT/exFAT/Samba/NAS — иначе файлы копируются повторно."] = new[] { "For comparing with FAT/exFAT/Samba/NAS — otherwise files get recopied.", "Para comparar con FAT/exFAT/Samba/NAS — si no, los archivos se recopian.", "Para comparar com FAT/exFAT/Samba/NAS — senão os arquivos são copiados de novo." },
        ["Компенсировать разницу в 1 час (летнее время)"] = new[] { "Compensate a 1-hour DST difference", "Compensar la diferencia de 1 hora (horario de verano)", "Compensar a diferença de 1 hora (horário de verão)" },
        ["Для сравнения времени между томами с разной обработкой DST."] = new[] { "For comparing times between volumes that handle DST differently.", "Para comparar fechas entre volúmenes con distinto tratamiento del DST.", "Para comparar datas entre volumes com tratamento de DST diferente." },
        ["Ждать определения сетевых имён (ошибка 67)"] = new[] { "Wait for share names to be defined (error 67)", "Esperar la definición de nombres de red (error 67)", "Aguardar a definição de nomes de rede (erro 67)" },
        ["Повторять, пока сетевая шара не станет доступна."] = new[] { "Retry until the network share becomes available.", "Reintentar hasta que el recurso de red esté disponible.", "Repetir até o compartilhamento de rede ficar disponível." },
        ["Режим малого свободного места"] = new[] { "Low free space mode", "Modo de poco espacio libre", "Modo de pouco espaço livre" },
        ["Пауза, когда в пункте назначения остаётся меньше n[K|M|G]; пусто — 10 % тома."] = new[] { "Pauses when less than n[K|M|G] remains in the destination; empty — 10 % of the volume.", "Pausa cuando quedan menos de n[K|M|G] en el destino; vacío — 10 % del volumen.", "Pausa quando restam menos de n[K|M|G] no destino; vazio — 10 % do volume." },
        ["Подробный вывод (показывать пропущенные)"] = new[] { "Verbose output (show skipped files)", "Salida detallada (mostrar omitidos)", "Saída detalhada (mostrar pulados)" },
        ["В журнале задания появятся и пропущенные файлы."] = new[] { "Skipped files will appear in the job log too.", "Los archivos omitidos aparecerán también en el registro.", "Os arquivos pulados também aparecerão no log." },
        ["Показывать все лишние файлы пункта назначения"] = new[] { "Show all extra destination files", "Mostrar todos los archivos extra del destino", "Mostrar todos os arquivos extras do destino" },
        ["Не только выбранные."]        = new[] { "Not just the selected ones.", "No solo los seleccionados.", "Não apenas os selecionados." },

        ["удалено недокопированных файлов: {0}"] =
            new[] { "partially copied files removed: {0}", "archivos copiados parcialmente eliminados: {0}", "arquivos parcialmente copiados removidos: {0}" },
        ["RoboCopyUI перезапущен после сбоя. Диагностика — в окне «Лог»."] =
            new[] { "RoboCopyUI was restarted after a crash. Diagnostics are in the Log window.", "RoboCopyUI se reinició tras un fallo. El diagnóstico está en la ventana Registro.", "O RoboCopyUI foi reiniciado após uma falha. O diagnóstico está na janela Log." },
        ["Пункт «Вставить» в контекстном меню Проводника и на панели команд тоже выполняется через RoboCopyUI — собственных пунктов в меню программа не добавляет."] =
            new[] { "Explorer's own “Paste” in the context menu and on the command bar also runs through RoboCopyUI — the program adds no menu items of its own.",
                    "«Pegar» del menú contextual y de la barra de comandos del Explorador también pasa por RoboCopyUI — el programa no añade elementos propios al menú.",
                    "“Colar” do menu de contexto e da barra de comandos do Explorador também passa pelo RoboCopyUI — o programa não adiciona itens próprios ao menu." },
        ["Delete удаляет сразу безвозвратно (как Shift+Delete), не в Корзину"] =
            new[] { "Delete deletes permanently right away (like Shift+Delete), not to the Recycle Bin",
                    "Delete elimina de forma permanente de inmediato (como Shift+Delete), no a la Papelera",
                    "Delete apaga permanentemente de imediato (como Shift+Delete), não para a Lixeira" },
        ["Спрашивать подтверждение перед безвозвратным удалением"] =
            new[] { "Ask for confirmation before permanent deletion", "Pedir confirmación antes de eliminar permanentemente", "Pedir confirmação antes de apagar permanentemente" },
        ["Безвозвратное удаление программа выполняет сама, многопоточно (robocopy удалять не умеет, а его обход «зеркалом пустой папки» в тестах в 3 раза медленнее и проходит сквозь junction-ссылки). Ссылки удаляются как ссылки, внутрь программа не заходит. В Корзину объекты умеет класть только Проводник — этот путь остаётся штатным."] =
            new[] { "Permanent deletion is done by the program itself, multi-threaded (robocopy cannot delete; its «mirror an empty folder» workaround was 3× slower in tests and walks through junctions). Links are removed as links, never entered. Only Explorer can put items into the Recycle Bin — that path stays native.",
                    "La eliminación permanente la hace el propio programa, en varios hilos (robocopy no sabe eliminar; su truco de «reflejar una carpeta vacía» fue 3 veces más lento en las pruebas y atraviesa los enlaces junction). Los enlaces se eliminan como enlaces, sin entrar en ellos. Solo el Explorador puede enviar a la Papelera — esa vía sigue siendo la nativa.",
                    "A exclusão permanente é feita pelo próprio programa, em várias threads (o robocopy não sabe apagar; o truque de «espelhar uma pasta vazia» foi 3× mais lento nos testes e atravessa junctions). Links são removidos como links, sem entrar neles. Só o Explorador consegue enviar para a Lixeira — esse caminho continua nativo." },
        ["Эти объекты RoboCopyUI не удаляет:"] = new[] { "RoboCopyUI does not delete these items:", "RoboCopyUI no elimina estos elementos:", "O RoboCopyUI não apaga estes itens:" },
        ["некорректный путь"]           = new[] { "invalid path", "ruta no válida", "caminho inválido" },
        ["содержимое Корзины — это делает Проводник"] =
            new[] { "Recycle Bin contents — Explorer handles that", "contenido de la Papelera — eso lo hace el Explorador", "conteúdo da Lixeira — isso é feito pelo Explorador" },
        ["системная папка"]             = new[] { "system folder", "carpeta del sistema", "pasta do sistema" },
        ["старт"] = new[] { "start", "inicio", "início" }, ["финиш"] = new[] { "end", "fin", "fim" }, ["ещё"] = new[] { "left", "faltan", "faltam" },
        ["с"] = new[] { "s", "s", "s" },
        ["RoboCopyUI — файлы уже существуют"] =
            new[] { "RoboCopyUI — files already exist", "RoboCopyUI — los archivos ya existen", "RoboCopyUI — os arquivos já existem" },
        ["В «{0}» уже есть {1} файлов с такими именами (в источнике новее: {2}, в назначении новее: {3}). Одинаковые по размеру и дате не считаются — robocopy их пропускает."] =
            new[] { "“{0}” already contains {1} files with these names (newer in source: {2}, newer in destination: {3}). Files identical in size and date are not counted — robocopy skips them.",
                    "«{0}» ya contiene {1} archivos con estos nombres (más nuevos en el origen: {2}, más nuevos en el destino: {3}). Los idénticos en tamaño y fecha no se cuentan — robocopy los omite.",
                    "“{0}” já contém {1} arquivos com estes nomes (mais novos na origem: {2}, mais novos no destino: {3}). Idênticos em tamanho e data não são contados — o robocopy os ignora." },
        ["Файл"] = new[] { "File", "Archivo", "Arquivo" }, ["Источник"] = new[] { "Source", "Origen", "Origem" }, ["Назначение"] = new[] { "Destination", "Destino", "Destino" },
        ["новее"] = new[] { "newer", "más nuevo", "mais novo" }, ["… и ещё {0}"] = new[] { "… and {0} more", "… y {0} más", "… e mais {0}" },
        ["Отмена"] = new[] { "Cancel", "Cancelar", "Cancelar" },
        ["Ничего не копировать, задание отменяется"] = new[] { "Copy nothing, the job is cancelled", "No copiar nada, la tarea se cancela", "Não copiar nada, a tarefa é cancelada" },
        ["Пропустить существующие"] = new[] { "Skip existing", "Omitir existentes", "Ignorar existentes" },
        ["Копировать только файлы, которых в назначении нет (robocopy /XC /XN /XO)"] = new[] { "Copy only files missing in the destination (robocopy /XC /XN /XO)", "Copiar solo los archivos que faltan en el destino (robocopy /XC /XN /XO)", "Copiar apenas os arquivos que faltam no destino (robocopy /XC /XN /XO)" },
        ["Заменить только более новыми"] = new[] { "Replace with newer only", "Reemplazar solo con más nuevos", "Substituir apenas por mais novos" },
        ["Файлы, которые в назначении новее, остаются (robocopy /XO)"] = new[] { "Files that are newer in the destination are kept (robocopy /XO)", "Los archivos más nuevos en el destino se conservan (robocopy /XO)", "Arquivos mais novos no destino são mantidos (robocopy /XO)" },
        ["Заменить все"] = new[] { "Replace all", "Reemplazar todos", "Substituir todos" },
        ["Все отличающиеся файлы перезаписываются источником"] = new[] { "Every differing file is overwritten by the source", "Todos los archivos diferentes se sobrescriben con el origen", "Todos os arquivos diferentes são sobrescritos pela origem" },
        ["спрашивать (как Проводник)"] = new[] { "ask (like Explorer)", "preguntar (como el Explorador)", "perguntar (como o Explorador)" },
        ["заменять все"] = new[] { "replace all", "reemplazar todos", "substituir todos" },
        ["заменять только более новыми (/XO)"] = new[] { "replace with newer only (/XO)", "reemplazar solo con más nuevos (/XO)", "substituir apenas por mais novos (/XO)" },
        ["пропускать существующие (/XC /XN /XO)"] = new[] { "skip existing (/XC /XN /XO)", "omitir existentes (/XC /XN /XO)", "ignorar existentes (/XC /XN /XO)" },
        ["Если файл уже есть в назначении:"] = new[] { "If a file already exists in the destination:", "Si el archivo ya existe en el destino:", "Se o arquivo já existe no destino:" },
        ["Одинаковые файлы (размер и дата совпадают) robocopy пропускает всегда. Вопрос задаётся один раз на задание, со списком отличающихся файлов и датами с обеих сторон."] =
            new[] { "Identical files (same size and date) are always skipped by robocopy. The question is asked once per job, with the list of differing files and dates on both sides.",
                    "Los archivos idénticos (mismo tamaño y fecha) siempre se omiten. La pregunta se hace una vez por tarea, con la lista de archivos diferentes y las fechas de ambos lados.",
                    "Arquivos idênticos (mesmo tamanho e data) são sempre ignorados. A pergunta é feita uma vez por tarefa, com a lista dos arquivos diferentes e as datas de ambos os lados." },
        ["ждёт ответа"] = new[] { "waiting for answer", "esperando respuesta", "aguardando resposta" }, ["вопрос"] = new[] { "question", "pregunta", "pergunta" },

        ["О программе"] = new[] { "About", "Acerca de", "Sobre" },
        ["Версия {0}"] = new[] { "Version {0}", "Versión {0}", "Versão {0}" },
        ["Автор: {0}"] = new[] { "Author: {0}", "Autor: {0}", "Autor: {0}" },
        ["Замена штатного копировщика Проводника: копирование и перемещение через robocopy /MT с проверкой хеша, многопоточное удаление, перехват Ctrl+C/V, «Вставить», drag&drop и Delete."] =
            new[] { "A replacement for Explorer's copy engine: copy and move through robocopy /MT with hash verification, multi-threaded deletion, interception of Ctrl+C/V, “Paste”, drag&drop and Delete.",
                    "Sustituto del copiador del Explorador: copia y movimiento mediante robocopy /MT con verificación de hash, borrado multihilo, intercepción de Ctrl+C/V, «Pegar», arrastrar y soltar y Delete.",
                    "Substituto do copiador do Explorador: cópia e movimentação via robocopy /MT com verificação de hash, exclusão multithread, interceptação de Ctrl+C/V, “Colar”, arrastar e soltar e Delete." },
        ["Сборка: .NET {0} · robocopy из состава Windows · © {1}"] =
            new[] { "Build: .NET {0} · robocopy shipped with Windows · © {1}", "Compilación: .NET {0} · robocopy incluido en Windows · © {1}", "Build: .NET {0} · robocopy incluído no Windows · © {1}" },

        // ── папки устройств: MTP через adb ─────────────────────────────────────────
        ["Папки телефона/планшета (Android по USB): копировать через adb, минуя MTP"] =
            new[] { "Phone/tablet folders (Android over USB): copy through adb, bypassing MTP", "Carpetas del teléfono/tableta (Android por USB): copiar mediante adb, sin MTP", "Pastas do telefone/tablet (Android por USB): copiar via adb, sem MTP" },
        ["adb найден: {0}. Нужна включённая USB-отладка на устройстве и авторизованный ПК; иначе копирует Проводник по MTP."] =
            new[] { "adb found: {0}. USB debugging must be enabled on the device and this PC authorized; otherwise Explorer copies over MTP.",
                    "adb encontrado: {0}. La depuración USB debe estar activada en el dispositivo y este PC autorizado; si no, copia el Explorador por MTP.",
                    "adb encontrado: {0}. A depuração USB precisa estar ativada no dispositivo e este PC autorizado; caso contrário, o Explorador copia por MTP." },
        ["adb.exe не найден (PATH или Android SDK platform-tools) — папки устройств копирует Проводник по MTP."] =
            new[] { "adb.exe not found (PATH or Android SDK platform-tools) — device folders are copied by Explorer over MTP.",
                    "adb.exe no encontrado (PATH o Android SDK platform-tools): las carpetas de dispositivos las copia el Explorador por MTP.",
                    "adb.exe não encontrado (PATH ou Android SDK platform-tools) — pastas de dispositivos são copiadas pelo Explorador por MTP." },

        // ── очередь ────────────────────────────────────────────────────────────────
        ["Такое задание уже в очереди — повтор не добавлен."] =
            new[] { "This job is already queued — duplicate not added.", "Esta tarea ya está en la cola — no se añadió el duplicado.", "Esta tarefa já está na fila — a duplicata não foi adicionada." },
        ["  ·  в очереди ещё {0}"] = new[] { "  ·  {0} more queued", "  ·  {0} más en cola", "  ·  mais {0} na fila" },
        ["Внимание: {0} файлов с именами устройств DOS (nul, con, aux, prn, com1–9, lpt1–9) — обычно мусор, оставленный скриптами («> nul» в bash); копируются как есть: {1}"] =
            new[] { "Note: {0} files are named after DOS devices (nul, con, aux, prn, com1–9, lpt1–9) — usually junk left by scripts (\"> nul\" in bash); copied as they are: {1}",
                    "Atención: {0} archivos con nombres de dispositivos DOS (nul, con, aux, prn, com1–9, lpt1–9): normalmente basura dejada por scripts (\"> nul\" en bash); se copian tal cual: {1}",
                    "Atenção: {0} arquivos com nomes de dispositivos DOS (nul, con, aux, prn, com1–9, lpt1–9) — normalmente lixo deixado por scripts (\"> nul\" no bash); copiados como estão: {1}" },
        ["Корзина отказалась (код {0}): {1} файлов с именами устройств DOS удалены напрямую — Проводник и Корзина с такими не работают; остальное — повторно в Корзину"] =
            new[] { "Recycle Bin refused (code {0}): {1} files named after DOS devices were deleted directly — Explorer and the Recycle Bin cannot handle them; the rest is sent to the Recycle Bin again",
                    "La Papelera rechazó (código {0}): {1} archivos con nombres de dispositivos DOS se eliminaron directamente — el Explorador y la Papelera no los admiten; el resto se envía de nuevo a la Papelera",
                    "A Lixeira recusou (código {0}): {1} arquivos com nomes de dispositivos DOS foram excluídos diretamente — o Explorador e a Lixeira não lidam com eles; o restante vai novamente para a Lixeira" },

        // ── умные действия с архивами (7-Zip) ────────────────────────────────────────
        ["7-Zip не найден — копирование из архива невозможно"] = new[] { "7-Zip not found — cannot copy out of the archive", "No se encontró 7-Zip: no se puede copiar desde el archivo", "7-Zip não encontrado — não é possível copiar do arquivo" },
        ["7-Zip: ошибка распаковки (код {0}) — в папку назначения ничего не перенесено"] =
            new[] { "7-Zip: extraction error (code {0}) — nothing was moved into the destination", "7-Zip: error de extracción (código {0}): no se movió nada al destino", "7-Zip: erro de extração (código {0}) — nada foi movido para o destino" },
        ["Проверка: 7-Zip сверил CRC каждого файла при распаковке"] =
            new[] { "Verification: 7-Zip checked every file's CRC while extracting", "Verificación: 7-Zip comprobó el CRC de cada archivo al extraer", "Verificação: o 7-Zip conferiu o CRC de cada arquivo ao extrair" },
        ["Неверный пароль. "] = new[] { "Wrong password. ", "Contraseña incorrecta. ", "Senha incorreta. " },
        ["Архив зашифрован, введи пароль:\n{0}"] =
            new[] { "The archive is encrypted, enter the password:\n{0}", "El archivo está cifrado, introduce la contraseña:\n{0}", "O arquivo está criptografado, digite a senha:\n{0}" },

        // ── проверка диска при загрузке (chkdsk на полном томе) ─────────────────────
        ["Проверить при загрузке"]      = new[] { "Check at boot", "Comprobar al arrancar", "Verificar na inicialização" },
        ["Пункт «Проверить при загрузке» в меню дисков (полная проверка тома, chkdsk /f /r)"] =
            new[] { "\"Check at boot\" in the drive context menu (full volume check, chkdsk /f /r)", "«Comprobar al arrancar» en el menú de unidades (comprobación completa, chkdsk /f /r)", "«Verificar na inicialização» no menu de unidades (verificação completa, chkdsk /f /r)" },
        ["Проверка при загрузке возможна только для локальных дисков NTFS / FAT / exFAT (у этого диска: {0})."] =
            new[] { "A boot-time check is only possible for local NTFS / FAT / exFAT drives (this one: {0}).", "Solo se pueden comprobar al arrancar unidades locales NTFS / FAT / exFAT (esta: {0}).", "Só é possível verificar na inicialização unidades locais NTFS / FAT / exFAT (esta: {0})." },
        ["нет файловой системы"]        = new[] { "no file system", "sin sistema de archivos", "sem sistema de arquivos" },
        ["Оставить"]                    = new[] { "Keep", "Mantener", "Manter" },
        ["Отменить проверку"]           = new[] { "Cancel the check", "Cancelar la comprobación", "Cancelar a verificação" },
        ["Полная проверка этого диска уже запланирована на следующую загрузку Windows."] =
            new[] { "A full check of this drive is already scheduled for the next Windows start.", "Ya hay una comprobación completa de esta unidad programada para el próximo arranque.", "Uma verificação completa desta unidade já está agendada para a próxima inicialização." },
        ["Запланировать"]               = new[] { "Schedule", "Programar", "Agendar" },
        ["Запланировать и перезагрузить"] = new[] { "Schedule and restart", "Programar y reiniciar", "Agendar e reiniciar" },
        ["Полная проверка диска {0} при загрузке"] =
            new[] { "Full check of {0} at boot", "Comprobación completa de {0} al arrancar", "Verificação completa de {0} na inicialização" },
        ["При следующем запуске Windows, до входа в систему, будет выполнена полная проверка тома ({0}, {1}) — как chkdsk /f /r: исправление ошибок файловой системы и поиск повреждённых секторов с восстановлением читаемых данных.\n\nПроверка читает каждый сектор: на SSD это обычно минуты, на большом HDD — до нескольких часов. Компьютер в это время недоступен, прерывать проверку нельзя."] =
            new[] { "On the next Windows start, before sign-in, the volume ({0}, {1}) gets a full check — like chkdsk /f /r: file-system errors are fixed, bad sectors are located and readable data recovered.\n\nEvery sector is read: usually minutes on an SSD, up to several hours on a large HDD. The PC is unavailable meanwhile; do not interrupt the check.",
                    "En el próximo arranque de Windows, antes de iniciar sesión, se comprobará el volumen completo ({0}, {1}), como chkdsk /f /r: se corrigen errores del sistema de archivos y se buscan sectores dañados recuperando los datos legibles.\n\nSe lee cada sector: en un SSD suelen ser minutos, en un HDD grande hasta varias horas. El equipo no estará disponible; no interrumpas la comprobación.",
                    "Na próxima inicialização do Windows, antes do login, o volume ({0}, {1}) será verificado por completo — como chkdsk /f /r: erros do sistema de arquivos são corrigidos, setores defeituosos são localizados e os dados legíveis recuperados.\n\nCada setor é lido: em SSD costuma levar minutos, em HDD grande até várias horas. O PC fica indisponível; não interrompa a verificação." },
        ["Это системный диск — его можно проверить только при загрузке."] =
            new[] { "This is the system drive — it can only be checked at boot.", "Es la unidad del sistema: solo se puede comprobar al arrancar.", "É a unidade do sistema — só pode ser verificada na inicialização." },
        ["Отменить можно тем же пунктом меню до перезагрузки."] =
            new[] { "You can cancel it with the same menu item before restarting.", "Puedes cancelarla con el mismo elemento del menú antes de reiniciar.", "Pode cancelar pelo mesmo item do menu antes de reiniciar." },
        ["Не удалось изменить расписание проверки (нужны права администратора)."] =
            new[] { "Could not change the check schedule (administrator rights required).", "No se pudo cambiar la programación (se requieren derechos de administrador).", "Não foi possível alterar o agendamento (são necessários direitos de administrador)." },
        ["Проверка запланирована — она начнётся при следующей перезагрузке."] =
            new[] { "The check is scheduled — it starts on the next restart.", "Comprobación programada: empezará en el próximo reinicio.", "Verificação agendada — começa na próxima reinicialização." },
        ["Проверка при загрузке отменена."] = new[] { "The boot-time check was cancelled.", "Se canceló la comprobación al arrancar.", "A verificação na inicialização foi cancelada." },
        ["проверка диска при загрузке"] = new[] { "disk check at boot", "comprobación del disco al arrancar", "verificação do disco na inicialização" },
        ["Права администратора не предоставлены — защищённые элементы не удалены"] =
            new[] { "Administrator rights were not granted — protected items were not deleted", "No se concedieron derechos de administrador: los elementos protegidos no se eliminaron", "Direitos de administrador não concedidos — itens protegidos não foram excluídos" },
        ["Удалено с правами администратора"] = new[] { "Deleted with administrator rights", "Eliminado con derechos de administrador", "Excluído com direitos de administrador" },
        ["Проверка запланирована — она начнётся при следующей перезагрузке. Отчёт о результатах появится после входа в Windows."] =
            new[] { "The check is scheduled — it starts on the next restart. The report appears after you sign in to Windows.",
                    "Comprobación programada: empezará en el próximo reinicio. El informe aparecerá tras iniciar sesión en Windows.",
                    "Verificação agendada — começa na próxima reinicialização. O relatório aparece após o login no Windows." },
        ["Последний отчёт ({0})"] = new[] { "Last report ({0})", "Último informe ({0})", "Último relatório ({0})" },
        ["Проверка диска {0}: при загрузке"] =
            new[] { "Boot-time check of {0}:", "Comprobación de {0}: al arrancar", "Verificação de {0}: na inicialização" },
        ["Отчёта в журнале нет, а проверка всё ещё запланирована — похоже, при загрузке её пропустили (нажата клавиша во время отсчёта). Она выполнится при следующей перезагрузке."] =
            new[] { "No report in the event log, and the check is still scheduled — it was probably skipped at boot (a key pressed during the countdown). It will run on the next restart.",
                    "No hay informe en el registro y la comprobación sigue programada: parece que se omitió al arrancar (tecla pulsada durante la cuenta atrás). Se ejecutará en el próximo reinicio.",
                    "Não há relatório no log e a verificação continua agendada — parece que foi ignorada na inicialização (tecla pressionada durante a contagem). Será executada na próxima reinicialização." },
        ["Отчёт о проверке в журнале событий Windows не найден (Microsoft-Windows-Wininit, событие 1001). Возможно, проверка не запускалась."] =
            new[] { "No check report found in the Windows event log (Microsoft-Windows-Wininit, event 1001). The check may not have run.",
                    "No se encontró el informe en el registro de eventos de Windows (Microsoft-Windows-Wininit, evento 1001). Puede que la comprobación no se haya ejecutado.",
                    "Relatório não encontrado no log de eventos do Windows (Microsoft-Windows-Wininit, evento 1001). A verificação pode não ter sido executada." },
        ["Проверка диска {0} при загрузке — результат"] =
            new[] { "Boot-time check of {0} — report", "Comprobación de {0} al arrancar: informe", "Verificação de {0} na inicialização — relatório" },
        ["⚠ Повреждённые секторы: {0} КБ. Данные из них восстановлены, насколько это было возможно; диск стоит проверить SMART-утилитой и подумать о замене."] =
            new[] { "⚠ Bad sectors: {0} KB. Data was recovered where possible; check the drive with a SMART tool and consider replacing it.", "⚠ Sectores dañados: {0} KB. Los datos se recuperaron en lo posible; comprueba el disco con una herramienta SMART y considera sustituirlo.", "⚠ Setores defeituosos: {0} KB. Os dados foram recuperados quando possível; verifique o disco com uma ferramenta SMART e considere substituí-lo." },
        ["✖ Проверка не завершилась — см. текст отчёта."] =
            new[] { "✖ The check did not complete — see the report text.", "✖ La comprobación no terminó: consulta el texto del informe.", "✖ A verificação não foi concluída — veja o texto do relatório." },
        ["✔ Повреждённых секторов нет. В файловой системе были ошибки — исправлены."] =
            new[] { "✔ No bad sectors. File-system errors were found and fixed.", "✔ Sin sectores dañados. Había errores del sistema de archivos: corregidos.", "✔ Sem setores defeituosos. Havia erros no sistema de arquivos — corrigidos." },
        ["✔ Повреждённых секторов нет, ошибок файловой системы не найдено."] =
            new[] { "✔ No bad sectors, no file-system errors.", "✔ Sin sectores dañados ni errores del sistema de archivos.", "✔ Sem setores defeituosos nem erros no sistema de arquivos." },
        ["✔ Повреждённых секторов нет."] = new[] { "✔ No bad sectors.", "✔ Sin sectores dañados.", "✔ Sem setores defeituosos." },
        ["Проверка выполнена — см. текст отчёта."] =
            new[] { "Check completed — see the report text.", "Comprobación realizada: consulta el texto del informe.", "Verificação concluída — veja o texto do relatório." },
        ["{0} · {1}{2}"] = new[] { "{0} · {1}{2}", "{0} · {1}{2}", "{0} · {1}{2}" },
        ["полная проверка (chkdsk /f /r)"] = new[] { "full check (chkdsk /f /r)", "comprobación completa (chkdsk /f /r)", "verificação completa (chkdsk /f /r)" },
        [", длительность {0}"]          = new[] { ", duration {0}", ", duración {0}", ", duração {0}" },
        ["мин"] = new[] { "min", "min", "min" }, ["ч"] = new[] { "h", "h", "h" },

        // ── права администратора (повышение через задачу Планировщика) ───────────
        ["Следующие объекты находятся в системной папке (Program Files и т.п.).\nДля удаления потребуются права администратора.\n\n{0}\n\nПродолжить?"] =
            new[] { "The following items are in a system folder (Program Files, etc.).\nDeleting requires administrator rights.\n\n{0}\n\nContinue?",
                    "Los siguientes elementos están en una carpeta del sistema (Program Files, etc.).\nSe requieren derechos de administrador para eliminarlos.\n\n{0}\n\n¿Continuar?",
                    "Os itens a seguir estão em uma pasta do sistema (Program Files, etc.).\nA exclusão requer direitos de administrador.\n\n{0}\n\nContinuar?" },
        ["Следующие объекты находятся в системной папке (Program Files и т.п.).\nОтправка в Корзину потребует прав администратора.\n\n{0}\n\nПродолжить?"] =
            new[] { "The following items are in a system folder (Program Files, etc.).\nSending to the Recycle Bin requires administrator rights.\n\n{0}\n\nContinue?",
                    "Los siguientes elementos están en una carpeta del sistema (Program Files, etc.).\nMoverlos a la Papelera requiere derechos de administrador.\n\n{0}\n\n¿Continuar?",
                    "Os itens a seguir estão em uma pasta do sistema (Program Files, etc.).\nMover para a Lixeira requer direitos de administrador.\n\n{0}\n\nContinuar?" },
        ["\n  … и ещё {0}"] = new[] { "\n  … and {0} more", "\n  … y {0} más", "\n  … e mais {0}" },
        ["Закрывать окно после завершения копирования (программа остаётся в трее)"] =
            new[] { "Close the window when copying is finished (the program stays in the tray)", "Cerrar la ventana al terminar la copia (el programa sigue en la bandeja)", "Fechar a janela ao terminar a cópia (o programa continua na bandeja)" },
        ["Очищать список: новое задание убирает из окна завершённые"] =
            new[] { "Clear the list: a new job removes finished ones from the window", "Limpiar la lista: una tarea nueva quita las terminadas de la ventana", "Limpar a lista: uma tarefa nova remove as concluídas da janela" },
        ["Если задание завершилось с ошибкой или открыт его лог, окно остаётся на экране."] =
            new[] { "If a job failed or its log is open, the window stays on screen.", "Si una tarea terminó con error o su registro está abierto, la ventana permanece en pantalla.", "Se uma tarefa terminou com erro ou o log dela está aberto, a janela continua na tela." },
        ["Права администратора без запросов UAC"] =
            new[] { "Administrator rights without UAC prompts", "Derechos de administrador sin avisos de UAC", "Direitos de administrador sem avisos do UAC" },
        ["Удаление из системных папок и копирование в них (Program Files, Windows, ProgramData…), проверка диска при загрузке — от имени администратора через задачу Планировщика «RoboCopyUI Admin», без окна UAC. При включении Windows один раз спросит подтверждение."] =
            new[] { "Deleting from and copying into system folders (Program Files, Windows, ProgramData…) and the boot-time disk check run as administrator through the Task Scheduler task «RoboCopyUI Admin», with no UAC window. When you turn this on, Windows asks for confirmation once.",
                    "Borrar en carpetas del sistema y copiar a ellas (Program Files, Windows, ProgramData…) y la comprobación del disco al arrancar se ejecutan como administrador mediante la tarea programada «RoboCopyUI Admin», sin ventana de UAC. Al activarlo, Windows pide confirmación una vez.",
                    "Excluir de pastas do sistema e copiar para elas (Program Files, Windows, ProgramData…) e a verificação do disco na inicialização são executadas como administrador pela tarefa agendada «RoboCopyUI Admin», sem janela do UAC. Ao ativar, o Windows pede confirmação uma vez." },
        ["Окно и перехват Проводника при этом остаются с обычными правами (процессу администратора Windows не показывает окна Проводника — перехват Ctrl+V и перетаскивания перестал бы работать). Учтите: это обход UAC — любая программа, запущенная под вашей учётной записью, сможет через RoboCopyUI получить права администратора."] =
            new[] { "The window and the Explorer interception keep normal rights (Windows does not show Explorer's windows to an administrator process — Ctrl+V and drag&drop interception would stop working). Note: this bypasses UAC — any program running under your account can obtain administrator rights through RoboCopyUI.",
                    "La ventana y la intercepción del Explorador siguen con derechos normales (Windows no muestra las ventanas del Explorador a un proceso de administrador: la intercepción de Ctrl+V y del arrastre dejaría de funcionar). Atención: esto omite UAC — cualquier programa que se ejecute con su cuenta podrá obtener derechos de administrador a través de RoboCopyUI.",
                    "A janela e a interceptação do Explorer continuam com direitos normais (o Windows não mostra as janelas do Explorer a um processo de administrador — a interceptação de Ctrl+V e do arrastar deixaria de funcionar). Atenção: isto contorna o UAC — qualquer programa executado na sua conta poderá obter direitos de administrador através do RoboCopyUI." },
        ["Права администратора без запросов UAC включены."] = new[] { "Administrator rights without UAC prompts: on.", "Derechos de administrador sin avisos de UAC: activados.", "Direitos de administrador sem avisos do UAC: ativados." },
        ["Права администратора без запросов UAC выключены."] = new[] { "Administrator rights without UAC prompts: off.", "Derechos de administrador sin avisos de UAC: desactivados.", "Direitos de administrador sem avisos do UAC: desativados." },
        ["Не удалось включить права администратора без запросов UAC:"] =
            new[] { "Could not turn on administrator rights without UAC prompts:", "No se pudieron activar los derechos de administrador sin avisos de UAC:", "Não foi possível ativar os direitos de administrador sem avisos do UAC:" },
        ["Не удалось удалить задачу «RoboCopyUI Admin»:"] =
            new[] { "Could not remove the task «RoboCopyUI Admin»:", "No se pudo eliminar la tarea «RoboCopyUI Admin»:", "Não foi possível remover a tarefa «RoboCopyUI Admin»:" },
        ["права администратора не предоставлены (UAC)"] =
            new[] { "administrator rights were not granted (UAC)", "no se concedieron derechos de administrador (UAC)", "os direitos de administrador não foram concedidos (UAC)" },
        ["задача Планировщика не создана"] = new[] { "the scheduler task was not created", "la tarea programada no se creó", "a tarefa agendada não foi criada" },
        ["задача «RoboCopyUI Admin» создана, но не запускается без запроса UAC"] =
            new[] { "the task «RoboCopyUI Admin» exists but does not start without a UAC prompt", "la tarea «RoboCopyUI Admin» existe, pero no se inicia sin aviso de UAC", "a tarefa «RoboCopyUI Admin» existe, mas não inicia sem aviso do UAC" },
        ["задача не удалена"] = new[] { "the task was not removed", "la tarea no se eliminó", "a tarefa não foi removida" },
        ["Папка назначения защищена — robocopy запускается с правами администратора"] =
            new[] { "The destination is protected — robocopy runs with administrator rights", "El destino está protegido: robocopy se ejecuta con derechos de administrador", "O destino é protegido — o robocopy é executado com direitos de administrador" },
        ["Отказано в доступе — повтор с правами администратора"] =
            new[] { "Access denied — retrying with administrator rights", "Acceso denegado: reintento con derechos de administrador", "Acesso negado — nova tentativa com direitos de administrador" },
        ["Права администратора не получены — в защищённую папку не скопировано"] =
            new[] { "No administrator rights — nothing copied into the protected folder", "Sin derechos de administrador: no se copió nada en la carpeta protegida", "Sem direitos de administrador — nada copiado para a pasta protegida" },
        ["Отменено пользователем"]      = new[] { "Cancelled by the user", "Cancelado por el usuario", "Cancelado pelo usuário" },
        ["  ·  удаление: {0}/{1}"]      = new[] { "  ·  deleting: {0}/{1}", "  ·  borrando: {0}/{1}", "  ·  excluindo: {0}/{1}" },
    };

    /// <summary>
    /// Chooses the interface language from a settings value. Null, empty and "auto" mean "follow
    /// Windows". Any value still not matching a code in Languages falls back to English, not
    /// Russian, so the fallback also covers outdated or hand-edited settings.
    /// </summary>
    public static void Set(string? code)
    {
        // Detect always returns a code from Languages, so the check on the next line passes for
        // any detected value.
        if (string.IsNullOrEmpty(code) || code == "auto") code = Detect();
        // The comparison is exact and case-sensitive. Set("pt") keeps "pt"; Set("de") and even
        // Set("RU") give "en", because "RU" does not equal "ru".
        Code = Languages.Any(l => l.Code == code) ? code : "en";
        // Maps the chosen code to its column in the _t arrays. Example: Set("es") gives _idx 1, so
        // T("Пауза") returns "Pausa". "ru" falls to the default arm and gives -1, so no lookups
        // happen at all.
        _idx = Code switch { "en" => 0, "es" => 1, "pt" => 2, _ => -1 };
    }

    /// <summary>
    /// Returns the two-letter language of the current UI culture when it is one of the offered
    /// languages, otherwise "en". Set calls it for "auto"; callers may also use it directly, for
    /// example to preselect a language.
    /// </summary>
    public static string Detect()
    {
        // TwoLetterISOLanguageName drops the region, so ru-RU and ru-UA both give "ru", and pt-BR
        // and pt-PT both give "pt". For the invariant culture the name is "iv", which then falls
        // to "en".
        var c = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Example: a French Windows gives "fr", which is not in Languages, so the result is "en";
        // a Spanish one gives "es" and is kept.
        return Languages.Any(l => l.Code == c) ? c : "en";
    }

    /// Перевод фразы; если перевода нет — русский исходник.
    public static string T(string ru) => _idx < 0 ? ru
        : _t.TryGetValue(ru, out var t) ? t[_idx] : ru;

    /// <summary>
    /// Translates the template with T, then formats it. The translation must keep the same
    /// placeholders as the Russian key, because an index beyond the supplied args throws
    /// FormatException, and literal braces must be doubled. InvariantCulture makes numbers format
    /// the same in every language: F("хеш {0:0} %", 45.6) under English gives "hash 46 %", and a
    /// plain {0} with 1.5 gives "1.5" even when the interface is Russian. The Russian template is
    /// formatted too, so Russian-only phrases also need valid placeholders.
    /// </summary>
    public static string F(string ru, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, T(ru), args);
}
