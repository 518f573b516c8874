using System.Drawing.Drawing2D;

namespace SolriRen;

/// <summary>
/// The thin drawn scrollbar shared by the dialog scrollbars: a track with a rounded thumb that can
/// be dragged, a click on the track pages, and the wheel scrolls. Subclasses say how far their
/// source can scroll and move it.
/// </summary>
internal abstract class TalvelioDialogScrollbarBase : Control, ITalvelioDialogScrollbar
{
    protected const int BarWidth = 12;
    private const int MinThumb = 24;
    private static readonly Color Track = Color.FromArgb(20, 23, 29);
    private static readonly Color Thumb = Color.FromArgb(70, 80, 94);
    private static readonly Color ThumbActive = Color.FromArgb(83, 177, 238);

    private bool _hover;
    private bool _dragging;
    private int _dragStartY;
    private int _dragStartOffset;

    protected TalvelioDialogScrollbarBase()
    {
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw,
            true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Width = BarWidth;
        BackColor = Track;
        Cursor = Cursors.Default;
    }

    /// <summary>Total length, visible length and current offset, all in the source's units.</summary>
    protected abstract (int Total, int Viewport, int Offset) ReadRange();

    /// <summary>Moves the source so that <paramref name="offset"/> is the first visible unit.</summary>
    protected abstract void ScrollSourceTo(int offset);

    /// <summary>Puts the bar over the right edge of its source.</summary>
    protected abstract void PlaceOverSource();

    /// <summary>Units moved by one wheel notch.</summary>
    protected abstract int WheelStep { get; }

    public void SyncToSource()
    {
        if (IsDisposed)
            return;
        PlaceOverSource();
        (int total, int viewport, _) = ReadRange();
        // The bar is only shown while there is something to scroll.
        Visible = total > viewport && viewport > 0;
        if (Visible)
            BringToFront();
        Invalidate();
    }

    protected void ScrollBy(int units)
    {
        (int total, int viewport, int offset) = ReadRange();
        ScrollClamped(offset + units, total, viewport);
    }

    private void ScrollClamped(int offset, int total, int viewport)
    {
        int max = Math.Max(0, total - viewport);
        ScrollSourceTo(Math.Clamp(offset, 0, max));
        SyncToSource();
    }

    private Rectangle ThumbBounds()
    {
        (int total, int viewport, int offset) = ReadRange();
        int track = Height - 4;
        if (total <= 0 || viewport >= total || track <= 0)
            return Rectangle.Empty;
        int thumb = Math.Max(MinThumb, (int)((long)track * viewport / total));
        thumb = Math.Min(thumb, track);
        int max = Math.Max(1, total - viewport);
        int top = 2 + (int)((long)(track - thumb) * Math.Clamp(offset, 0, max) / max);
        return new Rectangle(2, top, Width - 4, thumb);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        using (var track = new SolidBrush(Track))
            g.FillRectangle(track, ClientRectangle);
        Rectangle thumb = ThumbBounds();
        if (thumb.Width <= 0 || thumb.Height <= 0)
            return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath path = StyledSettingsButton.RoundedRectangle(thumb, thumb.Width / 2);
        using var brush = new SolidBrush(_hover || _dragging ? ThumbActive : Thumb);
        g.FillPath(brush, path);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
            return;
        Rectangle thumb = ThumbBounds();
        (int total, int viewport, int offset) = ReadRange();
        if (thumb.Contains(e.Location))
        {
            _dragging = true;
            _dragStartY = e.Y;
            _dragStartOffset = offset;
            Capture = true;
            Invalidate();
            return;
        }

        // A click on the track pages one view up or down towards the click.
        if (thumb.Height > 0)
            ScrollClamped(e.Y < thumb.Top ? offset - viewport : offset + viewport, total, viewport);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging)
            return;
        (int total, int viewport, _) = ReadRange();
        Rectangle thumb = ThumbBounds();
        int free = Height - 4 - thumb.Height;
        if (free <= 0)
            return;
        int delta = (int)((long)(e.Y - _dragStartY) * (total - viewport) / free);
        ScrollClamped(_dragStartOffset + delta, total, viewport);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragging = false;
        Capture = false;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        ScrollBy(-e.Delta / 120 * WheelStep);
    }
}
