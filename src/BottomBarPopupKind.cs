namespace SolriRen;

/// <summary>
/// The two popups that open above the fullscreen bottom bar and the floating controller.
/// </summary>
internal enum BottomBarPopupKind
{
    Equalizer,
    Subtitles
}
