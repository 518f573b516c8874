namespace SolriRen;

/// <summary>
/// A screen point in the coordinates the program's forms use (Bounds, PointToScreen), which differ
/// from physical pixels when Windows scales a DPI-unaware window.
/// </summary>
internal readonly record struct ManagedScreenPoint(int X, int Y)
{
    public Point ToPoint() => new(X, Y);
}
