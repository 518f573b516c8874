namespace SolriRen;

/// <summary>
/// State of the floating fullscreen controller. None is the state before the first fullscreen
/// session; Equalizer and Subtitles mean the controller is open with that popup.
/// </summary>
internal enum FloatingControlState
{
    None,
    Hidden,
    Visible,
    Equalizer,
    Subtitles
}
