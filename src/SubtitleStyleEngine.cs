using System.Globalization;
using LibVLCSharp.Shared;

namespace SolriRen;

/// <summary>
/// LibVLC takes its subtitle look from the options it is created with, so each style gets a new
/// LibVLC instance (Form1 recreates the player when the style changes). Core.Initialize() must
/// have run first.
/// </summary>
public static class SubtitleStyleEngine
{
    public static LibVLC Create(SubtitleStyleSettings style) => new(Options(style));

    /// <summary>
    /// The freetype text renderer's font, colour and background box, and the core's subtitle text
    /// scale in percent. A switched-off background is drawn fully transparent.
    /// </summary>
    internal static string[] Options(SubtitleStyleSettings style) =>
    [
        "--freetype-font=" + style.FontFamily,
        "--sub-text-scale=" + style.SizePercent.ToString(CultureInfo.InvariantCulture),
        "--freetype-color=" + style.ColorRgb.ToString(CultureInfo.InvariantCulture),
        "--freetype-background-color=" + style.BackgroundColorRgb.ToString(CultureInfo.InvariantCulture),
        "--freetype-background-opacity=" + (style.BackgroundEnabled ? style.BackgroundOpacity : 0).ToString(CultureInfo.InvariantCulture)
    ];
}
