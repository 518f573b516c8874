/*
 * A media lookup uses the key from MediaIdentityKey.For(mediaType, tmdbId), and an empty key
 * counts as missing. A series lookup trims the id first. Null dictionaries and blank series ids
 * also return MinValue, which sorts before any real play time.
 */
namespace SolriRen;

/// <summary>
/// Looks up the last played date for media or series. A missing entry yields
/// DateTimeOffset.MinValue.
/// </summary>
internal static class LibraryLatestPolicy
{
    internal static DateTimeOffset GetLatestPlayedForMedia(
        IReadOnlyDictionary<string, DateTimeOffset>? latestPlayedByMedia,
        string mediaType,
        string? tmdbId)
    {
        if (latestPlayedByMedia == null) return DateTimeOffset.MinValue;
        var key = MediaIdentityKey.For(mediaType, tmdbId);
        if (key.Length == 0) return DateTimeOffset.MinValue;
        return latestPlayedByMedia.TryGetValue(key, out var playedAt) ? playedAt : DateTimeOffset.MinValue;
    }

    internal static DateTimeOffset GetLatestPlayedForSeries(
        IReadOnlyDictionary<string, DateTimeOffset>? latestPlayedBySeries,
        string seriesId)
    {
        if (latestPlayedBySeries == null || string.IsNullOrWhiteSpace(seriesId)) return DateTimeOffset.MinValue;
        return latestPlayedBySeries.TryGetValue(seriesId.Trim(), out var playedAt) ? playedAt : DateTimeOffset.MinValue;
    }
}
