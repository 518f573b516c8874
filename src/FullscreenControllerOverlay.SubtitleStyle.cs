namespace SolriRen;

/// <summary>
/// The subtitle look the popup's Size and Style tabs edit. Each saved change is written to the
/// settings through SubtitleStyleSettings.Current and raised as SubtitleStyleChanged, since LibVLC
/// only takes a new style when the player is created again.
/// </summary>
internal sealed partial class FullscreenControllerOverlay
{
    /// <summary>The fonts the Style tab's arrows step through, in order.</summary>
    private static readonly string[] SubtitleFonts = ["Segoe UI", "Arial", "Verdana", "Tahoma", "Georgia", "Times New Roman", "Consolas"];

    private SubtitleStyleSettings? _subtitleStyle;

    public event Action<SubtitleStyleSettings>? SubtitleStyleChanged;

    internal SubtitleStyleSettings SharedSubtitleStyle
    {
        get => _subtitleStyle ??= SubtitleStyleSettings.Current;
        set => SaveSubtitleStyle(value);
    }

    /// <summary>True while the colour controls edit the background box instead of the text.</summary>
    internal bool SharedEditingBackground { get; set; }

    internal int SharedSubtitleSize
    {
        get => SharedSubtitleStyle.SizePercent;
        set => SharedSetSubtitleSize(value, true);
    }

    /// <summary>
    /// The size stays within 50 to 200 percent. Without persist only the shown value changes, so
    /// a drag saves (and recreates the player) once, on release.
    /// </summary>
    internal void SharedSetSubtitleSize(int percent, bool persist)
    {
        var style = SharedSubtitleStyle with { SizePercent = Math.Clamp(percent, 50, 200) };
        if (persist) SaveSubtitleStyle(style);
        else
        {
            _subtitleStyle = style;
            Invalidate();
        }
    }

    /// <summary>
    /// Steps through the font list and wraps at both ends; a font not in the list starts it over.
    /// </summary>
    internal void SharedCycleSubtitleFont(int step)
    {
        var index = Array.FindIndex(SubtitleFonts, f => string.Equals(f, SharedSubtitleStyle.FontFamily, StringComparison.OrdinalIgnoreCase));
        var next = index < 0 ? 0 : ((index + step) % SubtitleFonts.Length + SubtitleFonts.Length) % SubtitleFonts.Length;
        SaveSubtitleStyle(SharedSubtitleStyle with { FontFamily = SubtitleFonts[next] });
    }

    internal void SharedSetColorTarget(bool background)
    {
        SharedEditingBackground = background;
        Invalidate();
    }

    /// <summary>The colour is the one the popup's wheel shows at that hue.</summary>
    internal void SharedSetSubtitleHue(double hue) => SharedSetSubtitlePreset(BottomBarPopupControl.ColorFromHsv(hue));

    internal void SharedSetSubtitlePreset(Color color)
    {
        var rgb = color.ToArgb() & 0xFFFFFF;
        SaveSubtitleStyle(SharedEditingBackground
            ? SharedSubtitleStyle with { BackgroundColorRgb = rgb }
            : SharedSubtitleStyle with { ColorRgb = rgb });
    }

    internal void SharedToggleBackground() =>
        SaveSubtitleStyle(SharedSubtitleStyle with { BackgroundEnabled = !SharedSubtitleStyle.BackgroundEnabled });

    private void SaveSubtitleStyle(SubtitleStyleSettings style)
    {
        SubtitleStyleSettings.Current = style;
        // Read back so the shown style carries the clamping the save applied.
        _subtitleStyle = SubtitleStyleSettings.Current;
        SubtitleStyleChanged?.Invoke(_subtitleStyle);
        Invalidate();
    }
}
