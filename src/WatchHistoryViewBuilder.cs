/*
 * Turns raw watch-history entries into display rows for a chosen view. Movie entries are grouped
 * by identity or file path, and series entries by identity, series id or title. The episode view
 * gives one row per non-movie entry, and any other mode lists movie rows followed by series rows.
 * The rows are then filtered so that every query term appears in their combined search text, and
 * sorted by title or by recency. Count runs the same builders without filtering, so its numbers
 * equal the unfiltered row counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolriRen;

internal static class WatchHistoryViewBuilder
{
    public static IReadOnlyList<WatchHistoryViewRow> Build(
        IEnumerable<WatchHistoryEntry> source,
        WatchHistoryViewMode mode,
        string query,
        WatchHistorySortMode sortMode)
    {
        // A null source counts as empty; the list is a single snapshot that every builder and
        // grouping pass enumerates.
        List<WatchHistoryEntry> entries = (source ?? Array.Empty<WatchHistoryEntry>()).ToList();
        // Any mode value not listed combines movie and series rows, so individual episodes appear
        // only in the episode mode.
        IEnumerable<WatchHistoryViewRow> rows = mode switch
        {
            WatchHistoryViewMode.Movies => BuildMovies(entries),
            WatchHistoryViewMode.Series => BuildSeries(entries),
            WatchHistoryViewMode.Episodes => BuildEpisodes(entries),
            _ => BuildMovies(entries).Concat(BuildSeries(entries))
        };

        // An empty or whitespace-only query gives no terms, which means no filtering at all.
        string[] queryTerms = SplitQueryTerms(query);
        if (queryTerms.Length > 0)
            rows = rows.Where(row => MatchesAllTerms(row.SearchText, queryTerms));

        // Title sort breaks ties by newest first, and any other sort mode means newest first with
        // ties broken by title.
        rows = sortMode == WatchHistorySortMode.TitleAscending
            ? rows.OrderBy(row => row.DisplayTitle, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(row => row.LastWatchedUtc)
            : rows.OrderByDescending(row => row.LastWatchedUtc)
                .ThenBy(row => row.DisplayTitle, StringComparer.OrdinalIgnoreCase);

        // Materialised so that the grouping, filtering and sorting run once, not on each later
        // enumeration.
        return rows.ToList();
    }

    public static IReadOnlyList<WatchHistoryViewRow> Build(
        IEnumerable<WatchHistoryEntry> source,
        WatchHistoryViewMode mode,
        string query,
        bool sortAscending)
    {
        return Build(
            source,
            mode,
            query,
            sortAscending
                ? WatchHistorySortMode.TitleAscending
                : WatchHistorySortMode.DateDescending);
    }

    /// <summary>
    /// Series counts are groups, while episode counts are every non-movie entry, including
    /// rewatches of the same file.
    /// </summary>
    public static WatchHistoryViewCounts Count(IEnumerable<WatchHistoryEntry> source)
    {
        List<WatchHistoryEntry> entries = (source ?? Array.Empty<WatchHistoryEntry>()).ToList();
        return new WatchHistoryViewCounts(
            BuildMovies(entries).Count(),
            BuildSeries(entries).Count(),
            BuildEpisodes(entries).Count());
    }

    internal static string[] SplitQueryTerms(string? query)
    {
        // A null separator splits on any whitespace, and empty pieces are dropped: "  dark  s01 "
        // gives ["dark", "s01"].
        return (query ?? string.Empty)
            .Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Every term must appear, ignoring case, though empty terms are skipped; a null or empty term
    /// list matches anything. Example: text "Dark S01E02 tv" matches terms "dark" and "s01".
    /// </summary>
    internal static bool MatchesAllTerms(string? searchText, IEnumerable<string>? terms)
    {
        string text = searchText ?? string.Empty;
        foreach (string term in terms ?? Array.Empty<string>())
        {
            if (term.Length > 0 && !text.Contains(term, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    private static IEnumerable<WatchHistoryViewRow> BuildMovies(
        IReadOnlyList<WatchHistoryEntry> entries)
    {
        // Grouping keys are compared case-insensitively; the row shows the latest entry, and its
        // count includes repeat watches.
        return entries
            .Where(IsMovie)
            .GroupBy(MovieKey, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                WatchHistoryEntry latest = Latest(group);
                return FromEntry(
                    latest,
                    group.Key,
                    "Movie",
                    group.Count(),
                    BuildSearchText(group),
                    false);
            });
    }

    private static IEnumerable<WatchHistoryViewRow> BuildSeries(
        IReadOnlyList<WatchHistoryEntry> entries)
    {
        return entries
            .Where(entry => !IsMovie(entry))
            .GroupBy(SeriesKey, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                WatchHistoryEntry latest = Latest(group);
                // Counts distinct non-blank file paths, ignoring case, so rewatching one file
                // counts once. Three entries with two shared paths give "2 episodes · latest
                // S01E03".
                int episodeCount = group
                    .Select(entry => entry.FilePath)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();
                string latestLabel = EpisodeLabel(latest);
                string detail = episodeCount == 1
                    ? "1 episode"
                    : $"{episodeCount} episodes";
                if (latestLabel.Length > 0)
                    detail += $" · latest {latestLabel}";

                return FromEntry(latest, group.Key, detail, episodeCount, BuildSearchText(group), true);
            });
    }

    private static IEnumerable<WatchHistoryViewRow> BuildEpisodes(
        IReadOnlyList<WatchHistoryEntry> entries)
    {
        // Entries are not deduplicated here; entries with the same path get the same "episode:"
        // key.
        return entries
            .Where(entry => !IsMovie(entry))
            .Select(entry =>
            {
                string label = EpisodeLabel(entry);
                return FromEntry(
                    entry,
                    "episode:" + Normalize(entry.FilePath),
                    label.Length > 0 ? label : "Episode",
                    1,
                    BuildSearchText([entry]),
                    false);
            });
    }

    private static WatchHistoryViewRow FromEntry(
        WatchHistoryEntry entry,
        string key,
        string detail,
        int itemCount,
        string searchText,
        bool isSeriesAggregate)
    {
        // Every field comes from the chosen entry; only the media type is normalised.
        return new WatchHistoryViewRow(
            key,
            MediaIdentityKey.NormalizeType(entry.MediaType),
            entry.DisplayTitle,
            detail,
            entry.LastWatchedUtc,
            entry.PositionMs,
            entry.DurationMs,
            entry.FilePath,
            entry.TmdbId,
            entry.SeriesId,
            entry.SeasonNumber,
            entry.EpisodeNumber,
            itemCount,
            searchText,
            isSeriesAggregate);
    }

    /// <summary>
    /// Newest watch wins, and ties go to the entry that is further along; groups are never empty,
    /// so First cannot fail here.
    /// </summary>
    private static WatchHistoryEntry Latest(IEnumerable<WatchHistoryEntry> entries)
    {
        return entries
            .OrderByDescending(entry => entry.LastWatchedUtc)
            .ThenByDescending(entry => entry.PositionMs)
            .First();
    }

    /// <summary>
    /// Any type that does not normalise to "movie", including unknown ones, is treated as series
    /// material.
    /// </summary>
    private static bool IsMovie(WatchHistoryEntry entry) =>
        string.Equals(
            MediaIdentityKey.NormalizeType(entry.MediaType),
            "movie",
            StringComparison.OrdinalIgnoreCase);

    private static string MovieKey(WatchHistoryEntry entry)
    {
        string identity = MediaIdentityKey.For(entry.MediaType, entry.TmdbId);
        // Without an identity key, movies fall back to their trimmed, lower-cased file path.
        return identity.Length > 0 ? identity : "movie-path:" + Normalize(entry.FilePath);
    }

    /// <summary>
    /// Fallback order: identity key, then "tv-series:" plus the series id, then "tv-title:" plus
    /// the display title.
    /// </summary>
    private static string SeriesKey(WatchHistoryEntry entry)
    {
        string identity = MediaIdentityKey.For(entry.MediaType, entry.TmdbId);
        if (identity.Length > 0)
            return identity;

        if (!string.IsNullOrWhiteSpace(entry.SeriesId))
            return "tv-series:" + Normalize(entry.SeriesId);

        return "tv-title:" + Normalize(entry.DisplayTitle);
    }

    /// <summary>
    /// Season 1, episode 3 gives "S01E03", and episode 12 alone gives "E12"; a season without an
    /// episode gives an empty label.
    /// </summary>
    private static string EpisodeLabel(WatchHistoryEntry entry)
    {
        if (entry.SeasonNumber is not null && entry.EpisodeNumber is not null)
            return $"S{entry.SeasonNumber.Value:00}E{entry.EpisodeNumber.Value:00}";
        if (entry.EpisodeNumber is not null)
            return $"E{entry.EpisodeNumber.Value:00}";
        return string.Empty;
    }

    /// <summary>
    /// Joins each entry's fields with spaces, so a term can match any field; for groups, every
    /// entry's fields are included.
    /// </summary>
    private static string BuildSearchText(IEnumerable<WatchHistoryEntry> entries)
    {
        return string.Join(
            " ",
            entries.SelectMany(entry => new[]
            {
                entry.DisplayTitle,
                entry.FilePath,
                entry.SeriesId ?? string.Empty,
                entry.TmdbId?.ToString() ?? string.Empty,
                EpisodeLabel(entry),
                MediaIdentityKey.NormalizeType(entry.MediaType)
            }));
    }

    private static string Normalize(string? value) =>
        (value ?? string.Empty).Trim().ToLowerInvariant();
}
