/*
 * Builds "type:id" keys for media identities; for example, For("TV", 42) gives "tv:42".
 */
namespace SolriRen;

internal static class MediaIdentityKey
{
    /// <summary>
    /// Anything other than "movie" (case-insensitive), null included, counts as tv.
    /// </summary>
    internal static string NormalizeType(string mediaType)
    {
        return string.Equals(mediaType, "movie", StringComparison.OrdinalIgnoreCase)
            ? "movie"
            : "tv";
    }

    internal static string For(string mediaType, string tmdbId)
    {
        var normalizedId = (tmdbId ?? string.Empty).Trim();
        // A blank or whitespace id yields an empty key rather than a bare "tv:".
        if (normalizedId.Length == 0)
            return string.Empty;

        return NormalizeType(mediaType) + ":" + normalizedId;
    }

    internal static string For(string mediaType, int? tmdbId)
    {
        // Null, zero or negative ids yield an empty key.
        return tmdbId is > 0
            ? $"{NormalizeType(mediaType)}:{tmdbId.Value}"
            : string.Empty;
    }
}
