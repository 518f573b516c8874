using SolriRen.Dtos;
using SolriRen.Scanning;

namespace SolriRen;

/// <summary>Builds library structures from the backend's match answer: movies, and series the local database missed.</summary>
public static class MovieLibraryStructureBuilder
{
    /// <summary>"movie|title|year" or "tv|title": one key per title, whatever its files.</summary>
    public static string Key(SeriesStructure structure)
        => structure == null
            ? ""
            : structure.IsMovie
                ? $"movie|{(structure.SeriesTitle ?? "").Trim()}|{structure.ReleaseYear}"
                : $"tv|{(structure.SeriesTitle ?? "").Trim()}";

    /// <summary>One movie structure per file whose title and year the backend matched; no answer gives none.</summary>
    public static List<SeriesStructure> Build(List<LibraryMovie> movies, LibraryMatchResponse? response)
    {
        var result = new List<SeriesStructure>();
        if (response == null)
            return result;
        foreach (var movie in movies ?? new List<LibraryMovie>())
        {
            if (movie == null || string.IsNullOrWhiteSpace(movie.Title) || string.IsNullOrWhiteSpace(movie.FilePath))
                continue;
            var item = FindItem(response, "movie", movie.Title, movie.Year);
            if (!IsAccepted(item))
                continue;
            var structure = new SeriesStructure
            {
                MediaType = "movie",
                SeriesTitle = movie.Title,
                GroupKey = movie.Title,
                MoviePath = movie.FilePath,
                ReleaseYear = movie.Year,
                Movies = new List<LibraryMovie> { movie }
            };
            ApplyMatch(structure, item!, "movie");
            result.Add(structure);
        }
        return result;
    }

    /// <summary>
    /// A tv structure for each scanned series the backend matched and no existing structure already
    /// holds (by title or by any of its files).
    /// </summary>
    public static List<SeriesStructure> BuildBackendTvFallbacks(
        List<LibraryScanSeries> series,
        LibraryMatchResponse? response,
        List<SeriesStructure>? existing)
    {
        var result = new List<SeriesStructure>();
        if (response == null)
            return result;
        var known = (existing ?? new List<SeriesStructure>()).Where(s => s != null && !s.IsMovie).ToList();
        var knownTitles = new HashSet<string>(known.Select(s => s.SeriesTitle ?? ""), StringComparer.InvariantCultureIgnoreCase);
        var knownPaths = new HashSet<string>(known.SelectMany(LibraryLifecycleStore.Paths), StringComparer.OrdinalIgnoreCase);
        foreach (var scanned in series ?? new List<LibraryScanSeries>())
        {
            if (scanned == null || string.IsNullOrWhiteSpace(scanned.SeriesTitle) ||
                knownTitles.Contains(scanned.SeriesTitle) ||
                scanned.Episodes.Any(e => knownPaths.Contains(e.FilePath)))
                continue;
            var key = string.IsNullOrWhiteSpace(scanned.GroupKey) ? scanned.SeriesTitle : scanned.GroupKey;
            var item = response.Series.TryGetValue(key.Trim(), out var keyed) && !IsMovieItem(keyed)
                ? keyed
                : FindItem(response, "tv", scanned.SeriesTitle, null);
            if (!IsAccepted(item))
                continue;
            var structure = EpisodeScanner.BuildStructure(scanned.SeriesTitle, scanned.Episodes);
            structure.GroupKey = key;
            ApplyMatch(structure, item!, "tv");
            knownTitles.Add(scanned.SeriesTitle);
            result.Add(structure);
        }
        return result;
    }

    /// <summary>One item per title (by Key) of the rebuilt entries that holds a file of this scan.</summary>
    public static List<BootstrapSeriesItem> BuildBootstrapSeriesItemsForIncrementalScan(LibraryScanResult scan, List<SeriesStructure> entries)
    {
        var scanned = new HashSet<string>(
            (scan?.AllEpisodes ?? new List<LibraryEpisode>()).Select(e => e.FilePath)
                .Concat((scan?.AllMovies ?? new List<LibraryMovie>()).Select(m => m.FilePath)),
            StringComparer.OrdinalIgnoreCase);
        return (entries ?? new List<SeriesStructure>())
            .Where(s => s != null && LibraryLifecycleStore.Paths(s).Any(scanned.Contains))
            .GroupBy(Key, StringComparer.InvariantCultureIgnoreCase)
            .Select(g => g.First())
            .Select(s => new BootstrapSeriesItem
            {
                GroupKey = string.IsNullOrWhiteSpace(s.GroupKey) ? s.SeriesTitle : s.GroupKey,
                Title = s.SeriesTitle,
                MediaType = s.IsMovie ? "movie" : "tv",
                ApiId = s.TmdbId > 0 ? s.TmdbId : int.TryParse(s.SeriesId, out var id) && id > 0 ? id : null,
                Paths = LibraryLifecycleStore.Paths(s).Where(scanned.Contains).ToList()
            })
            .ToList();
    }

    private static bool IsMovieItem(LibrarySeriesMatchItemDto item)
        => string.Equals(item.RequestedMediaType, "movie", StringComparison.OrdinalIgnoreCase);

    /// <summary>Same kind and requested title (case-insensitive); movies also on year.</summary>
    private static LibrarySeriesMatchItemDto? FindItem(LibraryMatchResponse response, string mediaType, string title, int? year)
    {
        bool movie = mediaType == "movie";
        return response.Series.Values.FirstOrDefault(x =>
            x != null &&
            IsMovieItem(x) == movie &&
            string.Equals((x.RequestedSeriesTitle ?? "").Trim(), title.Trim(), StringComparison.OrdinalIgnoreCase) &&
            (!movie || x.RequestedYear == year));
    }

    /// <summary>Matched with a positive id, and not rejected by the user.</summary>
    private static bool IsAccepted(LibrarySeriesMatchItemDto? item)
        => item != null && item.Matched && item.TmdbId > 0 &&
           !string.Equals(item.MatchSource, "UserRejected", StringComparison.OrdinalIgnoreCase);

    private static void ApplyMatch(SeriesStructure structure, LibrarySeriesMatchItemDto item, string mediaType)
    {
        structure.SeriesId = item.TmdbId!.Value.ToString();
        structure.Matched = true;
        structure.TmdbId = item.TmdbId;
        structure.MatchSource = item.MatchSource ?? "";
        structure.ProviderDisplayTitle = string.IsNullOrWhiteSpace(item.ProviderDisplayTitle) ? item.MatchedTitle : item.ProviderDisplayTitle!;
        structure.StorageKind = string.IsNullOrWhiteSpace(item.StorageKind)
            ? SourceCategory.ResolveStorageKind(mediaType, string.IsNullOrWhiteSpace(item.MatchSource) ? "Backend" : item.MatchSource, item.TmdbId, item.MatchedTitle)
            : item.StorageKind;
        structure.EffectiveMediaType = item.EffectiveMediaType ?? mediaType;
        structure.Reason = item.Reason ?? "";
        structure.RequestedSeriesTitle = item.RequestedSeriesTitle ?? structure.SeriesTitle;
        structure.RequestedMediaType = item.RequestedMediaType ?? mediaType;
        structure.RequestedYear = item.RequestedYear;
    }
}
