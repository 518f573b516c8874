using System.Runtime.InteropServices;

namespace SolriRen;

/// <summary>
/// The user32 calls both low-level input hooks share. Install returns IntPtr.Zero where the hook
/// cannot be set (not Windows, or user32 missing), and the hooks then fall back to a message
/// filter on the program's own windows.
/// </summary>
internal static class LowLevelHookNative
{
    internal const int WH_KEYBOARD_LL = 13;
    internal const int WH_MOUSE_LL = 14;

    internal delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

    internal static IntPtr Install(int hookId, HookProc proc)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return IntPtr.Zero;
        try
        {
            // Low-level hooks run in the installing thread's context, so the module handle of the
            // process itself is enough.
            return SetWindowsHookEx(hookId, proc, GetModuleHandle(null), 0);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return IntPtr.Zero;
        }
    }

    internal static void Uninstall(IntPtr hook)
    {
        if (hook == IntPtr.Zero) return;
        try { UnhookWindowsHookEx(hook); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    internal static IntPtr CallNext(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam) =>
        CallNextHookEx(hook, nCode, wParam, lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);
}
