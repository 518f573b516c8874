/*
 * Tests settings persistence and the watch history store against real files under the per-run data
 * folder. Settings tests save and reload to see how values are normalised, and how a broken
 * settings file and a one-shot installer preference are handled. History tests reset the SQLite
 * file with NewHistoryDatabase, create the schema with InitializeDatabase, write events, then read
 * them back through the repository, the view builder or raw SQL. The last test points analytics at
 * a local listener that rejects every batch.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SolriRen.Tests;

/// <summary>
/// Settings and watch history under a data folder of this test run: Mono reads the local
/// application data folder from XDG_DATA_HOME.
/// </summary>
// Shares AppSettingsStore.Current with every test that changes it.
[Collection("AppSettings")]
public class SettingsAndHistoryTests
{
    /// <summary>
    /// The folder is keyed by process id, so every test in one run shares it while a new run starts
    /// in another.
    /// </summary>
    internal static void UseTestDataRoot() => Environment.SetEnvironmentVariable(
        "XDG_DATA_HOME",
        Path.Combine(Path.GetTempPath(), "solriren-tests-" + Process.GetCurrentProcess().Id));

    public SettingsAndHistoryTests() => UseTestDataRoot();

    [Fact]
    public void SettingsAreNormalisedOnSaveAndReadBack()
    {
        // Loading first ensures Current exists before it is edited.
        AppSettingsStore.Load();
        var s = AppSettingsStore.Current;
        s.DefaultVolume = 150;
        s.WatchedThresholdPercent = 10;
        s.BackendUrl = "http://localhost:5184/";
        s.ImageBaseUrl = "ftp://images.example";
        s.FullscreenEqualizerBands = new float[] { 30f };
        s.SubtitleColorRgb = unchecked((int)0xFF112233);
        s.SecondarySubtitleLanguage = "EN";
        s.SubtitleDownloadMode = "AUTOMATIC";
        // The first two entries differ only in case and a trailing space, so one must win (the
        // later one, seed "new"); the third has a blank root and must be dropped.
        s.ExternalImports = new()
        {
            new() { MediaType = "movie", RootPath = "/m/a", ParsedTitle = "A", SeedPath = "old" },
            new() { MediaType = "Movie ", RootPath = "/m/a", ParsedTitle = "a", SeedPath = "new" },
            new() { MediaType = "movie", RootPath = " ", ParsedTitle = "B" },
        };
        AppSettingsStore.Save();
        AppSettingsStore.Load();

        var back = AppSettingsStore.Current;
        // Load builds a fresh object, so every value checked below was read back from disk.
        Assert.NotSame(s, back);
        // Out-of-range values come back as: volume 150 clamped to 100, threshold 10 replaced by
        // 70, both URLs replaced by defaults, a one-band equalizer reset to seven zeros, and the
        // colour's top byte dropped.
        Assert.Equal(100, back.DefaultVolume);
        Assert.Equal(70, back.WatchedThresholdPercent);
        Assert.Equal("https://api.mediaplayer.example", back.BackendUrl);
        Assert.Equal("https://media.mediaplayer.example", back.ImageBaseUrl);
        Assert.Equal(new float[7], back.FullscreenEqualizerBands);
        Assert.Equal(0x112233, back.SubtitleColorRgb);
        Assert.False(back.SubtitleSecondaryFallback);
        Assert.Equal("Automatic", back.SubtitleDownloadMode);
        Assert.Equal("new", Assert.Single(back.ExternalImports).SeedPath);
    }

    [Fact]
    public void UnreadableSettingsGiveDefaultsAndTheInstallerFolderIsAppliedOnce()
    {
        TalvelioPaths.EnsureDirs();
        File.WriteAllText(AppSettingsStore.SettingsPath, "{ not json");
        var preference = Path.Combine(TalvelioPaths.AppDataDir, "installer-library.txt");
        // A BOM, surrounding spaces and CRLF wrap the path, and all of them must be trimmed off.
        File.WriteAllText(preference, "\uFEFF /media/library \r\n");

        AppSettingsStore.Load();

        Assert.Equal("/media/library", AppSettingsStore.Current.LibraryFolder);
        Assert.True(AppSettingsStore.Current.ScanLibraryOnStartup);
        // The preference file is deleted once applied, and the folder is written to the settings
        // file, not just held in memory.
        Assert.False(File.Exists(preference));
        var saved = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppSettingsStore.SettingsPath));
        Assert.Equal("/media/library", saved.LibraryFolder);
    }

    [Fact]
    public void RecentHistoryKeepsNewestEventPerFileWithLargestDurationAndSkipsHiddenTitles()
    {
        NewHistoryDatabase();
        // With no database file yet, ReadRecent yields an empty list rather than failing.
        Assert.Empty(WatchHistoryRepository.ReadRecent());
        WatchHistoryDb.InitializeDatabase();
        WatchHistoryDb.InsertEvent("/s/e1.mkv", "PLAY", 1000, mediaType: "", tmdbId: 7, mediaTitle: "Show", seasonNumber: 1, episodeNumber: 1);
        WatchHistoryDb.UpsertDurationSmart("/s/e1.mkv", 3000000);
        WatchHistoryDb.InsertEvent("/s/e1.mkv", "STOP", 2000, tmdbId: 7, mediaTitle: "Show", seasonNumber: 1, episodeNumber: 1);
        WatchHistoryDb.InsertEvent("/s/e2.mkv", "PLAY", 500, tmdbId: 7, mediaTitle: "Show", seasonNumber: 1, episodeNumber: 2);
        WatchHistoryDb.InsertEvent("/m/film.mkv", "PLAY", 10, 100, mediaType: "movie", tmdbId: 9, mediaTitle: "  ");

        var recent = WatchHistoryRepository.ReadRecent();

        // One row per file, newest first; e1 shows its latest event, STOP at 2000, together with
        // the separately stored duration, and the film's blank title falls back to its file name.
        Assert.Equal(new[] { "/m/film.mkv", "/s/e2.mkv", "/s/e1.mkv" }, recent.Select(e => e.FilePath));
        Assert.Equal("film", recent[0].DisplayTitle);
        Assert.Equal((2000L, 3000000L), (recent[2].PositionMs, recent[2].DurationMs));
        // The latest-played map is keyed by tmdb id and holds the time of the newest episode, e2.
        Assert.Equal(recent[1].LastWatchedUtc, WatchHistoryRepository.ReadLatestPlayedSeries()["7"]);
        // The Series view groups e1 and e2 under id 7 and leaves out the movie.
        var series = Assert.Single(WatchHistoryViewBuilder.Build(recent, WatchHistoryViewMode.Series, "", false));
        Assert.Equal(2, series.ItemCount);

        // Hiding the series row removes both of its episodes from recent history.
        WatchHistoryVisibilityStore.Hide(series);
        Assert.Equal("/m/film.mkv", Assert.Single(WatchHistoryRepository.ReadRecent()).FilePath);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AStoredDurationIsOnlyEverRaised(bool durationStore)
    {
        NewHistoryDatabase();
        WatchHistoryDb.InitializeDatabase();
        // Both duration writers run through one delegate and must behave the same way.
        Action<string, long> remember = durationStore ? WatchHistoryDurationStore.Remember : WatchHistoryDb.UpsertDurationSmart;
        WatchHistoryDb.InsertEvent("/s/e1.mkv", "PLAY", 1000, 5000);
        WatchHistoryDb.InsertEvent("/s/e1.mkv", "STOP", 2000);

        // Trace: e1's PLAY already holds 5000, so 4000 fills only STOP's missing value; e2 has no
        // events, so a DURATION row is added; then 6000 raises both of e1's rows while e2's row
        // stays at 4000.
        remember("/s/e1.mkv", 4000);
        remember("/s/e2.mkv", 4000);
        Assert.Equal("PLAY:5000,STOP:4000,DURATION:4000", Durations());
        remember("/s/e1.mkv", 6000);
        Assert.Equal("PLAY:6000,STOP:6000,DURATION:4000", Durations());
    }

    [Fact]
    public void MarkingEpisodesUnseenByTheirIdAloneKeepsEachOnesRow()
    {
        NewHistoryDatabase();
        WatchHistoryDb.InitializeDatabase();

        // With an empty path and distinct episode ids, the second mark must add its own row rather
        // than replace the first.
        WatchHistoryManualState.MarkUnseen("", "ep-a");
        WatchHistoryManualState.MarkUnseen("", "ep-b");

        using var conn = new SqliteConnection("Data Source=" + TalvelioPaths.WatchHistoryDbPath);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT GROUP_CONCAT(EpisodeId||':'||EventType) FROM (SELECT * FROM WatchHistory ORDER BY Id)";
        Assert.Equal("ep-a:MANUAL_UNSEEN,ep-b:MANUAL_UNSEEN", cmd.ExecuteScalar());
    }

    [Fact]
    public void AStoredTimeWithoutAnOffsetIsReadAsUtcInRecentHistory()
    {
        NewHistoryDatabase();
        WatchHistoryDb.InitializeDatabase();
        using (var conn = new SqliteConnection("Data Source=" + TalvelioPaths.WatchHistoryDbPath))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The time is written straight to the table with no offset.
            cmd.CommandText = "INSERT INTO WatchHistory(FilePath,EventType,EventTimeUTC,PositionMs) VALUES('/m/film.mkv','PLAY','2024-01-03T10:00:00',5)";
            cmd.ExecuteNonQuery();
        }
        string? zone = Environment.GetEnvironmentVariable("TZ");
        // Moving the process zone away from UTC, with ClearCachedData so the local zone is read
        // again, makes any local-time reading shift the result.
        Environment.SetEnvironmentVariable("TZ", "Etc/GMT-3");
        TimeZoneInfo.ClearCachedData();
        try
        {
            Assert.Equal(new DateTimeOffset(2024, 1, 3, 10, 0, 0, TimeSpan.Zero), Assert.Single(WatchHistoryRepository.ReadRecent()).LastWatchedUtc);
        }
        finally
        {
            // The original zone is restored even if the assertion fails, so later tests see the
            // usual clock.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public void AnEpisodeIsNotGivenTheCatalogueIdOfASeriesNamedNowhereInItsPath()
    {
        NewHistoryDatabase();
        WatchHistoryDb.InitializeDatabase();
        // The catalogue sits beside the test binaries and holds series 77 with an episode 1x2 that
        // matches the file's numbers but not its title.
        string catalogue = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elemek", "series_data.sqlite");
        Directory.CreateDirectory(Path.GetDirectoryName(catalogue)!);
        using (var conn = new SqliteConnection("Data Source=" + catalogue))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE series(seriesID TEXT, title TEXT);
                CREATE TABLE episodes(episodeID TEXT, seriesID TEXT, seasonNumber INTEGER, episodeNumber INTEGER);
                INSERT INTO series VALUES('77','Quiet Orbit');
                INSERT INTO episodes VALUES('e77','77',1,2);
                """;
            cmd.ExecuteNonQuery();
        }
        try
        {
            WatchHistoryDb.InsertEvent("/lib/Harbour Lights/Harbour.Lights.S01E02.mkv", "PLAY", 0, 150000, mediaTitle: "Harbour Lights");

            var row = Assert.Single(WatchHistoryRepository.ReadRecent());
            // The catalogue id must not be taken, yet season and episode still come from the file
            // name.
            Assert.NotEqual("77", row.SeriesId);
            Assert.Equal((1, 2), (row.SeasonNumber, row.EpisodeNumber));
        }
        finally
        {
            // Pooled connections keep the file open, so they are released before deletion.
            SqliteConnection.ClearAllPools();
            File.Delete(catalogue);
        }
    }

    [Fact]
    public async Task AnalyticsBatchTheBackendRejectsIsDroppedSoLaterEventsAreSent()
    {
        // An empty outbox at the start ensures only this test's events are sent.
        File.Delete(Path.Combine(TalvelioPaths.AppDataDir, "analytics-outbox.jsonl"));
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var backend = new System.Net.HttpListener();
        backend.Prefixes.Add($"http://127.0.0.1:{port}/");
        backend.Start();
        var batches = new List<int>();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await backend.GetContextAsync();
                using (var body = new StreamReader(context.Request.InputStream))
                    batches.Add(JsonDocument.Parse(body.ReadToEnd()).RootElement.GetProperty("events").GetArrayLength());
                // Every batch is answered 422.
                context.Response.StatusCode = 422;
                context.Response.Close();
            }
        });
        AppSettingsStore.Load();
        AppSettingsStore.Current.BackendUrl = $"http://127.0.0.1:{port}";

        await SolriRen.Services.PlaybackAnalytics.EnqueueAndFlushAsync("PLAY", 1000, 60000, "71", 1, 1);
        await SolriRen.Services.PlaybackAnalytics.EnqueueAndFlushAsync("STOP", 2000, 60000, "71", 1, 1);

        // Each flush sends a batch of one, so the rejected first event is not resent with the
        // second, and the outbox file ends up gone.
        Assert.Equal([1, 1], batches);
        Assert.False(File.Exists(Path.Combine(TalvelioPaths.AppDataDir, "analytics-outbox.jsonl")));
    }

    internal static void NewHistoryDatabase()
    {
        // Pools are cleared first so a pooled handle does not block deleting the file.
        SqliteConnection.ClearAllPools();
        File.Delete(TalvelioPaths.WatchHistoryDbPath);
    }

    private static string Durations()
    {
        using var conn = new SqliteConnection("Data Source=" + TalvelioPaths.WatchHistoryDbPath);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Rows are joined in insertion order as EventType:DurationMs, giving one string to
        // compare.
        cmd.CommandText = "SELECT GROUP_CONCAT(EventType||':'||DurationMs) FROM (SELECT * FROM WatchHistory ORDER BY Id)";
        return (string)cmd.ExecuteScalar()!;
    }
}
