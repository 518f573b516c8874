namespace SolriRen;

/// <summary>
/// Flat text item of the top menu row (HISTORY, SETTINGS, HELP, INFO): grey text that turns white
/// under the mouse and accent blue while pressed, with no frame. The update badge of a button
/// registered with <see cref="UpdateNotificationBadge.AttachPainted"/> is drawn over it.
/// </summary>
public sealed class MenuTextButton : Control
{
    private bool _hover;
    private bool _pressed;

    public MenuTextButton(string text)
    {
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw |
            ControlStyles.SupportsTransparentBackColor,
            true);
        BackColor = Color.Transparent;
        ForeColor = Color.FromArgb(170, 170, 170);
        Font = new Font("Segoe UI", UiScaleController.ChromeMenuFontSize, FontStyle.Regular);
        Cursor = Cursors.Hand;
        TabStop = false;
        Text = text;

        MouseEnter += (_, _) => { _hover = true; Invalidate(); };
        MouseLeave += (_, _) => { _hover = false; _pressed = false; Invalidate(); };
        MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } };
        MouseUp += (_, _) => { _pressed = false; Invalidate(); };
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Color color = _pressed ? Color.FromArgb(83, 177, 238) : _hover ? Color.White : ForeColor;
        // Left aligned: the row lays the items out by their measured text width.
        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            ClientRectangle,
            color,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        UpdateNotificationBadge.DrawOn(this, e.Graphics);
    }
}
