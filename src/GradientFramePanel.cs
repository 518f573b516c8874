/*
 * Paints a panel with a vertical gradient from TopColor to BottomColor in the background pass,
 * then draws a solid BorderColor frame over it in the paint pass.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolriRen;

public sealed class GradientFramePanel : Panel
{
    public Color TopColor { get; set; } = Color.FromArgb(70, 70, 70);
    public Color BottomColor { get; set; } = Color.FromArgb(20, 20, 20);
    public Color BorderColor { get; set; } = Color.FromArgb(110, 110, 110);

    public GradientFramePanel()
    {
        // User painting inside WM_PAINT with double buffering avoids flicker, and ResizeRedraw
        // repaints the whole area on resize so the gradient and frame stretch with the panel.
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw |
            ControlStyles.UserPaint,
            true);

        BackColor = Color.Transparent;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Rectangle bounds = ClientRectangle;

        // A gradient brush cannot be built over an empty rectangle, so a collapsed panel paints
        // nothing.
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;

        using LinearGradientBrush brush = new(
            bounds,
            TopColor,
            BottomColor,
            LinearGradientMode.Vertical);

        e.Graphics.FillRectangle(brush, bounds);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        // Each edge is a filled 10-pixel band, and the corners are covered twice.
        int borderWidth = 10;

        using SolidBrush brush = new(BorderColor);

        e.Graphics.FillRectangle(
            brush,
            0,
            0,
            Width,
            borderWidth);

        e.Graphics.FillRectangle(
            brush,
            0,
            Height - borderWidth,
            Width,
            borderWidth);

        e.Graphics.FillRectangle(
            brush,
            0,
            0,
            borderWidth,
            Height);

        e.Graphics.FillRectangle(
            brush,
            Width - borderWidth,
            0,
            borderWidth,
            Height);
    }
}
