using System.Runtime.InteropServices;

namespace SolriRen;

/// <summary>
/// Global keyboard hook (WH_KEYBOARD_LL): each key press goes to the callback, and a key the
/// callback handles (returns true) is swallowed, so the fullscreen hotkeys work whichever window
/// has focus. Where the hook cannot be set (Mono outside Windows), Start registers a message
/// filter instead: key presses sent to the program's own windows, the fullscreen form among them,
/// reach the same callback and are swallowed the same way.
/// </summary>
internal sealed class LowLevelKeyboardHook : LowLevelHook
{
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;

    private readonly Func<Keys, bool> _onKey;

    public LowLevelKeyboardHook(Func<Keys, bool> onKey) : base(LowLevelHookNative.WH_KEYBOARD_LL)
    {
        _onKey = onKey;
    }

    private static bool IsKeyDown(int message) => message is WM_KEYDOWN or WM_SYSKEYDOWN;

    protected override IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // vkCode is the first field of KBDLLHOOKSTRUCT. A negative code must be passed on unread.
        if (nCode >= 0 && IsKeyDown(wParam.ToInt32()) && _onKey((Keys)Marshal.ReadInt32(lParam)))
            return (IntPtr)1;
        return CallNext(nCode, wParam, lParam);
    }

    /// <summary>
    /// The virtual-key code is the message's wParam; returning true drops the message, so the
    /// focused control's KeyDown does not handle the key a second time.
    /// </summary>
    protected override bool PreFilterMessage(ref Message m) =>
        IsKeyDown(m.Msg) && _onKey((Keys)(m.WParam.ToInt64() & (long)Keys.KeyCode));
}
