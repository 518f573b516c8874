/*
 * Holds stateless fullscreen UI decisions: which keys leave fullscreen, when a toggle request
 * closes the open popup, where a floating window sits on the owner's screen, and when the mini
 * player paints an opaque backdrop.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SolriRen;

public static class FullscreenUiPolicy
{
    public static bool IsExitHotkey(Keys key) => key is Keys.Escape or Keys.F;

    public static bool ShouldClosePopupOnRequestedToggle(
        bool popupActive,
        bool requestedKindAlreadyOpen) => popupActive && requestedKindAlreadyOpen;

    /// <summary>
    /// Centers the window on the anchor horizontally and raises it by half the bar height, then
    /// clamps it inside the screen. The Math.Max bounds keep each maximum at or above its minimum,
    /// so a window larger than the screen pins to the top-left instead of making Math.Clamp throw.
    /// Example: screen 1920x1080 at the origin, anchor (100,1000), size 400x200 and bar 60 give
    /// left clamp(-100,0,1520)=0 and top clamp(970,0,880)=880.
    /// </summary>
    public static Rectangle CalculateFloatingBounds(
        Rectangle ownerScreenBounds,
        Point anchor,
        Size desiredSize,
        int mainBarHeight)
    {
        int maximumLeft = Math.Max(
            ownerScreenBounds.Left,
            ownerScreenBounds.Right - desiredSize.Width);
        int maximumTop = Math.Max(
            ownerScreenBounds.Top,
            ownerScreenBounds.Bottom - desiredSize.Height);

        int left = Math.Clamp(
            anchor.X - desiredSize.Width / 2,
            ownerScreenBounds.Left,
            maximumLeft);
        int top = Math.Clamp(
            anchor.Y - mainBarHeight / 2,
            ownerScreenBounds.Top,
            maximumTop);

        return new Rectangle(left, top, desiredSize.Width, desiredSize.Height);
    }

    /// <summary>
    /// Mini player keeps its dark, opaque backdrop when playback is not
    /// active.
    /// </summary>
    public static bool ShouldPaintOpaqueMiniPlayerBackground(bool playbackActive) => !playbackActive;
}
