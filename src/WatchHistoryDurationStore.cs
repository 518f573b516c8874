/*
 * Records a media file's runtime in the WatchHistory SQLite table, keyed by file path. The path is
 * first resolved to an identity that supplies type, title, external id, series and episode
 * numbers. Rows already stored for the path are updated in place, and a new 'DURATION' row is
 * inserted only when none match.
 */
using Microsoft.Data.Sqlite;

namespace SolriRen;

/// <summary>
/// Persists media runtime into <c>WatchHistory.DurationMs</c>.
/// </summary>
internal static class WatchHistoryDurationStore
{
    internal static void Remember(string filePath, long durationMs)
    {
        // A blank path or a duration of zero or less returns before any lookup or database work.
        if (string.IsNullOrWhiteSpace(filePath) || durationMs <= 0)
            return;

        // Any exception from resolving, opening or writing is caught and discarded, so callers
        // never see a failure.
        try
        {
            MediaFileIdentity identity = MediaFileIdentityResolver.Resolve(filePath);
            string mediaType = MediaIdentityKey.NormalizeType(identity.MediaType);
            string? seriesId = identity.CanonicalId;

            var builder = new SqliteConnectionStringBuilder { DataSource = TalvelioPaths.WatchHistoryDbPath };
            using var conn = new SqliteConnection(builder.ToString());
            conn.Open();

            using (var update = conn.CreateCommand())
            {
                // Every row with this path is touched. DurationMs only grows: a stored 1200000
                // stays when 900000 arrives. MediaType is replaced only when the identity came
                // from cache or the stored value is blank. TmdbId and MediaTitle only fill empty
                // slots.
                update.CommandText = @"UPDATE WatchHistory
   SET DurationMs = CASE
           WHEN DurationMs IS NULL OR DurationMs < @duration
           THEN @duration ELSE DurationMs END,
       MediaType = CASE
           WHEN @trustedType = 1 OR MediaType IS NULL OR TRIM(MediaType) = ''
           THEN @mediaType ELSE MediaType END,
       TmdbId = COALESCE(TmdbId, @tmdbId),
       MediaTitle = CASE
           WHEN (MediaTitle IS NULL OR TRIM(MediaTitle) = '') AND @mediaTitle <> ''
           THEN @mediaTitle ELSE MediaTitle END
 WHERE FilePath = @path;";
                update.Parameters.AddWithValue("@duration", durationMs);
                update.Parameters.AddWithValue("@trustedType", identity.MediaTypeFromCache ? 1 : 0);
                update.Parameters.AddWithValue("@mediaType", mediaType);
                update.Parameters.AddWithValue("@tmdbId", identity.TmdbId ?? (object)DBNull.Value);
                update.Parameters.AddWithValue("@mediaTitle", identity.Title ?? string.Empty);
                update.Parameters.AddWithValue("@path", filePath);
                // If one or more rows matched, the path is already recorded and the insert is
                // skipped.
                if (update.ExecuteNonQuery() > 0)
                    return;
            }

            using (var insert = conn.CreateCommand())
            {
                // New rows start at position 0 with no EpisodeId, and SeriesId takes the
                // identity's CanonicalId.
                insert.CommandText = @"INSERT INTO WatchHistory(
    FilePath, EventType, EventTimeUTC, PositionMs, DurationMs,
    EpisodeId, SeriesId, SeasonNumber, EpisodeNumber,
    MediaType, TmdbId, MediaTitle)
VALUES(
    @path, 'DURATION', @utc, 0, @duration,
    NULL, @seriesId, @season, @episode,
    @mediaType, @tmdbId, @mediaTitle);";
                insert.Parameters.AddWithValue("@path", filePath);
                // The "o" format stores the UTC time as ISO 8601 text.
                insert.Parameters.AddWithValue("@utc", DateTime.UtcNow.ToString("o"));
                insert.Parameters.AddWithValue("@duration", durationMs);
                insert.Parameters.AddWithValue("@seriesId", seriesId ?? (object)DBNull.Value);
                insert.Parameters.AddWithValue("@season", identity.Season ?? (object)DBNull.Value);
                insert.Parameters.AddWithValue("@episode", identity.Episode ?? (object)DBNull.Value);
                insert.Parameters.AddWithValue("@mediaType", mediaType);
                insert.Parameters.AddWithValue("@tmdbId", identity.TmdbId ?? (object)DBNull.Value);
                insert.Parameters.AddWithValue("@mediaTitle", identity.Title ?? string.Empty);
                insert.ExecuteNonQuery();
            }
        }
        catch
        {
        }
    }
}
