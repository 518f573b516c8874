using SolriRen.Services;

namespace SolriRen;

/// <summary>
/// Fetches the posters the library's titles need into the image cache (MediaImageCache) after a
/// sync and gives each title its local poster file (ArtworkPath, which the cards show).
/// ExtractAllLogosAndPostersAsync is given the library; the DownloadMissing… calls that follow
/// it work on the library it was last given. A title that fails is logged and skipped.
/// </summary>
internal static class CachePoster
{
    private static List<SeriesStructure> _library = new();

    /// <summary>The folder the image cache keeps its files in.</summary>
    public static string ImageFolder => MediaImageCache.GetImageCacheFolder();

    /// <summary>
    /// Gives each identified series whose ArtworkPath is not a file in <paramref name="imageFolder"/>
    /// its poster: the TMDB cache row's, or else the backend's. (No data source in the program
    /// holds logos, so none are fetched.)
    /// </summary>
    public static async Task ExtractAllLogosAndPostersAsync(List<SeriesStructure> series, string imageFolder)
    {
        _library = (series ?? new List<SeriesStructure>()).Where(s => s != null).ToList();
        using var api = new MetadataApiClient();
        foreach (var structure in _library.Where(s => !s.IsMovie && !HasPosterIn(s, imageFolder)))
        {
            int id = TmdbId(structure);
            if (id <= 0)
                continue;
            try
            {
                string? poster = TmdbCache.GetTvSeries(id)?.PosterPath ?? (await api.GetSeriesAsync(id))?.PosterPath;
                await FetchPosterAsync(structure, poster, api.BaseUrl);
            }
            catch (Exception ex)
            {
                LibraryDiagnostics.Write($"Poster of series {id} not fetched: {ex.Message}");
            }
        }
    }

    /// <summary>Fetches the season posters the TMDB cache names for the library's series.</summary>
    public static async Task DownloadMissingSeasonPostersFromCacheAsync()
    {
        foreach (int id in _library.Where(s => !s.IsMovie).Select(TmdbId).Where(id => id > 0).Distinct().ToList())
        {
            try
            {
                foreach (var season in TmdbCache.GetSeasons(id).Where(x => !string.IsNullOrWhiteSpace(x.PosterPath)))
                    await MediaImageCache.EnsurePosterDownloadedAsync(id, season.PosterPath!);
            }
            catch (Exception ex)
            {
                LibraryDiagnostics.Write($"Season posters of series {id} not fetched: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Gives each identified movie of the library whose ArtworkPath is not a file in the image
    /// cache the poster of the backend's movie metadata.
    /// </summary>
    public static async Task DownloadMissingMoviesAsync()
    {
        using var api = new MetadataApiClient();
        foreach (var structure in _library.Where(s => s.IsMovie && !HasPosterIn(s, ImageFolder)).ToList())
        {
            int id = TmdbId(structure);
            if (id <= 0)
                continue;
            try
            {
                await FetchPosterAsync(structure, (await api.GetMovieAsync(id))?.PosterPath, api.BaseUrl);
            }
            catch (Exception ex)
            {
                LibraryDiagnostics.Write($"Poster of movie {id} not fetched: {ex.Message}");
            }
        }
    }

    private static async Task FetchPosterAsync(SeriesStructure structure, string? poster, string backendBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(poster))
            return;
        string local = await MediaImageCache.EnsureDownloadedAsync(
            MediaImageCache.NormalizePosterReference(poster!, 342), backendBaseUrl, default, ImagePriority.Background);
        if (!string.IsNullOrWhiteSpace(local))
            structure.ArtworkPath = local;
    }

    private static int TmdbId(SeriesStructure s)
        => s.TmdbId > 0 ? s.TmdbId.Value : int.TryParse(s.SeriesId, out int id) && id > 0 ? id : 0;

    private static bool HasPosterIn(SeriesStructure s, string folder)
        => !string.IsNullOrWhiteSpace(s.ArtworkPath) && File.Exists(s.ArtworkPath)
           && string.Equals(Path.GetDirectoryName(Path.GetFullPath(s.ArtworkPath)), Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
}
