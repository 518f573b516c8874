using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SolriRen.Dtos;
using SolriRen.Scanning;
using SolriRen.Services;

namespace SolriRen.Tests;

// The library cache and lifecycle store live under the shared test data root.
[Collection("AppSettings")]
public class LibraryImportTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "solriren-library-" + Guid.NewGuid().ToString("N"));

    public LibraryImportTests() => SettingsAndHistoryTests.UseTestDataRoot();

    public void Dispose()
    {
        // Cleanup is best effort. A file still held open must not fail the test.
        try { Directory.Delete(_root, true); } catch { }
    }

    private string Touch(string relative)
    {
        var path = Path.Combine(_root, relative.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each file holds its own relative path, so file sizes differ, which matching by size
        // depends on.
        File.WriteAllText(path, relative);
        return path;
    }

    private void MakeLibrary()
    {
        // E02 is created before E01 to check that episodes come back sorted.
        Touch("Show Name/Season 1/Show.Name.S01E02.mkv");
        Touch("Show Name/Season 1/Show.Name.S01E01.mkv");
        Touch("Other/Other.S02E05.mp4");
        Touch("Film Title (2010)/film.title.1080p.mkv");
        // sample.mkv and notes.txt are not counted as media: 6 files are created but 4 are
        // reported as new.
        Touch("Film Title (2010)/sample.mkv");
        Touch("Show Name/notes.txt");
    }

    private static string MakeLocalDb(params (int id, string name, string date)[] series)
    {
        var path = Path.Combine(Path.GetTempPath(), "solriren-tmdb-" + Guid.NewGuid().ToString("N") + ".sqlite");
        // Pooling is off so the file is released when the connection is disposed.
        using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "CREATE TABLE tv_series (tmdb_id INTEGER PRIMARY KEY, name TEXT NOT NULL, original_name TEXT, first_air_date TEXT);";
        cmd.ExecuteNonQuery();
        foreach (var (id, name, date) in series)
        {
            cmd.CommandText = "INSERT INTO tv_series VALUES(@id, @name, NULL, @date);";
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@name", name);
            cmd.Parameters.AddWithValue("@date", date);
            cmd.ExecuteNonQuery();
        }
        return path;
    }

    [Fact]
    public void FolderIsGroupedIntoSeriesAndMoviesAndSeriesMatchedInTheLocalDatabase()
    {
        MakeLibrary();
        var scan = LibraryScanOrganizer.Build(_root);

        // Series are sorted by title, and episodes by season and then episode.
        Assert.Equal(new[] { "Other:2x5", "Show Name:1x1,1x2" },
            scan.Series.Select(s => s.SeriesTitle + ":" + string.Join(",", s.Episodes.Select(e => $"{e.SeasonNumber}x{e.EpisodeNumber}"))));
        // Index 1 is "Show Name". FolderName holds the season folder, not the series folder.
        Assert.Equal("Season 1", scan.Series[1].FolderName);
        var movie = Assert.Single(scan.AllMovies);
        Assert.Equal(("Film Title", (int?)2010), (movie.Title, movie.Year));

        // "Show: Name" must match "Show Name" despite the punctuation. The two "Other" rows make
        // that title ambiguous.
        var db = MakeLocalDb((10, "Show: Name", "2001-01-01"), (20, "Other", "1990-05-01"), (21, "Other", "2015-05-01"));
        List<(string SeriesID, string SeriesTitle, int StartYear)>? asked = null;
        var matched = EpisodeScanner.ScanEpisodes(scan.AllEpisodes, db,
            resolveAmbiguousTitle: (raw, group, options) => { asked = options; return (true, "21", "Other", 2015); });

        // The callback is offered both "Other" rows with their start years.
        Assert.Equal(new[] { "20:1990", "21:2015" }, asked!.Select(o => $"{o.SeriesID}:{o.StartYear}"));
        // Only the title chosen through the callback is marked as a manual match.
        Assert.Equal(new[] { "Other:21:True", "Show Name:10:False" }, matched.Select(s => $"{s.SeriesTitle}:{s.SeriesId}:{s.ManualMatchSelected}"));
        Assert.Equal(new[] { 1 }, matched[1].Seasons);

        // A cancelled choice leaves the ambiguous title out; a missing database matches nothing.
        Assert.Single(EpisodeScanner.ScanEpisodes(scan.AllEpisodes, db, resolveAmbiguousTitle: (_, _, _) => (false, "", "", 0)));
        Assert.Empty(EpisodeScanner.ScanEpisodes(scan.AllEpisodes, db + ".missing"));
    }

    [Fact]
    public void SecondScanReportsNewAndRemovedFilesAgainstTheCache()
    {
        MakeLibrary();
        var first = LibraryScanner.ScanFolderDetailed(_root);
        Assert.Equal(4, first.NewFilesCount);

        // One episode is removed and one added, so the second scan sees both kinds of change.
        File.Delete(Path.Combine(_root, "Other", "Other.S02E05.mp4"));
        var added = Touch("Show Name/Season 1/Show.Name.S01E03.mkv");
        var second = LibraryScanner.ScanFolderDetailed(_root);

        Assert.Equal(added, Assert.Single(second.NewSeries).FilePath);
        Assert.Equal("Other", Assert.Single(second.RemovedSeries).SeriesTitle);
        Assert.Empty(second.NewMovies);
        Assert.Empty(second.RemovedMovies);
        // The two old Show Name episodes and the movie are unchanged.
        Assert.Equal(3, second.UnchangedFilesCount);
    }

    /// <summary>
    /// Selection is needed only for a movie that is unmatched, has at least one candidate and was
    /// not rejected by the user.
    /// </summary>
    [Theory]
    [InlineData("movie", false, 1, null, true)]
    [InlineData("movie", true, 1, null, false)]
    [InlineData("movie", false, 0, null, false)]
    [InlineData("movie", false, 1, "UserRejected", false)]
    [InlineData("tv", false, 1, null, false)]
    public void OnlyUnconfirmedMoviesWithCandidatesAreShownForSelection(string type, bool matched, int candidates, string? source, bool expected)
    {
        var item = new LibrarySeriesMatchItemDto
        {
            RequestedMediaType = type, Matched = matched, MatchSource = source,
            Candidates = Enumerable.Range(1, candidates).Select(i => new LibrarySeriesMatchCandidateDto { TmdbId = i }).ToList()
        };
        Assert.Equal(expected, MovieMatchSelectionPolicy.RequiresSelection(item));
    }

    [Fact]
    public void BackendAnswerBuildsMoviesAndMissingSeriesButNotRejectedOrKnownOnes()
    {
        MakeLibrary();
        var scan = LibraryScanOrganizer.Build(_root);
        var show = new LibrarySeriesMatchItemDto { RequestedSeriesTitle = "Show Name", RequestedMediaType = "tv", Matched = true, TmdbId = 10, MatchSource = "Backend" };
        var dto = new LibrarySeriesMatchResponseDto
        {
            Series =
            [
                show,
                new() { RequestedSeriesTitle = "Other", RequestedMediaType = "tv", Matched = true, TmdbId = 20, MatchSource = "UserRejected" },
                new() { RequestedSeriesTitle = "Film Title", RequestedMediaType = "movie", RequestedYear = 2010, Matched = true, TmdbId = 5, MatchSource = "Backend" }
            ]
        };

        // The implicit conversion keys entries by lower-cased title.
        LibraryMatchResponse keyed = dto;
        Assert.Same(show, keyed.Series["show name"]);
        // With nothing existing, only the matched, non-rejected "Show Name" is built. "Other" was
        // rejected.
        var tv = MovieLibraryStructureBuilder.BuildBackendTvFallbacks(scan.Series, keyed, new List<SeriesStructure>());
        var movies = MovieLibraryStructureBuilder.Build(scan.AllMovies, keyed);

        var built = Assert.Single(tv);
        Assert.Equal(("10", 2, SourceCategory.TmdbSeries), (built.SeriesId, built.Episodes.Count, built.StorageKind));
        // A movie key is "movie|title|year".
        Assert.Equal(("5", "movie|Film Title|2010"), (Assert.Single(movies).SeriesId, MovieLibraryStructureBuilder.Key(movies[0])));
        // A series already in the existing list is not built again.
        Assert.Empty(MovieLibraryStructureBuilder.BuildBackendTvFallbacks(scan.Series, keyed, tv));
        // Converting back keeps every entry, rejected ones included.
        Assert.Equal(3, ((LibrarySeriesMatchResponseDto)keyed).Series.Count);
    }

    [Fact]
    public void MatchResultIsStoredAndTheUsersRejectionKeptAcrossRescanAndCompletion()
    {
        MakeLibrary();
        LibraryScanner.ScanFolderDetailed(_root);
        var scan = LibraryScanOrganizer.Build(_root);
        var store = new LibraryLifecycleStore();
        store.BeginScan(_root, scan);
        var other = store.Read(_root).Single(x => x.Structure.SeriesTitle == "Other");
        // The rejection is saved before matching, and the second BeginScan must keep it.
        LibraryLifecycleStore.RejectSuggestedMatch(other);
        store.Save(_root, other);

        var snapshot = new MatchResponse
        {
            Items =
            [
                new() { RequestedSeriesTitle = "Show Name", RequestedMediaType = "tv", Matched = true, TmdbId = 10 },
                new() { RequestedSeriesTitle = "Other", RequestedMediaType = "tv", Matched = true, TmdbId = 20 },
                new() { RequestedSeriesTitle = "Film Title", RequestedMediaType = "movie", RequestedYear = 2010, Matched = true, TmdbId = 5, MatchSource = MatchResponse.SizeOnlyMatchSource }
            ]
        }.WithoutSizeOnlyMatches();
        LibraryFolderService.ApplyMatchResults(_root, snapshot, skipMetadataFetch: true);
        store.BeginScan(_root, scan);

        var states = store.Read(_root).ToDictionary(x => x.Structure.SeriesTitle);
        Assert.Equal((LibraryProcessingState.Processing, "10"), (states["Show Name"].State, states["Show Name"].Structure.SeriesId));
        Assert.Equal((LibraryProcessingState.Processing, ""), (states["Film Title"].State, states["Film Title"].Structure.SeriesId));
        Assert.True(states["Other"].MatchRejectedByUser);
        Assert.Equal(LibraryProcessingState.Unidentified, states["Other"].State);
        Assert.True(LibraryCache.TryGetMediaIdentity(Path.Combine(_root, "Show Name", "Season 1", "Show.Name.S01E01.mkv"), out _, out var id, out _, out _));
        Assert.Equal(10, id);

        // After completion the matched series is left RetryPending here, and the rejected one
        // stays Unidentified.
        store.MarkCompletedAll(_root);
        var done = store.Read(_root).ToDictionary(x => x.Structure.SeriesTitle);
        Assert.Equal(LibraryProcessingState.RetryPending, done["Show Name"].State);
        Assert.Equal(LibraryProcessingState.Unidentified, done["Other"].State);
    }

    [Fact]
    public void WithTheBackendDownATitleIsMatchedOnlyByTheSizesOfAnIdentifiedOne()
    {
        MakeLibrary();
        var scan = LibraryScanOrganizer.Build(_root);
        new LibraryLifecycleStore().BeginScan(_root, scan);
        LibraryFolderService.ApplyMatchResults(_root, new MatchAwareSnapshot
        {
            Items = [new() { RequestedSeriesTitle = "Show Name", RequestedMediaType = "tv", Matched = true, TmdbId = 10 }]
        }, skipMetadataFetch: true);
        // Nothing listens on port 1 of loopback, so every backend call fails.
        var closed = new SolriRen.Configuration.BackendOptions { BaseUrl = "http://127.0.0.1:1/" };

        // Show Name was identified above. "Other" has no identified entry whose file sizes match,
        // so it stays unmatched.
        var response = new LibraryFolderMatchService(() => new MetadataApiClient(closed)).MatchBySize(_root, _ => { }, default);

        var show = response.Items.Single(x => x.RequestedSeriesTitle == "Show Name");
        Assert.Equal((true, (int?)10, MatchResponse.SizeOnlyMatchSource), (show.Matched, show.TmdbId, show.MatchSource));
        Assert.Equal(Path.Combine(_root, "Show Name", "Season 1"), show.FolderPath);
        Assert.False(response.Items.Single(x => x.RequestedSeriesTitle == "Other").Matched);
        // Size-only matches are all stripped before results are stored.
        Assert.DoesNotContain(response.WithoutSizeOnlyMatches().Items, x => x.Matched);
    }

    [Fact]
    public void RequestGroupsEpisodesByTitleAndSkipsUnusableEntries()
    {
        // Entries with episode 0 are skipped, a title made only of them is dropped, and so are a
        // blank title and a movie without a path. FolderName is the file's parent folder.
        var request = LibraryRequestBuilder.Build(
            [
                new() { SeriesTitle = "Show", SeasonNumber = 1, EpisodeNumber = 1, FilePath = "/m/Show/S1/a.mkv" },
                new() { SeriesTitle = "Show", SeasonNumber = 1, EpisodeNumber = 0, FilePath = "/m/Show/S1/extra.mkv" },
                new() { SeriesTitle = "Only Extras", SeasonNumber = 1, EpisodeNumber = 0, FilePath = "/m/x.mkv" },
                new() { SeriesTitle = " ", SeasonNumber = 1, EpisodeNumber = 1, FilePath = "/m/y.mkv" }
            ],
            [new() { Title = "Film", Year = 2001, FilePath = "/m/Film (2001)/film.mkv" }, new() { Title = "No Path" }]);

        var series = Assert.Single(request.Series);
        Assert.Equal(("Show", "S1", "a.mkv"), (series.SeriesTitle, series.FolderName, Assert.Single(series.Episodes).FileName));
        var movie = Assert.Single(request.Movies);
        Assert.Equal(("Film (2001)", "film.mkv", (int?)2001), (movie.FolderName, movie.FileName, movie.Year));
    }

    [Fact]
    public void StorageSendsUnmatchedTitlesToTheBackendAndStoresWhatComesBack()
    {
        MakeLibrary();
        LibraryScanner.ScanFolderDetailed(_root);
        var scan = LibraryScanOrganizer.Build(_root);
        var bodies = new List<string>();
        using var http = new HttpListener();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        http.Prefixes.Add(url);
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                lock (bodies) bodies.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + body);
                // Each request carries one title, so three titles make three requests.
                var item = JsonDocument.Parse(body).RootElement.GetProperty("Items")[0];
                var title = item.GetProperty("SeriesTitle").GetString();
                var answer = JsonSerializer.Serialize(new LibrarySeriesMatchResponseDto
                {
                    Series = [new() { RequestedSeriesTitle = title, RequestedMediaType = item.GetProperty("MediaType").GetString(), RequestedYear = title == "Film Title" ? 2010 : null,
                                      Matched = title != "Other", TmdbId = title == "Other" ? null : title.Length, MatchedTitle = title + "!", MatchSource = "Backend" }]
                });
                var bytes = Encoding.UTF8.GetBytes(answer);
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        });
        var settings = AppSettingsStore.Current;
        var saved = settings.BackendUrl;
        settings.BackendUrl = url;
        try
        {
            var result = LibraryStorageExecutor.Execute(scan, null, allowNetworkFallbackDuringMatch: true);

            Assert.Equal(new[] { "Film Title:10", "Show Name:9" }, result.Structures!.Select(s => $"{s.SeriesTitle}:{s.SeriesId}").OrderBy(x => x));
            Assert.Equal(3, bodies.Count);
            Assert.All(bodies, b => Assert.StartsWith("POST /library/match ", b));
            // Checks the JSON field names and order the request body is sent with.
            Assert.Contains(bodies, b => b.Contains("\"Season\":1,\"Episode\":2,\"FileName\":\"Show.Name.S01E02.mkv\""));
            LibraryCache.TryGetMediaIdentity(Path.Combine(_root, "Show Name", "Season 1", "Show.Name.S01E02.mkv"), out var type, out var id, out var title, out _);
            Assert.Equal(("tv", (int?)9, "Show Name"), (type, id, title));
        }
        finally
        {
            settings.BackendUrl = saved;
            http.Stop();
        }
    }

    [Fact]
    public void WithTheBackendDownTheLaunchScanAsksWhichOfTwoSameNamedSeriesItIs()
    {
        MakeLibrary();
        // Reset first, then point the backend at a closed port so the launch scan has only the
        // local database.
        AppSettingsStore.Reset();
        AppSettingsStore.Current.BackendUrl = "http://127.0.0.1:1/";
        TmdbCache.EnsureDatabase();
        void Db(string sql)
        {
            using var conn = new SqliteConnection($"Data Source={TmdbPaths.GetTmdbDbPath()};Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
        // Two rows with the same name but different years force the title choice dialog.
        Db("INSERT INTO tv_series(tmdb_id, name, first_air_date) VALUES(990001, 'Show Name', '2001-01-01'), (990002, 'Show Name', '2015-01-01');");
        string? asked = null;
        try
        {
            Form1Tests.OnWindowThread(form =>
            {
                form.Show();
                // The scan blocks in a modal dialog, so a UI-thread timer polls for it, records
                // its caption and cancels it.
                using var answer = new System.Windows.Forms.Timer { Interval = 100 };
                answer.Tick += (_, _) =>
                {
                    if (Application.OpenForms.OfType<TitleSelectionForm>().FirstOrDefault(f => f.Visible) is not { } dialog) return;
                    asked = dialog.Text;
                    dialog.DialogResult = DialogResult.Cancel;
                };
                answer.Start();
                // StartCoreLibraryScan is private, so it is called through reflection.
                typeof(Form1).GetMethod("StartCoreLibraryScan", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(form, [_root]);
                form.Close();
            }, TimeSpan.FromSeconds(60));
        }
        finally
        {
            // The rows are removed from the shared TMDB database even when the test fails.
            Db("DELETE FROM tv_series WHERE tmdb_id IN (990001, 990002);");
            AppSettingsStore.Reset();
        }
        Assert.Equal(UiText.Format("Matches: {0}", "Show Name"), asked);
    }

    [Fact]
    public void AnIncrementalSyncWhoseMatchingFailsKeepsTheAffectedSeries()
    {
        MakeLibrary();
        LibraryScanner.ScanFolderDetailed(_root);
        // The new file gives the incremental sync something to match.
        Touch("Show Name/Season 1/Show.Name.S01E03.mkv");
        AppSettingsStore.Reset();
        // An unreachable backend makes that matching fail.
        AppSettingsStore.Current.BackendUrl = "http://127.0.0.1:1/";
        var show = new SeriesStructure { MediaType = "tv", SeriesTitle = "Show Name", SeriesId = "10" };
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        Exception? failure = null;
        object? kept = null;
        try
        {
            Form1Tests.OnWindowThread(form =>
            {
                form.Show();
                typeof(Form1).GetField("_runtimeSeries", flags)!.SetValue(form, new List<SeriesStructure> { show });
                using var progress = new ProgressForm();
                var sync = (Task)typeof(Form1).GetMethod("RunIncrementalSyncAsync", flags)!.Invoke(form, [_root, progress])!;
                // Pumps messages for up to 600 × 50 ms = 30 s so the sync's UI-thread steps can
                // run.
                for (var i = 0; i < 600 && !sync.IsCompleted; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                failure = sync.Exception?.InnerException;
                kept = typeof(Form1).GetField("_runtimeSeries", flags)!.GetValue(form);
                form.Close();
            }, TimeSpan.FromSeconds(60));
        }
        finally
        {
            AppSettingsStore.Reset();
        }
        // The failed sync must leave the existing series in place, as the same object.
        Assert.Same(show, Assert.Single((List<SeriesStructure>)kept!));
        Assert.IsType<System.Net.Http.HttpRequestException>(failure);
    }
}
