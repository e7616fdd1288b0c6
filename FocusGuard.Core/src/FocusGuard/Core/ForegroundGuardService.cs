/*
 * Watches system-wide foreground changes through a WinEvent hook and, when a window from a process
 * that is neither the protected one nor whitelisted comes to the front, pushes the protected
 * process's main window back to the foreground. The service keeps one recorded protected window
 * handle, which a 750 ms timer and the protected process's own foreground events keep current;
 * that handle and the missing-window state are shared between threads under a lock. Start records
 * the window, installs the hook, registers a Ctrl+Shift+F12 panic hotkey on a dedicated thread and
 * starts the timer. Stop undoes these steps, and pressing the hotkey calls Stop. Status text and
 * successful restores reach callers through two events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using System.Runtime.InteropServices;

namespace FocusGuard.Core;

/// <summary>
/// Configuración del guard de foreground.
/// </summary>
public sealed class ForegroundGuardOptions
{
    /// <summary>
    /// Nombre del proceso cuya ventana principal debe recuperar el foco.
    /// </summary>
    public required string ProtectedProcessName { get; init; }

    /// <summary>
    /// Procesos que no disparan recuperación.
    /// </summary>
    public HashSet<string> WhitelistedProcesses { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Debounce para evitar retornos en bucle.
    /// </summary>
    public int RestoreDebounceMs { get; init; } = 80;

    /// <summary>
    /// Si es true avisa mientras el proceso protegido no tenga ventana principal.
    /// </summary>
    public bool PauseWhenProtectedWindowMissing { get; init; } = true;

    /// <summary>
    /// Tiempo mínimo entre avisos del estado "ventana no encontrada".
    /// </summary>
    public int MissingWindowStatusIntervalMs { get; init; } = 5000;
}

/// <summary>
/// Evento emitido cuando el guard devuelve el foco.
/// </summary>
public sealed record FocusRestoreEvent(
    string StolenByProcess,
    string ProtectedProcess,
    bool UsedFallbackPath,
    DateTime OccurredAtUtc
);

/// <summary>
/// Guard de estado que recupera el foco del proceso protegido cuando
/// otro proceso no excepcionado intenta robarlo.
/// </summary>
public sealed class ForegroundGuardService : IDisposable
{
    private readonly ForegroundGuardOptions _options;
    private readonly string _protectedProcess;
    /// <summary>
    /// Kept in a field so the delegate handed to SetWinEventHook stays reachable by the garbage
    /// collector for as long as the hook is installed.
    /// </summary>
    private readonly NativeMethods.WinEventDelegate _callback;
    private readonly System.Timers.Timer _refreshTimer;
    /// <summary>
    /// Guards the protected window handle and the missing-window status, which the timer's pool
    /// thread and the hook's thread both read and write.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// RegisterHotKey and UnregisterHotKey must be called with the same id.
    /// </summary>
    private const int PanicHotkeyId = 1;
    private Thread? _hotkeyThread;
    /// <summary>
    /// Native id of the hotkey thread, written by that thread itself, so StopPanicHotkey can post
    /// WM_QUIT to its message queue.
    /// </summary>
    private uint _hotkeyThreadId;
    /// <summary>
    /// Nonzero exactly while the hook is installed; IsRunning is derived from it.
    /// </summary>
    private nint _hook = IntPtr.Zero;
    private nint _protectedMainWindow = IntPtr.Zero;
    /// <summary>
    /// Starting at MinValue makes the first debounce check pass, because the elapsed time is far
    /// above RestoreDebounceMs.
    /// </summary>
    private DateTime _lastRestore = DateTime.MinValue;
    private DateTime _lastMissingProtectedWindowStatusUtc = DateTime.MinValue;
    /// <summary>
    /// While set, WinEventProc returns at once; RestoreFocus sets it and clears it in a finally
    /// block.
    /// </summary>
    private bool _isRestoring;
    /// <summary>
    /// Set when a "no main window" status is published, so that the next successful lookup
    /// publishes a single "resumed" message.
    /// </summary>
    private bool _isWaitingForProtectedWindow;

    /// <summary>
    /// Handlers run synchronously on whichever thread publishes: the caller of Start or Stop, the
    /// timer's pool thread, the hook callback or the hotkey thread.
    /// </summary>
    public event Action<string>? OnStatus;
    public event Action<FocusRestoreEvent>? OnFocusRestored;

    public ForegroundGuardService(ForegroundGuardOptions options)
    {
        _options = options;
        // Normalised once so that "game.exe" and "game" both match Process.ProcessName, which
        // carries no extension.
        _protectedProcess = NormalizeProcessName(options.ProtectedProcessName);
        _callback = WinEventProc;

        // Created here but not started; each tick after Start runs another window lookup.
        _refreshTimer = new System.Timers.Timer(750);
        _refreshTimer.Elapsed += (_, _) => RefreshProtectedWindow();
        _refreshTimer.AutoReset = true;
    }

    public bool IsRunning => _hook != IntPtr.Zero;

    public void Start()
    {
        // A second Start while the hook is installed does nothing.
        if (IsRunning)
        {
            return;
        }

        // A name made only of ".exe" or whitespace normalises to an empty string and ends up here,
        // before anything is installed that would need undoing.
        if (string.IsNullOrWhiteSpace(_protectedProcess))
        {
            throw new InvalidOperationException("Protected process name cannot be empty.");
        }

        // Zero when the process is not running or has no main window; the hook is installed
        // anyway.
        _protectedMainWindow = FindProtectedMainWindow();

        // Listens to foreground changes only, for all processes and threads (both ids 0), and
        // skips events raised by this process.
        _hook = NativeMethods.SetWinEventHook(
            NativeMethods.EVENT_SYSTEM_FOREGROUND,
            NativeMethods.EVENT_SYSTEM_FOREGROUND,
            IntPtr.Zero,
            _callback,
            0,
            0,
            NativeMethods.WINEVENT_OUTOFCONTEXT | NativeMethods.WINEVENT_SKIPOWNPROCESS);

        if (_hook == IntPtr.Zero)
        {
            throw new InvalidOperationException("Unable to install foreground event hook.");
        }

        // A missing window is reported when the pause option is on, not treated as an error. The
        // timer keeps looking for it.
        if (_protectedMainWindow == IntPtr.Zero && _options.PauseWhenProtectedWindowMissing)
        {
            PublishMissingProtectedWindowStatus();
        }

        // The hotkey and the timer start only after the hook succeeded, so a throw above leaves
        // neither running.
        StartPanicHotkey();
        _refreshTimer.Start();

        Publish($"Guard started for '{_protectedProcess}'. Panic hotkey: Ctrl+Shift+F12");
    }

    public void Stop()
    {
        // Stopping twice repeats only the status message: the hotkey field is then null, the hook
        // handle zero and the timer already stopped.
        StopPanicHotkey();

        if (_hook != IntPtr.Zero)
        {
            NativeMethods.UnhookWinEvent(_hook);
            // Zeroing the handle makes IsRunning false, so a callback still in flight returns
            // early.
            _hook = IntPtr.Zero;
        }

        _refreshTimer.Stop();

        Publish("Guard stopped.");
    }

    public void Dispose()
    {
        Stop();
        _refreshTimer.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Registers Ctrl+Shift+F12 with no window, so WM_HOTKEY is posted to the guard's own thread
    /// that registered it. Returns once that thread has tried, so a Stop right after Start finds it.
    /// </summary>
    private void StartPanicHotkey()
    {
        // Start blocks on this until the new thread has stored its id and tried the registration.
        using var tried = new ManualResetEventSlim();
        var registered = false;
        _hotkeyThread = new Thread(() =>
        {
            _hotkeyThreadId = NativeMethods.GetCurrentThreadId();
            registered = NativeMethods.RegisterHotKey(
                IntPtr.Zero,
                PanicHotkeyId,
                NativeMethods.MOD_CONTROL | NativeMethods.MOD_SHIFT | NativeMethods.MOD_NOREPEAT,
                NativeMethods.VK_F12);
            // registered is written before the signal, so the value read after Wait is the
            // thread's result.
            tried.Set();
            if (!registered)
            {
                return;
            }

            // Waits for the hotkey, or for the WM_QUIT that Stop posts, for which GetMessage
            // returns 0.
            NativeMethods.MSG message;
            // GetMessage returns -1 on error and 0 for WM_QUIT, so this test ends the loop in both
            // cases.
            while (NativeMethods.GetMessage(out message, IntPtr.Zero, 0, 0) > 0)
            {
                if (message.message == NativeMethods.WM_HOTKEY)
                {
                    break;
                }
            }

            // Only the registering thread can unregister a hotkey that has no window.
            NativeMethods.UnregisterHotKey(IntPtr.Zero, PanicHotkeyId);
            // After WM_QUIT the message holds WM_QUIT, so only the hotkey leads to Stop.
            if (message.message == NativeMethods.WM_HOTKEY)
            {
                // Stop runs on this thread, where StopPanicHotkey recognises the current thread
                // and skips the Join it could not complete.
                Stop();
            }
        })
        {
            // A background thread does not keep the process alive on exit.
            IsBackground = true,
            Name = "FocusGuard panic hotkey"
        };
        _hotkeyThread.Start();
        tried.Wait();

        if (!registered)
        {
            // Clearing the field makes StopPanicHotkey skip posting and joining for a thread that
            // has already ended.
            _hotkeyThread = null;
            Publish("Panic hotkey Ctrl+Shift+F12 is held by another program. The guard runs without it.");
        }
    }

    /// <summary>
    /// Ends the hotkey thread and waits until it has unregistered the hotkey. When the hotkey
    /// itself calls Stop, its thread is already leaving.
    /// </summary>
    private void StopPanicHotkey()
    {
        var thread = _hotkeyThread;
        // Taking and clearing the field first means a second caller finds null and returns.
        _hotkeyThread = null;
        if (thread == null || thread == Thread.CurrentThread)
        {
            return;
        }

        NativeMethods.PostThreadMessage(_hotkeyThreadId, NativeMethods.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        // Waiting until the thread has unregistered the hotkey lets a later Start register it
        // again.
        thread.Join();
    }

    /// <summary>
    /// Trims, then removes one trailing ".exe" in any case: " Game.EXE " becomes "Game", while
    /// "a.exe.exe" becomes "a.exe".
    /// </summary>
    private static string NormalizeProcessName(string value)
    {
        var name = value.Trim();
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name[..^4]
            : name;
    }

    private void RefreshProtectedWindow()
    {
        // The lookup runs before the lock is taken, so process enumeration does not hold up the
        // hook callback.
        var currentWindow = FindProtectedMainWindow();
        lock (_sync)
        {
            if (currentWindow != IntPtr.Zero)
            {
                if (_isWaitingForProtectedWindow)
                {
                    Publish($"Protected window for '{_protectedProcess}' found. Guard resumed.");
                    _isWaitingForProtectedWindow = false;
                }
                // Takes the newest handle only once the recorded window is gone, since the process
                // may have recreated its main window. A window the process focused itself stays.
                if (_protectedMainWindow == IntPtr.Zero || !NativeMethods.IsWindow(_protectedMainWindow))
                {
                    _protectedMainWindow = currentWindow;
                }

                return;
            }

            // The recorded handle is left as it is here; TryEnsureProtectedWindow checks it with
            // IsWindow before use.
            if (_options.PauseWhenProtectedWindowMissing)
            {
                PublishMissingProtectedWindowStatus();
            }
        }
    }

    /// <summary>
    /// Returns the first nonzero MainWindowHandle among all processes with that name, or zero;
    /// every Process object is disposed, including those enumerated after the match.
    /// </summary>
    private IntPtr FindProtectedMainWindow()
    {
        var window = IntPtr.Zero;
        foreach (var process in Process.GetProcessesByName(_protectedProcess))
        {
            using (process)
            {
                if (window == IntPtr.Zero)
                {
                    window = process.MainWindowHandle;
                }
            }
        }

        return window;
    }

    /// <summary>
    /// Passes each event through filters in order: running and not restoring, a foreground event
    /// with a window, a known owner, not the protected process, not whitelisted, and past the
    /// debounce. Only then, under the lock, does it make sure a protected window exists and restore
    /// it.
    /// </summary>
    private void WinEventProc(
        nint hWinEventHook,
        uint eventType,
        nint hwnd,
        int idObject,
        int idChild,
        uint eventThread,
        uint eventTime)
    {
        if (!IsRunning || _isRestoring)
        {
            return;
        }

        if (eventType != NativeMethods.EVENT_SYSTEM_FOREGROUND || hwnd == IntPtr.Zero)
        {
            return;
        }

        var stolenByProcess = GetProcessName(hwnd);
        // Null when the owning process id is zero or the process cannot be opened.
        if (string.IsNullOrEmpty(stolenByProcess))
        {
            return;
        }

        if (stolenByProcess.Equals(_protectedProcess, StringComparison.OrdinalIgnoreCase))
        {
            lock (_sync)
            {
                // A window the protected process brought forward itself becomes the recorded one,
                // which the timer then keeps while it exists.
                _protectedMainWindow = hwnd;
            }

            return;
        }

        // Case handling depends on the set's comparer; the default set ignores case, but a set
        // supplied through init keeps its own comparer.
        if (_options.WhitelistedProcesses.Contains(stolenByProcess))
        {
            return;
        }

        // With the default 80 ms, a steal 50 ms after a successful restore is ignored. Only
        // successful restores update _lastRestore, so failures never start a debounce.
        if ((DateTime.UtcNow - _lastRestore).TotalMilliseconds < _options.RestoreDebounceMs)
        {
            return;
        }

        // Holding the lock across both calls keeps the timer from replacing the handle between the
        // check and the restore.
        lock (_sync)
        {
            if (!TryEnsureProtectedWindow())
            {
                return;
            }

            RestoreFocus(stolenByProcess);
        }
    }

    private void RestoreFocus(string stolenBy)
    {
        _isRestoring = true;

        try
        {
            var (restored, usedFallback) = TryRestoreForeground();
            if (!restored)
            {
                Publish(
                    $"Focus restore failed after fallback attempts. Stolen by '{stolenBy}'.");
                // Returning before _lastRestore is updated lets the next foreground event retry
                // without waiting for the debounce.
                return;
            }

            _lastRestore = DateTime.UtcNow;
            Publish(usedFallback
                ? $"Focus restored from '{stolenBy}' to '{_protectedProcess}' (fallback path)."
                : $"Focus restored from '{stolenBy}' to '{_protectedProcess}'.");

            // This timestamp is taken separately and can differ slightly from _lastRestore.
            OnFocusRestored?.Invoke(new FocusRestoreEvent(
                stolenBy,
                _protectedProcess,
                usedFallback,
                DateTime.UtcNow));
        }
        finally
        {
            _isRestoring = false;
        }
    }

    private bool TryEnsureProtectedWindow()
    {
        // A recorded handle that is still a window is used as it is, without a new lookup.
        if (_protectedMainWindow != IntPtr.Zero && NativeMethods.IsWindow(_protectedMainWindow))
        {
            return true;
        }

        // A failed lookup stores zero here.
        _protectedMainWindow = FindProtectedMainWindow();
        if (_protectedMainWindow != IntPtr.Zero)
        {
            if (_isWaitingForProtectedWindow)
            {
                Publish($"Protected window for '{_protectedProcess}' found. Guard resumed.");
                _isWaitingForProtectedWindow = false;
            }
            return true;
        }

        // Both paths return false; the option only decides whether the missing-window status is
        // published.
        if (_options.PauseWhenProtectedWindowMissing)
        {
            PublishMissingProtectedWindowStatus();
            return false;
        }

        return false;
    }

    /// <summary>
    /// Tries a plain SetForegroundWindow first. If that is refused, it attaches this thread's input
    /// to the target's thread and to the current foreground thread, raises the window and tries
    /// again. usedFallback is true whenever the second path ran, and restored is then the result of
    /// that second call.
    /// </summary>
    private (bool restored, bool usedFallback) TryRestoreForeground()
    {
        if (_protectedMainWindow == IntPtr.Zero || !NativeMethods.IsWindow(_protectedMainWindow))
        {
            return (false, false);
        }

        // Un-minimises the window without waiting for its thread to process the request.
        NativeMethods.ShowWindowAsync(_protectedMainWindow, NativeMethods.SW_RESTORE);

        if (NativeMethods.SetForegroundWindow(_protectedMainWindow))
        {
            return (true, false);
        }

        var currentForegroundWindow = NativeMethods.GetForegroundWindow();
        var currentThreadId = NativeMethods.GetCurrentThreadId();
        var targetThreadId = NativeMethods.GetWindowThreadProcessId(_protectedMainWindow, out _);
        // Zero when no window is in the foreground, which skips the second attachment.
        var foregroundThreadId = currentForegroundWindow == IntPtr.Zero
            ? 0u
            : NativeMethods.GetWindowThreadProcessId(currentForegroundWindow, out _);

        var attachedToTarget = false;
        var attachedToForeground = false;

        try
        {
            // Attachment is skipped when the thread id is unknown (0) or is this thread itself.
            if (targetThreadId != 0 && targetThreadId != currentThreadId)
            {
                attachedToTarget = NativeMethods.AttachThreadInput(
                    currentThreadId,
                    targetThreadId,
                    true);
            }

            if (foregroundThreadId != 0 && foregroundThreadId != currentThreadId)
            {
                attachedToForeground = NativeMethods.AttachThreadInput(
                    currentThreadId,
                    foregroundThreadId,
                    true);
            }

            NativeMethods.BringWindowToTop(_protectedMainWindow);
            // Setting topmost and then clearing it again puts the window above the others in
            // z-order, leaving it not topmost, without moving, resizing or activating it.
            NativeMethods.SetWindowPos(
                _protectedMainWindow,
                NativeMethods.HWND_TOPMOST,
                0,
                0,
                0,
                0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE
            );
            NativeMethods.SetWindowPos(
                _protectedMainWindow,
                NativeMethods.HWND_NOTOPMOST,
                0,
                0,
                0,
                0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE
            );

            var restoreRequested = NativeMethods.SetForegroundWindow(_protectedMainWindow);
            return (restoreRequested, true);
        }
        finally
        {
            // Detaches only what was attached, in reverse order, even when an exception leaves the
            // try block.
            if (attachedToForeground)
            {
                NativeMethods.AttachThreadInput(
                    currentThreadId,
                    foregroundThreadId,
                    false);
            }

            if (attachedToTarget)
            {
                NativeMethods.AttachThreadInput(
                    currentThreadId,
                    targetThreadId,
                    false);
            }
        }
    }

    /// <summary>
    /// Rate-limits the status message: with the default 5000 ms, a first call passes because of
    /// MinValue, calls 1 s and 3 s later are dropped, and one 5 s or more later passes. Calls that
    /// are dropped leave the waiting flag as it is.
    /// </summary>
    private void PublishMissingProtectedWindowStatus()
    {
        var now = DateTime.UtcNow;
        if ((now - _lastMissingProtectedWindowStatusUtc).TotalMilliseconds < _options.MissingWindowStatusIntervalMs)
        {
            return;
        }

        _lastMissingProtectedWindowStatusUtc = now;
        _isWaitingForProtectedWindow = true;
        Publish($"Protected process '{_protectedProcess}' has no main window. Guard is paused until it reappears.");
    }

    private static string? GetProcessName(nint hwnd)
    {
        // The return value (the thread id) is ignored; only the process id is used.
        NativeMethods.GetWindowThreadProcessId(hwnd, out var processId);
        if (processId == 0)
        {
            return null;
        }

        try
        {
            // Any exception, such as the process having exited after the lookup, yields null.
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch
        {
            return null;
        }
    }

    private void Publish(string message)
    {
        // Handlers run synchronously, sometimes while _sync is held.
        OnStatus?.Invoke(message);
    }
}

/// <summary>
/// Win32 constants, the callback type and P/Invoke declarations for user32 and kernel32 used by the
/// guard.
/// </summary>
internal static class NativeMethods
{
    internal delegate void WinEventDelegate(
        nint hWinEventHook,
        uint eventType,
        nint hwnd,
        int idObject,
        int idChild,
        uint dwEventThread,
        uint dwmsEventTime);

    internal static readonly nint HWND_TOPMOST = -1;
    internal static readonly nint HWND_NOTOPMOST = -2;

    internal const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    internal const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    internal const uint WINEVENT_SKIPOWNPROCESS = 0x0002;
    internal const int SW_RESTORE = 9;
    internal const uint SWP_NOMOVE = 0x0002;
    internal const uint SWP_NOSIZE = 0x0001;
    internal const uint SWP_NOACTIVATE = 0x0010;
    internal const uint MOD_CONTROL = 0x0002;
    internal const uint MOD_SHIFT = 0x0004;
    internal const uint MOD_NOREPEAT = 0x4000;
    internal const uint VK_F12 = 0x7B;
    internal const uint WM_QUIT = 0x0012;
    internal const uint WM_HOTKEY = 0x0312;

    /// <summary>
    /// Mirrors the Win32 MSG layout, with its POINT split into two ints, so GetMessage can fill it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    [DllImport("user32.dll")]
    internal static extern nint SetWinEventHook(
        uint eventMin,
        uint eventMax,
        nint hmodWinEventProc,
        WinEventDelegate lpfnWinEventProc,
        uint idProcess,
        uint idThread,
        uint dwFlags);

    [DllImport("user32.dll")]
    internal static extern bool UnhookWinEvent(nint hWinEventHook);

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    internal static extern bool ShowWindowAsync(nint hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    internal static extern bool IsWindow(nint hWnd);

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    internal static extern bool BringWindowToTop(nint hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetWindowPos(
        nint hWnd,
        nint hWndInsertAfter,
        int X,
        int Y,
        int cx,
        int cy,
        uint uFlags
    );

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll")]
    internal static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool PostThreadMessage(uint idThread, uint Msg, nint wParam, nint lParam);
}
