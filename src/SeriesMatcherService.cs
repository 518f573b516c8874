using SolriRen.Scanning;

namespace SolriRen;

/// <summary>
/// Builds a structure for every title of a scan and identifies it as the imports do: series through
/// the local metadata database, then what is left through the backend match, else (series and
/// movies) the id the library cache recorded for one of its files. Titles with no known id keep an
/// empty SeriesId.
/// </summary>
public sealed class SeriesMatcherService
{
    private readonly string _dbPath;

    public SeriesMatcherService() : this(TmdbPaths.GetTmdbDbPath())
    {
    }

    internal SeriesMatcherService(string dbPath) => _dbPath = dbPath;

    public List<SeriesStructure> BuildSeriesStructures(LibraryScanResult scan)
    {
        var episodes = scan?.AllEpisodes ?? new List<LibraryEpisode>();
        var movies = scan?.AllMovies ?? new List<LibraryMovie>();
        var result = LibraryStorageExecutor.Execute(LibraryScanOrganizer.BuildFromMedia("", episodes, movies), _dbPath).Structures ?? new List<SeriesStructure>();
        var matchedTitles = new HashSet<string>(result.Where(s => !s.IsMovie).Select(s => s.SeriesTitle), StringComparer.InvariantCultureIgnoreCase);
        var matchedMovies = new HashSet<string>(result.Where(s => s.IsMovie).Select(s => s.MoviePath ?? ""), StringComparer.OrdinalIgnoreCase);
        foreach (var group in episodes
                     .Where(e => e != null && !string.IsNullOrWhiteSpace(e.SeriesTitle) && !matchedTitles.Contains(e.SeriesTitle.Trim()))
                     .GroupBy(e => e.SeriesTitle.Trim(), StringComparer.InvariantCultureIgnoreCase))
        {
            var structure = EpisodeScanner.BuildStructure(group.Key, group);
            structure.SeriesId = group.Select(e => CachedId(e.FilePath, "tv")).FirstOrDefault(id => id.Length > 0) ?? "";
            result.Add(structure);
        }

        foreach (var movie in movies)
        {
            if (movie == null || string.IsNullOrWhiteSpace(movie.Title) || matchedMovies.Contains(movie.FilePath ?? ""))
                continue;
            result.Add(new SeriesStructure
            {
                MediaType = "movie",
                SeriesTitle = movie.Title,
                GroupKey = movie.Title,
                MoviePath = movie.FilePath,
                ReleaseYear = movie.Year,
                Movies = new List<LibraryMovie> { movie },
                SeriesId = CachedId(movie.FilePath, "movie")
            });
        }
        return result;
    }

    private static string CachedId(string path, string mediaType)
        => LibraryCache.TryGetMediaIdentity(path, out var type, out var id, out _, out _) && type == mediaType && id > 0
            ? id.Value.ToString()
            : "";
}
