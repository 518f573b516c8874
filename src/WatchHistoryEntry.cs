using System;

namespace SolriRen;

/// <summary>
/// One resumable playback entry. Immutable — the store builds a fresh list on every
/// load so callers never share state.
/// </summary>
/// <param name="FilePath">Last played media (local path or URL).</param>
/// <param name="DisplayTitle">Series title when the file belongs to a series, otherwise the file name.</param>
/// <param name="LastWatchedUtc">When the user last watched this entry.</param>
/// <param name="PositionMs">Resume position in milliseconds.</param>
/// <param name="DurationMs">Total duration in milliseconds, 0 when unknown (no progress bar).</param>
/// <param name="MediaType">"tv" for series episodes (resume jumps to the newest episode of the series), otherwise a file.</param>
/// <param name="TmdbId">TMDB id of the movie or series, null when unknown.</param>
/// <param name="SeriesId">Stable series id (Jellyfin GUID or TMDB int).</param>
/// <param name="SeasonNumber">Season of the episode this entry was played on.</param>
/// <param name="EpisodeNumber">Episode number within <paramref name="SeasonNumber"/>.</param>
internal sealed record WatchHistoryEntry(
    string FilePath,
    string DisplayTitle,
    DateTimeOffset LastWatchedUtc,
    long PositionMs,
    long? DurationMs,
    string? MediaType,
    int? TmdbId,
    string? SeriesId,
    int? SeasonNumber,
    int? EpisodeNumber)
{
    /// <summary>
    /// Clamped so a position past the stored duration shows as full, e.g. 5400000 of 5000000 ms
    /// gives 1.0 rather than 1.08.
    /// </summary>
    public double Progress =>
        DurationMs is { } total && total > 0
            ? Math.Clamp((double)PositionMs / total, 0.0, 1.0)
            : 0.0;

    /// <summary>
    /// Stable media key for the watch-state badge, or null when the entry has no identity
    /// (local file without a TMDB match).
    /// </summary>
    public string? MediaKey => MediaIdentityKey.For(MediaType, TmdbId);
}
