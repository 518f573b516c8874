namespace SolriRen;

/// <summary>
/// Scale of the window chrome (menu row, window buttons): design pixels at 96 DPI are multiplied
/// by <see cref="UiScale"/>, the display scale of the primary screen.
/// </summary>
internal static class UiScaleController
{
    private static float? _uiScale;

    /// <summary>
    /// Display scale, 1 at 96 DPI and 1.5 at 144 DPI; read from the screen on first use.
    /// </summary>
    public static float UiScale
    {
        get => _uiScale ??= ReadDisplayScale();
        set => _uiScale = value;
    }

    /// <summary>
    /// Point size of the top menu texts (HISTORY, SETTINGS, ...). Points already grow with the
    /// DPI, so this size does not multiply by <see cref="UiScale"/>.
    /// </summary>
    public static float ChromeMenuFontSize => 11f;

    /// <summary>
    /// A chrome measure in design pixels converted to device pixels, never below 1; e.g. 28 at
    /// scale 1.5 gives 42.
    /// </summary>
    public static int Chrome(int designPixels) => Math.Max(1, (int)Math.Round(designPixels * UiScale));

    private static float ReadDisplayScale()
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return g.DpiX > 0 ? g.DpiX / 96f : 1f;
        }
        catch
        {
            return 1f;
        }
    }
}
