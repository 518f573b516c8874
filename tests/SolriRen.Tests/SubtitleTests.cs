/*
 * Tests subtitle search, scoring, deduplication, download, archive unpacking, where files are
 * saved, error mapping and LibVLC style options against a loopback HTTP listener that answers each
 * request through a function the test supplies. Each test gets its own temporary folder, which
 * Dispose deletes. Video files written there always hold the same 200000 bytes, so hash and size
 * queries are predictable. The listener records the path and query of every request, so tests can
 * assert what the provider sent as well as what came back.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using LibVLCSharp.Shared;
using SolriRen.Subtitles;

namespace SolriRen.Tests;

public sealed class SubtitleTests : IDisposable
{
    /// <summary>
    /// One client is shared by all tests; the 10-second timeout makes a stalled listener fail a
    /// test instead of hanging it.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes into its own uniquely named
    /// folder and parallel tests never share files.
    /// </summary>
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "subtitle-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The recursive delete also removes subtitles saved next to the test videos.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task SearchesByHashThenMetadataAndSavesTheBestNextToTheVideo()
    {
        var video = Video("Show.S01E02.1080p.WEB-DL.x264.mkv");
        // Both search arms match the same path, so the arm guarded by a moviehash query must come
        // first. Hash searches get an S01E02 subtitle echoing the sent hash, metadata searches get
        // an S01E03 subtitle, only file f1 can be downloaded, and anything else returns 404.
        using var backend = new Backend(r => r.Url.AbsolutePath switch
        {
            "/subtitles/search" when r.QueryString["moviehash"] is { } hash => Json($"[{{\"id\":\"1\",\"fileId\":\"f1\",\"language\":\"en\",\"fileName\":\"Show.S01E02.srt\",\"movieHash\":\"{hash}\",\"season\":1,\"episode\":2}}]"),
            "/subtitles/search" => Json("[{\"id\":\"2\",\"fileId\":\"f2\",\"language\":\"en\",\"fileName\":\"Show.S01E03.srt\",\"tmdbId\":7,\"season\":1,\"episode\":3}]"),
            "/subtitles/download/f1" => (200, Encoding.UTF8.GetBytes("1\n00:00:01,000 --> 00:00:02,000\nHi\n"), null),
            _ => (404, [], null)
        });
        var provider = new ISubtitleProvider[] { new TalvelioBackendSubtitleProvider(Http, backend.Url + "/") };
        var request = new SubtitleSearchRequest { LocalVideoPath = video, TmdbId = 7, SeriesTitle = "Show", SeasonNumber = 1, EpisodeNumber = 2, Language = SubtitleLanguage.English };

        var found = await new SubtitleSearchService(new VideoFingerprintService(), provider, new SubtitleCandidateScorer()).SearchAsync(request, default);
        var saved = await new SubtitleDownloadService(provider).DownloadFirstAvailableAsync(found.Candidates, request, default);

        Assert.Equal(SubtitleOperationStatus.Found, found.Status);
        Assert.Equal(SubtitleMatchKind.Hash, found.Selected!.MatchKind);
        Assert.Single(found.Candidates); // the other episode's subtitle is rejected
        // The filesize value is the byte count Video writes.
        Assert.Contains(backend.Requests, q => q.Contains("moviehash=") && q.Contains("filesize=200000"));
        // The metadata search carries the ids, title and episode but no hash.
        Assert.Contains(backend.Requests, q => q.Contains("tmdbId=7&title=Show&season=1&episode=2") && !q.Contains("moviehash"));
        Assert.Equal(SubtitleOperationStatus.Downloaded, saved.Status);
        // The saved name is the video name without its extension, then the language code, then
        // .srt, in the video's own folder.
        Assert.Equal(Path.Combine(_dir, "Show.S01E02.1080p.WEB-DL.x264.en.srt"), saved.LocalPath);
    }

    [Fact]
    public void ScoringRanksHashAboveIdsRejectsOtherEpisodesAndDeduplicatesReleases()
    {
        var request = new SubtitleSearchRequest { LocalVideoPath = "x.mkv", SeasonNumber = 1, EpisodeNumber = 2, Language = SubtitleLanguage.English, ReleaseTokens = ReleaseMatcher.Tokenize("Show.S01E02.1080p.WEB-DL.x264") };
        // A hash candidate has MovieHashMatched set and TmdbMatched cleared, and any other
        // candidate the reverse. A null episode means the episode is unknown, and false means it
        // is a different episode.
        SubtitleCandidate Candidate(string id, string release, double rating = 0, bool hash = false, bool? episode = true) =>
            new() { Provider = SubtitleProviderId.TalvelioBackend, ProviderCandidateId = id, ProviderFileId = id, DownloadReference = id, Language = SubtitleLanguage.English, ReleaseName = release, Rating = rating, MovieHashMatched = hash, TmdbMatched = !hash, EpisodeMatched = episode };
        var scorer = new SubtitleCandidateScorer();

        // "hash" has an unrelated release and unknown episode. "ids" has a close release with
        // rating 8. "same" has the video's tokens in another order and case with rating 2. "wrong"
        // is S01E03.
        var scored = new[] { Candidate("hash", "Other.Cut", hash: true, episode: null), Candidate("ids", "Show S01E02 1080p WEBRip H.264", 8), Candidate("same", "show.h264.WEB-DL.1080p.s01e02", 2), Candidate("wrong", "Show.S01E03", episode: false) }.Select(c => scorer.Score(request, c)).ToList();
        var kept = SubtitleCandidateDeduplicator.Deduplicate(scored);

        Assert.Equal(SubtitleMatchKind.Hash, scored[0].MatchKind);
        Assert.Equal(SubtitleMatchKind.IdAndRelease, scored[1].MatchKind);
        // The hash match outranks "ids" even though "ids" has the higher rating.
        Assert.True(scored[0].Score > scored[1].Score);
        Assert.Equal(SubtitleCandidateScorer.RejectedScore, scored[3].Score);
        // "same" is dropped while "ids" stays, and the rejected "wrong" is still present, so
        // deduplication does not filter out rejected candidates.
        Assert.Equal(new[] { "hash", "ids", "wrong" }, kept.Select(c => c.ProviderCandidateId));
    }

    /// <summary>
    /// The first case picks the S01E02 entry from several. In the second, one entry whose path
    /// leaves the folder makes the whole archive invalid despite a good entry. In the third, an
    /// archive with no subtitle entry is invalid.
    /// </summary>
    [Theory]
    [InlineData(SubtitleOperationStatus.Downloaded, "Show.S01E01.srt", "Show.S01E02.srt", "readme.txt")]
    [InlineData(SubtitleOperationStatus.InvalidArchive, "Show.S01E02.srt", "../evil.srt")]
    [InlineData(SubtitleOperationStatus.InvalidArchive, "readme.txt")]
    public async Task ZipIsUnpackedSafelyPickingTheEpisodeEntry(SubtitleOperationStatus expected, params string[] entries)
    {
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var name in entries) using (var entry = archive.CreateEntry(name).Open()) entry.Write(Encoding.UTF8.GetBytes(name), 0, name.Length);
        // Every request, search or download, receives the same zip bytes.
        using var backend = new Backend(_ => (200, zip.ToArray(), null));

        var result = await Download(backend, new SubtitleSearchRequest { LocalVideoPath = Path.Combine(_dir, "Show.S01E02.mkv"), SeasonNumber = 1, EpisodeNumber = 2, Language = SubtitleLanguage.German });

        Assert.Equal(expected, result.Status);
        // German subtitles are saved with the "de" code.
        if (expected == SubtitleOperationStatus.Downloaded) Assert.Equal("Show.S01E02.srt", File.ReadAllText(Path.Combine(_dir, "Show.S01E02.de.srt")));
    }

    [Fact]
    public async Task UnwritableVideoFolderSavesInTheFallbackFolderAndNumbersDifferentFiles()
    {
        // The lambda captures body, so changing it later changes what the next download returns.
        var body = "a";
        using var backend = new Backend(_ => (200, Encoding.UTF8.GetBytes(body), null));
        // The video's folder does not exist, so saving next to the video fails and the fallback
        // folder is used.
        var request = new SubtitleSearchRequest { LocalVideoPath = Path.Combine(_dir, "missing", "Movie.mkv"), Language = SubtitleLanguage.Hungarian };

        var first = await Download(backend, request);
        // Downloading identical content again reuses the existing path instead of numbering a new
        // file.
        var again = await Download(backend, request);
        body = "b";
        // Different content under the same name is numbered, giving Movie.hu.2.srt.
        var other = await Download(backend, request);
        // Deletes the fallback folder so the test leaves no files in the user's application data.
        Directory.Delete(Path.GetDirectoryName(first.LocalPath)!, true);

        Assert.StartsWith(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraviVex", "Subtitles"), first.LocalPath);
        Assert.Equal("Movie.hu.srt", Path.GetFileName(first.LocalPath));
        Assert.Equal(first.LocalPath, again.LocalPath);
        Assert.Equal("Movie.hu.2.srt", Path.GetFileName(other.LocalPath));
    }

    /// <summary>
    /// Retry-After "120" should become a 120-second TimeSpan. Both 401 and 403 map to Unauthorized
    /// and MissingCredentials.
    /// </summary>
    [Theory]
    [InlineData(429, "120", SubtitleProviderError.RateLimited, SubtitleOperationStatus.RateLimited)]
    [InlineData(402, null, SubtitleProviderError.QuotaExceeded, SubtitleOperationStatus.QuotaExceeded)]
    [InlineData(401, null, SubtitleProviderError.Unauthorized, SubtitleOperationStatus.MissingCredentials)]
    [InlineData(403, null, SubtitleProviderError.Unauthorized, SubtitleOperationStatus.MissingCredentials)]
    [InlineData(503, null, SubtitleProviderError.TemporaryFailure, SubtitleOperationStatus.TemporaryFailure)]
    public async Task BackendRefusalsMapToProviderErrorsAndSearchStatus(int status, string? retryAfter, SubtitleProviderError error, SubtitleOperationStatus searchStatus)
    {
        // Every request, whatever its path, gets the same status and an empty body.
        using var backend = new Backend(_ => (status, [], retryAfter));
        var provider = new TalvelioBackendSubtitleProvider(Http, backend.Url);
        var request = new SubtitleSearchRequest { LocalVideoPath = Video("Movie.mkv"), SeriesTitle = "Movie", Language = SubtitleLanguage.English };

        var direct = await provider.SearchAsync(request, useHash: false, default);
        var search = await new SubtitleSearchService(new VideoFingerprintService(), [provider], new SubtitleCandidateScorer()).SearchAsync(request, default);
        var download = await Download(backend, request);

        Assert.Equal(error, direct.Error);
        Assert.Equal(retryAfter is null ? null : TimeSpan.FromSeconds(120), direct.RetryAfter);
        Assert.Equal(searchStatus, search.Status);
        // Whatever the refusal, a download reports DownloadFailed, and its message names the
        // provider error.
        Assert.Equal(SubtitleOperationStatus.DownloadFailed, download.Status);
        Assert.Contains(error.ToString(), download.Message);
    }

    [Theory]
    [InlineData(true, "--freetype-background-opacity=180")]
    [InlineData(false, "--freetype-background-opacity=0")]
    public void StyleGivesTheLibVlcSubtitleOptions(bool background, string opacity)
    {
        // ColorRgb 0xFF0000 is 16711680 in decimal, and BackgroundColorRgb 0x000080 is 128, as the
        // expected options show.
        var style = new SubtitleStyleSettings { FontFamily = "DejaVu Sans", SizePercent = 150, ColorRgb = 0xFF0000, BackgroundEnabled = background, BackgroundColorRgb = 0x000080, BackgroundOpacity = 180 };

        Assert.Equal(new[] { "--freetype-font=DejaVu Sans", "--sub-text-scale=150", "--freetype-color=16711680", "--freetype-background-color=128", opacity }, SubtitleStyleEngine.Options(style));
        // LibVLCSharp needs Core.Initialize to load the native library before a LibVLC instance
        // can be created.
        Core.Initialize();
        using var libVlc = SubtitleStyleEngine.Create(style);
        Assert.NotNull(libVlc.Version);
    }

    string Video(string name)
    {
        var path = Path.Combine(_dir, name);
        // Byte i is i*7 truncated to a byte, giving fixed content for the hash.
        File.WriteAllBytes(path, Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray());
        return path;
    }

    /// <summary>
    /// Downloads a fixed candidate, file f1 in the request's language, straight from the provider
    /// without running a search.
    /// </summary>
    static Task<SubtitleDownloadResult> Download(Backend backend, SubtitleSearchRequest request) =>
        new SubtitleDownloadService([new TalvelioBackendSubtitleProvider(Http, backend.Url)]).DownloadAsync(
            new SubtitleCandidate { Provider = SubtitleProviderId.TalvelioBackend, ProviderCandidateId = "1", ProviderFileId = "f1", DownloadReference = "f1", Language = request.Language }, request, default);

    static (int, byte[], string?) Json(string json) => (200, Encoding.UTF8.GetBytes(json), null);

    /// <summary>The backend on a loopback port: answers every request with (status, body, Retry-After).</summary>
    sealed class Backend : IDisposable
    {
        readonly HttpListener _listener = new();
        public List<string> Requests { get; } = [];
        public string Url { get; }

        public Backend(Func<HttpListenerRequest, (int Status, byte[] Body, string? RetryAfter)> answer)
        {
            // Binding port 0 makes the system pick a free loopback port. The probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            // HttpListener prefixes must end with a slash.
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // Once Dispose closes the listener, GetContextAsync throws, and the loop ends.
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    // The loop runs on another thread, so additions to the list are locked.
                    lock (Requests) Requests.Add(context.Request.Url.PathAndQuery);
                    var (status, body, retryAfter) = answer(context.Request);
                    context.Response.StatusCode = status;
                    if (retryAfter is not null) context.Response.AddHeader("Retry-After", retryAfter);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
