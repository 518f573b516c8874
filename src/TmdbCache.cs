/*
 * Keeps a local SQLite cache of TV series details, their seasons and an ordered top-cast list, all
 * keyed by the series' numeric id. EnsureDatabase creates the three tables and adds any missing
 * columns, so it needs to run before the upsert and read methods use a database that may lack
 * them. Every public method opens its own short-lived connection through Open and disposes it on
 * return, so no connection or transaction is shared between calls. Writes replace rows by primary
 * key, and reads map NULL columns back to null on the three entry classes.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace SolriRen
{
    internal static class TmdbCache
    {
        /// <summary>The SQLite file every method here opens.</summary>
        public static string DbPath => TalvelioPaths.TmdbDbPath;

        /// <summary>
        /// Can be called repeatedly: every CREATE uses IF NOT EXISTS, each EnsureColumn call adds a
        /// column only when it is absent, and the two UPDATE passes only touch rows still missing a
        /// value.
        /// </summary>
        public static void EnsureDatabase()
        {
            TalvelioPaths.EnsureDirs();

            using var conn = Open();

            using var cmd = conn.CreateCommand();
            // WAL is a persistent mode stored in the database file, so setting it here carries
            // over to the later connections Open makes; synchronous is a per-connection setting
            // and only affects this connection.
            cmd.CommandText = @"
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;

CREATE TABLE IF NOT EXISTS tv_series (
    tmdb_id         INTEGER PRIMARY KEY,
    name            TEXT NOT NULL,
    original_name   TEXT,
    first_air_date  TEXT,
    overview        TEXT,
    poster_path     TEXT,
    backdrop_path   TEXT,
    vote_average    REAL,
    vote_count      INTEGER,
    genres_json     TEXT,
    raw_json        TEXT,
    updated_utc     TEXT
);

CREATE TABLE IF NOT EXISTS tv_seasons (
    tmdb_tv_id      INTEGER NOT NULL,
    season_number   INTEGER NOT NULL,
    name            TEXT,
    air_date        TEXT,
    poster_path     TEXT,
    episode_count   INTEGER,
    raw_json        TEXT,
    updated_utc     TEXT,
    PRIMARY KEY (tmdb_tv_id, season_number)
);

CREATE TABLE IF NOT EXISTS tv_cast_top (
    tmdb_tv_id      INTEGER NOT NULL,
    ord             INTEGER NOT NULL,     -- 1..N
    person_id       INTEGER NOT NULL,
    name            TEXT NOT NULL,
    character       TEXT,
    profile_path    TEXT,
    raw_json        TEXT,
    updated_utc     TEXT,
    PRIMARY KEY (tmdb_tv_id, ord)
);

CREATE INDEX IF NOT EXISTS idx_tv_series_name ON tv_series(name);
CREATE INDEX IF NOT EXISTS idx_tv_series_original_name ON tv_series(original_name);
CREATE INDEX IF NOT EXISTS idx_tv_seasons_tv ON tv_seasons(tmdb_tv_id);
CREATE INDEX IF NOT EXISTS idx_tv_cast_tv ON tv_cast_top(tmdb_tv_id);
";
            // Microsoft.Data.Sqlite runs each statement of this batch in turn within the one
            // ExecuteNonQuery call.
            cmd.ExecuteNonQuery();

            // Migrations / hard guarantees (fresh installs + upgrades)
            // Do NOT allow runtime to throw "no such column: original_name"
            EnsureColumn(conn, "tv_series", "original_name", "TEXT");
            // CREATE TABLE IF NOT EXISTS leaves an older table in its old shape, so each column is
            // checked and added one at a time; on a fresh database every call finds the column and
            // returns without altering anything.
            EnsureColumn(conn, "tv_series", "first_air_date", "TEXT");
            EnsureColumn(conn, "tv_series", "overview", "TEXT");
            EnsureColumn(conn, "tv_series", "poster_path", "TEXT");
            EnsureColumn(conn, "tv_series", "backdrop_path", "TEXT");
            EnsureColumn(conn, "tv_series", "vote_average", "REAL");
            EnsureColumn(conn, "tv_series", "vote_count", "INTEGER");
            EnsureColumn(conn, "tv_series", "genres_json", "TEXT");
            EnsureColumn(conn, "tv_series", "raw_json", "TEXT");
            EnsureColumn(conn, "tv_series", "updated_utc", "TEXT");

            EnsureColumn(conn, "tv_seasons", "raw_json", "TEXT");
            EnsureColumn(conn, "tv_seasons", "updated_utc", "TEXT");

            EnsureColumn(conn, "tv_cast_top", "raw_json", "TEXT");
            EnsureColumn(conn, "tv_cast_top", "updated_utc", "TEXT");
            EnsureColumn(conn, "tv_cast_top", "character", "TEXT");
            EnsureColumn(conn, "tv_cast_top", "profile_path", "TEXT");

            // Backfills original_name from name so older rows match what UpsertTvSeries writes. A
            // row whose name is also blank keeps its blank original_name. Any error is ignored, so
            // the rest of the setup still runs.
            try
            {
                using var fix = conn.CreateCommand();
                fix.CommandText = @"
UPDATE tv_series
   SET original_name = name
 WHERE (original_name IS NULL OR TRIM(original_name) = '')
   AND name IS NOT NULL
   AND TRIM(name) <> '';
";
                fix.ExecuteNonQuery();
            }
            catch { }

            // Extra safety: if any legacy rows exist with NULLs, keep them usable.
            try
            {
                // Rows without an updated_utc get the current UTC time in the same text format the
                // upserts write, so all rows carry a value of one shape.
                using var stamp = conn.CreateCommand();
                stamp.CommandText = @"
UPDATE tv_series
   SET updated_utc = @u
 WHERE updated_utc IS NULL OR TRIM(updated_utc) = '';
";
                stamp.Parameters.AddWithValue("@u", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
                stamp.ExecuteNonQuery();
            }
            catch { }
        }

        // ---------------------------
        // Upserts
        // ---------------------------

        public static void UpsertTvSeries(TvSeriesEntry e)
        {
            // Inserts the row, or overwrites every column of the existing row for e.TmdbId. A null
            // property therefore clears a value already stored, and updated_utc always becomes
            // now.
            using var conn = Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO tv_series
(tmdb_id, name, original_name, first_air_date, overview, poster_path, backdrop_path,
 vote_average, vote_count, genres_json, raw_json, updated_utc)
VALUES
(@id, @name, @orig, @fad, @ov, @pp, @bp, @va, @vc, @gj, @raw, @u)
ON CONFLICT(tmdb_id) DO UPDATE SET
name=@name,
original_name=@orig,
first_air_date=@fad,
overview=@ov,
poster_path=@pp,
backdrop_path=@bp,
vote_average=@va,
vote_count=@vc,
genres_json=@gj,
raw_json=@raw,
updated_utc=@u;
";
            cmd.Parameters.AddWithValue("@id", e.TmdbId);
            // name is NOT NULL in the schema, so a null Name is stored as an empty string instead
            // of failing the insert.
            cmd.Parameters.AddWithValue("@name", e.Name ?? "");
            // original_name falls back to Name, then to NULL. For example, OriginalName null and
            // Name "X" stores "X". An empty-string OriginalName is kept as it is, because ?? only
            // replaces null.
            cmd.Parameters.AddWithValue("@orig", (object?)e.OriginalName ?? (object?)e.Name ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@fad", (object?)e.FirstAirDate ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ov", (object?)e.Overview ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@pp", (object?)e.PosterPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@bp", (object?)e.BackdropPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@va", (object?)e.VoteAverage ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@vc", (object?)e.VoteCount ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@gj", (object?)e.GenresJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@raw", (object?)e.RawJson ?? DBNull.Value);
            // Second-resolution UTC text in a fixed year-first format, so comparing the strings
            // orders the rows by time.
            cmd.Parameters.AddWithValue("@u", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Keyed by series id plus season number, so upserting the same season again overwrites its
        /// fields. Seasons left out of a later call stay in the table, because nothing here deletes
        /// seasons.
        /// </summary>
        public static void UpsertTvSeason(int tmdbTvId, TvSeasonEntry s)
        {
            using var conn = Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO tv_seasons
(tmdb_tv_id, season_number, name, air_date, poster_path, episode_count, raw_json, updated_utc)
VALUES
(@tid, @sn, @name, @ad, @pp, @ec, @raw, @u)
ON CONFLICT(tmdb_tv_id, season_number) DO UPDATE SET
name=@name,
air_date=@ad,
poster_path=@pp,
episode_count=@ec,
raw_json=@raw,
updated_utc=@u;
";
            cmd.Parameters.AddWithValue("@tid", tmdbTvId);
            cmd.Parameters.AddWithValue("@sn", s.SeasonNumber);
            cmd.Parameters.AddWithValue("@name", (object?)s.Name ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ad", (object?)s.AirDate ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@pp", (object?)s.PosterPath ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ec", (object?)s.EpisodeCount ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@raw", (object?)s.RawJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@u", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes and reinserts inside one transaction, so the old list is replaced as a whole. If
        /// anything throws before Commit, disposing tx rolls back and the old cast remains. An
        /// empty list just clears the cast for that series.
        /// </summary>
        public static void ReplaceTopCast(int tmdbTvId, List<TvCastEntry> castInOrder)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();

            using (var del = conn.CreateCommand())
            {
                // Microsoft.Data.Sqlite requires every command on a connection with a pending
                // transaction to be enlisted in it, so both the delete and insert commands set
                // Transaction = tx.
                del.Transaction = tx;
                del.CommandText = "DELETE FROM tv_cast_top WHERE tmdb_tv_id=@tid;";
                del.Parameters.AddWithValue("@tid", tmdbTvId);
                del.ExecuteNonQuery();
            }

            int ord = 0;
            foreach (var c in castInOrder)
            {
                // Incremented before use, so the first cast member gets ord 1 and a three-item
                // list gets 1, 2 and 3, matching the primary key (tmdb_tv_id, ord).
                ord++;
                using var ins = conn.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = @"
INSERT INTO tv_cast_top
(tmdb_tv_id, ord, person_id, name, character, profile_path, raw_json, updated_utc)
VALUES
(@tid, @ord, @pid, @name, @ch, @pp, @raw, @u);";
                ins.Parameters.AddWithValue("@tid", tmdbTvId);
                ins.Parameters.AddWithValue("@ord", ord);
                ins.Parameters.AddWithValue("@pid", c.PersonId);
                // As with series names, name is NOT NULL, so a null Name is stored as an empty
                // string.
                ins.Parameters.AddWithValue("@name", c.Name ?? "");
                ins.Parameters.AddWithValue("@ch", (object?)c.Character ?? DBNull.Value);
                ins.Parameters.AddWithValue("@pp", (object?)c.ProfilePath ?? DBNull.Value);
                ins.Parameters.AddWithValue("@raw", (object?)c.RawJson ?? DBNull.Value);
                ins.Parameters.AddWithValue("@u", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
                ins.ExecuteNonQuery();
            }

            tx.Commit();
        }

        // ---------------------------
        // Reads
        // ---------------------------

        public static TvSeriesEntry? GetTvSeries(int tmdbTvId)
        {
            // The SELECT also turns an empty or space-only original_name into name. For example, "
            // " comes back as the series name.
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // original_name is guaranteed by migrations; still safe if old rows had NULL
            cmd.CommandText = @"
SELECT tmdb_id,
       name,
       COALESCE(NULLIF(TRIM(original_name), ''), name) AS original_name,
       first_air_date,
       overview,
       poster_path,
       backdrop_path,
       vote_average,
       vote_count,
       genres_json,
       raw_json
FROM tv_series
WHERE tmdb_id = @id
LIMIT 1;";
            cmd.Parameters.AddWithValue("@id", tmdbTvId);

            using var rd = cmd.ExecuteReader();
            // An id with no cached row yields null rather than an empty entry.
            if (!rd.Read()) return null;

            // The ordinals 0 to 10 follow the SELECT column order, so adding or reordering
            // selected columns means renumbering these reads.
            return new TvSeriesEntry
            {
                TmdbId = rd.GetInt32(0),
                Name = rd.IsDBNull(1) ? null : rd.GetString(1),
                OriginalName = rd.IsDBNull(2) ? null : rd.GetString(2),
                FirstAirDate = rd.IsDBNull(3) ? null : rd.GetString(3),
                Overview = rd.IsDBNull(4) ? null : rd.GetString(4),
                PosterPath = rd.IsDBNull(5) ? null : rd.GetString(5),
                BackdropPath = rd.IsDBNull(6) ? null : rd.GetString(6),
                VoteAverage = rd.IsDBNull(7) ? null : rd.GetDouble(7),
                VoteCount = rd.IsDBNull(8) ? null : rd.GetInt32(8),
                GenresJson = rd.IsDBNull(9) ? null : rd.GetString(9),
                RawJson = rd.IsDBNull(10) ? null : rd.GetString(10)
            };
        }

        /// <summary>
        /// Returns an empty list, not null, when the series has no cached seasons. Results are
        /// sorted by season number.
        /// </summary>
        public static List<TvSeasonEntry> GetSeasons(int tmdbTvId)
        {
            var list = new List<TvSeasonEntry>();

            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
SELECT season_number, name, air_date, poster_path, episode_count, raw_json
FROM tv_seasons
WHERE tmdb_tv_id = @tid
ORDER BY season_number;";
            cmd.Parameters.AddWithValue("@tid", tmdbTvId);

            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                list.Add(new TvSeasonEntry
                {
                    SeasonNumber = rd.GetInt32(0),
                    Name = rd.IsDBNull(1) ? null : rd.GetString(1),
                    AirDate = rd.IsDBNull(2) ? null : rd.GetString(2),
                    PosterPath = rd.IsDBNull(3) ? null : rd.GetString(3),
                    EpisodeCount = rd.IsDBNull(4) ? null : rd.GetInt32(4),
                    RawJson = rd.IsDBNull(5) ? null : rd.GetString(5)
                });
            }

            return list;
        }

        /// <summary>
        /// Sorted by ord, which ReplaceTopCast assigns from 1 in the caller's list order, so this
        /// reproduces that order. Returns an empty list when nothing is cached.
        /// </summary>
        public static List<TvCastEntry> GetTopCast(int tmdbTvId)
        {
            var list = new List<TvCastEntry>();

            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
SELECT person_id, name, character, profile_path, raw_json
FROM tv_cast_top
WHERE tmdb_tv_id = @tid
ORDER BY ord;";
            cmd.Parameters.AddWithValue("@tid", tmdbTvId);

            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                list.Add(new TvCastEntry
                {
                    PersonId = rd.GetInt32(0),
                    Name = rd.IsDBNull(1) ? null : rd.GetString(1),
                    Character = rd.IsDBNull(2) ? null : rd.GetString(2),
                    ProfilePath = rd.IsDBNull(3) ? null : rd.GetString(3),
                    RawJson = rd.IsDBNull(4) ? null : rd.GetString(4)
                });
            }

            return list;
        }

        // ---------------------------
        // Helpers
        // ---------------------------

        private static void EnsureColumn(SqliteConnection conn, string table, string column, string type)
        {
            // table, column and type are spliced into the SQL text because SQLite does not accept
            // parameters for identifiers; every caller in this class passes fixed literals. Any
            // exception, including one from ALTER, is caught and ignored, leaving the table
            // unchanged.
            try
            {
                using var check = conn.CreateCommand();
                check.CommandText = $"PRAGMA table_info({table});";

                bool exists = false;
                using (var rd = check.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // PRAGMA table_info columns: cid,name,type,notnull,dflt_value,pk
                        var name = rd.IsDBNull(1) ? "" : rd.GetString(1);
                        // SQLite treats column names case-insensitively, so the ordinal
                        // case-insensitive compare prevents a second ADD COLUMN for a name that
                        // differs only in case.
                        if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
                        {
                            exists = true;
                            break;
                        }
                    }
                }

                if (exists) return;

                using var alter = conn.CreateCommand();
                alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type};";
                alter.ExecuteNonQuery();
            }
            catch { }
        }

        /// <summary>
        /// Returns an already opened connection that the caller owns and must dispose. Each call
        /// opens a new connection to the same file.
        /// </summary>
        private static SqliteConnection Open()
        {
            TalvelioPaths.EnsureDirs();
            var path = TalvelioPaths.TmdbDbPath;

            // Microsoft.Data.Sqlite's default mode creates the file when it does not exist, so the
            // first Open produces an empty database for EnsureDatabase to fill.
            var conn = new SqliteConnection($"Data Source={path};");
            conn.Open();
            return conn;
        }
    }

    /// <summary>
    /// Mirrors one tv_series row. Nullable properties map to NULL columns, and updated_utc has no
    /// property because GetTvSeries does not select it.
    /// </summary>
    internal sealed class TvSeriesEntry
    {
        public int TmdbId { get; set; }
        public string? Name { get; set; }
        public string? OriginalName { get; set; }
        public string? FirstAirDate { get; set; }
        public string? Overview { get; set; }
        public string? PosterPath { get; set; }
        public string? BackdropPath { get; set; }
        public double? VoteAverage { get; set; }
        public int? VoteCount { get; set; }
        public string? GenresJson { get; set; }
        public string? RawJson { get; set; }
    }

    /// <summary>
    /// Mirrors one tv_seasons row without its series id, which UpsertTvSeason and GetSeasons take
    /// as a separate argument.
    /// </summary>
    internal sealed class TvSeasonEntry
    {
        public int SeasonNumber { get; set; }
        public string? Name { get; set; }
        public string? AirDate { get; set; }
        public string? PosterPath { get; set; }
        public int? EpisodeCount { get; set; }
        public string? RawJson { get; set; }
    }

    /// <summary>
    /// Mirrors one tv_cast_top row with no ord property: its position in the list passed to
    /// ReplaceTopCast, or returned by GetTopCast, stands for it.
    /// </summary>
    internal sealed class TvCastEntry
    {
        public int PersonId { get; set; }
        public string? Name { get; set; }
        public string? Character { get; set; }
        public string? ProfilePath { get; set; }
        public string? RawJson { get; set; }
    }
}
