/*
 * Draws a round search button whose clickable area and drawing both fit the largest circle that
 * fits the control. The constructor, handle creation and every resize rebuild a circular Region,
 * so mouse input outside the circle does not reach it. Hover and IsActive change colors and
 * request a repaint. OnPaint draws a ring, a shaded disk and, unless a subclass turns DrawsGlass
 * off, a magnifying glass, all scaled from a 75-pixel design.
 */
using System.Drawing.Drawing2D; // Required for smoothing

namespace SolriRen
{
    public class SearchButton : Control
    {
        private bool _isHovering = false;
        private bool _isActive = false;

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive == value) return;
                _isActive = value;
                Invalidate();
            }
        }

        /// <summary>
        /// False where a subclass draws its own icon in place of the magnifying glass.
        /// </summary>
        protected virtual bool DrawsGlass => true;

        public SearchButton()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            // ResizeRedraw repaints the whole control on each resize, so the scaled drawing never
            // keeps stale edges.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Width = 75;
            Height = 75;
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            UpdateHitRegion();

            MouseEnter += (s, e) => { _isHovering = true; Invalidate(); };
            MouseLeave += (s, e) => { _isHovering = false; Invalidate(); };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UpdateHitRegion();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            UpdateHitRegion();
        }

        /// <summary>
        /// Centers the largest circle in the control; for a 100 by 75 control the diameter is 75
        /// and the circle starts at x 12, y 0. A control with no width or height keeps its current
        /// region.
        /// </summary>
        private void UpdateHitRegion()
        {
            if (Width <= 0 || Height <= 0) return;

            int diameter = Math.Min(Width, Height);
            int x = (Width - diameter) / 2;
            int y = (Height - diameter) / 2;

            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddEllipse(new Rectangle(x, y, diameter, diameter));

            // The old region is disposed only after the new one is assigned, so the control is
            // never left holding a disposed region.
            var oldRegion = this.Region;
            this.Region = new Region(path);
            oldRegion?.Dispose();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int w = Width;
            int h = Height;

            int diameter = Math.Min(w, h);
            // Each size below is a 75-pixel design value times this factor, so a 75-pixel control
            // draws at scale 1.
            float scale = diameter / 75f;

            // 1. Thick Outer Ring (Progressively Adjusted Thickness)
            float ringThickness = Math.Max(2f, 6f * scale);
            // Hover white takes precedence over the active blue, which takes precedence over grey.
            // The ring is 6 thick at scale 1, 2.4 at diameter 30, and never thinner than 2.
            using var pen = new Pen(_isHovering ? Color.White : (_isActive ? Color.FromArgb(83, 177, 238) : Color.FromArgb(113, 113, 113)), ringThickness);

            float centerX = (w - diameter) / 2f;
            float centerY = (h - diameter) / 2f;
            // A pen strokes centered on the edge, so the rectangle is inset by half the thickness
            // to keep the whole ring inside the clipped circle.
            RectangleF outerRect = new RectangleF(centerX + (ringThickness / 2), centerY + (ringThickness / 2), diameter - ringThickness, diameter - ringThickness);
            g.DrawEllipse(pen, outerRect);

            // 2. Inner Circle Background (Pure Black to Grey Gradient)
            RectangleF innerRect = new RectangleF(centerX + ringThickness, centerY + ringThickness, diameter - (ringThickness * 2), diameter - (ringThickness * 2));
            using var bgBrush = new LinearGradientBrush(innerRect,
                Color.FromArgb(6, 6, 6),     // Pure Black-ish
                Color.FromArgb(92, 92, 92),  // Darker Grey Shadow
                LinearGradientMode.ForwardDiagonal);

            g.FillEllipse(bgBrush, innerRect);
            if (!DrawsGlass) return;

            // 3. The Magnifying Glass
            float gx = (w / 2f) - (3 * scale);
            // The glass center sits 3 scaled pixels up and left of the middle, leaving room for
            // the handle that extends down-right.
            float gy = (h / 2f) - (3 * scale);

            float radius = 9.6f * scale;
            float glassThickness = Math.Max(1.5f, 4f * scale);
            float handleLength = 18f * scale;
            float angle = (float)(Math.PI / 4.0); // 45 degrees in radians

            using var glassPen = new Pen(_isActive ? Color.FromArgb(83, 177, 238) : Color.FromArgb(168, 168, 168), glassThickness);

            // Draw main glass circle
            g.DrawEllipse(glassPen, gx - radius, gy - radius, radius * 2, radius * 2);

            // Draw the handle pointing down-right
            float startX = gx + (float)(Math.Cos(angle) * radius);
            // The handle starts on the glass edge at 45 degrees, and because y grows downward it
            // points down-right. At scale 1 it starts about 6.8 pixels right of and below the
            // glass center and ends about 12.7 pixels further along.
            float startY = gy + (float)(Math.Sin(angle) * radius);
            float endX = startX + (float)(Math.Cos(angle) * handleLength);
            float endY = startY + (float)(Math.Sin(angle) * handleLength);
            g.DrawLine(glassPen, startX, startY, endX, endY);
        }
    }
}
