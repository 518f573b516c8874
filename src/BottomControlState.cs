namespace SolriRen;

/// <summary>
/// Where the fullscreen bottom bar is in its show/hide cycle: HidePending runs while the pointer
/// has left the bar but the hide delay has not passed yet.
/// </summary>
internal enum BottomControlState
{
    Hidden,
    Visible,
    HidePending
}
