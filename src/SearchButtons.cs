using System.Drawing.Drawing2D;

namespace SolriRen;

/// <summary>
/// Circular browse button; both clicks and painting are limited to the centred circle.
/// </summary>
public class BrowseButton : Control
{
    private bool _isHovering = false;

    public BrowseButton()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        SetStyle(ControlStyles.UserPaint |
                 ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw, true);

        // Keep the size square
        this.Width = 75;
        this.Height = 75;

        this.BackColor = Color.Transparent;
        this.Cursor = Cursors.Hand;

        // Clicks outside the circle fall through to whatever is behind the button.
        UpdateHitRegion(); // makes only the circle clickable

        // Hover events
        this.MouseEnter += (s, e) => { _isHovering = true; Invalidate(); };
        this.MouseLeave += (s, e) => { _isHovering = false; Invalidate(); };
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
    /// Uses the largest circle that fits, centred in a non-square control, e.g. 75x90 gives
    /// diameter 75 at y 7.
    /// </summary>
    private void UpdateHitRegion()
    {
        if (Width <= 0 || Height <= 0) return;

        int diameter = Math.Min(Width, Height);
        int x = (Width - diameter) / 2;
        int y = (Height - diameter) / 2;

        using (var path = new GraphicsPath())
        {
            path.AddEllipse(new Rectangle(x, y, diameter, diameter));
            var oldRegion = this.Region;
            this.Region = new Region(path);
            // The old region is disposed only after the new one is assigned, so the control never
            // holds a disposed region.
            oldRegion?.Dispose();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        int width = this.Width;
        int height = this.Height;

        // Outer circle
        int diameter = Math.Min(width, height);
        int borderThickness = 6;
        int offsetX = (width - diameter) / 2;
        int offsetY = (height - diameter) / 2;

        using (Pen borderPen = new Pen(_isHovering ? Color.White : Color.FromArgb(113, 113, 113), borderThickness))
        {
            // The pen straddles its path, so insetting by half the thickness keeps the 6 px ring
            // inside the clip circle.
            Rectangle borderRect = new Rectangle(offsetX + borderThickness / 2,
                                                 offsetY + borderThickness / 2,
                                                 diameter - borderThickness,
                                                 diameter - borderThickness);
            g.DrawEllipse(borderPen, borderRect);
        }

        // Inner circle with a black → grey gradient
        Rectangle innerRect = new Rectangle(offsetX + borderThickness,
                                            offsetY + borderThickness,
                                            diameter - borderThickness * 2,
                                            diameter - borderThickness * 2);

        using (LinearGradientBrush innerBrush = new LinearGradientBrush(
                innerRect,
                Color.FromArgb(6, 6, 6),       // top
                Color.FromArgb(92, 92, 92),    // bottom
                LinearGradientMode.Vertical))
        {
            g.FillEllipse(innerBrush, innerRect);
        }

        // Folder icon
        int iconWidth = 32;
        int iconHeight = 28;
        float iconX = (width - iconWidth) / 2f;
        float iconY = (height - iconHeight) / 2f - 2;

        // Folder outline (a rectangle)
        using (Pen outlinePen = new Pen(Color.FromArgb(83, 177, 238), 3f))
        {
            RectangleF upperPlate = new RectangleF(iconX, iconY, iconWidth, iconHeight);
            g.DrawRectangle(outlinePen, upperPlate.X, upperPlate.Y, upperPlate.Width, upperPlate.Height);
        }

        // Total height of the parallelogram
        float parallelogramHeight = iconHeight * 0.8f; // 80% of the icon height
        float parallelogramWidth = iconWidth;
        float slantAngle = 70f;

        float bottomMargin = 4f;

        // X offset needed for that height at the slant angle
        float topXIncrement = parallelogramHeight / (float)Math.Tan(slantAngle * Math.PI / 180.0);

        // Fills the parallelogram joined to the rectangle
        PointF bottomLeft = new PointF(iconX + bottomMargin, iconY + iconHeight);
        PointF bottomRight = new PointF(iconX + bottomMargin + parallelogramWidth, iconY + iconHeight);
        PointF topRight = new PointF(iconX + bottomMargin + parallelogramWidth + topXIncrement, iconY + iconHeight - parallelogramHeight);
        PointF topLeft = new PointF(iconX + bottomMargin + topXIncrement, iconY + iconHeight - parallelogramHeight);

        using (SolidBrush topBrush = new SolidBrush(Color.FromArgb(83, 177, 238)))
        {
            using (GraphicsPath topPath = new GraphicsPath())
            {
                topPath.AddPolygon(new PointF[] { bottomLeft, bottomRight, topRight, topLeft });
                g.FillPath(topBrush, topPath);
            }
        }

        // Centre of the parallelogram
        float centerX = (bottomLeft.X + topRight.X) / 2f;
        float centerY = (bottomLeft.Y + topRight.Y) / 2f;

// Half of 80% of the parallelogram height
float smallerParallelogramHeightHalf = parallelogramHeight * 0.8f / 2f;


        using (Pen linePen = new Pen(Color.FromArgb(55, 55, 55), 3f))
        {
            // Saves the Graphics state before the transforms
            var state = g.Save();

            // Moves the drawing origin to the centre of the line
            g.TranslateTransform(centerX, centerY);

            // Rotates the line 20 degrees around the centre
            g.RotateTransform(20f); // the tilt angle

            // Draws the vertical line centred on (0,0) after the translation
            g.DrawLine(linePen, 0, 0 - smallerParallelogramHeightHalf, 0, 0 + smallerParallelogramHeightHalf);

            // Restores the original Graphics state
            g.Restore(state);

            // Draws the horizontal line without the rotation
            g.DrawLine(linePen, centerX - smallerParallelogramHeightHalf, centerY, centerX + smallerParallelogramHeightHalf, centerY);
        }
    }
}

/// <summary>
/// Clear button. Inherits from SearchButton; the icon is replaced by an X.
/// </summary>
public sealed class ClearSearchButton : SearchButton
{
    public ClearSearchButton()
    {
        IsActive = true; // Never inactive
        TabStop = false;
    }

    protected override bool DrawsGlass => false;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); // Draws the background circle (inherited)

        int diameter = Math.Min(Width, Height);
        if (diameter <= 0) return;

        // Scale is relative to the 75 px default button, so a 37 px button gets about 0.49.
        float s = diameter / 75f; // scale factor

        // The minimum values keep the X legible when the scale makes it tiny.
        float pad = Math.Max(6, 16 * s); // inner padding
        float thick = Math.Max(3.5f, 8 * s);

        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

        using (Pen pen = new Pen(Color.FromArgb(235, 55, 55), thick) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            e.Graphics.DrawLine(pen, pad, pad, Width - pad, Height - pad);
            e.Graphics.DrawLine(pen, Width - pad, pad, pad, Height - pad);
        }
    }
}
