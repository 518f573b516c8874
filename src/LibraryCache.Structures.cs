using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SolriRen;

/// <summary>
/// The built library (series and movie structures per root) and the paths still waiting to be
/// processed after a filesystem event, both kept in library_cache.sqlite next to the files table.
/// </summary>
public static partial class LibraryCache
{
    private static readonly object StructuresLock = new();
    private static Dictionary<string, List<SeriesStructure>> _structures = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Root (full path, no trailing separator), part ("series" or "movies") and suffix, joined by '|'.</summary>
    public static string BuildCacheKey(string root, string part, string suffix)
    {
        string full;
        try { full = Path.GetFullPath(root ?? ""); } catch { full = root ?? ""; }
        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + "|" + part + "|" + suffix;
    }

    /// <summary>Reads every stored structure list; a row whose JSON cannot be read is skipped.</summary>
    public static Dictionary<string, List<SeriesStructure>> Load()
    {
        var loaded = new Dictionary<string, List<SeriesStructure>>(StringComparer.OrdinalIgnoreCase);
        using (var conn = OpenStructures())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT cache_key, json FROM library_structures;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                try
                {
                    var list = JsonSerializer.Deserialize<List<SeriesStructure>>(r.GetString(1));
                    if (list != null) loaded[r.GetString(0)] = list;
                }
                catch (JsonException)
                {
                }
            }
        }
        lock (StructuresLock)
            _structures = new Dictionary<string, List<SeriesStructure>>(loaded, StringComparer.OrdinalIgnoreCase);
        return loaded;
    }

    /// <summary>Replaces one key's structures in memory; SaveAsync writes them.</summary>
    internal static void SetStructures(string cacheKey, List<SeriesStructure> structures)
    {
        lock (StructuresLock)
            _structures[cacheKey] = structures?.ToList() ?? new List<SeriesStructure>();
    }

    /// <summary>Writes every structure list held in memory in one transaction.</summary>
    public static Task SaveAsync(CancellationToken ct)
    {
        List<KeyValuePair<string, string>> rows;
        lock (StructuresLock)
            rows = _structures.Select(x => new KeyValuePair<string, string>(x.Key, JsonSerializer.Serialize(x.Value))).ToList();
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            using var conn = OpenStructures();
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT OR REPLACE INTO library_structures(cache_key, json) VALUES(@key, @json);";
            var key = cmd.Parameters.Add("@key", SqliteType.Text);
            var json = cmd.Parameters.Add("@json", SqliteType.Text);
            foreach (var row in rows)
            {
                key.Value = row.Key;
                json.Value = row.Value;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }, ct);
    }

    /// <summary>
    /// Tidies texts read back from storage: blank becomes "", runs of white space become one
    /// space, the media type becomes "tv" or "movie".
    /// </summary>
    public static void NormalizeStructureTexts(SeriesStructure structure)
    {
        if (structure == null) return;
        structure.MediaType = NormalizeMediaType(structure.MediaType);
        structure.SeriesTitle = Tidy(structure.SeriesTitle);
        structure.SeriesId = (structure.SeriesId ?? "").Trim();
        structure.GroupKey = Tidy(structure.GroupKey);
        structure.MoviePath ??= "";
        foreach (var episode in structure.Episodes ?? new List<EpisodeInfo>())
        {
            if (episode == null) continue;
            episode.Title = Tidy(episode.Title);
            episode.SeriesTitle = Tidy(episode.SeriesTitle);
        }
        foreach (var movie in structure.Movies ?? new List<LibraryMovie>())
        {
            if (movie != null) movie.Title = Tidy(movie.Title);
        }

        static string Tidy(string? text) => Regex.Replace(text ?? "", @"\s+", " ").Trim();
    }

    /// <summary>
    /// Records what a filesystem event left to process under the scan's root: the reported paths
    /// and the files the scan found new or changed. Replaces the root's earlier set.
    /// </summary>
    public static void UpdateFsEventSnapshot(LibraryScanDiffResult scan, IEnumerable<string>? pendingPaths)
    {
        var root = BuildCacheKey(scan?.RootFolder ?? "", "pending", "");
        var paths = (pendingPaths ?? Enumerable.Empty<string>())
            .Concat(scan?.ChangedEpisodes.Select(x => x.FilePath) ?? Enumerable.Empty<string>())
            .Concat(scan?.ChangedMovies.Select(x => x.FilePath) ?? Enumerable.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        using var conn = OpenStructures();
        using var tx = conn.BeginTransaction();
        using (var delete = conn.CreateCommand())
        {
            delete.Transaction = tx;
            delete.CommandText = "DELETE FROM pending_paths WHERE root=@root;";
            delete.Parameters.AddWithValue("@root", root);
            delete.ExecuteNonQuery();
        }
        using var insert = conn.CreateCommand();
        insert.Transaction = tx;
        insert.CommandText = "INSERT OR IGNORE INTO pending_paths(root, path) VALUES(@root, @path);";
        insert.Parameters.AddWithValue("@root", root);
        var path = insert.Parameters.Add("@path", SqliteType.Text);
        foreach (var p in paths)
        {
            path.Value = p;
            insert.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public static HashSet<string> LoadPendingPaths(string root)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var conn = OpenStructures();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT path FROM pending_paths WHERE root=@root;";
        cmd.Parameters.AddWithValue("@root", BuildCacheKey(root, "pending", ""));
        using var r = cmd.ExecuteReader();
        while (r.Read()) result.Add(r.GetString(0));
        return result;
    }

    /// <summary>Stamps a series id and title on the cached tv files of one parsed series title (case-insensitive).</summary>
    internal static void SeedSeriesIdentity(string seriesTitle, int tmdbId, string mediaTitle)
    {
        EnsureDatabase();
        using var conn = new SqliteConnection($"Data Source={GetCachePath()};");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE files SET tmdb_id=@id, media_title=@title WHERE media_type='tv' AND series_title=@series COLLATE NOCASE;";
        cmd.Parameters.AddWithValue("@id", tmdbId);
        cmd.Parameters.AddWithValue("@title", mediaTitle ?? "");
        cmd.Parameters.AddWithValue("@series", seriesTitle.Trim());
        cmd.ExecuteNonQuery();
    }

    private static SqliteConnection OpenStructures()
    {
        EnsureDatabase();
        var conn = new SqliteConnection($"Data Source={GetCachePath()};");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS library_structures (cache_key TEXT PRIMARY KEY, json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS pending_paths (root TEXT NOT NULL, path TEXT NOT NULL, PRIMARY KEY(root, path));
            """;
        cmd.ExecuteNonQuery();
        return conn;
    }
}
