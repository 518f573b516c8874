using System.Drawing.Drawing2D;

namespace SolriRen;

/// <summary>
/// One rounded block on a settings page. Pages are FlowLayoutPanels of these cards; each card
/// places its own labels and inputs with absolute positions inside its padding.
/// </summary>
internal sealed class SettingsCard : Panel
{
    private static readonly Color CardBack = Color.FromArgb(24, 27, 33);
    private static readonly Color CardBorder = Color.FromArgb(44, 51, 62);

    public SettingsCard()
    {
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw,
            true);
        BackColor = CardBack;
        ForeColor = Color.FromArgb(235, 239, 245);
        Width = 650;
        Margin = new Padding(0, 0, 0, 14);
        Padding = new Padding(20, 16, 20, 16);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        using (var outer = new SolidBrush(Parent?.BackColor ?? Color.FromArgb(13, 15, 19)))
            g.FillRectangle(outer, ClientRectangle);

        Rectangle body = new(0, 0, Width - 1, Height - 1);
        if (body.Width <= 0 || body.Height <= 0)
            return;

        g.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath path = StyledSettingsButton.RoundedRectangle(body, 10);
        using (var fill = new SolidBrush(BackColor))
            g.FillPath(fill, path);
        using (var pen = new Pen(CardBorder))
            g.DrawPath(pen, path);
    }
}
