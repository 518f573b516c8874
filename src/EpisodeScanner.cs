using System.Text;
using Microsoft.Data.Sqlite;

namespace SolriRen;

/// <summary>
/// Asked when the local database holds several series for one scanned title: (raw title, group
/// title, options) gives (chosen, series id, series title, start year); not chosen leaves the title
/// unmatched.
/// </summary>
public delegate (bool, string, string, int) AmbiguousTitleResolver(
    string rawTitle,
    string groupTitle,
    List<(string SeriesID, string SeriesTitle, int StartYear)> options);

/// <summary>
/// Groups scanned episode files into series and matches each series title against the series
/// table of the local metadata database (tv_series of the TMDB cache).
/// </summary>
public static class EpisodeScanner
{
    public static List<SeriesStructure> Scan(
        string folder,
        string dbPath,
        Action<int>? progress = null,
        Action<int, int>? onSeriesProcessed = null,
        Action<SeriesStructure>? onSeriesMatched = null,
        Action<SeriesStructure>? onSeriesUnmatched = null,
        AmbiguousTitleResolver? resolveAmbiguousTitle = null)
        => ScanEpisodes(LibraryScanner.ScanFolder(folder), dbPath, progress, onSeriesProcessed, onSeriesMatched, onSeriesUnmatched, resolveAmbiguousTitle);

    /// <summary>
    /// Returns only the series the local database identified, with SeriesId set to its id. The
    /// two callback sets (progress/onSeriesProcessed/onSeriesMatched and
    /// onDbTotal/onDbProgress/onMatchedSeries) report the same events; either may be given.
    /// </summary>
    public static List<SeriesStructure> ScanEpisodes(
        List<LibraryEpisode> input,
        string? dbPath,
        Action<int>? progress = null,
        Action<int, int>? onSeriesProcessed = null,
        Action<SeriesStructure>? onSeriesMatched = null,
        Action<SeriesStructure>? onSeriesUnmatched = null,
        AmbiguousTitleResolver? resolveAmbiguousTitle = null,
        Action<int>? onDbTotal = null,
        Action<int, int>? onDbProgress = null,
        Action<SeriesStructure>? onMatchedSeries = null)
    {
        var groups = (input ?? new List<LibraryEpisode>())
            .Where(e => e != null && !string.IsNullOrWhiteSpace(e.SeriesTitle))
            .GroupBy(e => e.SeriesTitle.Trim(), StringComparer.InvariantCultureIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.InvariantCultureIgnoreCase)
            .ToList();
        progress?.Invoke(groups.Count);
        onDbTotal?.Invoke(groups.Count);

        var known = LoadLocalSeries(dbPath);
        var matched = new List<SeriesStructure>();
        for (int i = 0; i < groups.Count; i++)
        {
            var structure = BuildStructure(groups[i].Key, groups[i]);
            var options = known
                .Where(x => x.Keys.Contains(NormalizeTitle(groups[i].Key)))
                .GroupBy(x => x.Id)
                .Select(g => (SeriesID: g.Key, SeriesTitle: g.First().Name, StartYear: g.First().Year))
                .ToList();
            if (options.Count == 1)
            {
                structure.SeriesId = options[0].SeriesID;
                structure.ReleaseYear = options[0].StartYear > 0 ? options[0].StartYear : null;
            }
            else if (options.Count > 1 && resolveAmbiguousTitle != null)
            {
                var (ok, id, _, year) = resolveAmbiguousTitle(groups[i].First().SeriesTitle, groups[i].Key, options);
                if (ok && !string.IsNullOrWhiteSpace(id))
                {
                    structure.SeriesId = id;
                    structure.ReleaseYear = year > 0 ? year : null;
                    structure.ManualMatchSelected = true;
                }
            }

            onSeriesProcessed?.Invoke(i + 1, groups.Count);
            onDbProgress?.Invoke(i + 1, groups.Count);
            if (structure.SeriesId.Length == 0)
            {
                onSeriesUnmatched?.Invoke(structure);
                continue;
            }

            matched.Add(structure);
            onSeriesMatched?.Invoke(structure);
            onMatchedSeries?.Invoke(structure);
        }

        return matched;
    }

    /// <summary>One tv structure for a title's episodes, sorted by season and episode; no id.</summary>
    internal static SeriesStructure BuildStructure(string title, IEnumerable<LibraryEpisode> episodes)
    {
        var infos = episodes
            .OrderBy(e => e.SeasonNumber).ThenBy(e => e.EpisodeNumber)
            .ThenBy(e => e.FilePath, StringComparer.InvariantCultureIgnoreCase)
            .Select(e => new EpisodeInfo
            {
                Path = e.FilePath,
                Title = Path.GetFileNameWithoutExtension(e.FilePath ?? ""),
                SeasonNumber = e.SeasonNumber,
                EpisodeNumber = e.EpisodeNumber,
                SeriesTitle = title
            })
            .ToList();
        return new SeriesStructure
        {
            MediaType = "tv",
            SeriesTitle = title,
            GroupKey = title,
            Episodes = infos,
            Seasons = infos.Select(e => e.SeasonNumber).Distinct().OrderBy(x => x).ToList(),
            EpisodesBySeason = infos.GroupBy(e => e.SeasonNumber).ToDictionary(g => g.Key, g => g.ToList()),
            EpisodeCountsPerSeason = infos.GroupBy(e => e.SeasonNumber).ToDictionary(g => g.Key, g => g.Count())
        };
    }

    /// <summary>Lower case letters and digits, single-spaced: "The.Office (US)" gives "the office us".</summary>
    internal static string NormalizeTitle(string? title)
    {
        var sb = new StringBuilder();
        foreach (var c in (title ?? "").ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        return string.Join(" ", sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
    }

    private sealed record LocalSeries(string Id, string Name, int Year, string[] Keys);

    /// <summary>
    /// A missing file or a database without the tv_series table gives no series, so every title
    /// stays unmatched; the file is opened read-only and never created.
    /// </summary>
    private static List<LocalSeries> LoadLocalSeries(string? dbPath)
    {
        var list = new List<LocalSeries>();
        if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath))
            return list;
        try
        {
            using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT tmdb_id, name, original_name, first_air_date FROM tv_series WHERE tmdb_id > 0;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var name = r.IsDBNull(1) ? "" : r.GetString(1);
                var original = r.IsDBNull(2) ? "" : r.GetString(2);
                var date = r.IsDBNull(3) ? "" : r.GetString(3);
                int year = date.Length >= 4 && int.TryParse(date.Substring(0, 4), out var y) ? y : 0;
                list.Add(new LocalSeries(Convert.ToInt64(r.GetValue(0)).ToString(), name, year,
                    new[] { NormalizeTitle(name), NormalizeTitle(original) }.Where(k => k.Length > 0).ToArray()));
            }
        }
        catch (SqliteException)
        {
        }
        return list;
    }
}
