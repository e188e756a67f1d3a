using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace BetterScreenShot;

/// <summary>
/// A low-level keyboard hook (WH_KEYBOARD_LL) that swallows the presses it takes, so Windows does
/// not act on them (Win+Shift+S, PrintScreen), and reports each on the dispatcher with the
/// modifiers held. The settings window's recording takes every press while it is in front;
/// MainWindow takes only the Windows snip shortcut.
/// </summary>
internal sealed class ShortcutRecordingHook : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    // An unassigned virtual key. Pressing it after a swallowed combination with a Win key that
    // Windows saw keeps that key's release from opening the Start menu.
    private const byte UnassignedKey = 0xE8;

    private readonly Dispatcher dispatcher;
    private readonly Action<CaptureShortcut> onShortcut;
    private readonly Func<CaptureShortcut, bool> takes;
    // Held so the garbage collector does not free the delegate Windows calls.
    private readonly HookProc callback;
    // Key-ups are swallowed only for keys whose key-down was swallowed, so no key stays down for
    // Windows. These keys are also counted as held modifiers, since swallowed presses do not reach
    // GetAsyncKeyState.
    private readonly HashSet<int> swallowed = [];
    private nint hook;

    internal ShortcutRecordingHook(nint window, Dispatcher dispatcher, Action<CaptureShortcut> onShortcut)
        : this(dispatcher, onShortcut, _ => GetForegroundWindow() == window)
    {
    }

    internal ShortcutRecordingHook(Dispatcher dispatcher, Action<CaptureShortcut> onShortcut, Func<CaptureShortcut, bool> takes)
    {
        this.dispatcher = dispatcher;
        this.onShortcut = onShortcut;
        this.takes = takes;
        callback = HookCallback;
        using var module = Process.GetCurrentProcess().MainModule;
        hook = SetWindowsHookEx(WhKeyboardLl, callback, GetModuleHandle(module?.ModuleName), 0);
        if (hook == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Ends the recording: the hook is removed and no further press is taken or reported.
    /// </summary>
    internal void Stop()
    {
        if (hook == 0) return;
        UnhookWindowsHookEx(hook);
        hook = 0;
        swallowed.Clear();
    }

    public void Dispose() => Stop();

    private nint HookCallback(int code, nint message, nint data)
    {
        if (code < 0 || hook == 0) return CallNextHookEx(0, code, message, data);
        var virtualKey = Marshal.ReadInt32(data);
        if (message is not (WmKeyDown or WmSysKeyDown))
            return swallowed.Remove(virtualKey) ? 1 : CallNextHookEx(0, code, message, data);

        var shortcut = new CaptureShortcut(KeyInterop.KeyFromVirtualKey(virtualKey), HeldModifiers());
        if (!takes(shortcut)) return CallNextHookEx(0, code, message, data);
        swallowed.Add(virtualKey);
        if (shortcut.Modifiers.HasFlag(ModifierKeys.Windows) && !swallowed.Contains(0x5B) && !swallowed.Contains(0x5C))
        {
            keybd_event(UnassignedKey, 0, 0, 0);
            keybd_event(UnassignedKey, 0, KeyEventfKeyUp, 0);
        }
        dispatcher.BeginInvoke(() => onShortcut(shortcut));
        return 1;
    }

    private ModifierKeys HeldModifiers()
    {
        bool Held(params int[] keys) => keys.Any(key => swallowed.Contains(key) || (GetAsyncKeyState(key) & 0x8000) != 0);
        var modifiers = ModifierKeys.None;
        if (Held(0x11, 0xA2, 0xA3)) modifiers |= ModifierKeys.Control;
        if (Held(0x12, 0xA4, 0xA5)) modifiers |= ModifierKeys.Alt;
        if (Held(0x10, 0xA0, 0xA1)) modifiers |= ModifierKeys.Shift;
        if (Held(0x5B, 0x5C)) modifiers |= ModifierKeys.Windows;
        return modifiers;
    }

    private const uint KeyEventfKeyUp = 0x0002;

    private delegate nint HookProc(int code, nint message, nint data);

    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int hookType, HookProc callback, nint module, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int virtualKey);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, nint extraInfo);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? moduleName);
}
