/*
 * Records that carry watch history rows and per-kind counts to the views, with progress derived
 * from position and duration.
 */
namespace SolriRen;

internal sealed record WatchHistoryViewRow(
    string Key,
    string MediaType,
    string DisplayTitle,
    string Detail,
    DateTimeOffset LastWatchedUtc,
    long PositionMs,
    long? DurationMs,
    string FilePath,
    int? TmdbId,
    string SeriesId,
    int? SeasonNumber,
    int? EpisodeNumber,
    int ItemCount,
    string SearchText,
    bool IsSeriesAggregate)
{
    /// <summary>
    /// For example, 30000 of 60000 ms gives 0.5. A position past the duration clamps to 1, and a
    /// null or zero duration gives 0.
    /// </summary>
    public double Progress => DurationMs is > 0
        ? Math.Clamp(PositionMs / (double)DurationMs.Value, 0d, 1d)
        : 0d;
}

internal sealed record WatchHistoryViewCounts(int Movies, int Series, int Episodes);
