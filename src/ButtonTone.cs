namespace SolriRen;

/// <summary>How strongly a <see cref="StyledSettingsButton"/> asks to be pressed.</summary>
internal enum ButtonTone
{
    /// <summary>The dialog's main action, filled with the accent blue.</summary>
    Primary,
    /// <summary>Any other action, dark with a grey outline.</summary>
    Secondary
}
