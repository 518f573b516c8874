using System.Runtime.InteropServices;

namespace SolriRen;

/// <summary>
/// Global keyboard hook (WH_KEYBOARD_LL): each key press goes to the callback, and a key the
/// callback handles (returns true) is swallowed, so the fullscreen hotkeys work whichever window
/// has focus. Where the hook cannot be set (Mono outside Windows), Start registers a message
/// filter instead: key presses sent to the program's own windows, the fullscreen form among them,
/// reach the same callback and are swallowed the same way.
/// </summary>
internal sealed class LowLevelKeyboardHook : IDisposable, IMessageFilter
{
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;

    private readonly Func<Keys, bool> _onKey;
    // Held in a field so the delegate handed to user32 is not collected while the hook is set.
    private readonly LowLevelHookNative.HookProc _proc;
    private IntPtr _hook;
    private bool _filtering;

    public LowLevelKeyboardHook(Func<Keys, bool> onKey)
    {
        _onKey = onKey;
        _proc = HookCallback;
    }

    public void Start()
    {
        if (_hook != IntPtr.Zero || _filtering) return;
        _hook = LowLevelHookNative.Install(LowLevelHookNative.WH_KEYBOARD_LL, _proc);
        if (_hook != IntPtr.Zero) return;
        Application.AddMessageFilter(this);
        _filtering = true;
    }

    public void Stop()
    {
        LowLevelHookNative.Uninstall(_hook);
        _hook = IntPtr.Zero;
        if (_filtering) Application.RemoveMessageFilter(this);
        _filtering = false;
    }

    public void Dispose() => Stop();

    private static bool IsKeyDown(int message) => message is WM_KEYDOWN or WM_SYSKEYDOWN;

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // vkCode is the first field of KBDLLHOOKSTRUCT. A negative code must be passed on unread.
        if (nCode >= 0 && IsKeyDown(wParam.ToInt32()) && _onKey((Keys)Marshal.ReadInt32(lParam)))
            return (IntPtr)1;
        return LowLevelHookNative.CallNext(_hook, nCode, wParam, lParam);
    }

    /// <summary>
    /// The virtual-key code is the message's wParam; returning true drops the message, so the
    /// focused control's KeyDown does not handle the key a second time.
    /// </summary>
    bool IMessageFilter.PreFilterMessage(ref Message m) =>
        IsKeyDown(m.Msg) && _onKey((Keys)(m.WParam.ToInt64() & (long)Keys.KeyCode));
}
