/*
 * Tests the metadata side: flattening a library match request, building a series with episodes
 * from a stubbed API, and fetching localized overviews over HTTP with a disk cache. FakeApi
 * returns whatever DTOs a test assigns and counts episode requests. LoopbackServer is a real HTTP
 * listener on a free local port that gives every request the same answer and records each path,
 * and its temporary folder serves as the overview client's cache directory. Each overview test
 * builds its own server, so no cache carries over between tests.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using SolriRen.Dtos;
using SolriRen.Services;

namespace SolriRen.Tests;

public class MetadataRequestTests
{
    [Fact]
    public void MatchRequestFlattensEpisodesThenMovies()
    {
        var request = new LibraryMatchRequest
        {
            Series = [new LibrarySeriesRequest
            {
                SeriesTitle = "Show", FolderName = "Show S01",
                Episodes = [new() { Season = 1, Episode = 2, FileName = "Show.S01E02.mkv" }, new() { Season = 1, Episode = 3, FileName = "Show.S01E03.mkv" }]
            }],
            Movies = [new LibraryMovieRequest { Title = "Film", FolderName = "Film (1999)", FileName = "Film.1999.mkv", Year = 1999 }]
        };

        // Episodes come first in series order, then movies; movies get season and episode 0, and
        // episodes keep their folder name with a null year.
        var items = LibraryMatchRequestConverter.ToFlat(request).Items;

        Assert.Equal(new[] { "tv:Show:1:2:Show.S01E02.mkv", "tv:Show:1:3:Show.S01E03.mkv", "movie:Film:0:0:Film.1999.mkv" },
            items.Select(i => $"{i.MediaType}:{i.SeriesTitle}:{i.Season}:{i.Episode}:{i.FileName}"));
        Assert.Equal("Show S01", items[0].FolderName);
        Assert.Null(items[0].Year);
        Assert.Equal(1999, items[2].Year);
    }

    [Fact]
    public async Task SeriesWithEpisodesIsSortedCleanedAndCountedFromEpisodes()
    {
        var api = new FakeApi
        {
            Series = new SeriesMetadataDto { TmdbId = 7, Name = null, Genres = [" Drama ", " ", "Crime"] },
            Episodes = new SeriesEpisodesResponseDto
            {
                Seasons =
                [
                    new SeriesSeasonDto { SeasonNumber = 2, Episodes = [new() { SeasonNumber = 2, EpisodeNumber = 1 }] },
                    new SeriesSeasonDto { SeasonNumber = 1, Episodes = [new() { SeasonNumber = 1, EpisodeNumber = 2 }, new() { SeasonNumber = 1, EpisodeNumber = 1, Runtime = null }] }
                ]
            }
        };

        // The expected result trims genres and drops blank ones, turns a null name into "", sorts
        // seasons and episodes ascending, maps a null runtime to 0, and counts from the episodes:
        // 2 seasons holding 1 + 2 = 3 episodes.
        var series = await new SeriesMetadataService(api).LoadSeriesWithEpisodesAsync(7);

        Assert.Equal("", series.Title);
        Assert.Equal(new[] { "Drama", "Crime" }, series.Genres);
        Assert.Equal(new[] { 1, 2 }, series.Seasons.Select(s => s.SeasonNumber));
        Assert.Equal(new[] { 1, 2 }, series.Seasons[0].Episodes.Select(e => e.EpisodeNumber));
        Assert.Equal(0, series.Seasons[0].Episodes[0].Runtime);
        Assert.False(series.Seasons[0].Episodes[0].IsAvailableLocally);
        Assert.Equal(2, series.NumberOfSeasons);
        Assert.Equal(3, series.NumberOfEpisodes);
    }

    [Fact]
    public async Task UnknownSeriesGivesNullWithoutAskingForEpisodes()
    {
        // Series is left null, so the lookup returns null, and the zero call count shows that
        // episodes are never requested after a missing series.
        var api = new FakeApi { Episodes = new SeriesEpisodesResponseDto() };

        Assert.Null(await new SeriesMetadataService(api).LoadSeriesWithEpisodesAsync(7));
        Assert.Equal(0, api.EpisodeCalls);
    }

    [Fact]
    public async Task OverviewIsFetchedFromBackendOnceThenReadFromCache()
    {
        using var server = new LoopbackServer(HttpStatusCode.OK,
            """{"tmdbId":1399,"mediaType":"tv","requestedLanguage":"de","sourceLanguage":"de","overview":" Winter naht. "}""");
        var client = new LocalizedOverviewClient(new HttpClient(), server.CacheDir, server.BaseUrl);

        // The returned overview is trimmed; the second call must come from the cache, since the
        // server records only one request.
        Assert.Equal("Winter naht.", await client.GetAsync(1399, "tv", "de", "Winter is coming.", CancellationToken.None));
        Assert.Equal("Winter naht.", await client.GetAsync(1399, "tv", "de", "Winter is coming.", CancellationToken.None));

        // The request path carries the media type and id, with the language as a query parameter.
        Assert.Equal(new[] { "/metadata/overview/tv/1399?language=de" }, server.Requests);
    }

    [Fact]
    public async Task EmptyTranslationIsStoredAsTheEnglishText()
    {
        using var server = new LoopbackServer(HttpStatusCode.OK,
            """{"tmdbId":5,"mediaType":"movie","requestedLanguage":"fi","sourceLanguage":"fi","overview":""}""");
        var client = new LocalizedOverviewClient(new HttpClient(), server.CacheDir, server.BaseUrl);

        // An empty translation falls back to the trimmed English text, and the cache stores it
        // tagged with source language "en".
        Assert.Equal("English text", await client.GetAsync(5, "movie", "fi", " English text ", CancellationToken.None));

        var cached = client.Read(5, "movie", "fi");
        Assert.Equal(("en", "English text"), (cached!.SourceLanguage, cached.Overview));
    }

    /// <summary>
    /// The three rows are a server error, an answer for id 6 when id 5 was asked for, and a body
    /// that is not JSON; each must return the English text and leave nothing in the cache.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "{}")]
    [InlineData(HttpStatusCode.OK, """{"tmdbId":6,"mediaType":"movie","requestedLanguage":"fi","sourceLanguage":"fi","overview":"Väärä"}""")]
    [InlineData(HttpStatusCode.OK, "not json")]
    public async Task FailedOrMismatchedAnswerFallsBackToEnglishAndCachesNothing(HttpStatusCode status, string body)
    {
        using var server = new LoopbackServer(status, body);
        var client = new LocalizedOverviewClient(new HttpClient(), server.CacheDir, server.BaseUrl);

        Assert.Equal("English", await client.GetAsync(5, "movie", "fi", "English", CancellationToken.None));
        Assert.Null(client.Read(5, "movie", "fi"));
    }

    /// <summary>
    /// Public fields let each test set the answers; only GetEpisodesAsync counts its calls, and the
    /// other lookups return null.
    /// </summary>
    private sealed class FakeApi : IMetadataApiClient
    {
        public SeriesMetadataDto? Series;
        public SeriesEpisodesResponseDto? Episodes;
        public int EpisodeCalls;
        public string BaseUrl => "";
        public string BaseImageUrl => "";
        public Task<SeriesMetadataDto?> GetSeriesAsync(int tmdbId, CancellationToken cancellationToken = default) => Task.FromResult(Series);
        public Task<MovieMetadataDto?> GetMovieAsync(int tmdbId, CancellationToken cancellationToken = default) => Task.FromResult<MovieMetadataDto?>(null);
        public Task<SeriesEpisodesResponseDto?> GetEpisodesAsync(int tmdbId, CancellationToken cancellationToken = default) { EpisodeCalls++; return Task.FromResult(Episodes); }
        public Task<EpisodeStillDto?> GetEpisodeStillAsync(int tmdbId, int seasonNumber, int episodeNumber, CancellationToken cancellationToken = default) => Task.FromResult<EpisodeStillDto?>(null);
        public Task<LibrarySeriesMatchResponseDto?> MatchLibraryAsync(LibraryMatchRequest request, CancellationToken cancellationToken = default) => Task.FromResult<LibrarySeriesMatchResponseDto?>(null);
    }

    /// <summary>Answers every request with one status and body, and records the paths asked for.</summary>
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly List<string> Requests = new();
        public readonly string BaseUrl;
        public readonly string CacheDir = Path.Combine(Path.GetTempPath(), "solriren-tests-" + Guid.NewGuid().ToString("N"));

        public LoopbackServer(HttpStatusCode status, string body)
        {
            // Binding to port 0 makes the system choose a free port, which is then released and
            // reused as the HttpListener's prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://localhost:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // The serving loop runs on a pool thread in the background; closing the listener in
            // Dispose ends it.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // The list is appended under a lock because the loop runs on a thread other
                    // than the test's.
                    lock (Requests) Requests.Add(context.Request.Url!.PathAndQuery);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = (int)status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
            // A cache folder that was never created throws DirectoryNotFoundException, an
            // IOException, so disposal stays quiet for tests that cached nothing.
            try { Directory.Delete(CacheDir, true); } catch (IOException) { }
        }
    }
}
