namespace SolriRen;

/// <summary>
/// Dark vertical scrollbar with a thin accent thumb for a <see cref="TalvelioScrollPanel"/>. It
/// sits beside the panel in the panel's parent, over the panel's right edge where the system bar
/// would be drawn, and hides while there is nothing to scroll.
/// </summary>
public sealed class TalvelioVerticalScrollbarControl : Control
{
    private const int WheelStep = 120;
    private const int MinimumThumbHeight = 32;
    private const int ThumbWidth = 6;

    private bool _hover;
    private bool _dragging;
    private int _dragStartY;
    private int _dragStartOffset;

    public TalvelioVerticalScrollbarControl(TalvelioScrollPanel source)
    {
        Source = source;
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw,
            true);
        BackColor = Color.FromArgb(14, 14, 14);
        Width = Math.Max(10, SystemInformation.VerticalScrollBarWidth);
        TabStop = false;
        Visible = false;

        source.ScrollStateChanged += OnSourceChanged;
        source.LocationChanged += OnSourceChanged;
        source.SizeChanged += OnSourceChanged;
        source.VisibleChanged += OnSourceChanged;
        source.ParentChanged += OnSourceChanged;
        source.Disposed += OnSourceDisposed;
    }

    public TalvelioScrollPanel Source { get; }

    /// <summary>
    /// Follows the panel: same parent, over its right edge, visible only when the content is taller
    /// than the panel, thumb at the panel's offset.
    /// </summary>
    public void SyncToSource()
    {
        if (IsDisposed || Source.IsDisposed) return;
        Control? parent = Source.Parent;
        if (parent is null)
        {
            Visible = false;
            return;
        }

        if (!ReferenceEquals(Parent, parent))
        {
            Parent?.Controls.Remove(this);
            parent.Controls.Add(this);
        }

        SetBounds(Source.Right - Width, Source.Top, Width, Source.Height);
        bool show = Source.Visible && Source.MaxVerticalOffset > 0;
        if (Visible != show) Visible = show;
        if (show) BringToFront();
        Invalidate();
    }

    /// <summary>
    /// Thumb of a track: as tall as the visible share of the content (at least 32 px) and placed
    /// by the scroll offset; e.g. a 400 px track over 1600 px of content scrolled 600 px gives a
    /// 100 px thumb at 150.
    /// </summary>
    internal static Rectangle ThumbBounds(Rectangle track, int viewportHeight, int contentHeight, int offset)
    {
        int max = contentHeight - viewportHeight;
        if (max <= 0 || track.Height <= 0) return Rectangle.Empty;
        int height = (int)Math.Round(track.Height * (double)viewportHeight / contentHeight);
        height = Math.Min(track.Height, Math.Max(MinimumThumbHeight, height));
        int travel = track.Height - height;
        int top = track.Top + (int)Math.Round(travel * (double)Math.Max(0, Math.Min(offset, max)) / max);
        return new Rectangle(track.Left, top, track.Width, height);
    }

    private Rectangle Thumb() => ThumbBounds(
        new Rectangle((Width - ThumbWidth) / 2, 2, ThumbWidth, Math.Max(0, Height - 4)),
        Source.ClientSize.Height,
        Source.ContentHeight,
        Source.VerticalOffset);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Rectangle thumb = Thumb();
        if (thumb.IsEmpty) return;
        using var brush = new SolidBrush(_hover || _dragging ? Color.FromArgb(130, 200, 245) : Color.FromArgb(83, 177, 238));
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The thumb is ThumbWidth wide, so half of it as the radius rounds both ends fully.
        using var path = StyledSettingsButton.RoundedRectangle(thumb, ThumbWidth / 2);
        e.Graphics.FillPath(brush, path);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        Rectangle thumb = Thumb();
        if (thumb.IsEmpty) return;
        if (e.Y >= thumb.Top && e.Y < thumb.Bottom)
        {
            _dragging = true;
            _dragStartY = e.Y;
            _dragStartOffset = Source.VerticalOffset;
            Capture = true;
            Invalidate();
            return;
        }

        // A click beside the thumb pages by the panel height less 40 px, so some rows stay in
        // view.
        int page = Math.Max(1, Source.ClientSize.Height - 40);
        Source.SetVerticalScroll(Source.VerticalOffset + (e.Y < thumb.Top ? -page : page));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging) return;
        Rectangle thumb = Thumb();
        int travel = Math.Max(1, Height - 4 - thumb.Height);
        // Thumb pixels are scaled to content pixels: with 300 px of travel over 600 px of
        // scrolling, 1 px of mouse movement scrolls 2 px.
        int delta = (int)Math.Round((e.Y - _dragStartY) * (double)Source.MaxVerticalOffset / travel);
        Source.SetVerticalScroll(_dragStartOffset + delta);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_dragging) return;
        _dragging = false;
        Capture = false;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Source.SetVerticalScroll(Source.VerticalOffset - Math.Sign(e.Delta) * WheelStep);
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

    private void OnSourceChanged(object? sender, EventArgs e) => SyncToSource();

    private void OnSourceDisposed(object? sender, EventArgs e) => Dispose();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Source.ScrollStateChanged -= OnSourceChanged;
            Source.LocationChanged -= OnSourceChanged;
            Source.SizeChanged -= OnSourceChanged;
            Source.VisibleChanged -= OnSourceChanged;
            Source.ParentChanged -= OnSourceChanged;
            Source.Disposed -= OnSourceDisposed;
        }
        base.Dispose(disposing);
    }
}
