/*
 * Pure layout and visibility rules for the mini player: where the fullscreen button sits and which
 * overlay shows in each mode.
 */
namespace SolriRen;

internal static class MiniPlayerOverlayPolicy
{
    internal const int LayeredHitSurfaceAlpha = 1;

    internal static System.Drawing.Rectangle CalculateFullscreenBounds(int width, int height)
    {
        // The button side is 14% of the smaller dimension, clamped to 42–54. Example: 400×300
        // gives 42 with margin round(9.24)=9, so the button sits at (349, 249, 42, 42).
        var buttonSize = Math.Clamp((int)Math.Round(Math.Min(width, height) * 0.14), 42, 54);
        var margin = Math.Clamp((int)Math.Round(buttonSize * 0.22), 8, 12);

        return new System.Drawing.Rectangle(
            Math.Max(0, width - buttonSize - margin),
            Math.Max(0, height - buttonSize - margin),
            buttonSize,
            buttonSize);
    }

    internal static bool ShowEmbeddedPreviewPanel(bool playingMode)
    {
        // The preview panel is hidden while the mini player plays
        return !playingMode;
    }

    internal static bool ShowLayeredPlaybackOverlay(bool playingMode, bool fullscreen)
    {
        // The layered overlay appears only while playing and not in fullscreen.
        return playingMode && !fullscreen;
    }
}
