namespace SolriRen;

/// <summary>
/// Drawn vertical scrollbar for a grid whose own scrollbars are switched off. It lives inside the
/// grid on its right edge, below the column headers, and scrolls by whole rows.
/// </summary>
internal sealed class TalvelioDataGridScrollbarControl : TalvelioDialogScrollbarBase
{
    private readonly DataGridView _grid;

    public TalvelioDataGridScrollbarControl(DataGridView grid)
    {
        _grid = grid ?? throw new ArgumentNullException(nameof(grid));
        _grid.Controls.Add(this);
        _grid.Scroll += (_, _) => SyncToSource();
        _grid.Resize += (_, _) => SyncToSource();
        _grid.RowsAdded += (_, _) => SyncToSource();
        _grid.RowsRemoved += (_, _) => SyncToSource();
        _grid.DataBindingComplete += (_, _) => SyncToSource();
        _grid.ColumnHeadersHeightChanged += (_, _) => SyncToSource();
        _grid.MouseWheel += (_, e) =>
        {
            // With its scrollbars off the grid does not scroll on the wheel, so the bar does it;
            // marking the event handled keeps the grid from scrolling a second time.
            ScrollBy(-e.Delta / 120 * WheelStep);
            if (e is HandledMouseEventArgs handled)
                handled.Handled = true;
        };
        _grid.Disposed += (_, _) => Dispose();
    }

    protected override int WheelStep => 3;

    protected override (int Total, int Viewport, int Offset) ReadRange()
    {
        if (_grid.IsDisposed)
            return (0, 0, 0);
        int total = _grid.Rows.GetRowCount(DataGridViewElementStates.Visible);
        int viewport = _grid.DisplayedRowCount(false);
        int offset = Math.Max(0, _grid.FirstDisplayedScrollingRowIndex);
        return (total, viewport, offset);
    }

    protected override void ScrollSourceTo(int offset)
    {
        if (offset >= 0 && offset < _grid.RowCount && _grid.Rows[offset].Visible)
            _grid.FirstDisplayedScrollingRowIndex = offset;
    }

    protected override void PlaceOverSource()
    {
        int top = _grid.ColumnHeadersVisible ? _grid.ColumnHeadersHeight : 0;
        Bounds = new Rectangle(
            _grid.ClientSize.Width - BarWidth - 2,
            top + 2,
            BarWidth,
            Math.Max(0, _grid.ClientSize.Height - top - 4));
    }
}
