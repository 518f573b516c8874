/*
 * Keeps a per-user SQLite cache of scanned media files, one row per file path, holding the file's
 * last write time, media type, titles, season and episode, tmdb_id and release year. Each public
 * method opens its own connection to the file named by GetCachePath and first calls
 * EnsureDatabase, so the schema exists and is migrated before any query. The batch save methods
 * share one upsert command from BuildUpsertCommand, rebind it for each file with Bind, and commit
 * once. A read that passes a last write time returns a row only when the stored time string
 * matches exactly, so a changed file reads as uncached. RemoveMissingFiles deletes rows whose
 * paths were not seen in a scan, optionally only under one scanned root.
 */
using Microsoft.Data.Sqlite;

namespace SolriRen;

public static partial class LibraryCache
{
    public static string GetCachePath()
    {
        // The folder sits under the local application data folder; CreateDirectory does nothing if
        // it already exists, so every call can safely return a path whose folder is present.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraviVex");

        Directory.CreateDirectory(dir);

        return Path.Combine(dir, "library_cache.sqlite");
    }

    /// <summary>
    /// Runs before each database access in this class, so it must stay idempotent: every statement
    /// is either IF NOT EXISTS, guarded by a column check, or an UPDATE that only matches blank
    /// values.
    /// </summary>
    public static void EnsureDatabase()
    {
        using var conn = new SqliteConnection($"Data Source={GetCachePath()};");
        conn.Open();

        using var cmd = conn.CreateCommand();
        // CREATE TABLE IF NOT EXISTS leaves an existing files table exactly as it is, even when it
        // lacks columns listed here, which is why the column checks below are still needed.
        cmd.CommandText = """
            PRAGMA journal_mode=WAL;
            PRAGMA synchronous=NORMAL;

            CREATE TABLE IF NOT EXISTS files (
                path TEXT PRIMARY KEY,
                last_write_utc TEXT NOT NULL,
                series_title TEXT,
                season INTEGER,
                episode INTEGER,
                media_type TEXT NOT NULL DEFAULT 'tv',
                media_title TEXT,
                tmdb_id INTEGER,
                release_year INTEGER
            );

            CREATE INDEX IF NOT EXISTS idx_files_series ON files(series_title);
            """;
        cmd.ExecuteNonQuery();
        AddColumnIfMissing(conn, "files", "media_type", "TEXT NOT NULL DEFAULT 'tv'");
        AddColumnIfMissing(conn, "files", "media_title", "TEXT");
        AddColumnIfMissing(conn, "files", "tmdb_id", "INTEGER");
        AddColumnIfMissing(conn, "files", "release_year", "INTEGER");
        using (var migrate = conn.CreateCommand())
        {
            // Backfills blank rows: a NULL or whitespace media_type becomes 'tv', and a blank
            // media_title copies a non-blank series_title. Rows that already have values do not
            // match, so repeating this on every call changes nothing further.
            migrate.CommandText = """
                UPDATE files
                   SET media_type = 'tv'
                 WHERE media_type IS NULL OR TRIM(media_type) = '';

                UPDATE files
                   SET media_title = series_title
                 WHERE (media_title IS NULL OR TRIM(media_title) = '')
                   AND series_title IS NOT NULL
                   AND TRIM(series_title) <> '';
                """;
            migrate.ExecuteNonQuery();
        }
        // Created last because it refers to tmdb_id, which may only have been added by the column
        // checks above.
        using var index = conn.CreateCommand();
        index.CommandText = "CREATE INDEX IF NOT EXISTS idx_files_media_identity ON files(media_type, tmdb_id);";
        index.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns true only when the row exists, its stored time equals lastWriteUtc, its type is tv
    /// in any case, its series title is non-blank and its episode is above zero. Movie rows are
    /// stored with episode 0, so they always come back false here.
    /// </summary>
    public static bool TryGetCachedEpisode(
        string filePath,
        DateTime lastWriteUtc,
        out LibraryEpisode? episode)
    {
        episode = null;

        var entry = TryGetEntry(filePath, lastWriteUtc);
        if (entry == null ||
            !string.Equals(entry.MediaType, "tv", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(entry.SeriesTitle) ||
            entry.Episode <= 0)
        {
            return false;
        }

        // Built from the row alone; the result's FilePath is the argument, not a value read back
        // from the database.
        episode = new LibraryEpisode
        {
            SeriesTitle = entry.SeriesTitle,
            SeasonNumber = entry.Season,
            EpisodeNumber = entry.Episode,
            FilePath = filePath
        };
        return true;
    }

    /// <summary>
    /// Unlike SaveEpisodes, this uses the caller's lastWriteUtc and does not check that the file
    /// exists; a null episode or blank path writes nothing.
    /// </summary>
    public static void SaveEpisode(LibraryEpisode episode, DateTime lastWriteUtc)
    {
        if (episode == null || string.IsNullOrWhiteSpace(episode.FilePath))
            return;

        EnsureDatabase();
        using var conn = new SqliteConnection($"Data Source={GetCachePath()};");
        conn.Open();
        using var cmd = BuildUpsertCommand(conn);
        // The series title goes into both media_title and series_title. tmdb_id is bound NULL,
        // which the upsert's COALESCE turns into keeping any stored id, while release year is
        // bound NULL and replaces a stored year.
        Bind(
            cmd,
            episode.FilePath,
            lastWriteUtc,
            "tv",
            episode.SeriesTitle,
            null,
            null,
            episode.SeriesTitle,
            episode.SeasonNumber,
            episode.EpisodeNumber);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// All files are written in one transaction with one command, rebinding its parameters per
    /// file. A null sequence is treated as empty, and null entries, blank paths and files not on
    /// disk are skipped.
    /// </summary>
    public static void SaveEpisodes(IEnumerable<LibraryEpisode> episodes)
    {
        EnsureDatabase();

        using var conn = new SqliteConnection($"Data Source={GetCachePath()};");
        conn.Open();

        using var transaction = conn.BeginTransaction();
        using var cmd = BuildUpsertCommand(conn, transaction);

        foreach (var episode in episodes ?? Enumerable.Empty<LibraryEpisode>())
        {
            if (episode == null ||
                string.IsNullOrWhiteSpace(episode.FilePath) ||
                !File.Exists(episode.FilePath))
            {
                continue;
            }

            Bind(
                cmd,
                episode.FilePath,
                File.GetLastWriteTimeUtc(episode.FilePath),
                "tv",
                episode.SeriesTitle,
                null,
                null,
                episode.SeriesTitle,
                episode.SeasonNumber,
                episode.EpisodeNumber);
            cmd.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Same batch flow as SaveEpisodes, but rows are typed movie, carry the movie year, and get an
    /// empty series title with season 0 and episode 0.
    /// </summary>
    public static void SaveMovies(IEnumerable<LibraryMovie> movies)
    {
        EnsureDatabase();

        using var conn = new SqliteConnection($"Data Source={GetCachePath()};");
        conn.Open();
        using var transaction = conn.BeginTransaction();
        using var cmd = BuildUpsertCommand(conn, transaction);

        foreach (var movie in movies ?? Enumerable.Empty<LibraryMovie>())
        {
            if (movie == null ||
                string.IsNullOrWhiteSpace(movie.FilePath) ||
                !File.Exists(movie.FilePath))
            {
                continue;
            }

            Bind(
                cmd,
                movie.FilePath,
                File.GetLastWriteTimeUtc(movie.FilePath),
                "movie",
                movie.Title,
                null,
                movie.Year,
                "",
                0,
                0);
            cmd.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// A plain UPDATE: paths that have no cached row are not added. Unlike the upsert, this
    /// overwrites tmdb_id even with NULL, but keeps the stored release year when the structure has
    /// none.
    /// </summary>
    public static void UpdateResolvedIdentity(IEnumerable<SeriesStructure> structures)
    {
        EnsureDatabase();

        using var conn = new SqliteConnection($"Data Source={GetCachePath()};");
        conn.Open();
        using var transaction = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
            UPDATE files
               SET media_type=@media_type,
                   media_title=@media_title,
                   tmdb_id=@tmdb_id,
                   release_year=COALESCE(@release_year, release_year)
             WHERE path=@path;
            """;
        var mediaType = cmd.Parameters.Add("@media_type", SqliteType.Text);
        var title = cmd.Parameters.Add("@media_title", SqliteType.Text);
        var tmdbId = cmd.Parameters.Add("@tmdb_id", SqliteType.Integer);
        var year = cmd.Parameters.Add("@release_year", SqliteType.Integer);
        var path = cmd.Parameters.Add("@path", SqliteType.Text);

        foreach (var structure in structures ?? Enumerable.Empty<SeriesStructure>())
        {
            // Only a positive integer id is stored. For example "1399" gives 1399, while "0", "-5"
            // or a non-numeric id give NULL, clearing any stored tmdb_id for those paths.
            int? id = int.TryParse(structure.SeriesId, out var parsed) && parsed > 0
                ? parsed
                : null;
            var type = structure.IsMovie ? "movie" : "tv";
            // A movie updates its single MoviePath; a series updates every episode path. Blank
            // paths are filtered out below.
            var filePaths = structure.IsMovie
                ? new[] { structure.MoviePath }
                : structure.Episodes.Select(x => x.Path);
            foreach (var filePath in filePaths.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                // The parameter objects are shared across every row, so all five values are set
                // again before each execution.
                mediaType.Value = type;
                title.Value = structure.SeriesTitle ?? "";
                tmdbId.Value = id ?? (object)DBNull.Value;
                year.Value = structure.ReleaseYear ?? (object)DBNull.Value;
                path.Value = filePath;
                cmd.ExecuteNonQuery();
            }
        }
        transaction.Commit();
    }

    /// <summary>
    /// The out values get their defaults first, so any false return, including one from a caught
    /// exception, leaves them as "tv", null, "" and null. No last write check is made here, so a
    /// row for a changed file is still read.
    /// </summary>
    public static bool TryGetMediaIdentity(
        string filePath,
        out string mediaType,
        out int? tmdbId,
        out string mediaTitle,
        out int? releaseYear)
    {
        mediaType = "tv";
        tmdbId = null;
        mediaTitle = "";
        releaseYear = null;
        if (string.IsNullOrWhiteSpace(filePath)) return false;
        try
        {
            EnsureDatabase();
            using var conn = new SqliteConnection($"Data Source={GetCachePath()};");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT media_type, media_title, tmdb_id, release_year, series_title
                FROM files
                WHERE path=@path
                LIMIT 1;
                """;
            cmd.Parameters.AddWithValue("@path", filePath);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read()) return false;
            // Any stored type other than movie, in any case, is reported as tv.
            mediaType = reader.IsDBNull(0) ? "tv" : NormalizeMediaType(reader.GetString(0));
            mediaTitle = reader.IsDBNull(1) ? "" : reader.GetString(1);
            tmdbId = reader.IsDBNull(2) ? null : Convert.ToInt32(reader.GetValue(2));
            releaseYear = reader.IsDBNull(3) ? null : Convert.ToInt32(reader.GetValue(3));
            // A blank media_title falls back to series_title when that column is not NULL.
            if (string.IsNullOrWhiteSpace(mediaTitle) && !reader.IsDBNull(4)) mediaTitle = reader.GetString(4);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns every row without checking timestamps. NULL columns become "", "tv", null or 0, and
    /// rows with a blank path are dropped. The media type is returned as stored, without
    /// normalizing.
    /// </summary>
    public static List<LibraryCacheEntry> GetAllEntries()
    {
        EnsureDatabase();
        var result = new List<LibraryCacheEntry>();

        using var connection = new SqliteConnection($"Data Source={GetCachePath()};");
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT path,last_write_utc,media_type,media_title,tmdb_id,release_year,
                   series_title,season,episode
            FROM files;
            """;

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            var entry = new LibraryCacheEntry
            {
                Path =
                    reader.IsDBNull(0)
                        ? ""
                        : reader.GetString(0),
                LastWriteUtc =
                    reader.IsDBNull(1)
                        ? ""
                        : reader.GetString(1),
                MediaType =
                    reader.IsDBNull(2)
                        ? "tv"
                        : reader.GetString(2),
                MediaTitle =
                    reader.IsDBNull(3)
                        ? ""
                        : reader.GetString(3),
                TmdbId =
                    reader.IsDBNull(4)
                        ? null
                        : Convert.ToInt32(reader.GetValue(4)),
                ReleaseYear =
                    reader.IsDBNull(5)
                        ? null
                        : Convert.ToInt32(reader.GetValue(5)),
                SeriesTitle =
                    reader.IsDBNull(6)
                        ? ""
                        : reader.GetString(6),
                Season =
                    reader.IsDBNull(7)
                        ? 0
                        : Convert.ToInt32(reader.GetValue(7)),
                Episode =
                    reader.IsDBNull(8)
                        ? 0
                        : Convert.ToInt32(reader.GetValue(8))
            };

            if (!string.IsNullOrWhiteSpace(entry.Path))
                result.Add(entry);
        }

        return result;
    }

    /// <summary>
    /// A row is deleted when its exact stored path is not in existingPaths, matched with that set's
    /// own comparer. With scannedRoot given, rows outside that root are kept, so a scan of one
    /// folder leaves other folders' rows alone. Each delete runs on its own, outside any
    /// transaction.
    /// </summary>
    public static void RemoveMissingFiles(
        HashSet<string> existingPaths,
        string? scannedRoot = null)
    {
        EnsureDatabase();

        using var connection =
            new SqliteConnection($"Data Source={GetCachePath()};");

        connection.Open();

        var stale =
            new List<string>();

        // All paths are read into a list first, and the reader is disposed at the end of this
        // block before any DELETE runs on the same connection.
        using (var read = connection.CreateCommand())
        {
            read.CommandText =
                "SELECT path FROM files;";

            using var reader =
                read.ExecuteReader();

            while (reader.Read())
            {
                if (!reader.IsDBNull(0))
                    stale.Add(reader.GetString(0));
            }
        }

        foreach (var path in stale)
        {
            if (existingPaths.Contains(path))
                continue;

            if (!string.IsNullOrWhiteSpace(scannedRoot) &&
                !IsPathUnderRoot(path, scannedRoot))
            {
                continue;
            }

            using var delete =
                connection.CreateCommand();

            delete.CommandText =
                "DELETE FROM files WHERE path=@path;";

            delete.Parameters.AddWithValue(
                "@path",
                path);

            delete.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Both paths are made absolute, trailing separators are trimmed, and the comparison ignores
    /// case. The separator appended to root stops a sibling prefix from matching: with root
    /// C:\Media, C:\Media2\a.mkv does not start with C:\Media\ and returns false. A path that
    /// GetFullPath rejects also returns false, so RemoveMissingFiles keeps that row.
    /// </summary>
    private static bool IsPathUnderRoot(string filePath, string rootPath)
    {
        try
        {
            var full = Path.GetFullPath(filePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(full, root, StringComparison.OrdinalIgnoreCase) ||
                   full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null for a blank path, a missing row or a stale row. The timestamp test is an
    /// ordinal match of "o" strings, which include seven fractional digits and mark the Kind: a Utc
    /// time ends in Z and an Unspecified one has no suffix, so the same instant with a different
    /// Kind does not match.
    /// </summary>
    private static LibraryCacheEntry? TryGetEntry(string filePath, DateTime lastWriteUtc)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return null;

        EnsureDatabase();

        using var conn = new SqliteConnection($"Data Source={GetCachePath()};");
        conn.Open();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT path,last_write_utc,media_type,media_title,tmdb_id,release_year,
                   series_title,season,episode
            FROM files WHERE path=@path LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("@path", filePath);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            return null;

        var cachedLastWrite = reader.IsDBNull(1) ? "" : reader.GetString(1);
        if (!string.Equals(cachedLastWrite, lastWriteUtc.ToString("o"), StringComparison.Ordinal))
            return null;

        return new LibraryCacheEntry
        {
            Path = reader.GetString(0),
            LastWriteUtc = cachedLastWrite,
            MediaType = reader.IsDBNull(2) ? "tv" : reader.GetString(2),
            MediaTitle = reader.IsDBNull(3) ? "" : reader.GetString(3),
            TmdbId = reader.IsDBNull(4) ? null : Convert.ToInt32(reader.GetValue(4)),
            ReleaseYear = reader.IsDBNull(5) ? null : Convert.ToInt32(reader.GetValue(5)),
            SeriesTitle = reader.IsDBNull(6) ? "" : reader.GetString(6),
            Season = reader.IsDBNull(7) ? 0 : Convert.ToInt32(reader.GetValue(7)),
            Episode = reader.IsDBNull(8) ? 0 : Convert.ToInt32(reader.GetValue(8))
        };
    }

    /// <summary>
    /// Declares the parameters once without values; Bind fills them before each execution, and the
    /// caller owns and disposes the command. On a path conflict every column takes the new value
    /// except tmdb_id, which keeps a stored non-NULL id, so a rescan does not clear an id already
    /// resolved.
    /// </summary>
    private static SqliteCommand BuildUpsertCommand(
        SqliteConnection conn,
        SqliteTransaction? transaction = null)
    {
        var cmd = conn.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
            INSERT INTO files(
                path,last_write_utc,media_type,media_title,tmdb_id,release_year,
                series_title,season,episode)
            VALUES(
                @path,@last_write_utc,@media_type,@media_title,@tmdb_id,@release_year,
                @series_title,@season,@episode)
            ON CONFLICT(path) DO UPDATE SET
                last_write_utc=excluded.last_write_utc,
                media_type=excluded.media_type,
                media_title=excluded.media_title,
                tmdb_id=COALESCE(files.tmdb_id, excluded.tmdb_id),
                release_year=excluded.release_year,
                series_title=excluded.series_title,
                season=excluded.season,
                episode=excluded.episode;
            """;

        cmd.Parameters.Add("@path", SqliteType.Text);
        cmd.Parameters.Add("@last_write_utc", SqliteType.Text);
        cmd.Parameters.Add("@media_type", SqliteType.Text);
        cmd.Parameters.Add("@media_title", SqliteType.Text);
        cmd.Parameters.Add("@tmdb_id", SqliteType.Integer);
        cmd.Parameters.Add("@release_year", SqliteType.Integer);
        cmd.Parameters.Add("@series_title", SqliteType.Text);
        cmd.Parameters.Add("@season", SqliteType.Integer);
        cmd.Parameters.Add("@episode", SqliteType.Integer);

        return cmd;
    }

    /// <summary>
    /// Null titles are stored as "", and null ids or years as DBNull. The time is written as its
    /// "o" round-trip string, the same form TryGetEntry compares against.
    /// </summary>
    private static void Bind(
        SqliteCommand cmd, string path, DateTime lastWriteUtc, string mediaType, string mediaTitle,
        int? tmdbId, int? releaseYear, string seriesTitle, int season, int episode)
    {
        cmd.Parameters["@path"].Value = path;
        cmd.Parameters["@last_write_utc"].Value = lastWriteUtc.ToString("o");
        cmd.Parameters["@media_type"].Value = mediaType;
        cmd.Parameters["@media_title"].Value = mediaTitle ?? "";
        cmd.Parameters["@tmdb_id"].Value = (object?)tmdbId ?? DBNull.Value;
        cmd.Parameters["@release_year"].Value = (object?)releaseYear ?? DBNull.Value;
        cmd.Parameters["@series_title"].Value = seriesTitle ?? "";
        cmd.Parameters["@season"].Value = season;
        cmd.Parameters["@episode"].Value = episode;
    }

    private static string NormalizeMediaType(string? value) => string.Equals(value, "movie", StringComparison.OrdinalIgnoreCase) ? "movie" : "tv";

    private static void AddColumnIfMissing(SqliteConnection conn, string table, string column, string definition)
    {
        using var check = conn.CreateCommand();
        check.CommandText = $"PRAGMA table_info({table});";
        using var reader = check.ExecuteReader();
        while (reader.Read())
        {
            if (!reader.IsDBNull(1) && string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return;
        }

        reader.Close();
        using var alter = conn.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
        alter.ExecuteNonQuery();
    }
}
