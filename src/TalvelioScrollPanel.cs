namespace SolriRen;

/// <summary>
/// Auto-scrolling panel for long content (the title cards, help texts). It tells listeners
/// whenever its scroll offset or content may have moved, so a
/// <see cref="TalvelioVerticalScrollbarControl"/> placed over its right edge can follow it.
/// </summary>
public sealed class TalvelioScrollPanel : Panel
{
    public TalvelioScrollPanel()
    {
        AutoScroll = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
    }

    /// <summary>
    /// Raised after a scroll, a wheel turn, a resize or a layout pass.
    /// </summary>
    public event EventHandler? ScrollStateChanged;

    /// <summary>
    /// How far the content is scrolled down, in pixels.
    /// </summary>
    public int VerticalOffset => -AutoScrollPosition.Y;

    /// <summary>
    /// Height of the scrolled content; larger than the client height when there is something to
    /// scroll.
    /// </summary>
    public int ContentHeight => DisplayRectangle.Height;

    public int MaxVerticalOffset => Math.Max(0, ContentHeight - ClientSize.Height);

    /// <summary>
    /// Scrolls to the given offset from the top, clamped to the content.
    /// </summary>
    public void SetVerticalScroll(int offset)
    {
        int y = Math.Max(0, Math.Min(offset, MaxVerticalOffset));
        // The setter takes positive coordinates although the getter returns negative ones.
        AutoScrollPosition = new Point(-AutoScrollPosition.X, y);
        OnScrollStateChanged();
    }

    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        OnScrollStateChanged();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        OnScrollStateChanged();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Mono takes the scroll range from the children's places before the dock layout moves
        // them, so a second pass takes it from where they now are.
        base.OnLayout(levent);
        OnScrollStateChanged();
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        OnScrollStateChanged();
    }

    private void OnScrollStateChanged() => ScrollStateChanged?.Invoke(this, EventArgs.Empty);
}
