/*
 * Sets a structure's SeriesId from automatic TMDB ids keyed by trimmed lower-case title. It does
 * nothing when the structure is null or was matched manually, or when the id is missing or not
 * positive.
 */
namespace SolriRen;

internal static class LibraryMatchApplicationPolicy
{
    internal static bool TryApplyAutomaticMatch(SeriesStructure? structure, IReadOnlyDictionary<string, int> automaticTmdbIdsByTitle)
    {
        if (structure == null || structure.ManualMatchSelected)
        {
            return false;
        }

        string normalizedTitle = (structure.SeriesTitle ?? string.Empty).Trim().ToLowerInvariant();
        if (normalizedTitle.Length == 0
            || !automaticTmdbIdsByTitle.TryGetValue(normalizedTitle, out int automaticTmdbId)
            || automaticTmdbId <= 0)
        {
            return false;
        }

        structure.SeriesId = automaticTmdbId.ToString();
        return true;
    }
}
