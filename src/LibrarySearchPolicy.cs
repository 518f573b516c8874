/*
 * Decides whether a library search is active and whether a series matches it. A blank query is
 * inactive and matches everything. Otherwise the trimmed query must appear, ignoring case, in the
 * series title, metadata title, original title or series id, so "ring" matches "The Rings".
 */
namespace SolriRen
{
    internal static class LibrarySearchPolicy
    {
        internal static bool IsActive(string? query)
        {
            return !string.IsNullOrWhiteSpace(query);
        }

        internal static bool Matches(
            string? query,
            string? seriesTitle,
            string? metadataTitle,
            string? originalTitle,
            string? seriesId)
        {
            var needle = (query ?? string.Empty).Trim();
            if (needle.Length == 0) return true;
            return Contains(seriesTitle, needle) ||
                   Contains(metadataTitle, needle) ||
                   Contains(originalTitle, needle) ||
                   Contains(seriesId, needle);
        }

        private static bool Contains(string? value, string needle)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   value.IndexOf(needle, StringComparison.InvariantCultureIgnoreCase) >= 0;
        }
    }
}
