/*
 * Intercepts paste, delete and drag-and-drop gestures aimed at Explorer windows and the desktop,
 * and hands the affected paths to callbacks instead of letting Explorer act on them. A dedicated
 * STA thread installs low-level keyboard and mouse hooks and pumps messages for them. The hook
 * callbacks classify each event, record state, and either swallow it (return 1) or pass it on.
 * Slow UI Automation, Shell.Application and clipboard work runs on thread-pool or short-lived STA
 * threads; when that work decides the action is not ours, it re-sends the original input tagged
 * with MAGIC so the hooks let it through to Explorer. A watchdog timer and power and session
 * events re-install the hooks by posting a message to the hook thread.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using FlaUI.UIA3;

namespace RoboCopyUI;

/// <summary>
/// Перехват операций в Проводнике Windows.
///  * Ctrl+V и пункт «Вставить» (контекстное меню и командная панель)
///  * клавиша Delete / Shift+Delete — через _delete
///  * перетаскивание файлов, с учётом Shift=переместить / Ctrl=копировать
///  * копирование из WinRAR (Ctrl+C) и вставка через 7-Zip
/// Ctrl+X не перехватывается — перехватываем только вставку, так что не бывает состояния «вырезано, но не вставлено».
/// </summary>
public sealed class ExplorerHook : IDisposable
{
    /// <summary>
    /// Settings consulted on hook events: HookPaste, HookDelete and HookDragDrop switch the
    /// individual interceptions on and off, and UseAdb allows phone destinations.
    /// </summary>
    private readonly Settings _s;
    /// <summary>
    /// Receives (items, destination, move) for drops, WinRAR pastes and phone drops; the bool is
    /// true for a move and false for a copy.
    /// </summary>
    private readonly Action<List<string>, string, bool> _enqueue;
    /// <summary>
    /// Invoked from thread-pool threads when a drop is cancelled because its destination folder
    /// could not be resolved.
    /// </summary>
    public Action<string>? _notify;                          // предупреждение пользователю
    /// <summary>
    /// Called from a thread-pool thread with the selected paths and true for Shift+Delete; while it
    /// is null, the Delete key is never intercepted.
    /// </summary>
    public Action<List<string>, bool>? _delete;              // перехват клавиши Delete (без Shift → в корзину)
    /// <summary>
    /// Used only for pastes of file lists read from the clipboard through JobRequest; WinRAR items
    /// still go to _enqueue.
    /// </summary>
    public Action<List<string>, string, bool>? _paste;       // перехват «Вставить» — если задан, используется вместо _enqueue

    /// <summary>
    /// Delegates handed to SetWindowsHookEx; Install reuses these same instances on every
    /// re-install.
    /// </summary>
    private readonly LowLevelProc _kbProc;
    private readonly LowLevelProc _msProc;
    /// <summary>
    /// Hook handles written by Install and Uninstall on the hook thread and passed to
    /// CallNextHookEx; zero means not installed.
    /// </summary>
    private nint _kbHook;
    private nint _msHook;

    // ---------- P/Invoke ----------
    [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint tid, ref GUITHREADINFO gi);

    /// <summary>
    /// Mirrors the native GUITHREADINFO; cbSize must be set to the marshalled size before
    /// GetGUIThreadInfo, and only hwndFocus is read here.
    /// </summary>
    private struct GUITHREADINFO {
        public int cbSize;
        public int flags;
        public nint hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
        public RECT rcCaret;
    }

    // --- происхождение буфера обмена (WinRAR) ---
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    /// <summary>
    /// Used with GetClipboardSequenceNumber to confirm that a Ctrl+C in WinRAR really produced a
    /// new clipboard owned by the WinRAR process.
    /// </summary>
    [DllImport("user32.dll")] private static extern nint GetClipboardOwner();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);

    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
    /// <summary>
    /// Used by TopWindowsOfClass to find visible popup menu windows by class name.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, nint lParam);
    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);
    /// <summary>
    /// DropTargetAt walks the z-order below the window under the cursor with GW_HWNDNEXT.
    /// </summary>
    [DllImport("user32.dll")] private static extern nint GetWindow(nint h, uint cmd);
    /// <summary>
    /// DropTargetAt reads the extended window style through this to skip click-through windows.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint h, int idx);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint h, out RECT rc);

    /// <summary>
    /// SetLastError lets Install log Marshal.GetLastWin32Error right after installing the hooks.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int id, LowLevelProc proc, nint hMod, uint tid);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hhk);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    /// <summary>
    /// Install passes the handle of the process's main module as hMod.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string name);

    [DllImport("user32.dll")] private static extern short GetKeyState(int vk);
    /// <summary>
    /// Read at drop time for Ctrl, Shift, Alt and the right button; the high bit (0x8000) means the
    /// key is down at that moment.
    /// </summary>
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    /// <summary>
    /// HookThread loops while this returns a positive value; WM_QUIT makes it return 0 and ends the
    /// loop.
    /// </summary>
    [DllImport("user32.dll")] private static extern int GetMessage(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern nint DispatchMessage(ref MSG msg);
    /// <summary>
    /// Used by Rehook and Dispose to reach the hook thread, which is identified by _threadId.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint tid, int msg, nint w, nint l);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(POINT p);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint h, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint h, StringBuilder sb, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint h, StringBuilder sb, int n);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(nint h);
    /// <summary>
    /// Every event injected here carries PROBE or MAGIC in dwExtraInfo, so the hooks can tell it
    /// apart from real input.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint SendInput(uint n, INPUT[] inputs, int size);
    /// <summary>
    /// Message value above WM_APP (0x8000); HookThread handles it itself and does not dispatch it.
    /// </summary>
    private const int WM_APP_REHOOK = 0x8001;

    private const int WM_QUIT = 0x12;
    /// <summary>
    /// One UIA3 automation object shared by the background workers; it is disposed in Dispose after
    /// the hook thread has been asked to quit.
    /// </summary>
    private readonly UIA3Automation _uia = new();
    /// <summary>
    /// Set by HookThread once Install has run, so the constructor returns after the hooks exist or
    /// after 3 s at most.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new();

    // ---------- жизненный цикл ----------
    private Thread _thread;
    /// <summary>
    /// Native id of the hook thread; it stays zero until HookThread starts, so Rehook and Dispose
    /// skip posting before then.
    /// </summary>
    private uint _threadId;
    private System.Threading.Timer? _watchdog;
    /// <summary>
    /// Cleared by Probe before sending and set by KbCallback when the probe key arrives; volatile
    /// because the two run on different threads.
    /// </summary>
    private volatile bool _probeSeen;
    /// <summary>
    /// Probe events are swallowed by KbCallback, so they never reach other applications.
    /// </summary>
    private const int PROBE = 0x52434F50;   // 'RCOP' — если мы увидим это в KBDLLHOOKSTRUCT, hook ещё жив
    /// <summary>
    /// Only dwExtraInfo separates injected input from real input; any other value is treated as the
    /// user's own input.
    /// </summary>
    private const int MAGIC = 0x52434F49;   // метка собственного ввода (SendInput), хуки его пропускают

    /// <summary>
    /// Modifier state tracked from the key events seen by KbCallback, where left, right and generic
    /// codes update the same flag; the flags are read only inside KbCallback.
    /// </summary>
    private bool _shift, _ctrl, _alt;
    /// <summary>
    /// Last WinRAR copy, written by CaptureRarClipboard on a pool thread and read by
    /// RarClipboardItems; volatile for that cross-thread handoff.
    /// </summary>
    private volatile RarClip? _rarClip;

    // ---------- меню «Вставить» ----------
    private readonly object _pasteLock = new();
    /// <summary>
    /// Screen rectangles of the Paste entries found in the open menu, each with its popup window;
    /// the list is replaced, never changed in place, so PasteRectHit can iterate a snapshot outside
    /// the lock.
    /// </summary>
    private List<(RECT r, nint hwnd)> _pasteRects = new();
    private nint _menuOwner;
    private WinKind _menuKind;
    /// <summary>
    /// Set when the right click landed on a single selected folder; RunMenuPaste then prefers it to
    /// the window's own folder.
    /// </summary>
    private string? _menuTargetDir;
    /// <summary>
    /// Set when a left button down on a Paste item was swallowed, so the matching button up runs
    /// RunMenuPaste instead of reaching the menu.
    /// </summary>
    private volatile bool _pasteClick;
    /// <summary>
    /// Incremented by each ArmMenuScan; a scan still running stops when it sees a newer generation.
    /// </summary>
    private int _scanGen;
    /// <summary>
    /// Point, time and Explorer window of a command-bar Paste button found under a left button
    /// down; consumed by the next left button up that comes within 1500 ms and less than 6 pixels
    /// away on each axis.
    /// </summary>
    private (POINT pt, DateTime t, nint owner)? _barHit;
    private const int WM_RBUTTONUP = 0x205;

    // ---------- перетаскивание ----------
    private POINT _downPt;
    private nint _downWnd;
    /// <summary>
    /// _down means the left button is held since a down seen by the hook; _dragging means it has
    /// since moved more than 6 pixels on some axis from a usable source.
    /// </summary>
    private bool _down, _dragging;
    private DateTime _downAt;
    /// <summary>
    /// Filled asynchronously by CaptureDragSource or CaptureWinRar after the drag starts; null or
    /// empty at button up means the drop is not intercepted.
    /// </summary>
    private List<string>? _dragItems;
    /// <summary>
    /// Source folder of the captured items, compared with the destination to skip drops within the
    /// same folder.
    /// </summary>
    private string? _srcFolder;
    private WinKind _srcKind;
    /// <summary>
    /// True when the drag started on WinRAR's file list while 7-Zip is available; such drags are
    /// captured with CaptureWinRar.
    /// </summary>
    private bool _srcRar;
    /// <summary>
    /// True when any dragged item is inside an archive; such drops onto a phone are left to
    /// Explorer, and all other such drops are copies.
    /// </summary>
    private volatile bool _dragFromArc;
    /// <summary>
    /// Top-level window the dragged cursor was last over, so destination lookup starts only when
    /// the cursor changes window.
    /// </summary>
    private nint _hoverWnd;
    /// <summary>
    /// Destinations resolved in the background for Explorer windows hovered during the current
    /// drag; a null value marks a tab that is neither a file-system folder nor a phone folder.
    /// Cleared at each drag start.
    /// </summary>
    private readonly Dictionary<nint, string?> _hoverRes = new();
    private readonly object _hoverLock = new();

    private const int WH_KEYBOARD_LL = 13;
    private const int WH_MOUSE_LL = 14;
    private const int WM_KEYDOWN = 0x100;
    private const int WM_SYSKEYDOWN = 0x104;
    private const int WM_LBUTTONDOWN = 0x201;
    private const int WM_LBUTTONUP = 0x202;
    private const int WM_MOUSEMOVE = 0x200;
    private const int VK_CONTROL = 0x11;
    private const int VK_SHIFT = 0x10;
    private const int VK_MENU = 0x12;
    private const int VK_RBUTTON = 0x02;
    private const ushort VK_ESCAPE = 0x1B;
    private const uint KEYEVENTF_KEYUP = 2;
    private const uint GA_ROOT = 2;

    /// <summary>
    /// Lower-cased Paste captions in several languages; a name matches when it equals one of them
    /// or starts with it followed by a space (or by a no-break space in ScanMenus).
    /// </summary>
    private static readonly string[] PasteNames = { "вставить", "paste", "colar", "pegar", "einfügen", "coller", "incolla" };
    /// <summary>
    /// Substrings that reject a candidate, such as the shortcut and path words in "paste shortcut"
    /// entries.
    /// </summary>
    private static readonly string[] NotPaste = { "ярлык", "shortcut", "atalho", "acceso", "verknüpfung", "raccourci", "collegamento", "путь", "path" };
    /// <summary>
    /// Evaluated once, on first use; WinRAR interception is armed only when Archive.SevenZip()
    /// returns non-null.
    /// </summary>
    private static readonly Lazy<bool> Have7z = new(() => Archive.SevenZip() != null);

    public ExplorerHook(Settings s, Action<List<string>, string, bool> enqueue)
    {
        _s = s; _enqueue = enqueue;
        _kbProc = KbCallback; _msProc = MsCallback;      // GC не должен уносить живые делегаты
        // IsBackground means the thread does not keep the process alive on its own.
        _thread = new Thread(HookThread) { IsBackground = true, Name = "ExplorerHook", Priority = ThreadPriority.AboveNormal };
        _thread.SetApartmentState(ApartmentState.STA);   // UIA-вызовы из хука обязательно STA
        _thread.Start();
        _ready.Wait(3000);                               // ждём установки хуков
        // First probe after 30 s, then one every 60 s.
        _watchdog = new System.Threading.Timer(_ => Probe(), null, 30_000, 60_000);
        // Resume and unlock events lead to Rehook through OnPower and OnSession.
        SystemEvents.PowerModeChanged += OnPower;
        SystemEvents.SessionSwitch += OnSession;
    }

    private void HookThread()
    {
        // Captured before _ready is set, so the constructor and later PostThreadMessage calls can
        // use it.
        _threadId = GetCurrentThreadId();
        Install();
        _ready.Set();
        // Low-level hook callbacks are delivered on this thread while it waits in GetMessage, so
        // this loop must keep running for the hooks to work.
        while (GetMessage(out MSG m, nint.Zero, 0, 0) > 0)
        {
            // Re-installing here keeps the new hooks owned by the thread that pumps them.
            if (m.message == WM_APP_REHOOK) { Uninstall(); Install(); Dbg("hooks re-installed"); continue; }
            TranslateMessage(ref m); DispatchMessage(ref m);
        }
        // Reached after WM_QUIT from Dispose, or when GetMessage returns -1.
        Uninstall();
    }

    private void Install()
    {
        // The ProcessModule is disposed right after its name is read.
        using var mod = System.Diagnostics.Process.GetCurrentProcess().MainModule!;
        nint hMod = GetModuleHandle(mod.ModuleName);
        // Thread id 0 installs both as global low-level hooks.
        _kbHook = SetWindowsHookEx(WH_KEYBOARD_LL, _kbProc, hMod, 0);
        _msHook = SetWindowsHookEx(WH_MOUSE_LL, _msProc, hMod, 0);
        Dbg($"hooks installed kb={_kbHook} ms={_msHook} err={Marshal.GetLastWin32Error()} thread={_threadId}");
    }

    private void Uninstall()
    {
        if (_kbHook != 0) UnhookWindowsHookEx(_kbHook);
        if (_msHook != 0) UnhookWindowsHookEx(_msHook);
        // Zeroing lets a later Uninstall skip handles that are already released.
        _kbHook = _msHook = 0;
    }

    /// <summary>Re-installs the hooks on the hook thread.</summary>
    public void Rehook() { if (_threadId != 0) PostThreadMessage(_threadId, WM_APP_REHOOK, 0, 0); }

    /// <summary>Watchdog: sends a marked key press and re-installs the hooks if the keyboard hook did not see it.</summary>
    private void Probe()
    {
        try
        {
            // Cleared first, so only a probe seen after this point counts.
            _probeSeen = false;
            var inputs = new INPUT[2];
            // A key down and key up tagged with PROBE; KbCallback sets _probeSeen and swallows
            // both.
            inputs[0].type = 1 /*INPUT_KEYBOARD*/; inputs[0].U.ki.wVk = 0xE8;
            inputs[0].U.ki.dwExtraInfo = PROBE;
            inputs[1] = inputs[0]; inputs[1].U.ki.dwFlags = KEYEVENTF_KEYUP;
            SendInput(2, inputs, Marshal.SizeOf<INPUT>());
            // Gives the hook thread 400 ms to handle the events before the check.
            Thread.Sleep(400);
            // If the probe never reached KbCallback, the hooks are re-installed on the hook
            // thread.
            if (!_probeSeen) { Dbg("WATCHDOG: keyboard hook lost — re-installing"); Rehook(); }
        }
        catch (Exception ex) { Dbg("probe err " + ex.Message); }
    }

    private void OnPower(object s, PowerModeChangedEventArgs e) { if (e.Mode == PowerModes.Resume) { Dbg("resume → rehook"); Rehook(); } }
    /// <summary>
    /// Each of these reasons posts a re-install.
    /// </summary>
    private void OnSession(object s, SessionSwitchEventArgs e) { if (e.Reason is SessionSwitchReason.SessionUnlock or SessionSwitchReason.ConsoleConnect or SessionSwitchReason.SessionLogon) { Dbg("session → rehook"); Rehook(); } }

    public void Dispose()
    {
        // The timer is disposed first, so no further probes are scheduled during shutdown.
        _watchdog?.Dispose(); _watchdog = null;
        SystemEvents.PowerModeChanged -= OnPower; SystemEvents.SessionSwitch -= OnSession;
        // WM_QUIT ends HookThread's GetMessage loop, after which the thread uninstalls the hooks
        // on its own.
        if (_threadId != 0) PostThreadMessage(_threadId, WM_QUIT, 0, 0);
        // Waits at most 1.5 s; as a background thread, it does not block process exit if it takes
        // longer.
        _thread?.Join(1500);
        _uia.Dispose();
    }

    // ---------- клавиатура ----------
    private nint KbCallback(int code, nint wParam, nint lParam)
    {
        try
        {
            // Negative codes are passed straight on, as the hook contract requires.
            if (code < 0) return CallNextHookEx(_kbHook, code, wParam, lParam);
            var kb = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            if (kb.dwExtraInfo == PROBE) { _probeSeen = true; return 1; }          // watchdog probe: swallow
            const uint LLKHF_UP = 0x80;
            // LLKHF_UP (0x80) set means a key release; down is true for presses and autorepeats.
            bool down = (kb.flags & LLKHF_UP) == 0;
            // Track modifier state ourselves — GetKeyState/GetAsyncKeyState are flaky inside hooks.
            switch (kb.vkCode)
            {
                // 0xA0 to 0xA5 are the left and right variants of the three modifiers; either side
                // updates the same flag.
                case VK_SHIFT: case 0xA0: case 0xA1: _shift = down; break;
                case VK_CONTROL: case 0xA2: case 0xA3: _ctrl = down; break;
                case VK_MENU: case 0xA4: case 0xA5: _alt = down; break;
            }
            // Releases and our own MAGIC input go straight on after the modifier flags are
            // updated, so a re-sent Ctrl+V or Delete is not intercepted a second time.
            if (!down || kb.dwExtraInfo == MAGIC) return CallNextHookEx(_kbHook, code, wParam, lParam);

            // Ctrl+C or Ctrl+Insert with no other modifier; the key itself is still passed on to
            // WinRAR.
            if (_s.HookPaste && _ctrl && !_alt && !_shift && (kb.vkCode is 0x43 /*C*/ or 0x2D /*Insert*/))
            {
                // Ctrl+C / Ctrl+Insert in WinRAR → remember the selection
                nint fgr = GetForegroundWindow();
                if (Archive.IsWinRar(fgr) && Have7z.Value)
                {
                    // The sequence number is taken before WinRAR handles the copy, so
                    // CaptureRarClipboard can tell whether the clipboard changed afterwards.
                    var seq0 = GetClipboardSequenceNumber();
                    ThreadPool.QueueUserWorkItem(_ => CaptureRarClipboard(fgr, seq0));
                }
            }
            // Apps key or Shift+F10; the key itself is not swallowed, so the menu still opens.
            if (_s.HookPaste && (kb.vkCode == 0x5D /*Apps*/ || (kb.vkCode == 0x79 /*F10*/ && _shift)))
            {
                // Context menu from the keyboard: scan it for "Paste" just like after a right click.
                nint fgr = GetForegroundWindow();
                var kind0 = Classify(fgr);
                if (kind0 != WinKind.Other)
                {
                    // The cursor position is used as the point where ArmMenuScan looks for a
                    // folder item.
                    GetCursorPos(out POINT cur);
                    ArmMenuScan(fgr, kind0, cur);
                }
            }
            // ---------- Delete key ----------
            if (_s.HookDelete && _delete != null && kb.vkCode == 0x2E && !_ctrl && !_alt)
            {
                nint fgD = GetForegroundWindow();
                var kindD = Classify(fgD);
                if (kindD != WinKind.Other)
                {
                    // Captured now because the modifier flags can change before the pool thread
                    // runs.
                    bool permanent = _shift;
                    // For the desktop, the selection is read around this point.
                    GetCursorPos(out POINT cur);
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            // Only when the file list has focus (not e.g. the address bar) — otherwise the key goes back to Explorer
                            if (!FocusIsFileList(fgD)) { ReinjectKey(0x2E, permanent); return; }
                            // Desktop items are matched by name in the desktop folders; Explorer
                            // items come from the active tab's selection.
                            var items = kindD == WinKind.Desktop ? DesktopSelection(cur) : ExplorerSelection(fgD);
                            // Delete inside the Recycle Bin → Explorer
                            if (items.Any(p => p.Contains("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)))
                            {
                                Dbg("Delete key inside the Recycle Bin → Explorer");
                                ReinjectKey(0x2E, permanent); return;
                            }
                            Dbg($"Delete key: {items.Count} items permanent={permanent}");
                            // An empty selection sends the key back, so Explorer still handles it.
                            if (items.Count > 0) _delete!(items, permanent);
                            else ReinjectKey(0x2E, permanent);
                        }
                        catch (Exception ex) { Dbg("delete err " + ex.Message); ReinjectKey(0x2E, permanent); }
                    });
                    return 1;                                       // key swallowed; re-sent if not handled
                }
            }
            // ---------- Ctrl+V ----------
            if (_s.HookPaste && kb.vkCode == 0x56 /*V*/ && _ctrl && !_shift && !_alt)
            {
                nint fg = GetForegroundWindow();
                var kind = Classify(fg);
                if (kind != WinKind.Other)
                {
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            // UIA is slow for a low-level hook, so the checks run here and the key is re-sent when
                            // the focus is not in the file list or the clipboard holds no files.
                            if (!FocusIsFileList(fg) || !ClipboardHasFiles())
                            { ReinjectCtrlV(); return; }
                            // Desktop pastes go to the user's desktop directory; Explorer pastes
                            // go to the active tab's folder or a phone folder.
                            string? dest = kind == WinKind.Desktop ? DesktopPath() : ResolveDest(fg);
                            Dbg("Ctrl+V dest=" + dest);
                            if (dest != null) PasteFromClipboard(dest);
                            else ReinjectCtrlV();                  // destination not ours → Explorer
                        }
                        catch (Exception ex) { Dbg("paste err " + ex.Message); ReinjectCtrlV(); }
                    });
                    // Swallowed; the pool thread either runs the paste or re-sends Ctrl+V.
                    return 1;
                }
            }
        }
        catch (Exception ex) { Dbg("kb hook err " + ex.Message); }
        return CallNextHookEx(_kbHook, code, wParam, lParam);
    }

    /// <summary>Re-sends Delete/Shift+Delete to Explorer. MAGIC so that the hook lets it through.</summary>
    private static void ReinjectKey(ushort vk, bool shift)
    {
        // Two events for the key, plus a Shift down and up when shift is true: 4 events for
        // Shift+Delete, 2 for Delete.
        var n = (shift ? 2 : 0) + 2;
        var inputs = new INPUT[n];
        int k = 0;
        if (shift) { inputs[k].type = 1 /*INPUT_KEYBOARD*/; inputs[k].U.ki.wVk = VK_SHIFT; inputs[k].U.ki.dwExtraInfo = MAGIC; k++; }
        inputs[k].type = 1 /*INPUT_KEYBOARD*/; inputs[k].U.ki.wVk = vk; inputs[k].U.ki.dwExtraInfo = MAGIC; k++;
        // The key up is a copy of the key down with KEYEVENTF_KEYUP added, so it keeps MAGIC.
        inputs[k] = inputs[k - 1]; inputs[k].U.ki.dwFlags = KEYEVENTF_KEYUP; k++;
        // Shift is released last, so the target sees Shift held around the whole key press.
        if (shift) { inputs[k].type = 1 /*INPUT_KEYBOARD*/; inputs[k].U.ki.wVk = VK_SHIFT; inputs[k].U.ki.dwFlags = KEYEVENTF_KEYUP; inputs[k].U.ki.dwExtraInfo = MAGIC; }
        SendInput((uint)n, inputs, Marshal.SizeOf<INPUT>());
    }

    /// <summary>Send Ctrl+V to Explorer. MAGIC so that the hook lets it through.</summary>
    private static void ReinjectCtrlV()
    {
        // Four events (Ctrl down, V down, V up, Ctrl up), each tagged MAGIC so KbCallback forwards
        // them unchanged.
        var inputs = new INPUT[4];
        inputs[0].type = 1 /*INPUT_KEYBOARD*/; inputs[0].U.ki.wVk = VK_CONTROL; inputs[0].U.ki.dwExtraInfo = MAGIC;
        inputs[1].type = 1 /*INPUT_KEYBOARD*/; inputs[1].U.ki.wVk = 0x56;   inputs[1].U.ki.dwExtraInfo = MAGIC;
        inputs[2].type = 1 /*INPUT_KEYBOARD*/; inputs[2].U.ki.wVk = 0x56;   inputs[2].U.ki.dwFlags = KEYEVENTF_KEYUP; inputs[2].U.ki.dwExtraInfo = MAGIC;
        inputs[3].type = 1 /*INPUT_KEYBOARD*/; inputs[3].U.ki.wVk = VK_CONTROL; inputs[3].U.ki.dwFlags = KEYEVENTF_KEYUP; inputs[3].U.ki.dwExtraInfo = MAGIC;
        SendInput(4, inputs, Marshal.SizeOf<INPUT>());
    }

    /// <summary>WinRAR Ctrl+C/Ctrl+Insert: remembers the selected archive items, but only when the focus is in the file list
    /// and the clipboard really changed and is now owned by WinRAR.</summary>
    private void CaptureRarClipboard(nint rar, uint seqBefore)
    {
        try
        {
            // Process id of the WinRAR window, compared later with the process of the clipboard
            // owner.
            GetWindowThreadProcessId(rar, out uint rpid);
            var gi = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
            // Here the return value of GetWindowThreadProcessId, the window's thread id, is used
            // to read that GUI thread's focus window.
            if (GetGUIThreadInfo(GetWindowThreadProcessId(rar, out _), ref gi))
            {
                var fcls = ClassName(gi.hwndFocus);
                // A focus outside the file list means Ctrl+C copied text, so nothing is
                // remembered; if the thread info cannot be read, this check is skipped.
                if (fcls != "SysListView32")
                { Dbg("winrar Ctrl+C: focus in " + fcls + " (text copy) → ignored"); return; }
            }
            var sel = Archive.WinRarSelection(rar, Dbg);
            Dbg($"winrar Ctrl+C: selection {sel.Count}");
            // An empty selection also clears any earlier WinRAR copy.
            if (sel.Count == 0) { _rarClip = null; return; }
            for (int i = 0; i < 40; i++)                    // ~2 s wait for clipboard
            {
                // Polls until the sequence number differs from seqBefore; if another process
                // changed the clipboard, polling goes on until WinRAR becomes the owner or time
                // runs out.
                var seq = GetClipboardSequenceNumber();
                if (seq != seqBefore)
                {
                    GetWindowThreadProcessId(GetClipboardOwner(), out uint owner);
                    // Stores the new sequence number, which RarClipboardItems later compares to
                    // detect any newer copy.
                    if (owner == rpid) { _rarClip = new RarClip(seq, sel); Dbg($"winrar Ctrl+C: {sel.Count} items remembered (clipboard #{seq})"); return; }
                }
                Thread.Sleep(50);
            }
            // On timeout, _rarClip keeps its earlier value.
            Dbg("winrar Ctrl+C: clipboard did not change → nothing remembered");
        }
        catch (Exception ex) { Dbg("winrar clip err " + ex.Message); }
    }

    /// <summary>Remembered WinRAR items, if the clipboard has not changed since.</summary>
    private List<string>? RarClipboardItems()
    {
        // The volatile field is read once, so Seq and Items come from the same record.
        var r = _rarClip;
        // Any clipboard change after the WinRAR copy, by any program, invalidates the remembered
        // items.
        return r != null && GetClipboardSequenceNumber() == r.Seq ? r.Items : null;
    }

    /// <summary>The destination is ours (file-system path or phone) — run the paste ourselves.</summary>
    private void PasteFromClipboard(string dest)
    {
        // Items copied from WinRAR are extracted with 7-Zip.
        var rarItems = RarClipboardItems();
        if (rarItems != null)
        {
            if (dest.StartsWith("adb://", StringComparison.OrdinalIgnoreCase))
            {
                Dbg("paste WinRAR items → phone: Explorer");
                ReinjectCtrlV();                            // no phone route for these — let Explorer do it
                return;
            }
            Dbg($"paste {rarItems.Count} WinRAR items → {dest} (7-Zip)");
            // WinRAR items always go to _enqueue as a copy (false), even when _paste is set.
            _enqueue(rarItems, dest, false);
            return;
        }
        // The clipboard is read on a separate STA thread.
        var th = new Thread(() =>
        {
            var req = new JobRequest();
            req.ReadClipboard();
            if (req.Items.Count == 0)
            { Dbg("paste: clipboard has no file-system items → Explorer"); ReinjectCtrlV(); return; }
            // Copy into the source folder itself → Explorer (it names the copies)
            if (req.Mode != "move")
                if (req.Items.All(it =>
                        string.Equals(Path.GetDirectoryName(it.TrimEnd('\\'))?.TrimEnd('\\'), dest.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                { Dbg("paste into the source folder itself → Explorer (\"- copy\" naming)"); ReinjectCtrlV(); return; }
            (_paste ?? _enqueue)(req.Items, dest, req.Mode == "move");
        });
        // JobRequest reads the clipboard on its own STA thread, which is not joined, so the paste
        // finishes after this method returns.
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
    }

    /// <summary>Clipboard has a file drop list.</summary>
    private static bool ClipboardHasFiles()
    {
        bool ok = false;
        var th = new Thread(() =>
        {
            // Any exception, for example from a clipboard held by another program, leaves ok
            // false.
            try { ok = System.Windows.Forms.Clipboard.ContainsFileDropList(); } catch { }
        });
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        th.Join(500);                              // clipboard may be locked — give up after a while
        // If the thread has not finished within 500 ms, the answer is false even if it later finds
        // files.
        return ok;
    }

    /// <summary>Whether the keyboard focus is in the file list (not in the address bar, search box or navigation tree).</summary>
    private bool FocusIsFileList(nint explorerWnd)
    {
        try
        {
            var focused = _uia.FocusedElement();
            if (focused == null) { Dbg("focus: null"); return false; }
            var el = focused;
            var chain = new StringBuilder();
            // Walks up at most 8 levels from the focused element; the first level with a decisive
            // control type or class wins.
            for (int i = 0; i < 8 && el != null; el = el.Parent, i++)
            {
                var t = el.Properties.ControlType.ValueOrDefault;
                var cls = el.Properties.ClassName.ValueOrDefault;
                chain.Append($"{t}/{cls} > ");
                // An Edit, ComboBox, Tree or Document on the way up means a text box or tree has
                // the focus, so the key is not ours.
                if (t == FlaUI.Core.Definitions.ControlType.Edit || t == FlaUI.Core.Definitions.ControlType.ComboBox
                    || t == FlaUI.Core.Definitions.ControlType.Tree || t == FlaUI.Core.Definitions.ControlType.Document)
                { Dbg("focus NOT list: " + chain); return false; }
                // A List control type or one of these view class names means the file view.
                if (t == FlaUI.Core.Definitions.ControlType.List || cls == "UIItemsView" || cls == "DirectUIHWND" || cls == "SysListView32")
                { Dbg("focus list: " + chain); return true; }
            }
            // If nothing within 8 levels is decisive, the focus does not count as the file list.
            Dbg("focus unknown: " + chain);
            return false;
        }
        catch (Exception ex) { Dbg("focus err " + ex.Message); return false; }
    }

    /// <summary>
    /// Clipboard sequence number paired with the WinRAR item paths captured for it.
    /// </summary>
    private sealed record RarClip(uint Seq, List<string> Items);

    /// <summary>
    /// Rolling debug log shared by all instances; every access locks the queue itself.
    /// </summary>
    private static readonly Queue<string> _dbg = new();
    /// <summary>
    /// Returns the kept lines joined, oldest first; each line already ends with CRLF.
    /// </summary>
    public static string DebugText
    {
        get { lock (_dbg) return string.Join("", _dbg); }
    }
    public static void Dbg(string s)
    {
        // Each line gets a day.month time-with-milliseconds prefix; once the count exceeds DbgCap,
        // the oldest line is dropped.
        lock (_dbg) { _dbg.Enqueue(DateTime.Now.ToString("dd.MM HH:mm:ss.fff ") + s + "\r\n"); if (_dbg.Count > DbgCap) _dbg.Dequeue(); }
    }

    /// <summary>Maximum number of debug log lines kept.</summary>
    private const int DbgCap = 3000;

    // ---------- "Paste" in menus ----------
    /// <summary>After a right click or keyboard context menu: scans the opened menu for "Paste" items and remembers their rectangles.</summary>
    private void ArmMenuScan(nint owner, WinKind kind, POINT pt)
    {
        // Taking a new generation first makes any scan still waiting on an earlier menu give up at
        // its next check.
        int gen = Interlocked.Increment(ref _scanGen);
        lock (_pasteLock)
        {
            // Earlier Paste rectangles are cleared at once, so a stale menu cannot be hit while
            // the new one opens.
            _pasteRects = new(); _menuOwner = owner; _menuKind = kind; _menuTargetDir = null;
        }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                // Right click on a single selected folder → paste goes into that folder.
                if (kind == WinKind.Explorer)
                {
                    // Only Explorer windows check for a clicked folder item; for the desktop, the
                    // target stays the desktop folder.
                    var hit = _uia.FromPoint(new System.Drawing.Point(pt.x, pt.y));
                    bool onItem = false;
                    // Climbs at most 6 levels; reaching a List or Window first means the click was
                    // on empty space.
                    for (int i = 0; i < 6 && hit != null; hit = hit.Parent, i++)
                    {
                        var t = hit.Properties.ControlType.ValueOrDefault;
                        if (t == FlaUI.Core.Definitions.ControlType.ListItem || t == FlaUI.Core.Definitions.ControlType.DataItem)
                        { onItem = true; break; }
                        if (t == FlaUI.Core.Definitions.ControlType.List || t == FlaUI.Core.Definitions.ControlType.Window) break;
                    }
                    if (onItem)
                    {
                        var items = ExplorerSelection(owner);
                        // Only a single selected folder that exists becomes the target; otherwise
                        // the window's own folder is used later.
                        if (items.Count == 1 && Directory.Exists(items[0]))
                        { lock (_pasteLock) _menuTargetDir = items[0]; }
                    }
                }
                // Wait for the menu to appear (animation may take up to about a second).
                foreach (int delay in new[] { 120, 250, 450, 800, 1400 })
                {
                    Thread.Sleep(delay);
                    if (gen != _scanGen) return;                // a newer menu scan started
                    var rects = ScanMenus();
                    // If no attempt finds Paste, _pasteRects stays empty and clicks in the menu
                    // pass through to Explorer.
                    if (rects.Count > 0)
                    { lock (_pasteLock) _pasteRects = rects; Dbg($"menu scan: {rects.Count} paste item(s)"); return; }
                }
            }
            catch (Exception ex) { Dbg("menu scan err " + ex.Message); }
        });
    }

    /// <summary>Rectangles of visible "Paste" menu items in popup menus.</summary>
    private List<(RECT r, nint hwnd)> ScanMenus()
    {
        var res = new List<(RECT r, nint hwnd)>();
        // Searches visible top-level windows of these three classes; #32768 is the standard Win32
        // popup menu class.
        foreach (var h in TopWindowsOfClass("Microsoft.UI.Content.PopupWindowSiteBridge", "Xaml_WindowedPopupClass", "#32768"))
        {
            try
            {
                // Only buttons and menu items are considered.
                foreach (var el in _uia.FromHandle(h).FindAllDescendants(cf => cf.ByControlType(FlaUI.Core.Definitions.ControlType.Button)
                    .Or(cf.ByControlType(FlaUI.Core.Definitions.ControlType.MenuItem))))
                {
                    var id = (el.Properties.AutomationId.ValueOrDefault ?? "").ToLowerInvariant();
                    // The name is normalised by dropping access-key ampersands, cutting at the
                    // first tab, trimming and lower-casing. Example: "&Paste\tCtrl+V" becomes
                    // "paste".
                    var name = (el.Properties.Name.ValueOrDefault ?? "").Replace("&", "").Split('\t')[0].Trim().ToLowerInvariant();
                    bool byId = id == "paste";
                    // An AutomationId of "paste" matches on its own; a name matches through
                    // PasteNames unless it contains a NotPaste word, so "paste shortcut" is
                    // rejected.
                    bool byName = name.Length > 0
                        && PasteNames.Any(n => name == n || name.StartsWith(n + " ") || name.StartsWith(n + "\u00A0"))
                        && !NotPaste.Any(name.Contains);
                    if (byId || byName)
                    {
                        var b = el.Properties.BoundingRectangle.ValueOrDefault;
                        // Elements with a zero-width bounding rectangle are skipped.
                        if (b.Width > 0) res.Add((new RECT { Left = b.Left, Top = b.Top, Right = b.Right, Bottom = b.Bottom }, h));
                    }
                }
            }
            catch { }
        }
        return res;
    }

    /// <summary>Whether the point is on a remembered "Paste" menu item.</summary>
    private bool PasteRectHit(POINT pt)
    {
        List<(RECT r, nint hwnd)> rects;
        // Takes the current list under the lock and iterates it outside the lock; a published list
        // is never modified.
        lock (_pasteLock) rects = _pasteRects;
        foreach (var (r, hwnd) in rects)
            if (pt.x >= r.Left && pt.x < r.Right && pt.y >= r.Top && pt.y < r.Bottom && IsWindowVisible(hwnd)) return true;
        return false;
    }

    /// <summary>Menu "Paste" clicked: close the menu with Esc and run the paste ourselves.</summary>
    private void RunMenuPaste(POINT pt)
    {
        try
        {
            nint owner; WinKind kind; string? dirFixed;
            // Reads the menu context and clears the rectangles in one locked step, so a second
            // click on the same menu is not intercepted.
            lock (_pasteLock) { owner = _menuOwner; kind = _menuKind; dirFixed = _menuTargetDir; _pasteRects = new(); }
            // The menu is still open because the click never reached it; Esc closes it.
            SendEsc();
            // A short pause lets the menu close before the destination is looked up.
            Thread.Sleep(60);
            // A folder found under the right click comes first, then the desktop folder or the
            // window's active tab.
            string? dest = dirFixed ?? (kind == WinKind.Desktop ? DesktopPath() : ResolveDest(owner));
            Dbg("menu Paste → " + dest);
            if (dest != null) PasteFromClipboard(dest);
            else { Dbg("menu Paste → Explorer (destination not ours)"); ReinjectCtrlV(); }
        }
        catch (Exception ex) { Dbg("menu paste err " + ex.Message); }
    }

    /// <summary>On mouse down in Explorer: whether the command bar "Paste" button is under the pointer; remembered for mouse up.</summary>
    private void ProbeCommandBar(POINT pt, nint owner)
    {
        try
        {
            var el = _uia.FromPoint(new System.Drawing.Point(pt.x, pt.y));
            // Climbs at most 4 levels; other controls are skipped, but a List, ListItem or Edit
            // ends the search because the click is in the file view or a text box.
            for (int i = 0; i < 4 && el != null; el = el.Parent, i++)
            {
                var t = el.Properties.ControlType.ValueOrDefault;
                if (t != FlaUI.Core.Definitions.ControlType.Button && t != FlaUI.Core.Definitions.ControlType.SplitButton
                    && t != FlaUI.Core.Definitions.ControlType.MenuItem)
                {
                    if (t == FlaUI.Core.Definitions.ControlType.List || t == FlaUI.Core.Definitions.ControlType.ListItem
                        || t == FlaUI.Core.Definitions.ControlType.Edit) return;
                    continue;
                }
                var name = (el.Properties.Name.ValueOrDefault ?? "").Replace("&", "").Trim().ToLowerInvariant();
                bool isPaste = (el.Properties.AutomationId.ValueOrDefault ?? "").ToLowerInvariant() == "paste"
                    || (PasteNames.Any(n => name == n || name.StartsWith(n + " "))
                        && !NotPaste.Any(name.Contains));
                // MsCallbackCore acts on this at the next left button up, if the probe finishes
                // before then.
                if (isPaste) { _barHit = (pt, DateTime.Now, owner); Dbg("command bar: Paste button under cursor"); }
                // Only the first button-like element found is examined.
                return;
            }
        }
        catch { }
    }

    /// <summary>
    /// Collects visible top-level windows whose class name, read into a 64-character buffer, is one
    /// of the given names.
    /// </summary>
    private static List<nint> TopWindowsOfClass(params string[] classes)
    {
        var res = new List<nint>();
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h)) return true;
            var sb = new StringBuilder(64); GetClassName(h, sb, 64);
            if (classes.Contains(sb.ToString())) res.Add(h);
            return true;
        }, 0);
        return res;
    }

    // ---------- LL mouse ----------
    private nint MsCallback(int code, nint wParam, nint lParam)
    {
        // An exception in the core still passes the event on, so mouse input keeps flowing.
        try { return MsCallbackCore(code, wParam, lParam); }
        catch (Exception ex) { Dbg("ms hook err " + ex.Message); return CallNextHookEx(_msHook, code, wParam, lParam); }
    }
    private nint MsCallbackCore(int code, nint wParam, nint lParam)
    {
        // Events are examined only when drag-and-drop or paste interception is on; negative codes
        // pass straight through.
        if (code >= 0 && (_s.HookDragDrop || _s.HookPaste))
        {
            var ms = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            if (ms.dwExtraInfo == MAGIC) return CallNextHookEx(_msHook, code, wParam, lParam);   // our own input — pass it

            if (_s.HookPaste)
            {
                // Right click → scan the context menu that is about to open.
                if ((int)wParam == WM_RBUTTONUP)
                {
                    var ow = RootWindow(WindowFromPoint(ms.pt));
                    var k = Classify(ow);
                    if (k != WinKind.Other) ArmMenuScan(ow, k, ms.pt);
                }
                // Left click on a remembered "Paste" menu item.
                if ((int)wParam == WM_LBUTTONDOWN && PasteRectHit(ms.pt)) { _pasteClick = true; return 1; }
                if ((int)wParam == WM_LBUTTONUP && _pasteClick)
                {
                    _pasteClick = false;
                    var pt0 = ms.pt;
                    ThreadPool.QueueUserWorkItem(_ => RunMenuPaste(pt0));
                    return 1;                                       // Explorer gets no click
                }
                // Command bar "Paste" button: UIA lookup of what is under the cursor, only on mouse down in Explorer.
                if ((int)wParam == WM_LBUTTONDOWN)
                {
                    var rw = RootWindow(WindowFromPoint(ms.pt));
                    if (Classify(rw) == WinKind.Explorer)
                    {
                        // Clears any older hit before an asynchronous probe starts; the probe must
                        // finish before the button up for the click to be intercepted.
                        var p0 = ms.pt; _barHit = null;
                        ThreadPool.QueueUserWorkItem(_ => ProbeCommandBar(p0, rw));
                    }
                }
                // Intercepts only when the button up comes within 1500 ms of the down and less
                // than 6 pixels away on each axis, so a press dragged off the button is left
                // alone.
                if ((int)wParam == WM_LBUTTONUP && _barHit is var bh && bh != null
                    && (DateTime.Now - bh.Value.t).TotalMilliseconds < 1500
                    && Math.Abs(bh.Value.pt.x - ms.pt.x) < 6 && Math.Abs(bh.Value.pt.y - ms.pt.y) < 6)
                {
                    _barHit = null;
                    var own = bh.Value.owner;
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // The destination is the owner window's active tab; only Explorer windows
                        // are probed, so the desktop does not occur here.
                        var dest = ResolveDest(own);
                        Dbg("command bar Paste → " + dest);
                        if (dest != null) PasteFromClipboard(dest);
                        else ReinjectCtrlV();
                    });
                    return 1;                                      // swallow the button click
                }
            }

            if (_s.HookDragDrop) switch ((int)wParam)
            {
                case WM_LBUTTONDOWN:
                    // All drag state is reset on every left button down.
                    _down = true; _dragging = false; _dragItems = null; _dragFromArc = false; _downPt = ms.pt;
                    _downAt = DateTime.Now;
                    _downWnd = RootWindow(WindowFromPoint(ms.pt));
                    _srcKind = Classify(_downWnd);
                    // Drag start inside the WinRAR file list.
                    _srcRar = _srcKind == WinKind.Other && Archive.IsWinRar(_downWnd)
                              && ClassName(WindowFromPoint(ms.pt)) == "SysListView32" && Have7z.Value;
                    if (Archive.IsWinRar(_downWnd))
                        Dbg($"down in WinRAR: under={ClassName(WindowFromPoint(ms.pt))} rar-drag={_srcRar}");
                    break;
                case WM_MOUSEMOVE:
                    // A drag starts once the held pointer moves more than 6 pixels on either axis
                    // from the down point, and only from Explorer, the desktop or WinRAR's list.
                    if (_down && !_dragging && (_srcKind != WinKind.Other || _srcRar)
                        && (Math.Abs(ms.pt.x - _downPt.x) > 6 || Math.Abs(ms.pt.y - _downPt.y) > 6))
                    {
                        _dragging = true;
                        Dbg("drag start");
                        // Each drag starts with an empty destination cache.
                        lock (_hoverLock) _hoverRes.Clear();
                        _hoverWnd = 0;
                        // Copies the down-time values, so the pool thread works with this drag's
                        // state even if the fields change.
                        var pt = _downPt; var wnd = _downWnd; var kind = _srcKind;
                        if (_srcRar) ThreadPool.QueueUserWorkItem(_ => CaptureWinRar(wnd));
                        else ThreadPool.QueueUserWorkItem(_ => CaptureDragSource(pt, wnd, kind));   // In background: UIA/IO will take a few hundred milliseconds
                    }
                    if (!_dragging) break;
                    // The cursor moved to another window — start resolving its destination right away
                    var hw = RootWindow(WindowFromPoint(ms.pt));
                    // Only a change of window triggers any work.
                    if (hw == _hoverWnd) break;
                    _hoverWnd = hw;
                    bool known; lock (_hoverLock) known = _hoverRes.ContainsKey(hw);
                    // Resolves ahead only for Explorer windows other than the source, once per
                    // window per drag.
                    if (!known && hw != _downWnd && Classify(hw) == WinKind.Explorer)
                    {
                        var cap = hw;
                        // A null result is cached too, and marks the window as not a file-system
                        // target at drop time.
                        ThreadPool.QueueUserWorkItem(_ => { var r = ResolveDest(cap); lock (_hoverLock) _hoverRes[cap] = r; });
                    }
                    break;
                case WM_LBUTTONUP:
                    // Everything slow (UIA, file operations) runs outside the hook; here only the decision is made.
                    long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                    // The drag state is reset on every button up, whether or not the drop is
                    // intercepted.
                    bool was = _dragging; _down = false; _dragging = false;
                    // No capture yet, or an empty one, lets the drop pass through to Explorer.
                    if (was && _dragItems is { Count: > 0 })
                    {
                        var target = DropTargetAt(ms.pt);           // real window under the cursor
                        var tk = Classify(target);
                        Dbg($"drop at {ms.pt.x},{ms.pt.y}: target={ClassName(target)} kind={tk}");
                        bool sameWindow = target == _downWnd;
                        // "?" means no cached answer, null means a cached negative, and any other
                        // value is a cached destination.
                        string? cached = "?";
                        if (tk == WinKind.Explorer)
                            lock (_hoverLock) if (_hoverRes.TryGetValue(target, out var hover)) cached = hover;
                        // Archive items dragged to a phone: leave it to Explorer.
                        if (_dragFromArc && cached is { } cp && cp.StartsWith("adb://", StringComparison.OrdinalIgnoreCase)) cached = null;
                        // Destination is not a file-system folder → Explorer's native drop.
                        if (tk == WinKind.Explorer && cached == null && !sameWindow)
                        {
                            Dbg("drop: target tab is not a file-system folder (phone/MTP, virtual) → Explorer's native drop");
                            _dragItems = null;
                            break;
                        }
                        // Intercepts Explorer targets, and desktop targets when the drag came from
                        // another window; a drop from the desktop onto the desktop, or onto any
                        // other window, passes on.
                        if (tk != WinKind.Other && (!sameWindow || tk != WinKind.Desktop)) // drop onto the same desktop is left to Explorer
                        {
                            // Key state at release time: Ctrl forces a copy and Shift forces a
                            // move.
                            var copyKey = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
                            var moveKey = (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0;
                            if ((GetAsyncKeyState(VK_MENU) & 0x8000) == 0 && (GetAsyncKeyState(VK_RBUTTON) & 0x8000) == 0)
                            {
                                // Alt+drag = shortcut, right drag = menu — those stay with Explorer
                                CancelOleDrag();                          // abort Explorer's drag&drop
                                var items = _dragItems; var src = _srcFolder;    // local copy for the lambda
                                var ptU = ms.pt;
                                Dbg($"drop intercepted: {items.Count} items, hook {System.Diagnostics.Stopwatch.GetElapsedTime(t0).TotalMilliseconds:0} ms");
                                ThreadPool.QueueUserWorkItem(_ =>
                                    FinishDrop(items, src, target, tk, sameWindow, ptU, copyKey, moveKey));
                                _dragItems = null;
                                return 1;                                 // do not pass LEFTUP
                            }
                        }
                    }
                    _dragItems = null;
                    break;
            }
        }
        return CallNextHookEx(_msHook, code, wParam, lParam);
    }

    /// <summary>Top-level window under the cursor at drop time, skipping drag images and transparent windows.</summary>
    private static nint DropTargetAt(POINT pt)
    {
        // Starts at the top-level window under the point, which may be a drag image.
        var under = RootWindow(WindowFromPoint(pt));
        // Walks at most 64 windows down the z-order, skipping drag images, click-through
        // (WS_EX_TRANSPARENT) windows, hidden windows and windows that do not contain the point.
        for (int g = 0; under != nint.Zero && g < 64; under = GetWindow(under, 2 /*GW_HWNDNEXT*/), g++)
        {
            var c = ClassName(under);
            if (c == "SysDragImage" || c == "DragImageWindow") continue;
            if ((GetWindowLongPtr(under, -20 /*GWL_EXSTYLE*/) & 0x20 /*WS_EX_TRANSPARENT*/) != 0) continue;
            if (!IsWindowVisible(under) || !GetWindowRect(under, out var rc)) continue;
            if (pt.x < rc.Left || pt.x >= rc.Right || pt.y < rc.Top || pt.y >= rc.Bottom) continue;
            if (c == "WinRarDragImage") continue;
            return under;
        }
        // If nothing qualifies, it falls back to the window under the point.
        return RootWindow(WindowFromPoint(pt));
    }

    /// <summary>Drag from WinRAR: the source is the selection in its file list.</summary>
    private void CaptureWinRar(nint wnd)
    {
        try
        {
            var items = Archive.WinRarSelection(wnd, Dbg);
            Dbg($"capture winrar: items={items.Count}");
            if (items.Count == 0) return;
            // The source folder is the parent of the first item.
            _srcFolder = Path.GetDirectoryName(items[0]);
            _dragFromArc = items.Any(Archive.IsInside);
            // Published last, after _srcFolder and _dragFromArc, because MsCallbackCore treats a
            // non-empty _dragItems as a finished capture.
            _dragItems = items;
        }
        catch (Exception ex) { Dbg("capture winrar err " + ex.Message); _dragItems = null; }
    }

    /// <summary>Captures the dragged items at drag start (only when the drag started on an item).</summary>
    private void CaptureDragSource(POINT pt, nint wnd, WinKind kind)
    {
        try
        {
            var hit = _uia.FromPoint(new System.Drawing.Point(pt.x, pt.y));
            var el = hit; bool onItem = false;
            for (int i = 0; i < 6 && el != null; el = el.Parent, i++)
            {
                var t = el.Properties.ControlType.ValueOrDefault;
                if (t == FlaUI.Core.Definitions.ControlType.ListItem || t == FlaUI.Core.Definitions.ControlType.DataItem) { onItem = true; break; }
                if (t == FlaUI.Core.Definitions.ControlType.List || t == FlaUI.Core.Definitions.ControlType.Window) break;
            }
            Dbg($"capture: onItem={onItem} el={hit?.Properties.ControlType.ValueOrDefault}/{hit?.Properties.ClassName.ValueOrDefault}");
            if (!onItem) return;                               // empty space is not interesting
            List<string> items;
            // A folder that is not in the file system: accept it only when all selected items are inside an archive (7-Zip).
            string? folder;
            // Desktop drags read the selection near the down point and use the user's desktop
            // directory as the source folder.
            if (kind == WinKind.Desktop)
            { folder = DesktopPath(); items = DesktopSelection(pt); }
            else
            {
                folder = ExplorerFolder(wnd);
                // Without a file-system folder, a drag is accepted only from Explorer with 7-Zip
                // available and when every selected item passes Archive.IsInside; the source
                // folder is then the first item's parent.
                if (folder == null)
                {
                    if (kind != WinKind.Explorer || !Have7z.Value) return;
                    items = ExplorerSelection(wnd, allowArchive: true);
                    if (items.Count == 0 || !items.All(Archive.IsInside)) return;
                    folder = Path.GetDirectoryName(items[0])!;
                }
                else
                    items = ExplorerSelection(wnd);
            }
            Dbg($"capture: folder={folder} items={items.Count}");
            if (items.Count == 0) return;
            _srcFolder = folder;
            _dragFromArc = items.Any(Archive.IsInside);
            // Set last, so the button-up handler finds the other fields already filled.
            _dragItems = items;
        }
        catch (Exception ex) { Dbg("capture err " + ex.Message); _dragItems = null; }
    }

    /// <summary>Destination resolution + transfer.</summary>
    private void FinishDrop(List<string> items, string? srcFolder, nint target, WinKind tk,
                            bool sameWindow, POINT pt, bool copyKey, bool moveKey)
    {
        try
        {
            // Desktop drops go to the user's desktop directory; Explorer drops go to the target's
            // active tab.
            string? dest = tk == WinKind.Desktop ? DesktopPath() : ResolveDest(target);
            if (dest == null)
            {
                Dbg("drop: target folder unresolved, drop cancelled");
                _notify?.Invoke(L.T("Не удалось определить папку назначения — перетаскивание отменено. Повтори или используй Ctrl+V."));
                return;
            }
            // Phone destinations skip the subfolder and same-folder checks; Ctrl forces a copy,
            // otherwise Shift decides, so a plain drop onto a phone is a copy.
            if (dest.StartsWith("adb://", StringComparison.OrdinalIgnoreCase)) { _enqueue(items, dest, copyKey ? false : moveKey); return; }
            // Drop onto a subfolder item or a navigation-pane node.
            try
            {
                var hit = _uia.FromPoint(new System.Drawing.Point(pt.x, pt.y));
                var el = hit;
                for (int i = 0; i < 6 && el != null; el = el.Parent, i++)
                {
                    var t = el.Properties.ControlType.ValueOrDefault;
                    // A list item under the drop point is a subfolder target when dest joined with
                    // its name is an existing directory; dropping an item onto its own entry in
                    // the same window cancels.
                    if (t == FlaUI.Core.Definitions.ControlType.ListItem || t == FlaUI.Core.Definitions.ControlType.DataItem)
                    {
                        var name = el.Properties.Name.ValueOrDefault ?? "";
                        // Example: dest C:\a and an item named "b" give C:\a\b, which becomes the
                        // destination if it is a folder.
                        var sub = Path.Combine(dest, name);
                        if (Directory.Exists(sub)) { dest = sub; break; }
                        if (Directory.Exists(dest) && items.Any(it => string.Equals(Path.GetFileName(it), name, StringComparison.OrdinalIgnoreCase)) && sameWindow)
                        { Dbg("drop: onto itself → nothing"); return; }
                        break;
                    }
                    if (t == FlaUI.Core.Definitions.ControlType.TreeItem)
                    {
                        // Navigation pane nodes are display names (Desktop, Downloads...), not paths.
                        var n = el.Properties.Name.ValueOrDefault ?? "";
                        // A node name that cannot be mapped cancels the drop with a notice.
                        var td = ResolveTreeItem(n);
                        if (td == null)
                        {
                            Dbg("drop: unknown nav-pane node '" + n + "' → nothing");
                            _notify?.Invoke(L.T("Не удалось определить папку назначения — перетаскивание отменено. Повтори или используй Ctrl+V."));
                            return;
                        }
                        dest = td; break;
                    }
                    // Reaching a List or Window first means empty space, so the tab's folder stays
                    // the destination.
                    if (t == FlaUI.Core.Definitions.ControlType.List || t == FlaUI.Core.Definitions.ControlType.Window) break;
                }
            }
            catch { }
            // Drop within the same window into the same folder → nothing.
            if (sameWindow)
            {
                // A null srcFolder never equals dest, so such drops continue.
                if (string.Equals(dest.TrimEnd('\\'), srcFolder?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                { Dbg("drop: same folder → nothing"); return; }
            }
            // Drop of a folder onto itself → nothing.
            if (items.Any(it => string.Equals(it.TrimEnd('\\'), dest.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
            { Dbg("drop: onto itself → nothing"); return; }
            Dbg("drop → " + dest);
            bool asMove;
            // Without modifiers, a drop on the same drive root moves and one to another root
            // copies: C:\x\f to C:\y moves, C:\x\f to D:\ copies.
            if (copyKey) asMove = false;
            else if (moveKey) asMove = true;
            else asMove = string.Equals(Path.GetPathRoot(items[0]), Path.GetPathRoot(dest), StringComparison.OrdinalIgnoreCase);
            // Items inside an archive are always copied.
            if (items.Any(Archive.IsInside)) asMove = false;
            // Only the first item's root is compared, so mixed-root selections follow that item.
            _enqueue(items, dest, asMove);
        }
        catch (Exception ex) { Dbg("drop err " + ex.Message); }
    }

    /// <summary>Destination folder by the name of a navigation-pane node (drive or known folder);
    /// unknown node → null, never guessed.</summary>
    private static string? ResolveTreeItem(string name)
    {
        // A trailing "(X:)" in the node name gives the drive root; for example "Local Disk (C:)"
        // becomes C:\.
        var m = System.Text.RegularExpressions.Regex.Match(name, @"\(([A-Za-z]):\)\s*$");
        if (m.Success) return m.Groups[1].Value + ":\\";          // drive
        // Known folders are matched by their Russian or English display names, ignoring case.
        foreach (var (n, f) in new[]
        {
            ("Рабочий стол", Environment.SpecialFolder.Desktop), ("Desktop", Environment.SpecialFolder.Desktop),
            ("Документы", Environment.SpecialFolder.MyDocuments), ("Documents", Environment.SpecialFolder.MyDocuments),
            ("Изображения", Environment.SpecialFolder.MyPictures), ("Pictures", Environment.SpecialFolder.MyPictures),
            ("Музыка", Environment.SpecialFolder.MyMusic), ("Music", Environment.SpecialFolder.MyMusic),
            ("Видео", Environment.SpecialFolder.MyVideos), ("Videos", Environment.SpecialFolder.MyVideos),
        })
            if (string.Equals(name, n, StringComparison.OrdinalIgnoreCase)) return Environment.GetFolderPath(f);
        // Downloads is built from the profile folder plus "Downloads"; this comparison is
        // case-sensitive.
        if (name is "Загрузки" or "Downloads") return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // An unknown node yields null, which cancels the drop.
        return null;
    }

    /// <summary>Esc — closes Explorer's menu. MAGIC so that the hook lets it through.</summary>
    private static void SendEsc()
    {
        // Both events carry MAGIC, so KbCallback passes them on to the menu.
        var inputs = new INPUT[2];
        inputs[0].type = 1 /*INPUT_KEYBOARD*/; inputs[0].U.ki.wVk = VK_ESCAPE; inputs[0].U.ki.dwExtraInfo = MAGIC;
        inputs[1].type = 1 /*INPUT_KEYBOARD*/; inputs[1].U.ki.wVk = VK_ESCAPE; inputs[1].U.ki.dwFlags = KEYEVENTF_KEYUP; inputs[1].U.ki.dwExtraInfo = MAGIC;
        SendInput(2, inputs, Marshal.SizeOf<INPUT>());
    }

    /// <summary>Aborts Explorer's drag&amp;drop: Esc + left button up, marked with MAGIC.</summary>
    private static void CancelOleDrag()
    {
        // Esc plus a synthetic left button up, all tagged MAGIC so both hooks pass them on; the
        // caller swallows the real button up.
        var inputs = new INPUT[3];
        inputs[0].type = 1 /*INPUT_KEYBOARD*/; inputs[0].U.ki.wVk = VK_ESCAPE; inputs[0].U.ki.dwExtraInfo = MAGIC;
        inputs[1].type = 1 /*INPUT_KEYBOARD*/; inputs[1].U.ki.wVk = VK_ESCAPE; inputs[1].U.ki.dwFlags = KEYEVENTF_KEYUP; inputs[1].U.ki.dwExtraInfo = MAGIC;
        // Type 0 is INPUT_MOUSE; with dx and dy at zero and no move flag, the pointer stays where
        // it is.
        inputs[2].type = 0; inputs[2].U.mi.dwFlags = 0x0004 /*MOUSEEVENTF_LEFTUP*/; inputs[2].U.mi.dwExtraInfo = MAGIC;
        SendInput(3, inputs, Marshal.SizeOf<INPUT>());
    }

    // ---------- helpers ----------
    private static WinKind Classify(nint w)
    {
        if (w == nint.Zero) return WinKind.Other;
        var c = ClassName(w);
        // CabinetWClass and ExploreWClass are Explorer folder windows; Progman and WorkerW host
        // the desktop.
        if (c == "CabinetWClass" || c == "ExploreWClass") return WinKind.Explorer;
        if (c == "Progman" || c == "WorkerW") return WinKind.Desktop;
        return WinKind.Other;
    }
    /// <summary>
    /// Uses a 64-character buffer; longer class names are truncated.
    /// </summary>
    private static string ClassName(nint w) { var sb = new StringBuilder(64); GetClassName(w, sb, 64); return sb.ToString(); }
    /// <summary>
    /// GA_ROOT gives the top-level window; zero passes through unchanged.
    /// </summary>
    private static nint RootWindow(nint w) => w == 0 ? w : GetAncestor(w, GA_ROOT);
    /// <summary>
    /// DesktopDirectory is the user's own desktop folder on disk.
    /// </summary>
    private static string? DesktopPath() => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    /// <summary>File-system folder of the active tab of an Explorer window, or null.</summary>
    private static string? ExplorerFolder(nint hwnd)
    { return ActiveTab(hwnd, out _); }

    /// <summary>Destination for an Explorer window: the file-system folder of its active tab, or a phone folder via adb.</summary>
    private string? ResolveDest(nint hwnd)
    {
        // A file-system path wins; mtp is set only when the active tab is a portable-device
        // folder.
        string? fs = ActiveTab(hwnd, out var mtp);
        if (fs != null) return fs;
        // Adb.Map is tried only for a portable-device tab with UseAdb on; a null mapping yields
        // null, which leaves the action to Explorer.
        if (mtp != null && _s.UseAdb)
        {
            var t = Adb.Map(mtp, _s, Dbg);
            if (t != null) { Dbg("adb target: " + t.Serial + " " + t.RemoteDir); return t.ToDest(); }
        }
        return null;
    }

    private static string? ActiveTab(nint hwnd, out MtpInfo? mtp)
    {
        mtp = null;
        try
        {
            // The title is needed only to choose among several tabs.
            var title = WindowText(hwnd);
            // Late-bound Shell.Application; each call creates a new instance.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!)!;
            var tabs = new List<(string path, string loc)>();   // file-system path ("" if none) + LocationName
            var folders = new List<dynamic?>();
            // The HWND comparison keeps every shell view of this window, one per tab.
            foreach (dynamic win in shell.Windows())
            {
                try
                {
                    if ((long)win.HWND != (long)hwnd) continue;   // tabs of other windows
                    dynamic? folder = null; string path = "";
                    // The path stays empty for views without a file-system path or when any access
                    // throws.
                    try { folder = win.Document.Folder; path = (string?)folder.Self.Path ?? ""; } catch { }
                    string loc = "";
                    try { loc = (string?)win.LocationName ?? ""; } catch { }
                    tabs.Add((path, loc));
                    // folders stays index-aligned with tabs, so the chosen index picks both.
                    folders.Add(folder);
                }
                catch { }
            }
            if (tabs.Count == 0) return null;
            // A single tab needs no title matching.
            int idx = tabs.Count == 1 ? 0 : -1;
            if (idx < 0)
            {
                string? pick = PickTab(title, tabs);
                if (pick == null)
                { Dbg($"ExplorerFolder({hwnd}) title='{title}' tabs=[{string.Join(" | ", tabs.Select(t => t.path + " / " + t.loc))}] -> NO TAB MATCH, refusing to guess"); return null; }
                // PickTab returns "::virtual" for a tab without a path; that maps to the first tab
                // with an empty path.
                idx = tabs.FindIndex(t => t.path == pick || (pick == "::virtual" && t.path.Length == 0));
                if (idx < 0) return null;
            }
            string tabPath = tabs[idx].path;
            // A path that exists as a directory is the answer; otherwise the folder may still be a
            // portable device.
            if (tabPath.Length > 0 && Directory.Exists(tabPath)) return tabPath;
            mtp = folders[idx] != null ? MtpOf(folders[idx]) : null;
            Dbg(mtp != null
                ? $"ExplorerFolder({hwnd}) active tab is a portable-device folder: {mtp.Display} (capacity {mtp.StorageCapacity})"
                : $"ExplorerFolder({hwnd}) active tab '{tabPath}' is not a file-system folder (virtual) → Explorer handles it");
            return null;
        }
        catch (Exception ex) { Dbg("ExplorerFolder err " + ex.Message); return null; }
    }

    /// <summary>Portable-device info of a shell folder: device, storage and the path below the storage; null if not on a device.</summary>
    private static MtpInfo? MtpOf(object folder)
    {
        try
        {
            var names = new List<string>();
            var types = new List<string>();
            dynamic? f = folder;
            // Collects the name and path of the folder and of up to 39 parents, with index 0 being
            // the folder itself.
            for (int d = 0; d < 40 && f != null; d++)
            {
                string nm = "", ft = "";
                try { nm = (string?)f.Self.Name ?? ""; ft = (string?)f.Self.Path ?? ""; } catch { }
                names.Add(nm); types.Add(ft); try { f = f.ParentFolder; } catch { f = null; }
            }
            // Portable-device root = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}\\\?\usb#...{guid}"; the storage node is one level below
            int root = types.FindIndex(t => Regex.IsMatch(t, @"^::\{[0-9A-Fa-f-]+\}\\\\\\\?\\usb#[^\\]*#\{[0-9A-Fa-f-]+\}$"));
            // The device root needs at least one level below it, the storage; otherwise the folder
            // is not on a device.
            if (root < 1) return null;
            // Index root-1 is the storage node, so names[store] is the storage name.
            int store = root - 1;
            ulong? cap = null;
            try
            {
                dynamic sv = folder;
                // Walks up store levels from the folder to the storage node and reads its
                // capacity; failures leave cap null.
                for (int k = 0; k < store; k++) sv = sv.ParentFolder;
                object? c = sv.Self.ExtendedProperty("System.Capacity");
                if (c != null) cap = Convert.ToUInt64(c);
            }
            catch { }
            var parts = new List<string>();
            // Names below the storage, outermost first: with the folder at 0 and the storage at 3,
            // parts is names[2], names[1], names[0].
            for (int i = store - 1; i >= 0; i--) parts.Add(names[i]);
            return new MtpInfo(names[root], types[root], names[store], cap, parts);
        }
        catch { return null; }
    }

    /// <summary>Picks the active tab of a multi-tab Explorer window by matching its title
    /// ("&lt;folder&gt; - File Explorer") against the tabs' paths and location names. Ambiguous → null.</summary>
    internal static string? PickTab(string title, List<(string path, string loc)> tabs)
    {
        var t = title;
        // Cuts off the suffix after the last " — ", or else the last " - "; for example "Downloads
        // - File Explorer" becomes "Downloads".
        int i = t.LastIndexOf(" — ", StringComparison.Ordinal); if (i < 0) i = t.LastIndexOf(" - ", StringComparison.Ordinal);
        // A separator at position 0 leaves the title unchanged.
        if (i > 0) t = t[..i];
        t = t.Trim();
        string? best = null; int bestLen = 0; bool ambiguous = false;
        foreach (var (path, loc) in tabs)
        {
            int score = 0;
            // Each tab is scored by the length of the longest of its path, its path without a
            // trailing backslash, and its location name that matches the title as a whole word.
            foreach (var cand in new[] { path, path.TrimEnd('\\'), loc })
            {
                // Empty candidates, shell "::" paths and candidates longer than the title are
                // skipped.
                if (string.IsNullOrEmpty(cand) || cand.StartsWith("::") || cand.Length > t.Length) continue;
                // A whole word is the entire title or a prefix followed by a space. Example: the
                // title "C:\data (2)" scores "C:\data" with 7, while "C:\dat" fails because "a"
                // follows it.
                if (t.StartsWith(cand, StringComparison.OrdinalIgnoreCase) && (t.Length == cand.Length || t[cand.Length] == ' '))
                { score = Math.Max(score, cand.Length); continue; }
                // The location name may also appear after a backslash in the title — match it as a whole word.
                if (ReferenceEquals(cand, loc))
                {
                    // Searches each occurrence of a backslash followed by the location name and
                    // accepts one that ends the title or is followed by a space.
                    int at = t.IndexOf("\\" + cand, StringComparison.OrdinalIgnoreCase);
                    while (at >= 0)
                    {
                        int end = at + 1 + cand.Length;
                        if (end == t.Length || t[end] == ' ') { score = Math.Max(score, cand.Length); break; }
                        at = t.IndexOf("\\" + cand, at + 1, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            // Tabs with no match do not take part.
            if (score == 0) continue;
            // A strictly longer score replaces the best and clears ambiguity; an equal score from
            // a different path marks the result ambiguous until a later, longer score replaces it.
            if (score > bestLen) { best = path; bestLen = score; ambiguous = false; }
            else if (score == bestLen && !string.Equals(path.TrimEnd('\\'), best!.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) ambiguous = true;
            if (best!.Length == 0) best = "::virtual";               // tab without a file-system path
        }
        // Returns the best tab's path, "::virtual", or null when nothing matched or the best score
        // was tied.
        return ambiguous ? null : best;
    }

    /// <summary>Selected items of the active tab of an Explorer window.</summary>
    private static List<string> ExplorerSelection(nint hwnd, bool allowArchive = false)
    {
        try
        {
            string title = WindowText(hwnd);
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application")!)!;
            var tabs = new List<(string path, string loc)>();
            var cands = new List<List<string>>();      // per-tab selection, parallel to tabs
            foreach (dynamic win in shell.Windows())
            {
                try
                {
                    if ((long)win.HWND != (long)hwnd) continue;   // tabs of other windows
                    var sel = new List<string>();
                    // Keeps only items that exist on disk, or that are inside an archive when
                    // allowArchive is true; other shell items are dropped.
                    foreach (dynamic it in win.Document.SelectedItems())
                    {
                        var p = (string)it.Path;
                        if (File.Exists(FastDelete.Wide(p)) || Directory.Exists(p) || (allowArchive && Archive.IsInside(p))) sel.Add(p);
                    }
                    string path = "";
                    try { path = win.Document.Folder.Self.Path; } catch { }
                    tabs.Add((path, (string?)win.LocationName ?? "")); cands.Add(sel);
                }
                catch { }
            }
            // With one tab, its selection is returned without title matching.
            if (tabs.Count == 1) return cands[0];
            if (tabs.Count > 1)
            {
                string? pick = PickTab(title, tabs);
                // The chosen path is mapped back to its tab the same way ActiveTab does.
                int si = pick != null ? tabs.FindIndex(t => t.path == pick || (pick == "::virtual" && t.path.Length == 0)) : -1;
                if (si >= 0) return cands[si];
                Dbg($"ExplorerSelection({hwnd}) title='{title}' tabs=[{string.Join(" | ", tabs.Select(t => t.path + " / " + t.loc))}] -> NO TAB MATCH");
            }
        }
        catch (Exception ex) { Dbg("ExplorerSelection err " + ex.Message); }
        // No tabs, no matching tab, or any error gives an empty list.
        return new();
    }

    /// <summary>Selected desktop items, mapped to files in the user's and the common desktop folders.</summary>
    private List<string> DesktopSelection(POINT pt)
    {
        var res = new List<string>();
        try
        {
            var hit = _uia.FromPoint(new System.Drawing.Point(pt.x, pt.y));
            var el = hit; FlaUI.Core.AutomationElements.AutomationElement? lv = null;
            // Looks for a List among up to 6 levels of the element under the point; failing that,
            // searches the whole desktop for a SysListView32 list.
            for (int i = 0; i < 6 && el != null; el = el.Parent, i++)
                if (el.Properties.ControlType.ValueOrDefault == FlaUI.Core.Definitions.ControlType.List) { lv = el; break; }
            lv ??= _uia.GetDesktop().FindFirstDescendant(cf => cf.ByClassName("SysListView32")
                .And(cf.ByControlType(FlaUI.Core.Definitions.ControlType.List)));
            if (lv == null) return res;
            var names = new List<string>();
            // Selected names come from the Selection pattern; when that is unavailable or empty,
            // the element under the point is used alone.
            try { foreach (var c in lv.Patterns.Selection.Pattern.Selection.Value) names.Add(c.Name); } catch { }
            if (names.Count == 0 && hit != null) { var nm = hit.Properties.Name.ValueOrDefault; if (nm != null) names.Add(nm); }
            // Desktop shows names possibly without extension → look for the file in the desktop folders
            var roots = new[]
            {
                DesktopPath(),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            };
            // Each name is looked up in the user's desktop, then in the common desktop: first as
            // an exact path, then as the first entry whose name without extension equals it.
            // Example: "report" finds report.docx.
            foreach (var nm in names)
                foreach (var r in roots)
                {
                    if (!Directory.Exists(r)) continue;
                    var exact = Path.Combine(r, nm);
                    if (File.Exists(FastDelete.Wide(exact)) || Directory.Exists(exact)) { res.Add(exact); break; }
                    var found = Directory.EnumerateFileSystemEntries(r).FirstOrDefault(e =>
                        string.Equals(Path.GetFileNameWithoutExtension(e), nm, StringComparison.OrdinalIgnoreCase));
                    if (found != null) { res.Add(found); break; }
                }
        }
        catch { }
        return res;
    }

    private static string WindowText(nint w)
    {
        // The buffer is sized from the reported length plus the terminating null.
        int len = GetWindowTextLength(w);
        var sb = new StringBuilder(len + 1);
        GetWindowText(w, sb, len + 1);
        return sb.ToString();
    }

    // ---------- native types ----------
    private delegate nint LowLevelProc(int nCode, nint wParam, nint lParam);

    /// <summary>
    /// Sequential layout matching the native INPUT; Marshal.SizeOf&lt;INPUT&gt;() is passed to
    /// SendInput as the size of one element.
    /// </summary>
    private struct INPUT
    {
        public uint type;
        public INPUTUNION U;
    }

    /// <summary>
    /// Explicit layout overlays the mouse and keyboard inputs at offset 0, like the native union.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct INPUTUNION
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    /// <summary>
    /// Read from lParam in KbCallback; flags bit 0x80 marks a key release, and dwExtraInfo carries
    /// PROBE or MAGIC for injected keys.
    /// </summary>
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// Field order must match the native MOUSEINPUT; only dwFlags and dwExtraInfo are set here.
    /// </summary>
    private struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    private struct MSG
    {
        public nint hwnd;
        public int message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public POINT pt;
    }

    /// <summary>
    /// Read from lParam in MsCallbackCore; pt is in screen coordinates and is used directly with
    /// WindowFromPoint and UI Automation.
    /// </summary>
    private struct MSLLHOOKSTRUCT
    {
        public POINT pt;
        public uint mouseData;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    private struct POINT
    {
        public int x;
        public int y;
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Window categories returned by Classify; only Explorer and Desktop windows are handled as
    /// targets.
    /// </summary>
    private enum WinKind
    {
        Other = 0,
        Explorer = 1,
        Desktop = 2,
    }
}
