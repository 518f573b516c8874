/*
 * Paints the bottom bar by layering several translucent gradients and edge lines, then has the
 * playback controls and the season/episode section draw themselves on top. The renderer does no
 * layout of its own; each component draws at positions it holds itself.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using LibVLCSharp.Shared;

namespace SolriRen
{
    public sealed class BottomBarRenderer
    {
        private readonly MediaPlayer     _mp;
        private readonly BottomBarPlaybackControls _playback;
        private readonly BottomBarSeasonEpisode    _seasonEpisode;

        public BottomBarRenderer(
            MediaPlayer     mp,
            BottomBarPlaybackControls playback,
            BottomBarSeasonEpisode    seasonEpisode)
        {
            _mp            = mp;
            _playback      = playback;
            _seasonEpisode = seasonEpisode;
        }

        /// <summary>
        /// Antialiasing is set once here and applies to the background and to both components.
        /// </summary>
        public void Render(Graphics g, int width, int height)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The background has to be drawn first, or it would paint over the controls.
            DrawBackground(g, width, height);

            _playback     .Draw(g);
            _seasonEpisode.Draw(g);
        }

        private static void DrawBackground(Graphics g, int width, int height)
        {
            var full = new Rectangle(0, 0, width, height);

            // Base fade – darker so controls read on any wallpaper.
            using (var baseBrush = new LinearGradientBrush(
                       full,
                       Color.FromArgb(140, 18, 18, 18),
                       Color.FromArgb(140, 10, 10, 10),
                       90f))
                g.FillRectangle(baseBrush, full);

            // Centre highlight panel – lighter so controls stand out.
            int panelWidth = (int)(width * 0.78);
            // The lighter panel covers 78 percent of the width, centred; a width of 1000 gives a
            // 780-wide panel starting at 110.
            int panelLeft  = (width - panelWidth) / 2;
            var panelRect  = new Rectangle(panelLeft, 0, panelWidth, height);

            using (var panelBrush = new LinearGradientBrush(
                       panelRect,
                       Color.FromArgb(85, 55, 55, 55),
                       Color.FromArgb(55, 18, 18, 18),
                       90f))
                g.FillRectangle(panelBrush, panelRect);

            // Vignette corners.
            int vw = Math.Max(140, (int)(width * 0.20));

            // Each vignette is at least 140 pixels wide, or 20 percent of the width if that is
            // larger. The left one fades from dark at the edge to clear, and the right one mirrors
            // it.
            using (var leftVig = new LinearGradientBrush(
                       new Rectangle(0, 0, vw, height),
                       Color.FromArgb(160, 0, 0, 0),
                       Color.FromArgb(0, 0, 0, 0),
                       LinearGradientMode.Horizontal))
                g.FillRectangle(leftVig, 0, 0, vw, height);

            using (var rightVig = new LinearGradientBrush(
                       new Rectangle(width - vw, 0, vw, height),
                       Color.FromArgb(0, 0, 0, 0),
                       Color.FromArgb(160, 0, 0, 0),
                       LinearGradientMode.Horizontal))
                g.FillRectangle(rightVig, width - vw, 0, vw, height);

            // Subtle inner border lines.
            using (var topLine = new Pen(Color.FromArgb(28, 255, 255, 255), 1f))
                g.DrawLine(topLine, 0, 0, width, 0);

            // Drawn at height − 1 so the line stays inside the drawable area.
            using (var botLine = new Pen(Color.FromArgb(35, 0, 0, 0), 1f))
                g.DrawLine(botLine, 0, height - 1, width, height - 1);
        }
    }
}
