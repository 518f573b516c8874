/*
 * Describes the languages that AI subtitle generation can target, plus the records that carry a
 * request, its tool paths, progress and outcome. The catalog holds one fixed list of language
 * descriptors and indexes it twice: by enum value and by case-insensitive code. As a result,
 * lookups from an enum, a two-letter code or a subtitle language all resolve to the same
 * descriptor instance. Helper methods decide, per target, whether an English intermediate step and
 * a machine translation step apply, and which code names the cached result.
 */
namespace SolriRen.Services.AiSubtitles;

internal sealed record AiSubtitleLanguageDescriptor(
    AiSubtitleTargetLanguage Target,
    string Code,
    string EnglishName,
    bool IsOriginal = false)
{
    /// <summary>
    /// Wraps the code in double underscores, so "de" becomes "__de__". The original-audio entry
    /// yields an empty string instead.
    /// </summary>
    public string M2M100LanguageToken => IsOriginal ? string.Empty : $"__{Code}__";
}

internal static class AiSubtitleLanguageCatalog
{
    /// <summary>
    /// Each enum value and each code must appear only once, because the two dictionaries below are
    /// built with ToDictionary. A duplicate key would throw during type initialization and make the
    /// whole catalog unusable.
    /// </summary>
    private static readonly IReadOnlyList<AiSubtitleLanguageDescriptor> Targets =
    [
        new(AiSubtitleTargetLanguage.Original, "original", "Original audio", IsOriginal: true),
        new(AiSubtitleTargetLanguage.English, "en", "English"),
        new(AiSubtitleTargetLanguage.German, "de", "German"),
        new(AiSubtitleTargetLanguage.French, "fr", "French"),
        new(AiSubtitleTargetLanguage.Spanish, "es", "Spanish"),
        new(AiSubtitleTargetLanguage.Italian, "it", "Italian"),
        new(AiSubtitleTargetLanguage.Portuguese, "pt", "Portuguese"),
        new(AiSubtitleTargetLanguage.Dutch, "nl", "Dutch"),
        new(AiSubtitleTargetLanguage.Polish, "pl", "Polish"),
        new(AiSubtitleTargetLanguage.Czech, "cs", "Czech"),
        new(AiSubtitleTargetLanguage.Slovak, "sk", "Slovak"),
        new(AiSubtitleTargetLanguage.Romanian, "ro", "Romanian"),
        new(AiSubtitleTargetLanguage.Bulgarian, "bg", "Bulgarian"),
        new(AiSubtitleTargetLanguage.Croatian, "hr", "Croatian"),
        new(AiSubtitleTargetLanguage.Serbian, "sr", "Serbian"),
        new(AiSubtitleTargetLanguage.Slovenian, "sl", "Slovenian"),
        new(AiSubtitleTargetLanguage.Greek, "el", "Greek"),
        new(AiSubtitleTargetLanguage.Turkish, "tr", "Turkish"),
        new(AiSubtitleTargetLanguage.Russian, "ru", "Russian"),
        new(AiSubtitleTargetLanguage.Ukrainian, "uk", "Ukrainian"),
        new(AiSubtitleTargetLanguage.Danish, "da", "Danish"),
        new(AiSubtitleTargetLanguage.Swedish, "sv", "Swedish"),
        new(AiSubtitleTargetLanguage.Norwegian, "no", "Norwegian"),
        new(AiSubtitleTargetLanguage.Finnish, "fi", "Finnish"),
        new(AiSubtitleTargetLanguage.Estonian, "et", "Estonian"),
        new(AiSubtitleTargetLanguage.Latvian, "lv", "Latvian"),
        new(AiSubtitleTargetLanguage.Lithuanian, "lt", "Lithuanian"),
        new(AiSubtitleTargetLanguage.Arabic, "ar", "Arabic"),
        new(AiSubtitleTargetLanguage.Hebrew, "he", "Hebrew"),
        new(AiSubtitleTargetLanguage.Persian, "fa", "Persian"),
        new(AiSubtitleTargetLanguage.Hindi, "hi", "Hindi"),
        new(AiSubtitleTargetLanguage.Bengali, "bn", "Bengali"),
        new(AiSubtitleTargetLanguage.Chinese, "zh", "Chinese"),
        new(AiSubtitleTargetLanguage.Japanese, "ja", "Japanese"),
        new(AiSubtitleTargetLanguage.Korean, "ko", "Korean"),
        new(AiSubtitleTargetLanguage.Thai, "th", "Thai"),
        new(AiSubtitleTargetLanguage.Vietnamese, "vi", "Vietnamese"),
        new(AiSubtitleTargetLanguage.Indonesian, "id", "Indonesian"),
        new(AiSubtitleTargetLanguage.Malay, "ms", "Malay"),
        new(AiSubtitleTargetLanguage.Hungarian, "hu", "Hungarian")
    ];

    private static readonly IReadOnlyDictionary<AiSubtitleTargetLanguage, AiSubtitleLanguageDescriptor> ByTarget =
        Targets.ToDictionary(language => language.Target);

    /// <summary>
    /// Codes match regardless of case, so "DE" finds German.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AiSubtitleLanguageDescriptor> ByCode =
        Targets.ToDictionary(language => language.Code, StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<AiSubtitleLanguageDescriptor> All => Targets;

    /// <summary>
    /// Builds a new list on every read, leaving out only the Original entry.
    /// </summary>
    public static IReadOnlyList<AiSubtitleLanguageDescriptor> TranslationTargets => [.. Targets.Where(language => !language.IsOriginal)];

    public static AiSubtitleLanguageDescriptor Get(AiSubtitleTargetLanguage target)
    {
        return ByTarget.TryGetValue(target, out var language)
            ? language
            : throw new ArgumentOutOfRangeException(nameof(target), target, "Unsupported AI subtitle target language.");
    }

    /// <summary>
    /// The out value is set to null first, so it stays null when the code is null, empty or
    /// whitespace. Otherwise surrounding whitespace is trimmed before the lookup, so " en " matches
    /// English.
    /// </summary>
    public static bool TryFromCode(string? code, out AiSubtitleLanguageDescriptor? language)
    {
        language = null;
        return !string.IsNullOrWhiteSpace(code) && ByCode.TryGetValue(code.Trim(), out language);
    }

    public static bool TryFromSubtitleLanguage(SolriRen.Subtitles.SubtitleLanguage subtitleLanguage, out AiSubtitleLanguageDescriptor? language)
    {
        return TryFromCode(subtitleLanguage.Iso6391, out language);
    }

    /// <summary>
    /// Every target except Original needs the English pivot, including English itself.
    /// </summary>
    public static bool RequiresEnglishPivot(AiSubtitleTargetLanguage target)
    {
        return target != AiSubtitleTargetLanguage.Original;
    }

    /// <summary>
    /// True for every target except Original and English. Combined with RequiresEnglishPivot, this
    /// means English needs the pivot but no translation step, while German needs both.
    /// </summary>
    public static bool RequiresMachineTranslation(AiSubtitleTargetLanguage target)
    {
        return target is not AiSubtitleTargetLanguage.Original and not AiSubtitleTargetLanguage.English;
    }

    public static string CacheCode(AiSubtitleTargetLanguage target)
    {
        // Original maps to "original" without a lookup. Other targets use the catalog code in
        // lowercase, so German gives "de". Get throws for an enum value that is missing from the
        // list.
        return target == AiSubtitleTargetLanguage.Original ? "original" : Get(target).Code.ToLowerInvariant();
    }
}

internal sealed record AiSubtitleToolchain(
    string FfmpegPath,
    string WhisperCliPath);

internal sealed record AiSubtitleRequest(
    string VideoPath,
    string WhisperModelPath,
    string SpokenLanguage = "auto",
    AiSubtitleTargetLanguage TargetLanguage = AiSubtitleTargetLanguage.Original,
    AiProcessingProfile ProcessingProfile = AiProcessingProfile.Automatic,
    bool PreferGpu = true);

/// <summary>
/// Percent is nullable, so a stage can report a message without a known percentage.
/// </summary>
internal sealed record AiSubtitleProgress(
    AiSubtitleStage Stage,
    int? Percent,
    string Message);

internal sealed record AiSubtitleResult(
    bool Success,
    string? SubtitlePath = null,
    bool FromCache = false,
    string? DetectedLanguage = null,
    string? Error = null);
