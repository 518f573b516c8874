namespace SolriRen;

/// <summary>
/// How subtitles are drawn: font, size, text colour and the optional background box. Current reads
/// the subtitle fields of AppSettings; setting it writes them back and saves the settings.
/// Colours are RGB without alpha (0xRRGGBB), as AppSettings keeps them.
/// </summary>
public sealed record SubtitleStyleSettings
{
    public string FontFamily { get; set; }
    public int SizePercent { get; set; }
    public int ColorRgb { get; set; }
    public bool BackgroundEnabled { get; set; }
    public int BackgroundColorRgb { get; set; }
    public int BackgroundOpacity { get; set; }

    public static SubtitleStyleSettings Current
    {
        get
        {
            var settings = AppSettingsStore.Current;
            return new SubtitleStyleSettings
            {
                FontFamily = settings.SubtitleFontFamily,
                SizePercent = settings.SubtitleSizePercent,
                ColorRgb = settings.SubtitleColorRgb,
                BackgroundEnabled = settings.SubtitleBackgroundEnabled,
                BackgroundColorRgb = settings.SubtitleBackgroundColorRgb,
                BackgroundOpacity = settings.SubtitleBackgroundOpacity
            };
        }
        set
        {
            var settings = AppSettingsStore.Current;
            settings.SubtitleFontFamily = value.FontFamily;
            settings.SubtitleSizePercent = value.SizePercent;
            settings.SubtitleColorRgb = value.ColorRgb;
            settings.SubtitleBackgroundEnabled = value.BackgroundEnabled;
            settings.SubtitleBackgroundColorRgb = value.BackgroundColorRgb;
            settings.SubtitleBackgroundOpacity = value.BackgroundOpacity;
            // Save normalizes first, so out-of-range values are clamped as every stored setting is.
            AppSettingsStore.Save();
        }
    }
}
