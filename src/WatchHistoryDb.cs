/*
 * Records playback events for media files in a local SQLite database and answers progress
 * questions from them. Writes pass through InsertEvent, UpsertDurationSmart and
 * MarkEpisodeAsWatched, which first settle the file's identity. The library cache supplies the
 * media type, TmdbId and title. For TV files, a read-only series database is searched by the
 * SxxEyy numbers in the file name, and the candidates are scored against the path. When that
 * fails, SHA-1 hashes of the path and the parent folder stand in as ids. Reads combine rows by
 * path, episode id or TmdbId plus season and episode, so one title's events count together even
 * when they were stored under different paths. InitializeDatabase has to run first so that the
 * tables and columns exist; the other public methods open short-lived connections and swallow
 * failures.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SolriRen
{
    /// <summary>
    /// The watch history database. Behind the scenes it also:
    ///  - looks up the EpisodeID in series_data.sqlite
    ///  - fills in missing IDs in earlier rows as well
    ///  - with no match, generates fallback IDs (path hash / series folder name hash)
    /// </summary>
    public static class WatchHistoryDb
    {
        /// <summary>
        /// Fixed once, at type initialization. The connection string and the legacy migration both
        /// target this path.
        /// </summary>
        private static readonly string DbFilePath = TalvelioPaths.WatchHistoryDbPath;
        /// <summary>
        /// Read only by MigrateLegacyDatabase, which copies this file next to the executable into
        /// DbFilePath.
        /// </summary>
        private static readonly string LegacyDbFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "watchhistory.sqlite");

        /// <summary>
        /// Uses the default open mode, so opening a connection creates the database file when it is
        /// missing.
        /// </summary>
        private static readonly string ConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DbFilePath
        }.ToString();

        // series database (read-only, used for matching)
        private static readonly string SeriesDataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elemek", "series_data.sqlite");

        /// <summary>
        /// Read-only mode means a missing file fails to open instead of being created. Callers
        /// check File.Exists first and treat any failure as "no match".
        /// </summary>
        private static readonly string SeriesConnString = new SqliteConnectionStringBuilder
        {
            DataSource = SeriesDataPath,
            Mode = SqliteOpenMode.ReadOnly
        }.ToString();

        /// <summary>
        /// WAL mode + indexes + DurationMs column + classified title metadata + hidden lists.
        /// </summary>
        public static void InitializeDatabase(bool migrateLegacy = true)
        {
            // The data directories must exist before the migration copies into them and before
            // SQLite creates the file there.
            TalvelioPaths.EnsureDirs();

            // This must run before the connection below opens. Opening creates an empty file at
            // DbFilePath, and MigrateLegacyDatabase skips whenever that file already exists.
            if (migrateLegacy)
            {
                MigrateLegacyDatabase();
            }

            using (var conn = new SqliteConnection(ConnectionString))
            {
                conn.Open();

                // WAL mode
                try
                {
                    // WAL journaling is stored in the database file itself, so it persists across
                    // connections. A failure is ignored and the database keeps working in its
                    // current journal mode.
                    using var walCmd = new SqliteCommand("PRAGMA journal_mode=WAL;", conn);
                    walCmd.ExecuteNonQuery();
                }
                catch { }

                // CREATE TABLE IF NOT EXISTS leaves an existing table untouched. Columns added to
                // this definition reach older files only through the ALTER steps further down.
                using var cmd = new SqliteCommand(
                    "CREATE TABLE IF NOT EXISTS WatchHistory(" +
                    "                    Id             INTEGER PRIMARY KEY AUTOINCREMENT," +
                    "                    FilePath       TEXT    NOT NULL," +
                    "                    EventType      TEXT    NOT NULL," +
                    "                    EventTimeUTC   TEXT    NOT NULL," +
                    "                    PositionMs     INTEGER NOT NULL," +
                    "                    DurationMs     INTEGER," +
                    "                    EpisodeId      TEXT," +
                    "                    SeriesId       TEXT," +
                    "                    SeasonNumber   INTEGER," +
                    "                    EpisodeNumber  INTEGER," +
                    "                    MediaType      TEXT    NOT NULL DEFAULT 'tv'," +
                    "                    TmdbId         INTEGER," +
                    "                    MediaTitle     TEXT" +
                    "                );",
                    conn);
                cmd.ExecuteNonQuery();

                // One row per hidden title, keyed by MediaKey. ClearWatchHistory empties it along
                // with the history.
                using (var hiddenCmd = conn.CreateCommand())
                {
                    hiddenCmd.CommandText =
@"CREATE TABLE IF NOT EXISTS WatchHistoryHiddenTitles(
    MediaKey TEXT PRIMARY KEY,
    HiddenAtUtc TEXT NOT NULL
);";
                    hiddenCmd.ExecuteNonQuery();
                }

                // Same check-then-alter pattern that AddColumnIfMissing wraps. It is idempotent,
                // so it can run at every start.
                if (!ColumnExists(conn, "WatchHistory", "DurationMs"))
                {
                    using var alter = new SqliteCommand("ALTER TABLE WatchHistory ADD COLUMN DurationMs INTEGER;", conn);
                    alter.ExecuteNonQuery();
                }

                // The movie/series classification is final and kept on the SQLite side. The UI only reads it.
                AddColumnIfMissing(conn, "WatchHistory", "MediaType", "TEXT NOT NULL DEFAULT 'tv'");
                // SQLite requires a default when adding a NOT NULL column, which MediaType has.
                // Existing rows therefore receive 'tv' when the column is added.
                AddColumnIfMissing(conn, "WatchHistory", "TmdbId", "INTEGER");
                AddColumnIfMissing(conn, "WatchHistory", "MediaTitle", "TEXT");

                // Backfills rows written before these columns existed, and only touches rows still
                // NULL or blank, so repeated runs change nothing new. Example: SeriesId '1399'
                // gets TmdbId 1399. A hex hash containing any letter matches GLOB '*[^0-9]*' and
                // is skipped, and '0' fails the > 0 test.
                using (var upgradeCmd = conn.CreateCommand())
                {
                    upgradeCmd.CommandText =
@"UPDATE WatchHistory
   SET MediaType='tv'
 WHERE MediaType IS NULL OR TRIM(MediaType)='';

UPDATE WatchHistory
   SET TmdbId=CAST(SeriesId AS INTEGER)
 WHERE TmdbId IS NULL
   AND SeriesId IS NOT NULL
   AND TRIM(SeriesId) <> ''
   AND SeriesId NOT GLOB '*[^0-9]*'
   AND CAST(SeriesId AS INTEGER) > 0;";
                    upgradeCmd.ExecuteNonQuery();
                }

                // Covers lookups that filter on MediaType and TmdbId, such as the movie branch of
                // the smart queries, with event time as the trailing key.
                using var indexCmd = conn.CreateCommand();
                indexCmd.CommandText =
@"CREATE INDEX IF NOT EXISTS idx_watch_media_identity
ON WatchHistory(MediaType,TmdbId,EventTimeUTC);";
                indexCmd.ExecuteNonQuery();
            }
        }

        private static void MigrateLegacyDatabase()
        {
            // Copies at most once. Nothing happens once the new file exists or when there is no
            // legacy file. The legacy file stays in place, and copy errors propagate to
            // InitializeDatabase's caller.
            if (File.Exists(DbFilePath) || !File.Exists(LegacyDbFilePath))
            {
                return;
            }

            File.Copy(LegacyDbFilePath, DbFilePath, overwrite: false);
            // The -wal and -shm sidecars must sit beside the main file under the same base name.
            // Otherwise, committed pages still held in the legacy WAL would be missing from the
            // copy.
            foreach (var sidecar in new[] { "-wal", "-shm" })
            {
                var source = LegacyDbFilePath + sidecar;
                if (File.Exists(source))
                {
                    File.Copy(source, DbFilePath + sidecar, overwrite: false);
                }
            }
        }

        private static bool ColumnExists(SqliteConnection conn, string table, string col)
        {
            using var cmd = new SqliteCommand($"PRAGMA table_info({table});", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var name = reader.IsDBNull(1) ? null : reader.GetString(1);
                // Case-insensitive, matching SQLite's case-insensitive identifiers, so
                // "durationms" would also count as present.
                if (string.Equals(name, col, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        private static void AddColumnIfMissing(
            SqliteConnection conn,
            string table,
            string column,
            string definition)
        {
            // Makes the call idempotent. An existing column is never altered, even when its
            // definition differs from the one given.
            if (ColumnExists(conn, table, column)) return;

            using var cmd = conn.CreateCommand();
            // The column name and definition are concatenated as raw SQL, for example "MediaType
            // TEXT NOT NULL DEFAULT 'tv'".
            cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes every row of the WatchHistory table and the hidden titles, resets the ID counter,
        /// and runs VACUUM.
        /// </summary>
        public static void ClearWatchHistory()
        {
            // Any failure ends the method silently. The steps run in order, so a failure after the
            // DELETE can leave rows gone but the file not compacted.
            try
            {
                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                // 1) Delete the table rows
                using (var cmdDeleteRows = new SqliteCommand("DELETE FROM WatchHistory;", conn))
                {
                    cmdDeleteRows.ExecuteNonQuery();
                }

                // sqlite_sequence holds the AUTOINCREMENT counter. Removing the table's entry
                // makes the next inserted Id start again from 1 instead of continuing from the old
                // maximum.
                using (var cmdDeleteSeq = new SqliteCommand(
                    "DELETE FROM sqlite_sequence WHERE name='WatchHistory';",
                    conn))
                {
                    cmdDeleteSeq.ExecuteNonQuery();
                }

                using (var cmdClearHidden = new SqliteCommand("DELETE FROM WatchHistoryHiddenTitles;", conn))
                {
                    // Has its own try, so a missing hidden-titles table does not skip the VACUUM.
                    try { cmdClearHidden.ExecuteNonQuery(); } catch { }
                }

                // 2) Physical compaction
                using (var vacuumCmd = new SqliteCommand("VACUUM;", conn))
                {
                    // VACUUM rewrites the file to release the pages freed by the deletes. It
                    // cannot run inside a transaction, and none is open here.
                    vacuumCmd.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                // swallowed silently – the UI must not stop because of it
            }
        }

        /// <summary>
        /// Inserts an event and, where it can, fills in the EpisodeId/SeriesId/SS/EE fields.
        /// The parameters are unchanged, so existing calls keep working.
        /// </summary>
        public static void InsertEvent(
            string filePath,
            string eventType,      // "PLAY", "PAUSE", "STOP", "END", "DURATION", "MANUAL_WATCHED"
            long positionMs,
            long? durationMs = null,
            string? episodeId = null,
            string? seriesId = null,
            int? seasonNumber = null,
            int? episodeNumber = null,
            string? mediaType = null,
            int? tmdbId = null,
            string? mediaTitle = null)
        {
            // Every failure, from the cache, the series lookup or the insert itself, is swallowed.
            // The caller cannot tell whether a row was written.
            try
            {
                // Anything other than "movie" (case-insensitive), including null, becomes "tv".
                var resolvedMediaType = NormalizeMediaType(mediaType);
                // Marks coming from the menu also look up the library cache, so that the
                // media type, TMDB id and title match the other call paths.
                if (LibraryCache.TryGetMediaIdentity(
                        filePath,
                        out var cachedMediaType,
                        out var cachedTmdbId,
                        out var cachedMediaTitle,
                        out _))
                {
                    // Explicit caller values win. The cache only fills a parameter the caller left
                    // empty, so a caller's mediaType overrides a cached one.
                    if (string.IsNullOrWhiteSpace(mediaType))
                    {
                        resolvedMediaType = cachedMediaType;
                    }

                    // Stays null when neither the caller nor the cache has an id. The branches
                    // below may still recover one from SeriesId.
                    if (!tmdbId.HasValue)
                    {
                        tmdbId = cachedTmdbId;
                    }

                    if (string.IsNullOrWhiteSpace(mediaTitle))
                    {
                        mediaTitle = cachedMediaTitle;
                    }
                }

                // A case-sensitive comparison against the already resolved type. Only "movie"
                // takes this branch; everything else is treated as TV.
                if (resolvedMediaType == "movie")
                {
                    // For a movie, series numbering is never trusted. For an occasional legacy
                    // event, a positive TMDB id can still be recovered from SeriesId.
                    episodeId = null;
                    // Episode and season numbers are dropped for movies, so a movie row never
                    // matches the season/episode clauses of the smart queries.
                    seasonNumber = null;
                    episodeNumber = null;
                    // Example: SeriesId "603" with no TmdbId gives TmdbId 603. A non-numeric, zero
                    // or negative SeriesId leaves TmdbId null.
                    if (!tmdbId.HasValue && int.TryParse(seriesId, out var legacyTmdbId) && legacyTmdbId > 0)
                    {
                        tmdbId = legacyTmdbId;
                    }

                    // With a TmdbId, SeriesId becomes its decimal text. Without one, SeriesId
                    // stays as the caller passed it.
                    if (tmdbId.HasValue) seriesId = tmdbId.Value.ToString();
                }
                else
                {
                    // 1) smart fill: from series_data.sqlite (if found)
                    FillIdsFromSeriesDb(filePath, ref episodeId, ref seriesId, ref seasonNumber, ref episodeNumber);

                    // 2) fallback: derived from the path/series name + the SxxEyy pattern
                    DeriveFallbackIds(filePath, ref episodeId, ref seriesId, ref seasonNumber, ref episodeNumber);

                    // Runs after the series lookup and hash fallback. A numeric SeriesId from the
                    // series database becomes the TmdbId, while a 40-character hex fallback hash
                    // never parses as an int.
                    if (!tmdbId.HasValue && int.TryParse(seriesId, out var tvTmdbId) && tvTmdbId > 0)
                    {
                        tmdbId = tvTmdbId;
                    }
                }
                // Replaces only null. Example: "Show.S01E02.mkv" becomes "Show.S01E02"; an empty
                // string from the caller is kept.
                mediaTitle ??= Path.GetFileNameWithoutExtension(filePath);

                // The hidden state is cleared only when playback actually starts.
                // Record changes (MANUAL/DURATION/END/STOP) also pass through here, and they
                // would otherwise bring the same library item back.
                if (string.Equals(eventType, "PLAY", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Failures are ignored, so a problem with the hidden list never stops the
                        // event from being recorded.
                        WatchHistoryVisibilityStore.Unhide(resolvedMediaType, tmdbId, seriesId, mediaTitle);
                    }
                    catch
                    {
                    }
                }

                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                // If earlier rows for this path carry a "legacy" id hash, try to update them to the normal id.
                if (resolvedMediaType == "tv")
                {
                    // Runs before the insert and only for TV. After the fallback, episodeId is
                    // never null here; when it equals the path hash, the repair returns without
                    // writing.
                    TryRepairLegacyRowsForFilePath(conn, filePath, episodeId, seriesId, seasonNumber, episodeNumber);
                }

                // The column list names every column except Id, which AUTOINCREMENT assigns.
                var cmd = new SqliteCommand(
                    "INSERT INTO WatchHistory\r\n                        (FilePath, EventType, EventTimeUTC, PositionMs, DurationMs,\r\n                         EpisodeId, SeriesId, SeasonNumber, EpisodeNumber,\r\n                         MediaType, TmdbId, MediaTitle)\r\n                    VALUES\r\n                        (@fp, @et, @utc, @pos, @dur, @eid, @sid, @sn, @en,\r\n                         @mediaType, @tmdbId, @mediaTitle);", conn);

                using (cmd)
                {
                    cmd.Parameters.AddWithValue("@fp", filePath);
                    cmd.Parameters.AddWithValue("@et", eventType); // PLAY, PAUSE, STOP, END, DURATION, MANUAL_WATCHED
                    // The round-trip "o" format of a UTC time has fixed width and ends in Z. Text
                    // comparison of EventTimeUTC therefore follows time order.
                    cmd.Parameters.AddWithValue("@utc", DateTime.UtcNow.ToString("o"));
                    cmd.Parameters.AddWithValue("@pos", positionMs);
                    // Null values are bound as DBNull so the columns store SQL NULL.
                    cmd.Parameters.AddWithValue("@dur", (object?)durationMs ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@eid", (object?)episodeId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@sid", (object?)seriesId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@sn", (object?)seasonNumber ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@en", (object?)episodeNumber ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@mediaType", (object?)resolvedMediaType ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@tmdbId", (object?)tmdbId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@mediaTitle", (object?)mediaTitle ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                // swallowed on purpose, in the background
            }
        }

        /// <summary>
        /// Smart DURATION event:
        /// - matches rows by EpisodeId, or else by FilePath
        /// - updates only rows whose DurationMs is NULL or smaller.
        /// - when no row was updated, inserts a minimal row.
        /// </summary>
        public static void UpsertDurationSmart(
            string filePath,
            long durationMs)
        {
            // Without a path there is nothing to match or insert.
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            // Zero or negative lengths are ignored, so they never overwrite a known duration or
            // create a row.
            if (durationMs <= 0)
                return;

            try
            {
                // 1) Prepare the IDs
                string? episodeId = null;
                // All four ids start empty, so the series lookup and then the hash fallback decide
                // them. After the fallback episodeId is never null, so the UPDATE also matches by
                // EpisodeId. No media type is consulted here, so movie files take the same TV
                // path.
                string? seriesId = null;
                int? seasonNumber = null;
                int? episodeNumber = null;

                // smart fill from series_data.sqlite (if present)
                FillIdsFromSeriesDb(filePath, ref episodeId, ref seriesId, ref seasonNumber, ref episodeNumber);

                // fallback derivation
                DeriveFallbackIds(filePath, ref episodeId, ref seriesId, ref seasonNumber, ref episodeNumber);

                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                // Also try to relink the "legacy" id-hash rows, if there are any.
                TryRepairLegacyRowsForFilePath(conn, filePath, episodeId, seriesId, seasonNumber, episodeNumber);

                // 2) Update when a row for this FilePath / EpisodeId already exists
                //       → smart: only overwrites when larger or when DurationMs is NULL
                var cmdUpdate = new SqliteCommand(@"
UPDATE WatchHistory
   SET DurationMs = @dur
 WHERE ((@eid IS NOT NULL AND EpisodeId = @eid) OR FilePath = @fp)
   AND (DurationMs IS NULL OR DurationMs < @dur);", conn);

                using (cmdUpdate)
                {
                    // Sets DurationMs on every matching row of every event type, not on a single
                    // row.
                    cmdUpdate.Parameters.AddWithValue("@dur", durationMs);
                    cmdUpdate.Parameters.AddWithValue("@eid", (object?)episodeId ?? DBNull.Value);
                    cmdUpdate.Parameters.AddWithValue("@fp", filePath);

                    // Counts only rows actually changed. If every matching row already holds an
                    // equal or larger duration, the count is 0 and a DURATION row is still
                    // inserted. Example: a stored 1,300,000 against a new 1,200,000 updates
                    // nothing.
                    int rows = cmdUpdate.ExecuteNonQuery();

                    // 3) If no row was affected, insert a minimal DURATION event
                    if (rows <= 0)
                    {
                        // Minimal row with PositionMs 0, so it never raises MAX(PositionMs).
                        // MediaType takes the column default 'tv', and TmdbId and MediaTitle stay
                        // NULL.
                        var cmdInsert = new SqliteCommand(@"INSERT INTO WatchHistory
                        (FilePath, EventType, EventTimeUTC, PositionMs, DurationMs,
                         EpisodeId, SeriesId, SeasonNumber, EpisodeNumber)
                    VALUES
                        (@fp, 'DURATION', @utc, 0, @dur, @eid, @sid, @sn, @en);", conn);

                        using (cmdInsert)
                        {
                            cmdInsert.Parameters.AddWithValue("@fp", filePath);
                            // Same round-trip UTC text format as InsertEvent, so these rows sort
                            // among the other events.
                            cmdInsert.Parameters.AddWithValue("@utc", DateTime.UtcNow.ToString("o"));
                            cmdInsert.Parameters.AddWithValue("@dur", durationMs);
                            cmdInsert.Parameters.AddWithValue("@eid", (object?)episodeId ?? DBNull.Value);
                            cmdInsert.Parameters.AddWithValue("@sid", (object?)seriesId ?? DBNull.Value);
                            cmdInsert.Parameters.AddWithValue("@sn", (object?)seasonNumber ?? DBNull.Value);
                            cmdInsert.Parameters.AddWithValue("@en", (object?)episodeNumber ?? DBNull.Value);
                            cmdInsert.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch
            {
                // swallowed silently – it must not disturb the runtime
            }
        }

        /// <summary>
        /// Simulated playback: inserts a manual "MANUAL_WATCHED" event.
        /// Without a known DurationMs, the largest known position is used, or 1 ms as a last resort.
        /// </summary>
        public static void MarkEpisodeAsWatched(
            string filePath,
            string? episodeId = null,
            string? seriesId = null,
            int? seasonNumber = null,
            int? episodeNumber = null)
        {
            try
            {
                // A manual mark needs a path, because InsertEvent keys rows by FilePath.
                if (string.IsNullOrWhiteSpace(filePath))
                    return;

                // Tries sources in order until one is positive: smart duration for the path, then
                // duration by episode id, then the largest position, then 1. Example: no stored
                // duration but a stored position of 2,400,000 gives 2,400,000.
                long dur = 0;
                try
                {
                    dur = GetMaxDurationMsSmart(filePath);
                }
                catch
                {
                    dur = 0;
                }

                try
                {
                    // Consulted only when the caller supplied an episode id and the path-based
                    // lookup found nothing.
                    if (dur <= 0 && !string.IsNullOrWhiteSpace(episodeId))
                    {
                        dur = GetMaxDurationMsByEpisodeId(episodeId);
                    }
                }
                catch
                {
                }

                // If there is no duration yet, use the largest known position
                if (dur <= 0)
                {
                    try
                    {
                        long pos = GetMaxPositionMsSmart(filePath);
                        // A position stands in for the length, so the inserted row still reaches
                        // the furthest point already watched.
                        if (pos > 0) dur = pos;
                    }
                    catch
                    {
                    }
                }

                // Even a value of 1 yields position equal to duration. GetProgressRatioSmart reads
                // 1/1 as fully watched when no other row holds a larger duration. InsertEvent is
                // called without a media type, so the library cache decides it.
                if (dur <= 0)
                {
                    dur = 1; // last-resort fallback
                }

                // The position is set to the duration
                InsertEvent(
                    filePath: filePath,
                    eventType: "MANUAL_WATCHED",
                    positionMs: dur,
                    durationMs: dur,
                    episodeId: episodeId,
                    seriesId: seriesId,
                    seasonNumber: seasonNumber,
                    episodeNumber: episodeNumber);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes every history row of every event type for the episode, which undoes watched
        /// marks and resume points alike. Hidden titles are not touched.
        /// </summary>
        public static void MarkEpisodeAsUnseen(
            string filePath,
            string? episodeId = null,
            string? seriesId = null,
            int? seasonNumber = null,
            int? episodeNumber = null)
        {
            try
            {
                // At least one key is needed, because an empty WHERE would match nothing useful.
                if (string.IsNullOrWhiteSpace(filePath) && string.IsNullOrWhiteSpace(episodeId))
                    return;

                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                string sql;
                // With an episode id, rows stored for the same episode under other paths are
                // deleted too, along with every row for this path.
                if (!string.IsNullOrWhiteSpace(episodeId))
                {
                    sql = "DELETE FROM WatchHistory\r\n                            WHERE EpisodeId = @eid\r\n                               OR FilePath = @fp;";
                }
                else
                {
                    sql = "DELETE FROM WatchHistory\r\n                            WHERE FilePath = @fp;";
                }

                using var cmd = new SqliteCommand(sql, conn);
                cmd.Parameters.AddWithValue("@eid", (object?)episodeId ?? DBNull.Value);
                // When only an episode id was given, filePath may be blank or null. A NULL binding
                // makes FilePath = @fp match nothing, so the id alone decides.
                cmd.Parameters.AddWithValue("@fp", (object?)filePath ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }
        }

        /// <summary>
        /// For the player UI: seriesId+season+episode → episodeId (from series_data.sqlite).
        /// Returns null when nothing matches or there is no series_data.sqlite.
        /// </summary>
        public static string? GetEpisodeIdFromSeriesDb(string seriesId, int seasonNumber, int episodeNumber)
        {
            // Public entry for the UI. It is the same lookup the per-episode progress queries use
            // internally.
            return ResolveEpisodeIdFromSeriesDb(seriesId, seasonNumber, episodeNumber);
        }

        /// <summary>
        /// Returns the highest PositionMs for the given EpisodeId.
        /// Returns 0 when there is no event yet.
        /// </summary>
        public static int GetMaxPositionMsByEpisodeId(string episodeId)
        {
            // A blank id would match rows without a real id, so it short-circuits to 0.
            if (string.IsNullOrWhiteSpace(episodeId))
                return 0;

            try
            {
                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                using var cmd = new SqliteCommand(
                    @"SELECT MAX(PositionMs)
                                     FROM WatchHistory
                                     WHERE EpisodeId = @eid;",
                    conn);

                cmd.Parameters.AddWithValue("@eid", episodeId);

                // MAX over no matching rows yields NULL, which is read as 0.
                var result = cmd.ExecuteScalar();
                if (result == null || result is DBNull)
                    return 0;

                // Narrows the stored INTEGER to int. A value beyond int range throws and lands in
                // the catch, returning 0.
                return Convert.ToInt32(result);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the highest DurationMs for the given EpisodeId.
        /// Returns 0 when there is no event yet.
        /// </summary>
        public static long GetMaxDurationMsByEpisodeId(string episodeId)
        {
            if (string.IsNullOrWhiteSpace(episodeId))
                return 0L;

            try
            {
                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                // MAX already skips NULLs. Rows without a known length cannot pull the result
                // down.
                using var cmd = new SqliteCommand(
                    @"SELECT MAX(DurationMs)
                                     FROM WatchHistory
                                     WHERE EpisodeId = @eid AND DurationMs IS NOT NULL;",
                    conn);

                cmd.Parameters.AddWithValue("@eid", episodeId);

                var result = cmd.ExecuteScalar();
                if (result == null || result is DBNull)
                    return 0L;

                // Kept as long, since DurationMs is read at full width here.
                return Convert.ToInt64(result);
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Looks up an episodeId in series_data.sqlite by seriesId/seasonNumber/episodeNumber,
        /// then returns MAX(PositionMs) over rows with those numbers or that id.
        /// </summary>
        public static int GetMaxPositionMsForEpisode(string? seriesId, int seasonNumber, int episodeNumber)
        {
            try
            {
                // Null when seriesId is blank, the series file is missing or no episode matches.
                // The query below then falls back to the numbers alone.
                string? episodeId = ResolveEpisodeIdFromSeriesDb(seriesId, seasonNumber, episodeNumber);

                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                // Combines two ways of naming the same episode: the stored seriesId/season/episode
                // triple, or the episode id resolved from the series database. The @eid IS NOT
                // NULL guard keeps the id clause inert when nothing resolved.
                using var cmd = new SqliteCommand(@"SELECT MAX(PositionMs)
                                     FROM WatchHistory
                                     WHERE (SeriesId = @sid AND SeasonNumber = @sn AND EpisodeNumber = @en)
                                        OR (@eid IS NOT NULL AND EpisodeId = @eid);", conn);

                cmd.Parameters.AddWithValue("@sid", seriesId!);
                cmd.Parameters.AddWithValue("@sn", seasonNumber);
                cmd.Parameters.AddWithValue("@en", episodeNumber);
                cmd.Parameters.AddWithValue("@eid", (object?)episodeId ?? DBNull.Value);

                var result = cmd.ExecuteScalar();
                if (result == null || result is DBNull)
                    return 0;

                return Convert.ToInt32(result);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Highest known length (DurationMs), by season/episode or episode ID.
        /// The % display needs it, so the screen shows more than MaxPositionMs alone.
        /// </summary>
        public static long GetMaxDurationMsForEpisode(string? seriesId, int seasonNumber, int episodeNumber)
        {
            try
            {
                // Same resolution as GetMaxPositionMsForEpisode, so duration and position match
                // the same rows and their ratio stays consistent.
                string? episodeId = ResolveEpisodeIdFromSeriesDb(seriesId, seasonNumber, episodeNumber);

                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                // DurationMs IS NOT NULL wraps both alternatives, so rows without a known length
                // are ignored whichever way they match.
                using var cmd = new SqliteCommand(@"SELECT MAX(DurationMs)
                                     FROM WatchHistory
                                     WHERE DurationMs IS NOT NULL
                                       AND (
                                            (SeriesId = @sid AND SeasonNumber = @sn AND EpisodeNumber = @en)
                                         OR (@eid IS NOT NULL AND EpisodeId = @eid)
                                       );", conn);

                cmd.Parameters.AddWithValue("@sid", seriesId!);
                cmd.Parameters.AddWithValue("@sn", seasonNumber);
                cmd.Parameters.AddWithValue("@en", episodeNumber);
                cmd.Parameters.AddWithValue("@eid", (object?)episodeId ?? DBNull.Value);

                var result = cmd.ExecuteScalar();
                if (result == null || result is DBNull)
                    return 0;

                return Convert.ToInt64(result);
            }
            catch
            {
                return 0;
            }
        }

        private static string? ResolveEpisodeIdFromSeriesDb(string? seriesId, int seasonNumber, int episodeNumber)
        {
            try
            {
                // A blank series id cannot match and returns null before the file is touched.
                if (string.IsNullOrWhiteSpace(seriesId))
                    return null;

                if (!File.Exists(SeriesDataPath))
                    return null;

                using var seriesConn = new SqliteConnection(SeriesConnString);
                seriesConn.Open();

                // LIMIT 1 returns only one id even if the series database holds duplicate rows for
                // these numbers.
                using var cmd = new SqliteCommand(@"SELECT episodeID
                                     FROM episodes
                                     WHERE seriesID = @sid AND seasonNumber = @sn AND episodeNumber = @en
                                     LIMIT 1;", seriesConn);

                cmd.Parameters.AddWithValue("@sid", seriesId);
                cmd.Parameters.AddWithValue("@sn", seasonNumber);
                cmd.Parameters.AddWithValue("@en", episodeNumber);

                // ExecuteScalar gives null when no row matches. A numeric episodeID becomes its
                // decimal text, the form compared against EpisodeId in the history.
                return cmd.ExecuteScalar()?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Highest PositionMs over all earlier events – by FilePath, EpisodeId or TMDB identity.
        /// This helps the detail page show "Next / Resume" correctly.
        /// </summary>
        public static int GetMaxPositionMsSmart(string filePath)
        {
            try
            {
                // Non-null only when the file name has SxxEyy and a series title scores strongly
                // against the path.
                string? episodeId = TryResolveEpisodeIdFromSeriesDb(filePath);

                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                using var cmd = conn.CreateCommand();
                // Media type and TmdbId come from the library cache; season and episode come from
                // the file name for non-movies.
                ResolveHistoryIdentity(
                    filePath,
                    out var identityMediaType,
                    out var identityTmdbId,
                    out var identitySeason,
                    out var identityEpisode);

                // The four query shapes are tried in order. First, a movie with a positive TmdbId
                // matches by path or that movie's TmdbId. Second, TV with a TmdbId and both
                // numbers matches by path, episode id, or the same TmdbId/season/episode. Third, a
                // bare episode id matches by id or path. Otherwise, only the path matches.
                if (string.Equals(identityMediaType, "movie", StringComparison.OrdinalIgnoreCase)
                    && identityTmdbId.HasValue
                    && identityTmdbId.Value > 0)
                {
                    cmd.CommandText =
@"SELECT MAX(PositionMs)
FROM WatchHistory
WHERE FilePath=@fp
   OR (MediaType='movie' AND TmdbId=@tmdb);";
                }
                else if (identityTmdbId.HasValue
                         && identityTmdbId.Value > 0
                         && identitySeason.HasValue
                         && identityEpisode.HasValue)
                {
                    // Example: a cached TmdbId 100 and "Foo.S02E05.mkv" also count rows from
                    // another copy of that episode stored with TmdbId 100, season 2 and episode 5.
                    // COALESCE(NULLIF(...)) treats a NULL or blank MediaType as TV, as
                    // NormalizeMediaType does.
                    cmd.CommandText =
@"SELECT MAX(PositionMs)
FROM WatchHistory
WHERE FilePath=@fp
   OR (@eid IS NOT NULL AND EpisodeId=@eid)
   OR (COALESCE(NULLIF(MediaType,''),'tv')='tv'
       AND TmdbId=@tmdb
       AND SeasonNumber=@sn
       AND EpisodeNumber=@en);";
                }
                else if (!string.IsNullOrWhiteSpace(episodeId))
                {
                    cmd.CommandText =
@"SELECT MAX(PositionMs)
FROM WatchHistory
WHERE EpisodeId=@eid OR FilePath=@fp;";
                }
                else
                {
                    cmd.CommandText =
                        "SELECT MAX(PositionMs) FROM WatchHistory WHERE FilePath=@fp;";
                }

                // Binds the same five names whichever query text was chosen, with absent values
                // bound as NULL.
                BindSmartLookup(cmd, filePath, episodeId, identityTmdbId,
                    identitySeason, identityEpisode);

                var result = cmd.ExecuteScalar();
                // No matching rows give NULL, which is read as 0.
                return result == null || result is DBNull ? 0 : Convert.ToInt32(result);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Like the one above, but for DurationMs.
        /// </summary>
        public static long GetMaxDurationMsSmart(string filePath)
        {
            try
            {
                string? episodeId = TryResolveEpisodeIdFromSeriesDb(filePath);

                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                ResolveHistoryIdentity(
                    filePath,
                    out var identityMediaType,
                    out var identityTmdbId,
                    out var identitySeason,
                    out var identityEpisode);

                // Uses the same branch order and conditions as GetMaxPositionMsSmart, so position
                // and duration are taken over the same set of rows.
                if (string.Equals(identityMediaType, "movie", StringComparison.OrdinalIgnoreCase)
                    && identityTmdbId.HasValue
                    && identityTmdbId.Value > 0)
                {
                    cmd.CommandText =
@"SELECT MAX(DurationMs)
FROM WatchHistory
WHERE DurationMs IS NOT NULL
  AND (FilePath=@fp OR (MediaType='movie' AND TmdbId=@tmdb));";
                }
                else if (identityTmdbId.HasValue
                         && identityTmdbId.Value > 0
                         && identitySeason.HasValue
                         && identityEpisode.HasValue)
                {
                    // DurationMs IS NOT NULL applies to every alternative in this shape, so only
                    // rows with a known length take part.
                    cmd.CommandText =
@"SELECT MAX(DurationMs)
FROM WatchHistory
WHERE DurationMs IS NOT NULL
  AND (FilePath=@fp
       OR (@eid IS NOT NULL AND EpisodeId=@eid)
       OR (COALESCE(NULLIF(MediaType,''),'tv')='tv'
           AND TmdbId=@tmdb
           AND SeasonNumber=@sn
           AND EpisodeNumber=@en));";
                }
                else if (!string.IsNullOrWhiteSpace(episodeId))
                {
                    cmd.CommandText =
@"SELECT MAX(DurationMs)
FROM WatchHistory
WHERE DurationMs IS NOT NULL
  AND (EpisodeId=@eid OR FilePath=@fp);";
                }
                else
                {
                    cmd.CommandText =
@"SELECT MAX(DurationMs)
FROM WatchHistory
WHERE FilePath=@fp AND DurationMs IS NOT NULL;";
                }

                BindSmartLookup(cmd, filePath, episodeId, identityTmdbId,
                    identitySeason, identityEpisode);

                var result = cmd.ExecuteScalar();
                return result == null || result is DBNull ? 0L : Convert.ToInt64(result);
            }
            catch
            {
                return 0L;
            }
        }

        public static bool HasAnyPlaybackEventSmart(string filePath, int? episodeIdOverride = null)
        {
            try
            {
                // A positive override is used as the id's decimal text. Null, zero or negative
                // falls back to the file-name lookup in the series database.
                string? episodeId = episodeIdOverride is > 0
                    ? episodeIdOverride.Value.ToString()
                    : TryResolveEpisodeIdFromSeriesDb(filePath);

                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();

                using var cmd = conn.CreateCommand();
                ResolveHistoryIdentity(
                    filePath,
                    out var identityMediaType,
                    out var identityTmdbId,
                    out var identitySeason,
                    out var identityEpisode);

                // Only playback-type events count. A row written by UpsertDurationSmart, which
                // records only a length, does not make a file count as played.
                if (string.Equals(identityMediaType, "movie", StringComparison.OrdinalIgnoreCase)
                    && identityTmdbId.HasValue
                    && identityTmdbId.Value > 0)
                {
                    cmd.CommandText =
@"SELECT 1 FROM WatchHistory
WHERE EventType IN ('PLAY','PAUSE','STOP','END','MANUAL_WATCHED')
  AND (FilePath=@fp OR (MediaType='movie' AND TmdbId=@tmdb))
LIMIT 1;";
                }
                else if (identityTmdbId.HasValue
                         && identityTmdbId.Value > 0
                         && identitySeason.HasValue
                         && identityEpisode.HasValue)
                {
                    cmd.CommandText =
@"SELECT 1 FROM WatchHistory
WHERE EventType IN ('PLAY','PAUSE','STOP','END','MANUAL_WATCHED')
  AND (FilePath=@fp
       OR (@eid IS NOT NULL AND EpisodeId=@eid)
       OR (COALESCE(NULLIF(MediaType,''),'tv')='tv'
           AND TmdbId=@tmdb
           AND SeasonNumber=@sn
           AND EpisodeNumber=@en))
LIMIT 1;";
                }
                else
                {
                    // This last shape also covers the bare-episode-id case. When the id is null,
                    // only the path matches.
                    cmd.CommandText =
@"SELECT 1 FROM WatchHistory
WHERE EventType IN ('PLAY','PAUSE','STOP','END','MANUAL_WATCHED')
  AND (FilePath=@fp OR (@eid IS NOT NULL AND EpisodeId=@eid))
LIMIT 1;";
                }

                BindSmartLookup(cmd, filePath, episodeId, identityTmdbId,
                    identitySeason, identityEpisode);
                // SELECT 1 ... LIMIT 1 returns 1 when a row exists and null otherwise.
                return cmd.ExecuteScalar() != null;
            }
            catch
            {
                return false;
            }
        }

        private static void ResolveHistoryIdentity(
            string filePath,
            out string mediaType,
            out int? tmdbId,
            out int? seasonNumber,
            out int? episodeNumber)
        {
            // Defaults apply whenever the cache has no entry or throws. The file is then treated
            // as TV with no TmdbId.
            mediaType = "tv";
            tmdbId = null;
            seasonNumber = null;
            episodeNumber = null;

            try
            {
                if (LibraryCache.TryGetMediaIdentity(
                        filePath,
                        out var cachedMediaType,
                        out var cachedTmdbId,
                        out _,
                        out _))
                {
                    // The cached type is normalized here, so any casing of "movie" takes the movie
                    // branches of the smart queries.
                    mediaType = NormalizeMediaType(cachedMediaType);
                    tmdbId = cachedTmdbId;
                }
            }
            catch
            {
            }

            // Movies keep null season and episode, so numbers in a movie's file name cannot pull
            // in TV rows.
            if (!string.Equals(mediaType, "movie", StringComparison.OrdinalIgnoreCase))
            {
                ParseSeasonEpisode(filePath, ref seasonNumber, ref episodeNumber);
            }
        }

        private static void BindSmartLookup(
            SqliteCommand cmd,
            string filePath,
            string? episodeId,
            int? tmdbId,
            int? seasonNumber,
            int? episodeNumber)
        {
            // The path is bound as given. Matching is exact text equality with the stored
            // FilePath.
            cmd.Parameters.AddWithValue("@fp", filePath);
            cmd.Parameters.AddWithValue("@eid", (object?)episodeId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tmdb", (object?)tmdbId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@sn", (object?)seasonNumber ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@en", (object?)episodeNumber ?? DBNull.Value);
        }

        public static float GetProgressRatioSmart(string filePath)
        {
            // Returns early when no position is known, which skips the duration query.
            int pos = GetMaxPositionMsSmart(filePath);
            if (pos <= 0)
                return 0f;

            long dur = GetMaxDurationMsSmart(filePath);
            if (dur <= 0)
                return 0f;

            // Example: position 1,800,000 and duration 2,400,000 give 0.75. A position larger than
            // the longest known duration is clamped to 1.
            return Math.Clamp((float)pos / dur, 0f, 1f);
        }

        /// <summary>
        /// Returns the highest PositionMs for one exact path.
        /// Returns 0 when there is no event yet.
        /// </summary>
        public static int GetMaxPositionMs(string filePath)
        {
            try
            {
                // Matches the exact path only, with no episode-id or TmdbId resolution. Copies of
                // the same episode at other paths are not counted.
                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();
                using var cmd = new SqliteCommand(
                    "SELECT MAX(PositionMs) FROM WatchHistory WHERE FilePath = @fp;", conn);
                cmd.Parameters.AddWithValue("@fp", filePath);

                var result = cmd.ExecuteScalar();
                if (result == null || result is DBNull)
                    return 0;

                return Convert.ToInt32(result);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the highest DurationMs for one exact path.
        /// Returns 0 when there is no event yet.
        /// </summary>
        public static long GetMaxDurationMs(string filePath)
        {
            try
            {
                // Same exact-path matching as GetMaxPositionMs, for lengths.
                using var conn = new SqliteConnection(ConnectionString);
                conn.Open();
                using var cmd = new SqliteCommand(
                    @"SELECT MAX(DurationMs)
                                     FROM WatchHistory
                                     WHERE FilePath = @fp AND DurationMs IS NOT NULL;", conn);
                cmd.Parameters.AddWithValue("@fp", filePath);

                var result = cmd.ExecuteScalar();
                if (result == null || result is DBNull)
                    return 0L;

                return Convert.ToInt64(result);
            }
            catch
            {
                return 0L;
            }
        }

        // ---------------------------------------------------------
        // Helpers: series_data.sqlite + ID generation
        // ---------------------------------------------------------

        /// <summary>
        /// Tries to tell the series + season/episode from the FilePath's file name,
        /// then looks up the EpisodeID in series_data.sqlite.
        /// Returns null when that fails.
        /// </summary>
        private static string? TryResolveEpisodeIdFromSeriesDb(string filePath)
        {
            try
            {
                // A blank path or missing series file means no lookup is attempted.
                if (string.IsNullOrWhiteSpace(filePath))
                    return null;

                if (!File.Exists(SeriesDataPath))
                    return null;

                // Read SxxEyy from the file name
                int? season = null, episode = null;
                // Both numbers must come from the file name. With only one of them there is no
                // lookup.
                ParseSeasonEpisode(filePath, ref season, ref episode);
                if (!season.HasValue || !episode.HasValue)
                    return null;

                // the path is also matched folder by folder
                var normPath = NormalizeForMatch(filePath);

                using var seriesConn = new SqliteConnection(SeriesConnString);
                seriesConn.Open();

                // Fetches every series' episode with these numbers. The title score then decides
                // which series the file belongs to.
                using var cmd = new SqliteCommand(@"SELECT e.episodeID, e.seriesID, s.title
                                       FROM episodes e
                                       JOIN series s ON s.seriesID = e.seriesID
                                      WHERE e.seasonNumber = @sn AND e.episodeNumber = @en;", seriesConn);

                cmd.Parameters.AddWithValue("@sn", season);
                cmd.Parameters.AddWithValue("@en", episode);

                string? bestEpisodeId = null;
                int bestScore = -1;

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string episodeId = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    string title = reader.IsDBNull(2) ? "" : reader.GetString(2);

                    // Strictly greater keeps the first of equal scores, so ties go to the earliest
                    // row in the reader's order.
                    int score = ScoreSeriesTitleAgainstPath(title, normPath, filePath);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestEpisodeId = episodeId;
                    }
                }

                // Without a "strong" title match, no ID is returned, so a wrong ID never slips in (e.g. Den of Geek).
                if (bestScore >= 2 && !string.IsNullOrWhiteSpace(bestEpisodeId))
                    return bestEpisodeId;

                // Reached when no candidate scored at least 2, which means the title does not even
                // appear in the path, or when the best row had no id.
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fills the episodeId/seriesId/season/episode values the caller left empty,
        /// looking up an episodeID in series_data.sqlite by the filePath.
        /// </summary>
        private static void FillIdsFromSeriesDb(
            string filePath,
            ref string? episodeId,
            ref string? seriesId,
            ref int? seasonNumber,
            ref int? episodeNumber)
        {
            try
            {
                // Leaves every argument untouched when there is no path or no series database.
                if (string.IsNullOrWhiteSpace(filePath))
                    return;

                if (!File.Exists(SeriesDataPath))
                    return;

                // Search by Sxx/Eyy, but only "when the pattern is there"
                int? season = seasonNumber;
                // The caller's numbers take precedence, and parsing fills only the missing ones.
                // Example: a caller season 3 with no episode, and "x.S03E07", gives season 3 and
                // episode 7.
                int? episode = episodeNumber;

                ParseSeasonEpisode(filePath, ref season, ref episode);
                if (!season.HasValue || !episode.HasValue)
                    return;

                var normPath = NormalizeForMatch(filePath);

                using var conn = new SqliteConnection(SeriesConnString);
                conn.Open();

                using var cmd = new SqliteCommand(@"SELECT e.episodeID, e.seriesID, e.seasonNumber, e.episodeNumber, s.title
                                       FROM episodes e
                                       JOIN series s ON s.seriesID = e.seriesID
                                      WHERE e.seasonNumber = @sn AND e.episodeNumber = @en;", conn);

                cmd.Parameters.AddWithValue("@sn", season);
                cmd.Parameters.AddWithValue("@en", episode);

                string? bestEpisodeId = null;
                string? bestSeriesId = null;
                // Start from the searched numbers. Every returned row already equals them through
                // the WHERE clause.
                int bestS = season.Value, bestE = episode.Value;
                int bestScore = -1;

                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string epId = r.IsDBNull(0) ? "" : r.GetString(0);
                        string sId = r.IsDBNull(1) ? "" : r.GetString(1);
                        // These columns come from rows filtered on equality with @sn and @en, so
                        // they hold the searched numbers.
                        int sSeason = r.GetInt32(2);
                        int sEpisode = r.GetInt32(3);
                        string title = r.IsDBNull(4) ? "" : r.GetString(4);

                        int score = ScoreSeriesTitleAgainstPath(title, normPath, filePath);
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestEpisodeId = epId;
                            bestSeriesId = sId;
                            bestS = sSeason;
                            bestE = sEpisode;
                        }
                    }
                }

                // Ids are filled only with a strong title match that supplies both an episode and
                // a series id. Otherwise the hash fallback decides later.
                if (bestScore >= 2 && !string.IsNullOrWhiteSpace(bestEpisodeId) && !string.IsNullOrWhiteSpace(bestSeriesId))
                {
                    // ??= fills only nulls, so values the caller passed are kept even when they
                    // differ from the matched row.
                    episodeId ??= bestEpisodeId;
                    seriesId ??= bestSeriesId;
                    seasonNumber ??= bestS;
                    episodeNumber ??= bestE;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// When there is still no ID at all (e.g. the series is not in the DB):
        ///  - EpisodeId  = SHA1("path")
        ///  - SeriesId   = SHA1("series-folder-name")
        ///  - Season/Episode = from SxxEyy or 1x05, when the regex finds them.
        /// </summary>
        private static void DeriveFallbackIds(
            string filePath,
            ref string? episodeId,
            ref string? seriesId,
            ref int? seasonNumber,
            ref int? episodeNumber)
        {
            // EpisodeId = hash of the path
            episodeId ??= Sha1Hex(filePath);

            // SeriesId = hash of the parent folder name (e.g. "The Daes")
            if (seriesId == null)
            {
                // Uses only the immediate parent folder's name, for example "Show" for
                // ".../Show/x.mkv". A file at a drive root or with no directory part gives an
                // empty name, and seriesId stays null.
                var seriesFolder = Path.GetFileName(Path.GetDirectoryName(filePath) ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(seriesFolder))
                {
                    // 40 lowercase hex characters. They never parse as an int, so InsertEvent
                    // derives no TmdbId from this id.
                    seriesId = Sha1Hex(seriesFolder);
                }
            }

            // Season/Episode: from SxxEyy or 1x05 style patterns
            ParseSeasonEpisode(filePath, ref seasonNumber, ref episodeNumber);
        }

        // ---------------------------------------------------------
        // Internal
        // ---------------------------------------------------------

        /// <summary>
        /// When rows for the same FilePath were stored earlier with a legacy/idhash EpisodeId (or with no ID),
        /// updates them to the normal (resolved) EpisodeId.
        /// This keeps the restored file + SxxEyy checklist in sync too.
        /// </summary>
        private static void TryRepairLegacyRowsForFilePath(
            SqliteConnection conn,
            string filePath,
            string? resolvedEpisodeId,
            string? resolvedSeriesId,
            int? seasonNumber,
            int? episodeNumber)
        {
            try
            {
                // Each guard returns without touching the database. The method is best-effort and
                // swallows every failure.
                if (conn == null)
                    return;

                if (string.IsNullOrWhiteSpace(filePath))
                    return;

                // Only acts when a non-empty episodeId is given
                if (string.IsNullOrWhiteSpace(resolvedEpisodeId))
                    return;

                // legacy id = what the id fallback gives (Sha1Hex(filePath))
                var legacyEid = Sha1Hex(filePath);
                // When the resolved id is the path hash itself, the rows already carry it and
                // nothing needs repair.
                if (string.Equals(legacyEid, resolvedEpisodeId, StringComparison.OrdinalIgnoreCase))
                    return;

                // Rewrites only this path's rows whose EpisodeId is NULL or the path hash. Rows
                // already holding another real id are left alone. COALESCE keeps a row's SeriesId,
                // season and episode whenever the new value is null.
                var updCmd = new SqliteCommand(@"
UPDATE WatchHistory
   SET EpisodeId = @newEid,
       SeriesId = COALESCE(@newSid, SeriesId),
       SeasonNumber = COALESCE(@sn, SeasonNumber),
       EpisodeNumber = COALESCE(@en, EpisodeNumber)
 WHERE FilePath = @fp
   AND (EpisodeId IS NULL OR EpisodeId = @legacyEid);", conn);

                using (updCmd)
                {
                    updCmd.Parameters.AddWithValue("@newEid", resolvedEpisodeId);
                    updCmd.Parameters.AddWithValue("@newSid", (object?)resolvedSeriesId ?? DBNull.Value);
                    updCmd.Parameters.AddWithValue("@sn", (object?)seasonNumber ?? DBNull.Value);
                    updCmd.Parameters.AddWithValue("@en", (object?)episodeNumber ?? DBNull.Value);
                    updCmd.Parameters.AddWithValue("@fp", filePath);
                    updCmd.Parameters.AddWithValue("@legacyEid", legacyEid);

                    updCmd.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scores and checks how well a series title matches the path.
        /// This keeps a mere SxxEyy match from giving another series.
        /// </summary>
        private static int ScoreSeriesTitleAgainstPath(string seriesTitle, string normalizedPath, string rawPath)
        {
            if (string.IsNullOrWhiteSpace(seriesTitle))
                return 0;

            string normTitle = NormalizeForMatch(seriesTitle);
            // Very short titles are left out. Example: "Up" normalizes to "up", which many paths
            // would contain, so such titles score 0.
            if (normTitle.Length < 3)
                return 0;

            int score = 0;
            // Score 2 means the normalized title appears anywhere in the whole normalized path,
            // file name included. Score 2 is the threshold the callers require.
            if (normalizedPath.Contains(normTitle, StringComparison.Ordinal))
            {
                score = Math.Max(score, 2);
            }

            // The title against each folder name up the path: equal scores 4 (e.g. Den of Geek)
            try
            {
                // Walks from the file's folder up to the root and keeps the highest score. A
                // folder equal to the title scores 4; containment either way scores 3. Example:
                // title "Foo Bar" and a folder "Foo Bar (2010)" give "foobar" inside "foobar2010",
                // so the score is 3.
                string? dir = Path.GetDirectoryName(rawPath);
                while (!string.IsNullOrEmpty(dir))
                {
                    var segment = NormalizeForMatch(Path.GetFileName(dir) ?? "");
                    if (segment == normTitle)
                    {
                        score = Math.Max(score, 4);
                    }
                    // The root's name normalizes to empty, which every title would contain.
                    else if (segment.Length > 0 &&
                             (segment.Contains(normTitle, StringComparison.Ordinal) ||
                              normTitle.Contains(segment, StringComparison.Ordinal)))
                    {
                        score = Math.Max(score, 3);
                    }

                    // GetDirectoryName returns null at the root, which ends the walk.
                    dir = Path.GetDirectoryName(dir);
                    if (dir == null) break;
                }
            }
            catch
            {
            }

            return score;
        }

        /// <summary>
        /// Tries to read season/episode from an SxxEyy or 1x05 pattern.
        /// A season/episode already set is not overwritten.
        /// </summary>
        private static void ParseSeasonEpisode(
            string filePath,
            ref int? seasonNumber,
            ref int? episodeNumber)
        {
            // Only the file name without its extension is searched, so numbers in folder names are
            // ignored.
            var fileName = Path.GetFileNameWithoutExtension(filePath);

            // only when Season/Episode is not set yet
            if (!seasonNumber.HasValue || !episodeNumber.HasValue)
            {
                // S01E01, s1e5, 1x05, 10x3 etc.
                var m = Regex.Match(
                    fileName,
                    @"(?i)(?:S(\d{1,2})[^0-9]?E(\d{1,2}))|(?:(\d{1,2})x(\d{1,2}))");

                // The first match in the name is used. Example: "Show.S01.E05" matches the first
                // alternative, because one non-digit separator is allowed between the numbers.
                if (m.Success)
                {
                    if (!seasonNumber.HasValue)
                    {
                        int s;
                        // Groups 1 and 2 belong to the S..E.. form, and groups 3 and 4 to the NxM
                        // form. Example: "Show 1x05" gives season 1 and episode 5.
                        if (int.TryParse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[3].Value, out s))
                            seasonNumber = s;
                    }

                    if (!episodeNumber.HasValue)
                    {
                        int e;
                        if (int.TryParse(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Value, out e))
                            episodeNumber = e;
                    }
                }
            }
        }

        /// <summary>
        /// Collapses every input to one of the two stored values. Null, blank and unknown types all
        /// read as "tv".
        /// </summary>
        private static string NormalizeMediaType(string? mediaType) =>
            string.Equals(mediaType, "movie", StringComparison.OrdinalIgnoreCase)
                ? "movie"
                : "tv";

        /// <summary>
        /// Deterministic: the same path always gives the same 40 lowercase hex characters.
        /// TryRepairLegacyRowsForFilePath recomputes it to recognize rows written by the fallback.
        /// </summary>
        private static string Sha1Hex(string input)
        {
            using var sha1 = SHA1.Create();
            var bytes = Encoding.UTF8.GetBytes(input);
            var hash = sha1.ComputeHash(bytes);
            // BitConverter produces "AB-CD-..."; removing the dashes and lowering the case gives a
            // compact hex string.
            return BitConverter
                .ToString(hash)
                .Replace("-", string.Empty)
                .ToLowerInvariant();
        }

        /// <summary>
        /// "Today.S01E01.1080p ..." + "Today" → "today"
        /// Removes accents + keeps letters/digits only.
        /// </summary>
        private static string NormalizeForMatch(string s)
        {
            // Blank input normalizes to an empty string. ScoreSeriesTitleAgainstPath then treats
            // it as "no usable title" or "no folder name".
            if (string.IsNullOrWhiteSpace(s))
                return "";

            s = s.Trim().ToLowerInvariant();
            // FormD splits accented letters into a base letter plus combining marks. The marks are
            // skipped below, so "é" becomes "e".
            var normalized = s.Normalize(System.Text.NormalizationForm.FormD);

            // Keeps letters and digits, turns everything else into spaces, then removes the
            // spaces. Example: "Foo: Bär!" becomes "foo  bar " and finally "foobar", so separators
            // like dots and dashes in file names do not block a match.
            var sb = new StringBuilder(normalized.Length);
            foreach (var ch in normalized)
            {
                var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
                if (cat == System.Globalization.UnicodeCategory.NonSpacingMark)
                    continue;

                // letters/digits only → everything else becomes a space
                if (char.IsLetterOrDigit(ch))
                    sb.Append(ch);
                else
                    sb.Append(' ');
            }

            // several spaces → one
            var compact = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            // spaces dropped for comparison
            return compact.Replace(" ", "");
        }
    }
}
