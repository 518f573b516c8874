using System.Drawing.Drawing2D;

namespace SolriRen;

/// <summary>
/// Thin horizontal rule between the header bands: the accent blue in the middle, fading out to the
/// black background at both ends.
/// </summary>
public sealed class FadeBlueSeparator : Control
{
    private static readonly Color Accent = Color.FromArgb(83, 177, 238);

    public FadeBlueSeparator()
    {
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw,
            true);
        BackColor = Color.Black;
        Height = 2;
        TabStop = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Rectangle r = ClientRectangle;
        // A gradient brush cannot be built from an empty rectangle.
        if (r.Width <= 0 || r.Height <= 0) return;

        using var brush = new LinearGradientBrush(r, Color.Black, Color.Black, LinearGradientMode.Horizontal);
        // Full blue over the middle fifth, black at both edges.
        brush.InterpolationColors = new ColorBlend
        {
            Colors = new[] { Color.Black, Accent, Accent, Color.Black },
            Positions = new[] { 0f, 0.4f, 0.6f, 1f }
        };
        e.Graphics.FillRectangle(brush, r);
    }
}
