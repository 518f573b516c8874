using SolriRen.Backend;
using SolriRen.Dtos;
using SolriRen.Services;

namespace SolriRen.Tests;

/// <summary>
/// Posters fetched after a sync through the backend's stand-in, the metadata lookups by file, and
/// the subtitle and image files the scan finds beside a video.
/// </summary>
[Collection("AppSettings")]
public sealed class LeftoversTests : IDisposable
{
    /// <summary>
    /// A unique folder per test instance, so tests never see each other's files.
    /// </summary>
    private readonly string _catalogue = Path.Combine(Path.GetTempPath(), "solriren-catalogue-" + Guid.NewGuid().ToString("N"));
    private readonly string _library = Path.Combine(Path.GetTempPath(), "solriren-library-" + Guid.NewGuid().ToString("N"));

    public LeftoversTests()
    {
        SettingsAndHistoryTests.UseTestDataRoot();
        // BackendServer serves the catalogue JSON, one file per id, from series/ and movies/.
        Directory.CreateDirectory(Path.Combine(_catalogue, "series"));
        Directory.CreateDirectory(Path.Combine(_catalogue, "movies"));
        Directory.CreateDirectory(_library);
    }

    public void Dispose()
    {
        // Settings are reset because the test points BackendUrl at its own server.
        AppSettingsStore.Reset();
        Directory.Delete(_catalogue, true);
        Directory.Delete(_library, true);
    }

    [Fact]
    public async Task PostersOfTheSyncedLibraryAreFetchedIntoTheImageCacheOnlyWhereMissing()
    {
        File.WriteAllText(Path.Combine(_catalogue, "series", "101.json"), "{\"name\":\"Harbour Lights\"}");
        File.WriteAllText(Path.Combine(_catalogue, "series", "102.json"), "{\"name\":\"Tidewater\"}");
        File.WriteAllText(Path.Combine(_catalogue, "movies", "201.json"), "{\"title\":\"Far Field\"}");
        // Port 0 lets the server pick a free port. Its Url is read back below.
        using var server = new BackendServer(_catalogue, 0);
        server.Start();
        // Loads first, so the BackendUrl set next is not overwritten.
        AppSettingsStore.Load();
        AppSettingsStore.Current.BackendUrl = server.Url;
        TmdbCache.EnsureDatabase();

        // Artwork outside the image folder has to be fetched again into the cache.
        string outside = Path.Combine(_library, "old.png");
        File.WriteAllBytes(outside, new byte[32]);
        // A file already in the image folder is kept as it is, even with 32 zero bytes that are
        // not a valid image.
        string kept = Path.Combine(CachePoster.ImageFolder, "kept-" + Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(kept, new byte[32]);
        var series = new SeriesStructure { SeriesId = "101", SeriesTitle = "Harbour Lights", ArtworkPath = outside };
        var done = new SeriesStructure { SeriesId = "102", SeriesTitle = "Tidewater", ArtworkPath = kept };
        var movie = new SeriesStructure { MediaType = "movie", TmdbId = 201, SeriesTitle = "Far Field" };

        await CachePoster.ExtractAllLogosAndPostersAsync([series, done, movie], CachePoster.ImageFolder);
        // The first pass leaves movies without artwork. Only DownloadMissingMoviesAsync fills
        // them.
        Assert.Equal("", movie.ArtworkPath);
        await CachePoster.DownloadMissingMoviesAsync();

        Assert.Equal(CachePoster.ImageFolder, Path.GetDirectoryName(series.ArtworkPath));
        Assert.True(MediaImageCache.IsValidCachedFile(series.ArtworkPath));
        Assert.True(MediaImageCache.IsValidCachedFile(movie.ArtworkPath));
        // Each title gets its own cached file.
        Assert.NotEqual(series.ArtworkPath, movie.ArtworkPath);
        Assert.Equal(kept, done.ArtworkPath);
    }

    [Fact]
    public async Task AnEpisodeLookupGoesByTheFilesLibraryIdentityAndFallsBackToIt()
    {
        TmdbCache.EnsureDatabase();
        string file = Path.Combine(_library, "Show.S01E02.mkv");
        File.WriteAllBytes(file, new byte[16]);
        // The library cache records the file and then its resolved series id 7, which the lookup
        // below relies on.
        LibraryCache.SaveEpisode(new LibraryEpisode { SeriesTitle = "Show", SeasonNumber = 1, EpisodeNumber = 2, FilePath = file }, File.GetLastWriteTimeUtc(file));
        LibraryCache.UpdateResolvedIdentity([new SeriesStructure { SeriesId = "7", SeriesTitle = "Show", Episodes = [new EpisodeInfo { Path = file }] }]);
        var api = new EpisodesApi(new SeriesEpisodesResponseDto
        {
            Seasons = [new SeriesSeasonDto { SeasonNumber = 1, Episodes = [new SeriesEpisodeDto { EpisodeId = 70102, SeasonNumber = 1, EpisodeNumber = 2 }] }]
        });
        var service = new SeriesMetadataService(api);

        // Season and episode are zero and no id is given, so the lookup can only go by the file
        // path.
        var found = (await service.GetEpisodeMetadataAsync("Show", 0, 0, null, file)).Value!;
        // A file the library cache does not know gives a failed result.
        var unknownFile = (await service.GetEpisodeMetadataAsync("Show", 0, 0, null, file.Replace("E02", "E09"))).IsSuccess;
        // The API now lists no episodes, which forces the fallback.
        api.Episodes = new SeriesEpisodesResponseDto();
        var notListed = (await service.GetEpisodeMetadataAsync("Show", 0, 0, null, file)).Value!;

        Assert.Equal(7, found.Series.Identified!.TmdbId);
        Assert.Equal((7, 1), (found.Season.EffectiveRow!.TmdbId, found.Season.EffectiveRow.SeasonNumber));
        Assert.Equal((70102, 2), (found.Episode.EffectiveRow!.TmdbId, found.Episode.EffectiveRow.EpisodeNumber));
        Assert.False(unknownFile);
        Assert.Same(notListed.Episode.Identified, notListed.Episode.EffectiveRow);
        // The fallback row comes from the library identity, so it has TmdbId 0 and keeps episode
        // number 2.
        Assert.Equal((0, 2), (notListed.Episode.EffectiveRow!.TmdbId, notListed.Episode.EffectiveRow.EpisodeNumber));
    }

    [Fact]
    public void TheScanFindsSubtitlesAndImagesNamedAfterTheVideo()
    {
        string season = Directory.CreateDirectory(Path.Combine(_library, "Show", "Season 1")).FullName;
        // Alien.mkv and Aliens.srt sit in the library root. A subtitle whose name only starts with
        // the video's name must not match.
        foreach (var name in new[] { "Show S01E02.mkv", "Show S01E02.hu.srt", "Show S01E02.jpg", "Alien.mkv", "Aliens.srt" })
            File.WriteAllBytes(Path.Combine(name.StartsWith("Alien") ? _library : season, name), new byte[16]);

        var scan = LibraryScanner.ScanFolderDetailed(_library);

        var episode = Assert.Single(scan.AllEpisodes);
        // A language part such as .hu before .srt still counts as named after the video.
        Assert.Equal(Path.Combine(season, "Show S01E02.hu.srt"), episode.SubtitlePath);
        Assert.Equal(Path.Combine(season, "Show S01E02.jpg"), episode.ThumbnailPath);
        Assert.Equal(("Season 1", "Show"), (episode.SeasonFolder, episode.SeriesFolder));
        var movie = Assert.Single(scan.AllMovies);
        Assert.Null(movie.SubtitlePath);
    }

    /// <summary>
    /// Episodes is a writable field, so a test can swap the answer between calls.
    /// </summary>
    private sealed class EpisodesApi(SeriesEpisodesResponseDto episodes) : IMetadataApiClient
    {
        public SeriesEpisodesResponseDto Episodes = episodes;
        public string BaseUrl => "";
        public string BaseImageUrl => "";
        public Task<SeriesMetadataDto?> GetSeriesAsync(int tmdbId, CancellationToken cancellationToken = default) => Task.FromResult<SeriesMetadataDto?>(null);
        public Task<MovieMetadataDto?> GetMovieAsync(int tmdbId, CancellationToken cancellationToken = default) => Task.FromResult<MovieMetadataDto?>(null);
        public Task<SeriesEpisodesResponseDto?> GetEpisodesAsync(int tmdbId, CancellationToken cancellationToken = default) => Task.FromResult<SeriesEpisodesResponseDto?>(Episodes);
        public Task<EpisodeStillDto?> GetEpisodeStillAsync(int tmdbId, int seasonNumber, int episodeNumber, CancellationToken cancellationToken = default) => Task.FromResult<EpisodeStillDto?>(null);
        public Task<LibrarySeriesMatchResponseDto?> MatchLibraryAsync(LibraryMatchRequest request, CancellationToken cancellationToken = default) => Task.FromResult<LibrarySeriesMatchResponseDto?>(null);
    }
}
