/*
 * Builds a fixed list of language pack entries from the subtitle translation targets, and gates
 * pack changes on the caller's pro flag.
 */
using SolriRen.Services.AiSubtitles;

namespace SolriRen;

internal sealed record AiLanguagePackDescriptor(
    string Code,
    string DisplayName);

internal static class AiLanguagePackCatalog
{
    /// <summary>
    /// Returns the flag unchanged, so only pro callers may modify packs.
    /// </summary>
    internal static bool CanModify(bool isPro)
    {
        return isPro;
    }

    /// <summary>
    /// The array is built once, when the type initializes, so later changes to the targets are not
    /// picked up.
    /// </summary>
    internal static IReadOnlyList<AiLanguagePackDescriptor> Entries { get; } =
        AiSubtitleLanguageCatalog.TranslationTargets
            .Select(language => new AiLanguagePackDescriptor(language.Code, language.EnglishName))
            .ToArray();
}
