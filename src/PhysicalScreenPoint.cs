namespace SolriRen;

/// <summary>
/// A screen point in physical pixels, as the low-level mouse hook reports it. Compared by value.
/// </summary>
internal readonly record struct PhysicalScreenPoint(int X, int Y);
