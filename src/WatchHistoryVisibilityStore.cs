/*
 * Stores hidden watch-history titles in a SQLite table inside the watch-history database. KeyFor
 * derives a single key from type, TMDB id, series id and title, and all operations use it to find
 * a title. Hide upserts the key, Unhide deletes it, and ReadHiddenKeys loads every key into a
 * case-insensitive set. Each call opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace SolriRen;

internal static class WatchHistoryVisibilityStore
{
    /// <summary>
    /// Built again on each access from the current database path.
    /// </summary>
    private static string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = TalvelioPaths.WatchHistoryDbPath
    }.ToString();

    public static void EnsureTable()
    {
        // Directories are created first so that SQLite can create the database file.
        TalvelioPaths.EnsureDirs();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var command = conn.CreateCommand();
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS WatchHistoryHiddenTitles(
                MediaKey TEXT PRIMARY KEY,
                HiddenAtUtc TEXT NOT NULL
            );
            """;
        command.ExecuteNonQuery();
    }

    public static void Hide(WatchHistoryViewRow row)
    {
        // Null rows and rows that yield no key are ignored.
        if (row is null)
            return;

        string key = KeyFor(row.MediaType, row.TmdbId, row.SeriesId, row.DisplayTitle);
        if (key.Length == 0)
            return;

        EnsureTable();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var command = conn.CreateCommand();
        // Upsert: hiding a title that is already hidden only refreshes its timestamp.
        command.CommandText =
            """
            INSERT INTO WatchHistoryHiddenTitles(MediaKey,HiddenAtUtc)
            VALUES(@key,@utc)
            ON CONFLICT(MediaKey) DO UPDATE SET HiddenAtUtc=excluded.HiddenAtUtc;
            """;
        command.Parameters.AddWithValue("@key", key);
        // Round-trip "O" format, which keeps the full precision and the offset.
        command.Parameters.AddWithValue("@utc", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    public static bool IsHidden(WatchHistoryEntry entry)
    {
        string key = KeyFor(entry.MediaType, entry.TmdbId, entry.SeriesId, entry.DisplayTitle);
        // Reads the whole table on each call; when checking many entries, one ReadHiddenKeys set
        // gives the same answers with a single query.
        return key.Length > 0 && ReadHiddenKeys().Contains(key);
    }

    public static HashSet<string> ReadHiddenKeys()
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With no database file, reading returns an empty set and does not create the file.
        if (!File.Exists(TalvelioPaths.WatchHistoryDbPath))
            return keys;

        try
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            using var command = conn.CreateCommand();
            command.CommandText = "SELECT MediaKey FROM WatchHistoryHiddenTitles;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (reader.IsDBNull(0))
                    continue;

                string key = reader.GetString(0);
                if (!string.IsNullOrWhiteSpace(key))
                    keys.Add(key);
            }
        }
        catch
        {
            // Missing reset tables must not make remembered movies disappear after upgrades.
        }

        return keys;
    }

    public static void Unhide(
        string? mediaType,
        int? tmdbId,
        string? seriesId,
        string? title)
    {
        string key = KeyFor(mediaType, tmdbId, seriesId, title);
        // Also returns early when the file is missing, so unhiding never creates a database.
        if (key.Length == 0 || !File.Exists(TalvelioPaths.WatchHistoryDbPath))
            return;

        EnsureTable();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var command = conn.CreateCommand();
        command.CommandText = "DELETE FROM WatchHistoryHiddenTitles WHERE MediaKey=@key;";
        command.Parameters.AddWithValue("@key", key);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A positive TMDB id wins; next, a "tv" type with a series id gives, for example, " ABC " →
    /// "tv-series:abc"; otherwise "type-title:" plus the normalised title. A blank title gives an
    /// empty string, meaning no key.
    /// </summary>
    public static string KeyFor(
        string? mediaType,
        int? tmdbId,
        string? seriesId,
        string? title)
    {
        string type = MediaIdentityKey.NormalizeType(mediaType);
        if (tmdbId is > 0)
            return MediaIdentityKey.For(type, tmdbId);

        if (type == "tv" && !string.IsNullOrWhiteSpace(seriesId))
            return "tv-series:" + Normalize(seriesId);

        string normalizedTitle = Normalize(title);
        return normalizedTitle.Length > 0 ? $"{type}-title:{normalizedTitle}" : string.Empty;
    }

    private static string Normalize(string? value) =>
        (value ?? string.Empty).Trim().ToLowerInvariant();
}
