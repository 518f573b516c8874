namespace SolriRen;

/// <summary>
/// One fullscreen click in both coordinate spaces, with the hook's timestamp and the DPI of the
/// fullscreen window it was converted for.
/// </summary>
internal sealed record FullscreenMouseClickContext(
    PhysicalScreenPoint PhysicalScreenPoint,
    ManagedScreenPoint ManagedScreenPoint,
    uint HookTick,
    uint Dpi);
