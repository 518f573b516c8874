/*
 * Works out a file's media identity, preferring library cache data and filling gaps from filename
 * parsing. Resolve always computes the filename-based fallback first. When the cache has an entry,
 * it lays the cache values over that fallback field by field. If the cache lookup throws, the
 * fallback is returned unchanged.
 */
namespace SolriRen;

internal static class MediaFileIdentityResolver
{
    internal static MediaFileIdentity Resolve(string filePath)
    {
        var fallback = ResolveFallback(filePath);
        try
        {
            if (LibraryCache.TryGetMediaIdentity(
                    filePath,
                    out var mediaType,
                    out var tmdbId,
                    out var title,
                    out var year))
            {
                // Only "tv" and "movie" count as known. Any other cached type, null included,
                // keeps the filename-derived type, and MediaTypeFromCache records which source
                // won.
                var cacheTypeIsKnown =
                    string.Equals(mediaType, "tv", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(mediaType, "movie", StringComparison.OrdinalIgnoreCase);
                var normalizedType = cacheTypeIsKnown
                    ? MediaIdentityKey.NormalizeType(mediaType)
                    : fallback.MediaType;
                var isTv = string.Equals(normalizedType, "tv", StringComparison.OrdinalIgnoreCase);

                // Title and year fall back separately when the cache lacks them. Season and
                // episode always come from the filename, and only for tv.
                return new MediaFileIdentity(
                    normalizedType,
                    tmdbId,
                    string.IsNullOrWhiteSpace(title) ? fallback.Title : title.Trim(),
                    year ?? fallback.Year,
                    isTv ? fallback.Season : null,
                    isTv ? fallback.Episode : null,
                    cacheTypeIsKnown);
            }
        }
        catch
        {
        }

        return fallback;
    }

    /// <summary>
    /// An episode-style name becomes tv with no year. Anything else is treated as a movie parsed
    /// from the name without its extension. A null path becomes an empty name.
    /// </summary>
    internal static MediaFileIdentity ResolveFallback(string filePath)
    {
        var fileName = Path.GetFileName(filePath ?? string.Empty);
        var episode = EpisodeFilenameParser.TryParse(fileName);
        if (episode.Ok)
        {
            return new MediaFileIdentity(
                "tv",
                null,
                episode.Title ?? string.Empty,
                null,
                episode.Season,
                episode.Episode,
                false);
        }

        var movie = MovieFilenameParser.Parse(Path.GetFileNameWithoutExtension(fileName));
        return new MediaFileIdentity(
            "movie",
            null,
            movie.Title ?? string.Empty,
            movie.Year,
            null,
            null,
            false);
    }
}
