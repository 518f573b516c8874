using System.Runtime.InteropServices;

namespace SolriRen;

/// <summary>
/// Hides the Windows-drawn vertical scrollbar of an auto-scrolling control whose scrolling is shown
/// by a drawn scrollbar instead. Auto-scroll turns the native bar back on at every layout, so it
/// is hidden again after each.
/// </summary>
internal static class TalvelioNativeScrollbar
{
    private const int SbVert = 1;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowScrollBar(IntPtr hWnd, int wBar, [MarshalAs(UnmanagedType.Bool)] bool bShow);

    public static void SuppressVertical(ScrollableControl control)
    {
        ArgumentNullException.ThrowIfNull(control);
        // The native bar is a Win32 window part; other platforms draw it as a managed control
        // that cannot be switched off from here.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            return;

        void Hide()
        {
            if (control.IsHandleCreated && !control.IsDisposed)
                ShowScrollBar(control.Handle, SbVert, false);
        }

        control.HandleCreated += (_, _) => Hide();
        control.Layout += (_, _) => Hide();
        control.Resize += (_, _) => Hide();
        control.Scroll += (_, _) => Hide();
        Hide();
    }
}
