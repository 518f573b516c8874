/*
 * Draws a dialog's title strip and turns mouse input on it into actions on the owning form. Mouse
 * moves track which button is hot and repaint. A left press on the bare strip of a normal,
 * unmaximized form starts a drag that moves the form by the pointer's screen offset, and the
 * release ends it. A left release over a button closes the form or switches it between the
 * screen's working area and its saved bounds, and a double click on the bare strip does the same
 * switch. The saved bounds in _restoreBounds mark the maximized state, choose the maximize glyph
 * and block dragging.
 */
namespace SolriRen;

/// <summary>
/// The drawn title bar of a borderless dialog: the title on the left, a maximize button when the
/// dialog may be maximized, and a close button. Dragging the bar moves the dialog and a double
/// click maximizes or restores it.
/// </summary>
internal sealed class TalvelioDialogHeader : Control
{
    /// <summary>
    /// Each button's hit area is 46 px wide, counted from the right edge: on a 600 px header close
    /// spans x 554–599 and maximize spans 508–553.
    /// </summary>
    private const int ButtonWidth = 46;
    private static readonly Color Back = Color.FromArgb(17, 19, 24);
    private static readonly Color Line = Color.FromArgb(54, 63, 75);
    private static readonly Color TitleColor = Color.FromArgb(235, 239, 245);
    private static readonly Color Glyph = Color.FromArgb(165, 174, 187);

    private readonly Form _form;
    private readonly bool _allowMaximize;
    private HeaderButton _hover;
    private bool _dragging;
    private Point _dragStartScreen;
    private Point _dragStartLocation;
    /// <summary>
    /// Non-null only between the two calls of ToggleMaximize; it holds the bounds to go back to.
    /// </summary>
    private Rectangle? _restoreBounds;

    private enum HeaderButton
    {
        None,
        Maximize,
        Close
    }

    public TalvelioDialogHeader(Form form, string title, bool allowMaximize)
    {
        _form = form ?? throw new ArgumentNullException(nameof(form));
        _allowMaximize = allowMaximize;
        Text = UiText.T(title ?? string.Empty);
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw,
            true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        BackColor = Back;
        ForeColor = TitleColor;
        Font = new Font("Segoe UI Semibold", 11F);
        Height = 42;
        _form.TextChanged += (_, _) => Invalidate();
    }

    /// <summary>
    /// Height - 1 keeps the bottom row free for the separator line drawn in OnPaint.
    /// </summary>
    private Rectangle CloseBounds => new(Width - ButtonWidth, 0, ButtonWidth, Height - 1);

    /// <summary>
    /// An empty rectangle contains no point, so ButtonAt never reports Maximize while maximizing is
    /// not allowed.
    /// </summary>
    private Rectangle MaximizeBounds => _allowMaximize
        ? new Rectangle(Width - 2 * ButtonWidth, 0, ButtonWidth, Height - 1)
        : Rectangle.Empty;

    private HeaderButton ButtonAt(Point point)
    {
        if (CloseBounds.Contains(point))
            return HeaderButton.Close;
        if (MaximizeBounds.Contains(point))
            return HeaderButton.Maximize;
        return HeaderButton.None;
    }

    /// <summary>
    /// A borderless window maximized by Windows would cover the taskbar, so the dialog is sized to
    /// the screen's working area instead and its earlier bounds are kept for the restore.
    /// </summary>
    private void ToggleMaximize()
    {
        if (!_allowMaximize)
            return;
        if (_restoreBounds is { } restore)
        {
            _restoreBounds = null;
            _form.Bounds = restore;
            return;
        }

        // The current bounds are saved before the resize, since the restore path needs them.
        _restoreBounds = _form.Bounds;
        _form.Bounds = Screen.FromControl(_form).WorkingArea;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Back);
        using (var line = new Pen(Line))
            g.DrawLine(line, 0, Height - 1, Width, Height - 1);

        // With maximize on a 600 px header the buttons take 92 px, so the title gets 600 - 92 - 24
        // = 484 px from x 16 and ends 8 px before the maximize button.
        int buttonsWidth = (_allowMaximize ? 2 : 1) * ButtonWidth;
        Rectangle titleBounds = new(16, 0, Math.Max(0, Width - buttonsWidth - 24), Height - 1);
        TextRenderer.DrawText(g, Text, Font, titleBounds, ForeColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);

        Rectangle close = CloseBounds;
        if (_hover == HeaderButton.Close)
        {
            using var hot = new SolidBrush(Color.FromArgb(196, 43, 28));
            g.FillRectangle(hot, close);
        }

        using (var pen = new Pen(_hover == HeaderButton.Close ? Color.White : Glyph, 1.4f))
        {
            Point c = new(close.Left + close.Width / 2, close.Top + close.Height / 2);
            g.DrawLine(pen, c.X - 5, c.Y - 5, c.X + 5, c.Y + 5);
            g.DrawLine(pen, c.X + 5, c.Y - 5, c.X - 5, c.Y + 5);
        }

        if (!_allowMaximize)
            return;

        Rectangle max = MaximizeBounds;
        if (_hover == HeaderButton.Maximize)
        {
            using var hot = new SolidBrush(Color.FromArgb(36, 41, 50));
            g.FillRectangle(hot, max);
        }

        using (var pen = new Pen(_hover == HeaderButton.Maximize ? Color.White : Glyph, 1.2f))
        {
            Point c = new(max.Left + max.Width / 2, max.Top + max.Height / 2);
            // While maximized the glyph is a front box shifted down and left, plus two lines that
            // draw the top and right edges of a box behind it.
            if (_restoreBounds is not null)
            {
                g.DrawRectangle(pen, c.X - 5, c.Y - 3, 8, 8);
                g.DrawLine(pen, c.X - 3, c.Y - 5, c.X + 5, c.Y - 5);
                g.DrawLine(pen, c.X + 5, c.Y - 5, c.X + 5, c.Y + 3);
            }
            else
            {
                g.DrawRectangle(pen, c.X - 5, c.Y - 5, 10, 10);
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging)
        {
            // The offset is taken in screen coordinates because the header moves with the form, so
            // client coordinates would shift under the pointer during the drag.
            Point now = PointToScreen(e.Location);
            _form.Location = new Point(
                _dragStartLocation.X + now.X - _dragStartScreen.X,
                _dragStartLocation.Y + now.Y - _dragStartScreen.Y);
            return;
        }

        HeaderButton hover = ButtonAt(e.Location);
        if (hover != _hover)
        {
            _hover = hover;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = HeaderButton.None;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A maximized dialog stays put; it is restored by the button or a double click.
        if (e.Button != MouseButtons.Left || ButtonAt(e.Location) != HeaderButton.None ||
            _restoreBounds is not null || _form.WindowState != FormWindowState.Normal)
            return;
        _dragging = true;
        _dragStartScreen = PointToScreen(e.Location);
        _dragStartLocation = _form.Location;
        // Capturing the mouse keeps move events coming to the header when a fast drag outruns it.
        Capture = true;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A release that ends a drag is never treated as a button click, even if the pointer is
        // then over a button.
        if (_dragging)
        {
            _dragging = false;
            Capture = false;
            return;
        }

        if (e.Button != MouseButtons.Left)
            return;
        // Buttons act on release, so pressing a button and then sliding off it does nothing.
        switch (ButtonAt(e.Location))
        {
            case HeaderButton.Close:
                _form.Close();
                break;
            case HeaderButton.Maximize:
                ToggleMaximize();
                Invalidate();
                break;
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button == MouseButtons.Left && ButtonAt(e.Location) == HeaderButton.None)
        {
            // The second press of a double click may already have started a drag; it is ended here
            // so later mouse moves do not shift the resized form.
            _dragging = false;
            Capture = false;
            ToggleMaximize();
            Invalidate();
        }
    }
}
