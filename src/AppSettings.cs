/*
 * Holds the user's preferences, pulls them into valid ranges, and stores them as indented JSON in
 * a settings file under the app data directory. AppSettingsStore.Load reads that file, or uses
 * defaults if it is missing or unreadable, then normalizes the values. It then applies, and
 * deletes, one-shot preference files left by the installer, saving after each one. Save normalizes
 * again before writing. Both Load and Save copy the logging level into DiagnosticLog for other
 * code to read. StartupDiagnostics appends timestamped lines to a startup log and swallows its own
 * failures.
 */
using System.Text.Json.Serialization;
using SolriRen.Subtitles;

namespace SolriRen;

/// <summary>
/// The serializer fills this object directly. Property initializers are the defaults used when a
/// key is absent, and Normalize repairs out-of-range values that were deserialized.
/// </summary>
internal sealed class AppSettings
{
    public string InterfaceLanguage { get; set; } = "en";
    public string LibraryFolder { get; set; } = "";
    public List<ExternalImportRegistration> ExternalImports { get; set; } = new();
    public bool ResumePlayback { get; set; } = true;
    public bool RememberLastVolume { get; set; } = true;
    public int DefaultVolume { get; set; } = 100;
    public int LastVolume { get; set; } = 100;
    public bool ScanLibraryOnStartup { get; set; }
    public bool ContinueWatching { get; set; } = true;
    public int WatchedThresholdPercent { get; set; } = 90;
    public bool AutoPlayNextEpisode { get; set; }
    public string BackendUrl { get; set; } = "https://api.mediaplayer.example";
    public string ImageBaseUrl { get; set; } = "https://media.mediaplayer.example";
    public DateTimeOffset? UpdatePostponedUntilUtc { get; set; }
    public bool StartPlaybackFullscreen { get; set; }
    public bool FullscreenEqualizerEnabled { get; set; }
    public string DiagnosticLogging { get; set; } = "Normal";
    /// <summary>
    /// Seven equalizer band gains. Normalize replaces an array of any other length with seven zeros
    /// and clamps each band to -20..20, so 25 becomes 20.
    /// </summary>
    public float[] FullscreenEqualizerBands { get; set; } = new float[7];
    public int SubtitleSizePercent { get; set; } = 100;
    public string SubtitleFontFamily { get; set; } = "Segoe UI";
    /// <summary>
    /// Colours are 0xRRGGBB integers; Normalize masks off higher bits, so 0x1FF0000 becomes
    /// 0xFF0000.
    /// </summary>
    public int SubtitleColorRgb { get; set; } = 0x66B5FF;
    public bool SubtitleBackgroundEnabled { get; set; }
    public int SubtitleBackgroundColorRgb { get; set; }
    public int SubtitleBackgroundOpacity { get; set; } = 220;
    public string PrimarySubtitleLanguage { get; set; } = "en";
    public string SecondarySubtitleLanguage { get; set; } = "en";
    public bool SubtitleSecondaryFallback { get; set; } = true;
    public string SubtitleDownloadMode { get; set; } = "Off";
    public bool AiPreferGpuAcceleration { get; set; } = true;
    public string SkippedUpdateVersion { get; set; } = "";

    /// <summary>
    /// Runs after every load and before every save, so a bad value assigned to Current elsewhere is
    /// corrected when it is next saved.
    /// </summary>
    public void Normalize()
    {
        InterfaceLanguage = UiText.NormalizeLanguage(InterfaceLanguage);
        LibraryFolder = LibraryFolder?.Trim() ?? "";
        ExternalImports ??= new();
        // Drops entries with a blank root path or title. It then collapses duplicates by a
        // case-insensitive type|path|title key and keeps the last one, so "movie|D:\Films|Alien"
        // and "Movie|d:\films|alien" become one entry. A null MediaType gives an empty first
        // segment.
        ExternalImports = ExternalImports
            .Where(item => item != null && !string.IsNullOrWhiteSpace(item.RootPath) && !string.IsNullOrWhiteSpace(item.ParsedTitle))
            .GroupBy(item => $"{item.MediaType?.Trim().ToLowerInvariant()}|{item.RootPath.Trim()}|{item.ParsedTitle.Trim()}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .ToList();
        DefaultVolume = Math.Clamp(DefaultVolume, 0, 100);
        LastVolume = Math.Clamp(LastVolume, 0, 100);
        // Values below 70 rise to 70 and values above 100 fall to 100.
        WatchedThresholdPercent = Math.Clamp(WatchedThresholdPercent, 70, 100);
        // The pattern match is case-sensitive, so "verbose" or any unknown level becomes "Normal".
        DiagnosticLogging = DiagnosticLogging is "Off" or "Normal" or "Verbose" ? DiagnosticLogging : "Normal";
        if (FullscreenEqualizerBands == null || FullscreenEqualizerBands.Length != 7)
            FullscreenEqualizerBands = new float[7];
        for (var i = 0; i < FullscreenEqualizerBands.Length; i++)
            FullscreenEqualizerBands[i] = Math.Clamp(FullscreenEqualizerBands[i], -20f, 20f);
        SubtitleSizePercent = Math.Clamp(SubtitleSizePercent, 50, 200);
        SubtitleFontFamily = string.IsNullOrWhiteSpace(SubtitleFontFamily) ? "Segoe UI" : SubtitleFontFamily.Trim();
        SubtitleColorRgb &= 0xFFFFFF;
        SubtitleBackgroundColorRgb &= 0xFFFFFF;
        SubtitleBackgroundOpacity = Math.Clamp(SubtitleBackgroundOpacity, 1, 255);
        PrimarySubtitleLanguage = NormalizeSubtitleLanguage(PrimarySubtitleLanguage, "en");
        SecondarySubtitleLanguage = NormalizeSubtitleLanguage(SecondarySubtitleLanguage, "en");
        // The languages are compared only after both are normalized. When they are equal the
        // fallback is switched off.
        if (string.Equals(PrimarySubtitleLanguage, SecondarySubtitleLanguage, StringComparison.OrdinalIgnoreCase))
            SubtitleSecondaryFallback = false;
        SubtitleDownloadMode = NormalizeDownloadMode(SubtitleDownloadMode);
        // The localhost value is swapped for the default before NormalizeUrl runs, because that
        // check alone would accept it as a valid http URL.
        if (string.Equals(BackendUrl?.TrimEnd('/'), "http://localhost:5184", StringComparison.OrdinalIgnoreCase))
            BackendUrl = "https://api.mediaplayer.example";
        if (string.Equals(ImageBaseUrl?.TrimEnd('/'), "http://localhost:5184", StringComparison.OrdinalIgnoreCase))
            ImageBaseUrl = "https://media.mediaplayer.example";
        BackendUrl = NormalizeUrl(BackendUrl, "https://api.mediaplayer.example");
        ImageBaseUrl = NormalizeUrl(ImageBaseUrl, "https://media.mediaplayer.example");
        SkippedUpdateVersion = SkippedUpdateVersion?.Trim() ?? "";
    }

    private static string NormalizeUrl(string value, string fallback)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                ? value.TrimEnd('/')
                : fallback;
    }

    private static string NormalizeSubtitleLanguage(string value, string fallback)
    {
        return SubtitleLanguage.TryParse(value, out var parsed) ? parsed.Iso6391 : fallback;
    }

    private static string NormalizeDownloadMode(string value)
    {
        // Ignores case and surrounding spaces, so " AUTOMATIC " gives "Automatic"; null or
        // unrecognized text gives "Off".
        return value?.Trim().ToLowerInvariant() switch
        {
            "ask" => "Ask",
            "automatic" => "Automatic",
            "off" => "Off",
            _ => "Off"
        };
    }
}

internal static class AppSettingsStore
{
    /// <summary>
    /// Serializes Load and Save. Load calls Save while holding this lock, which works because a C#
    /// lock is reentrant on the same thread.
    /// </summary>
    private static readonly object Sync = new();
    public static AppSettings Current { get; private set; } = new();
    public static string SettingsPath => Path.Combine(TalvelioPaths.AppDataDir, "settings.json");

    public static void Load()
    {
        lock (Sync)
        {
            try
            {
                TalvelioPaths.EnsureDirs();
                // A missing file, or JSON that deserializes to null, yields defaults. A read or
                // parse error is logged and also yields defaults.
                Current = File.Exists(SettingsPath)
                    ? System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings()
                    : new AppSettings();
            }
            catch (Exception ex)
            {
                Current = new AppSettings();
                StartupDiagnostics.Write("Settings could not be read; defaults were loaded.", ex);
            }
            Current.Normalize();
            // One-shot installer file. A non-blank folder becomes the library folder, turns on
            // startup scanning and is saved, and the file is then deleted. A blank file is deleted
            // without changes. If a step throws, the file stays and is tried again on the next
            // Load.
            var preferencePath = Path.Combine(TalvelioPaths.AppDataDir, "installer-library.txt");
            if (File.Exists(preferencePath))
            {
                try
                {
                    var folder = File.ReadAllText(preferencePath).Trim().TrimStart('\uFEFF');
                    if (!string.IsNullOrWhiteSpace(folder))
                    {
                        Current.LibraryFolder = folder;
                        Current.ScanLibraryOnStartup = true;
                        Save();
                    }
                    File.Delete(preferencePath);
                }
                catch (Exception ex)
                {
                    StartupDiagnostics.Write("Installer library preference could not be applied.", ex);
                }
            }
            var languagePath = Path.Combine(TalvelioPaths.AppDataDir, "installer-language.txt");
            if (File.Exists(languagePath))
            {
                try
                {
                    // Applied the same way, and the language goes through the same normalization
                    // as the settings value.
                    Current.InterfaceLanguage = UiText.NormalizeLanguage(File.ReadAllText(languagePath).Trim());
                    Save();
                    File.Delete(languagePath);
                }
                catch (Exception ex)
                {
                    StartupDiagnostics.Write("Installer language could not be applied.", ex);
                }
            }
            // Keeps the log level in step with the loaded settings even when no installer file
            // caused a Save.
            DiagnosticLog.Level = Current.DiagnosticLogging;
        }
    }

    public static void Save()
    {
        lock (Sync)
        {
            Current.Normalize();
            TalvelioPaths.EnsureDirs();
            // Writes a sibling .tmp file first and then moves it over the settings file, so a
            // write that fails midway leaves the previous settings file intact.
            var tempPath = SettingsPath + ".tmp";
            File.WriteAllText(tempPath, System.Text.Json.JsonSerializer.Serialize(Current, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            }));
            File.Move(tempPath, SettingsPath, overwrite: true);
            DiagnosticLog.Level = Current.DiagnosticLogging;
        }
    }

    /// <summary>
    /// Replaces Current with fresh defaults and persists them; Save also refreshes the log level.
    /// </summary>
    public static void Reset()
    {
        Current = new AppSettings();
        Save();
    }
}

/// <summary>
/// Level is expected to be "Off", "Normal" or "Verbose". Enabled is true for any value except
/// "Off", and Verbose only for an exact "Verbose".
/// </summary>
internal static class DiagnosticLog
{
    public static string Level { get; set; } = "Normal";
    public static bool Enabled => Level != "Off";
    public static bool Verbose => Level == "Verbose";
}

internal static class StartupDiagnostics
{
    /// <summary>
    /// Appends one entry with a round-trip ("O") local timestamp and the message. When an exception
    /// is given, its text follows on the next lines.
    /// </summary>
    public static void Write(string message, Exception exception = null)
    {
        try
        {
            TalvelioPaths.EnsureDirs();
            File.AppendAllText(TalvelioPaths.StartupLogPath, $"[{DateTimeOffset.Now:O}] {message}{(exception == null ? "" : Environment.NewLine + exception)}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never break app startup.
        }
    }
}
