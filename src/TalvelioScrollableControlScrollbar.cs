namespace SolriRen;

/// <summary>
/// Drawn vertical scrollbar for an auto-scrolling panel. It sits in the panel's parent over the
/// panel's right edge (inside the gutter the dialog polish reserves), because a child of the
/// panel itself would scroll away with the content.
/// </summary>
internal sealed class TalvelioScrollableControlScrollbar : TalvelioDialogScrollbarBase
{
    private readonly ScrollableControl _source;

    public TalvelioScrollableControlScrollbar(ScrollableControl source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        EventHandler sync = (_, _) => SyncToSource();
        _source.Scroll += (_, _) => SyncToSource();
        _source.Resize += sync;
        _source.LocationChanged += sync;
        _source.VisibleChanged += sync;
        _source.ParentChanged += sync;
        _source.Layout += (_, _) => SyncToSource();
        _source.ControlAdded += (_, _) => SyncToSource();
        _source.ControlRemoved += (_, _) => SyncToSource();
        // The wheel over the content moves the content itself; the bar only has to follow.
        _source.MouseWheel += (_, _) => SyncToSource();
        _source.Disposed += (_, _) => Dispose();
    }

    protected override int WheelStep => 48;

    protected override (int Total, int Viewport, int Offset) ReadRange()
    {
        if (_source.IsDisposed || !_source.Visible)
            return (0, 0, 0);
        // The display rectangle leaves out the source's padding, which scrolls with the content.
        return (_source.DisplayRectangle.Height + _source.Padding.Vertical, _source.ClientSize.Height, -_source.AutoScrollPosition.Y);
    }

    protected override void ScrollSourceTo(int offset)
    {
        // The setter takes positive coordinates while the getter returns negative ones.
        _source.AutoScrollPosition = new Point(-_source.AutoScrollPosition.X, offset);
    }

    protected override void PlaceOverSource()
    {
        Control? parent = _source.Parent;
        if (parent is null || _source.IsDisposed)
            return;
        if (!ReferenceEquals(Parent, parent))
            parent.Controls.Add(this);
        Bounds = new Rectangle(_source.Right - BarWidth - 3, _source.Top + 3, BarWidth, Math.Max(0, _source.Height - 6));
    }
}
