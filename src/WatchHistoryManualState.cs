/*
 * Marks one watch-history item as unseen in the SQLite history database. MarkUnseen resolves the
 * file's identity, settles on a media type, TMDB id and title, opens a connection and hands them
 * to ApplyUnseenTransition, then asks the visibility store to unhide the item.
 * ApplyUnseenTransition works inside one transaction: it creates the audit table if needed, builds
 * one identity predicate, reads the best known duration, copies matching rows into the audit
 * table, deletes them and inserts a single zero-position event. Every query built from the
 * predicate is bound by BindIdentity, so both must use the same parameter names.
 */
using System;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;

namespace SolriRen;

/// <summary>
/// Manual state actions for watch-history items. These are deliberately small and testable so the
/// right-click UI can change one item without rewriting unrelated history.
/// </summary>
internal static class WatchHistoryManualState
{
    /// <summary>
    /// Serves both as the EventType of the inserted neutral row and as the ArchiveReason of the
    /// rows moved to the audit table.
    /// </summary>
    internal const string ManualUnseenEventType = "MANUAL_UNSEEN";

    internal static void MarkUnseen(
        string filePath,
        string? episodeId = null,
        string? seriesId = null,
        int? seasonNumber = null,
        int? episodeNumber = null)
    {
        // Nothing to match when neither a path nor an episode id is given; with only an episode
        // id, only that id is matched.
        if (string.IsNullOrWhiteSpace(filePath) && string.IsNullOrWhiteSpace(episodeId)) return;

        try
        {
            var identity = MediaFileIdentityResolver.Resolve(filePath);
            var mediaType = MediaIdentityKey.NormalizeType(identity.MediaType);
            // Any positive season or episode number, or any episode id, forces "tv" even when the
            // file resolved as a movie. For example, season 2 with episode 0 still gives "tv", so
            // the movie branch of the predicate is reached only when none of these are given.
            if ((seasonNumber ?? 0) > 0 || (episodeNumber ?? 0) > 0 || !string.IsNullOrWhiteSpace(episodeId))
                mediaType = "tv";

            int? tmdbId = identity.TmdbId;
            // The series id is used as a TMDB id only when the resolver found none and it parses
            // as a positive int. A GUID-style series id fails the parse, so tmdbId keeps the
            // resolved value.
            if ((tmdbId ?? 0) <= 0 && int.TryParse(seriesId, out int parsedSeries) && parsedSeries > 0)
                tmdbId = parsedSeries;

            // With only an episode id and no path, this falls back to an empty title.
            string title = string.IsNullOrWhiteSpace(identity.Title)
                ? Path.GetFileNameWithoutExtension(filePath ?? string.Empty)
                : identity.Title.Trim();

            var builder = new SqliteConnectionStringBuilder { DataSource = TalvelioPaths.WatchHistoryDbPath };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();

            ApplyUnseenTransition(
                connection,
                filePath,
                episodeId,
                seriesId,
                seasonNumber,
                episodeNumber,
                mediaType,
                tmdbId,
                title);

            // Runs only after the transition has committed. A failure here is swallowed so it
            // cannot hide the successful unseen change.
            try { WatchHistoryVisibilityStore.Unhide(mediaType, tmdbId, seriesId, title); }
            catch { /* visibility is secondary to making the item resumable again */ }
        }
        catch (Exception ex)
        {
            // Any failure, from identity resolution, opening the database or the SQL, is logged
            // here rather than thrown to the UI.
            StartupDiagnostics.Write("Could not mark watch-history item as unseen.", ex);
        }
    }

    /// <summary>
    /// Archives every old playback event for the item, removes it from the active timeline, and
    /// writes one neutral zero-position event. The neutral event makes the manual state survive
    /// unrelated refreshes while avoiding artificial "began watching" entries.
    /// </summary>
    internal static void ApplyUnseenTransition(
        SqliteConnection connection,
        string? filePath,
        string? episodeId,
        string? seriesId,
        int? seasonNumber,
        int? episodeNumber,
        string? mediaType,
        int? tmdbId,
        string? mediaTitle)
    {
        if (connection == null) throw new ArgumentNullException(nameof(connection));
        // The caller owns the connection and must open it first; this method neither opens nor
        // closes it.
        if (connection.State != ConnectionState.Open) throw new InvalidOperationException("Watch history connection must be open.");

        // Archive, delete and insert share this transaction, so they apply together or not at all.
        // An exception before Commit leaves the transaction to roll back when it is disposed.
        using var transaction = connection.BeginTransaction();
        EnsureAuditTable(connection, transaction);

        // The predicate is built once and reused for the duration read, the archive and the
        // delete, so the same rows are measured, copied and removed.
        string identityPredicate = BuildIdentityPredicate(mediaType, tmdbId, episodeId, seasonNumber, episodeNumber);
        // The duration must be read before the delete, because afterwards the matching rows are
        // gone.
        long bestKnownDuration = ReadBestKnownDuration(
            connection,
            transaction,
            identityPredicate,
            filePath,
            episodeId,
            tmdbId,
            seasonNumber,
            episodeNumber);

        using (var archive = connection.CreateCommand())
        {
            archive.Transaction = transaction;
            // The predicate text holds only fixed fragments from BuildIdentityPredicate, and the
            // values arrive as parameters. An empty or NULL MediaType is archived as 'tv', because
            // the audit column is NOT NULL.
            archive.CommandText = @"INSERT INTO WatchHistoryAudit(
    OriginalId,
    FilePath,
    EventType,
    EventTimeUTC,
    PositionMs,
    DurationMs,
    EpisodeId,
    SeriesId,
    SeasonNumber,
    EpisodeNumber,
    MediaType,
    TmdbId,
    MediaTitle,
    ArchivedAtUTC,
    ArchiveReason)
SELECT
    Id,
    FilePath,
    EventType,
    EventTimeUTC,
    PositionMs,
    DurationMs,
    EpisodeId,
    SeriesId,
    SeasonNumber,
    EpisodeNumber,
    COALESCE(NULLIF(MediaType,''),'tv'),
    TmdbId,
    MediaTitle,
    @archived,
    @reason
FROM WatchHistory
WHERE " + identityPredicate + ";";
            BindIdentity(archive, filePath, episodeId, tmdbId, seasonNumber, episodeNumber);
            // The "o" format gives a round-trip ISO 8601 timestamp, matching the format of the
            // inserted event's time.
            archive.Parameters.AddWithValue("@archived", DateTime.UtcNow.ToString("o"));
            archive.Parameters.AddWithValue("@reason", ManualUnseenEventType);
            archive.ExecuteNonQuery();
        }

        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM WatchHistory WHERE " + identityPredicate + ";";
            BindIdentity(delete, filePath, episodeId, tmdbId, seasonNumber, episodeNumber);
            delete.ExecuteNonQuery();
        }

        using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            // PositionMs is the literal 0, so the item resumes from the start, and Progress on a
            // loaded entry computes 0.
            insert.CommandText = @"INSERT INTO WatchHistory(
    FilePath,
    EventType,
    EventTimeUTC,
    PositionMs,
    DurationMs,
    EpisodeId,
    SeriesId,
    SeasonNumber,
    EpisodeNumber,
    MediaType,
    TmdbId,
    MediaTitle)
VALUES(
    @fp,
    @eventType,
    @utc,
    0,
    @duration,
    @eid,
    @sid,
    @sn,
    @en,
    @mediaType,
    @tmdb,
    @title);";
            // A missing path is stored as an empty string here, while BindIdentity binds it as
            // NULL for matching.
            insert.Parameters.AddWithValue("@fp", filePath ?? string.Empty);
            insert.Parameters.AddWithValue("@eventType", ManualUnseenEventType);
            insert.Parameters.AddWithValue("@utc", DateTime.UtcNow.ToString("o"));
            // Zero means no duration was known, so NULL is stored instead, which keeps the entry's
            // duration unknown rather than zero.
            insert.Parameters.AddWithValue("@duration", bestKnownDuration > 0 ? bestKnownDuration : DBNull.Value);
            insert.Parameters.AddWithValue("@eid", (object?)episodeId ?? DBNull.Value);
            insert.Parameters.AddWithValue("@sid", (object?)seriesId ?? DBNull.Value);
            insert.Parameters.AddWithValue("@sn", (object?)seasonNumber ?? DBNull.Value);
            insert.Parameters.AddWithValue("@en", (object?)episodeNumber ?? DBNull.Value);
            insert.Parameters.AddWithValue("@mediaType", MediaIdentityKey.NormalizeType(mediaType));
            insert.Parameters.AddWithValue("@tmdb", (object?)tmdbId ?? DBNull.Value);
            insert.Parameters.AddWithValue("@title", mediaTitle ?? string.Empty);
            insert.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Runs on every transition. IF NOT EXISTS makes repeated calls harmless, and the statement
    /// runs inside the caller's transaction.
    /// </summary>
    private static void EnsureAuditTable(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"CREATE TABLE IF NOT EXISTS WatchHistoryAudit(
    AuditId          INTEGER PRIMARY KEY AUTOINCREMENT,
    OriginalId       INTEGER NOT NULL,
    FilePath         TEXT    NOT NULL,
    EventType        TEXT    NOT NULL,
    EventTimeUTC     TEXT    NOT NULL,
    PositionMs       INTEGER NOT NULL,
    DurationMs       INTEGER,
    EpisodeId        TEXT,
    SeriesId         TEXT,
    SeasonNumber     INTEGER,
    EpisodeNumber    INTEGER,
    MediaType        TEXT    NOT NULL DEFAULT 'tv',
    TmdbId           INTEGER,
    MediaTitle       TEXT,
    ArchivedAtUTC    TEXT    NOT NULL,
    ArchiveReason    TEXT    NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_watch_history_audit_identity
    ON WatchHistoryAudit(MediaType, TmdbId, SeasonNumber, EpisodeNumber, ArchivedAtUTC);";
        command.ExecuteNonQuery();
    }

    private static long ReadBestKnownDuration(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string predicate,
        string? filePath,
        string? episodeId,
        int? tmdbId,
        int? seasonNumber,
        int? episodeNumber)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // MAX ignores NULLs. When no matching row has a duration, the furthest position is used
        // instead, and no matching rows give 0. For example, rows with NULL durations at positions
        // 120000 and 450000 give 450000.
        command.CommandText = "SELECT COALESCE(MAX(DurationMs), MAX(PositionMs), 0)\r\n" +
                              "FROM WatchHistory\r\nWHERE " + predicate + ";";
        BindIdentity(command, filePath, episodeId, tmdbId, seasonNumber, episodeNumber);

        object? value = command.ExecuteScalar();
        // ExecuteScalar may return null or DBNull; both become 0, which the insert then stores as
        // an unknown duration.
        return value == null || value is DBNull ? 0L : Convert.ToInt64(value);
    }

    private static string BuildIdentityPredicate(
        string? mediaType,
        int? tmdbId,
        string? episodeId,
        int? seasonNumber,
        int? episodeNumber)
    {
        // A movie with a positive TMDB id matches its path or any movie row with that id. An
        // episode id matches the path or that id, and also the TMDB season and episode when all
        // three numbers are positive. Without an episode id, those three numbers alone widen the
        // match. Anything else matches the path only.
        bool movie = string.Equals(mediaType, "movie", StringComparison.OrdinalIgnoreCase);
        if (movie && tmdbId.HasValue && tmdbId.Value > 0)
            return "(FilePath=@fp OR (COALESCE(NULLIF(MediaType,''),'tv')='movie' AND TmdbId=@tmdb))";

        if (!string.IsNullOrWhiteSpace(episodeId))
        {
            bool episodeNumbers = tmdbId.HasValue && tmdbId.Value > 0 &&
                                  seasonNumber.HasValue && seasonNumber.Value > 0 &&
                                  episodeNumber.HasValue && episodeNumber.Value > 0;
            // COALESCE(NULLIF(MediaType,''),'tv') treats rows with an empty or NULL type as tv,
            // matching how the archive step stores them.
            return episodeNumbers
                ? "(FilePath=@fp OR EpisodeId=@eid OR (COALESCE(NULLIF(MediaType,''),'tv')='tv' AND TmdbId=@tmdb AND SeasonNumber=@sn AND EpisodeNumber=@en))"
                : "(FilePath=@fp OR EpisodeId=@eid)";
        }

        if (tmdbId.HasValue && tmdbId.Value > 0 &&
            seasonNumber.HasValue && seasonNumber.Value > 0 &&
            episodeNumber.HasValue && episodeNumber.Value > 0)
        {
            return "(FilePath=@fp OR (COALESCE(NULLIF(MediaType,''),'tv')='tv' AND TmdbId=@tmdb AND SeasonNumber=@sn AND EpisodeNumber=@en))";
        }

        // For example, tv with TMDB id 1399, season 1, episode 0 and no episode id falls through
        // to this path-only match.
        return "FilePath=@fp";
    }

    private static void BindIdentity(
        SqliteCommand command,
        string? filePath,
        string? episodeId,
        int? tmdbId,
        int? seasonNumber,
        int? episodeNumber)
    {
        // A missing path binds as NULL, so FilePath=@fp matches no row, not every row stored with
        // an empty path.
        command.Parameters.AddWithValue("@fp", string.IsNullOrEmpty(filePath) ? DBNull.Value : filePath);
        // All five parameters are bound whatever the branch, so every predicate
        // BuildIdentityPredicate can return finds its names bound.
        command.Parameters.AddWithValue("@eid", (object?)episodeId ?? DBNull.Value);
        command.Parameters.AddWithValue("@tmdb", (object?)tmdbId ?? DBNull.Value);
        command.Parameters.AddWithValue("@sn", (object?)seasonNumber ?? DBNull.Value);
        command.Parameters.AddWithValue("@en", (object?)episodeNumber ?? DBNull.Value);
    }
}
