/*
 * Reads the playback history database in read-only mode and returns either the latest play time
 * for each media identity or the most recent entry for each file. The SQL text constants hold the
 * queries. When the database file does not exist, each reader returns an empty result instead of
 * opening a connection. ReadLatestPlayedSeries builds on ReadLatestPlayedMedia. ReadRecent drops
 * entries whose visibility key is in the hidden set.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SolriRen;

internal static class WatchHistoryRepository
{
    /// <summary>
    /// Latest PLAY time per non-blank SeriesId, with the event type compared ignoring case.
    /// </summary>
    internal const string LatestPlayBySeriesSql = """
        SELECT SeriesId, MAX(EventTimeUTC) AS LastPlayedUtc
        FROM WatchHistory
        WHERE EventType = 'PLAY' COLLATE NOCASE
          AND SeriesId IS NOT NULL
          AND TRIM(SeriesId) <> ''
        GROUP BY SeriesId;
        """;

    /// <summary>
    /// Latest PLAY time per media type and positive TmdbId, where an empty or null type is grouped
    /// as tv.
    /// </summary>
    internal const string LatestPlayByMediaSql = """
        SELECT
            COALESCE(NULLIF(MediaType,''),'tv') AS MediaType,
            TmdbId,
            MAX(EventTimeUTC) AS LastPlayedUtc
        FROM WatchHistory
        WHERE EventType = 'PLAY' COLLATE NOCASE
          AND TmdbId IS NOT NULL
          AND TmdbId > 0
        GROUP BY COALESCE(NULLIF(MediaType,''),'tv'), TmdbId;
        """;

    internal const string ReadRecentSql = """
        WITH ranked AS (
            SELECT
                Id,
                FilePath,
                EventTimeUTC,
                PositionMs,
                DurationMs,
                COALESCE(NULLIF(MediaType,''),'tv') AS MediaType,
                TmdbId,
                MediaTitle,
                SeriesId,
                SeasonNumber,
                EpisodeNumber,
                ROW_NUMBER() OVER (
                    PARTITION BY FilePath
                    ORDER BY EventTimeUTC DESC, Id DESC
                ) AS RowRank
            FROM WatchHistory
            WHERE EventType <> 'DURATION' COLLATE NOCASE
        ),
        durations AS (
            SELECT FilePath, MAX(DurationMs) AS MaxDurationMs
            FROM WatchHistory
            WHERE DurationMs IS NOT NULL AND DurationMs > 0
            GROUP BY FilePath
        )
        SELECT
            ranked.FilePath,
            ranked.EventTimeUTC AS LastWatchedUtc,
            ranked.PositionMs,
            COALESCE(ranked.DurationMs, durations.MaxDurationMs) AS DurationMs,
            ranked.MediaType,
            ranked.TmdbId,
            ranked.MediaTitle,
            ranked.SeriesId,
            ranked.SeasonNumber,
            ranked.EpisodeNumber
        FROM ranked
        LEFT JOIN durations ON durations.FilePath = ranked.FilePath
        WHERE ranked.RowRank = 1
        ORDER BY ranked.EventTimeUTC DESC, ranked.Id DESC
        LIMIT @limit;
        """;

    public static IReadOnlyDictionary<string, DateTimeOffset> ReadLatestPlayedSeries()
    {
        Dictionary<string, DateTimeOffset> lastPlayed = new(StringComparer.InvariantCultureIgnoreCase);
        foreach (var (key, played) in ReadLatestPlayedMedia())
        {
            // Only keys beginning with tv: are kept, and that three-character prefix is cut off,
            // so the remainder becomes the series key.
            if (!key.StartsWith("tv:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            lastPlayed[key[3..]] = played;
        }

        return lastPlayed;
    }

    public static IReadOnlyDictionary<string, DateTimeOffset> ReadLatestPlayedMedia()
    {
        Dictionary<string, DateTimeOffset> lastPlayed = new(StringComparer.InvariantCultureIgnoreCase);
        if (!File.Exists(TalvelioPaths.WatchHistoryDbPath))
        {
            return lastPlayed;
        }

        SqliteConnectionStringBuilder connectionStringBuilder = new()
        {
            DataSource = TalvelioPaths.WatchHistoryDbPath,
            Mode = SqliteOpenMode.ReadOnly
        };

        using SqliteConnection connection = new(connectionStringBuilder.ToString());
        connection.Open();

        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = LatestPlayByMediaSql;

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Columns 1 and 2 are TmdbId and LastPlayedUtc; rows missing either are skipped.
            if (reader.IsDBNull(1) || reader.IsDBNull(2))
            {
                continue;
            }

            string media = reader.IsDBNull(0) ? "tv" : reader.GetString(0);
            // SQLite integers arrive as 64-bit values, so they are narrowed to int here.
            int id = Convert.ToInt32(reader.GetValue(1));
            if (id <= 0)
            {
                continue;
            }

            // Unlike ReadRecent, a row whose time cannot be parsed is dropped here rather than
            // kept with a fallback time.
            if (!DateTimeOffset.TryParse(
                    reader.GetString(2),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out DateTimeOffset playedUtc))
            {
                continue;
            }

            string key = MediaIdentityKey.For(media, id);
            if (key.Length > 0)
            {
                // The dictionary ignores case, so rows whose types differ only in case share one
                // key, and the row read last wins.
                lastPlayed[key] = playedUtc.ToUniversalTime();
            }
        }

        return lastPlayed;
    }


    public static IReadOnlyList<WatchHistoryEntry> ReadRecent(int limit = 500)
    {
        // Keeps the SQL limit between 1 and 5000, so 0 becomes 1 and 10000 becomes 5000.
        limit = Math.Clamp(limit, 1, 5000);
        List<WatchHistoryEntry> entries = [];
        if (!File.Exists(TalvelioPaths.WatchHistoryDbPath))
        {
            return entries;
        }

        SqliteConnectionStringBuilder connectionStringBuilder = new()
        {
            DataSource = TalvelioPaths.WatchHistoryDbPath,
            Mode = SqliteOpenMode.ReadOnly
        };

        using SqliteConnection connection = new(connectionStringBuilder.ToString());
        connection.Open();

        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = ReadRecentSql;
        command.Parameters.AddWithValue("@limit", limit);

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            string filePath = reader.GetString(0);
            // Missing or unparseable times become MinValue so the entry is still listed; a time
            // without an offset is UTC.
            if (!DateTimeOffset.TryParse(
                    reader.IsDBNull(1) ? null : reader.GetString(1),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out DateTimeOffset lastWatchedUtc))
            {
                lastWatchedUtc = DateTimeOffset.MinValue;
            }

            string? mediaTitle = reader.IsDBNull(6) ? null : reader.GetString(6);
            // Falls back to the file name without its extension, so /media/Show.S01E02.mkv shows
            // as Show.S01E02.
            string displayTitle = string.IsNullOrWhiteSpace(mediaTitle)
                ? Path.GetFileNameWithoutExtension(filePath)
                : mediaTitle!;

            // Reader indexes follow the ReadRecentSql column order. A null position becomes 0, and
            // a null media type becomes tv.
            entries.Add(new WatchHistoryEntry(
                filePath,
                displayTitle,
                lastWatchedUtc,
                reader.IsDBNull(2) ? 0L : Convert.ToInt64(reader.GetValue(2)),
                reader.IsDBNull(3) ? null : Convert.ToInt64(reader.GetValue(3)),
                reader.IsDBNull(4) ? "tv" : MediaIdentityKey.NormalizeType(reader.GetString(4)),
                reader.IsDBNull(5) ? null : Convert.ToInt32(reader.GetValue(5)),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : Convert.ToInt32(reader.GetValue(8)),
                reader.IsDBNull(9) ? null : Convert.ToInt32(reader.GetValue(9))));
        }

        // Hidden entries are filtered after the SQL LIMIT, so fewer than limit entries can come
        // back.
        IReadOnlySet<string> hidden = WatchHistoryVisibilityStore.ReadHiddenKeys();
        if (hidden.Count == 0)
        {
            return entries;
        }

        return entries
            .Where(entry => !hidden.Contains(WatchHistoryVisibilityStore.KeyFor(entry.MediaType, entry.TmdbId, entry.SeriesId, entry.DisplayTitle)))
            .ToList();
    }
}
