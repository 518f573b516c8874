namespace SolriRen;

/// <summary>
/// Rules for the main window's atomic layout transitions.
/// </summary>
internal static class LayoutTransitionPolicy
{
    /// <summary>
    /// A resize that arrives while the user drags the window edge, or from inside a running layout
    /// transition, is only marked pending; the end of the drag or transition lays out once.
    /// </summary>
    public static bool ShouldDeferResize(bool interactiveResizeActive, int transitionDepth)
        => interactiveResizeActive || transitionDepth > 0;

    /// <summary>
    /// Bounds for the fullscreen form: the screen's bounds, each side at least 1 px so the form
    /// never gets an empty size.
    /// </summary>
    public static Rectangle NormalizeFullscreenBounds(Rectangle screenBounds)
        => new(screenBounds.X, screenBounds.Y, Math.Max(1, screenBounds.Width), Math.Max(1, screenBounds.Height));
}
