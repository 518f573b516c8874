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
    internal static void UseTestDataRoot() => Environment.SetEnvironmentVariable(
        "XDG_DATA_HOME",
        Path.Combine(Path.GetTempPath(), "solriren-tests-" + Process.GetCurrentProcess().Id));

    public SettingsAndHistoryTests() => UseTestDataRoot();

    [Fact]
    public void SettingsAreNormalisedOnSaveAndReadBack()
    {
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
        s.ExternalImports = new()
        {
            new() { MediaType = "movie", RootPath = "/m/a", ParsedTitle = "A", SeedPath = "old" },
            new() { MediaType = "Movie ", RootPath = "/m/a", ParsedTitle = "a", SeedPath = "new" },
            new() { MediaType = "movie", RootPath = " ", ParsedTitle = "B" },
        };
        AppSettingsStore.Save();
        AppSettingsStore.Load();

        var back = AppSettingsStore.Current;
        Assert.NotSame(s, back);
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
        File.WriteAllText(preference, "\uFEFF /media/library \r\n");

        AppSettingsStore.Load();

        Assert.Equal("/media/library", AppSettingsStore.Current.LibraryFolder);
        Assert.True(AppSettingsStore.Current.ScanLibraryOnStartup);
        Assert.False(File.Exists(preference));
        var saved = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppSettingsStore.SettingsPath));
        Assert.Equal("/media/library", saved.LibraryFolder);
    }

    [Fact]
    public void RecentHistoryKeepsNewestEventPerFileWithLargestDurationAndSkipsHiddenTitles()
    {
        NewHistoryDatabase();
        Assert.Empty(WatchHistoryRepository.ReadRecent());
        WatchHistoryDb.InitializeDatabase();
        WatchHistoryDb.InsertEvent("/s/e1.mkv", "PLAY", 1000, mediaType: "", tmdbId: 7, mediaTitle: "Show", seasonNumber: 1, episodeNumber: 1);
        WatchHistoryDb.UpsertDurationSmart("/s/e1.mkv", 3000000);
        WatchHistoryDb.InsertEvent("/s/e1.mkv", "STOP", 2000, tmdbId: 7, mediaTitle: "Show", seasonNumber: 1, episodeNumber: 1);
        WatchHistoryDb.InsertEvent("/s/e2.mkv", "PLAY", 500, tmdbId: 7, mediaTitle: "Show", seasonNumber: 1, episodeNumber: 2);
        WatchHistoryDb.InsertEvent("/m/film.mkv", "PLAY", 10, 100, mediaType: "movie", tmdbId: 9, mediaTitle: "  ");

        var recent = WatchHistoryRepository.ReadRecent();

        Assert.Equal(new[] { "/m/film.mkv", "/s/e2.mkv", "/s/e1.mkv" }, recent.Select(e => e.FilePath));
        Assert.Equal("film", recent[0].DisplayTitle);
        Assert.Equal((2000L, 3000000L), (recent[2].PositionMs, recent[2].DurationMs));
        Assert.Equal(recent[1].LastWatchedUtc, WatchHistoryRepository.ReadLatestPlayedSeries()["7"]);
        var series = Assert.Single(WatchHistoryViewBuilder.Build(recent, WatchHistoryViewMode.Series, "", false));
        Assert.Equal(2, series.ItemCount);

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
        Action<string, long> remember = durationStore ? WatchHistoryDurationStore.Remember : WatchHistoryDb.UpsertDurationSmart;
        WatchHistoryDb.InsertEvent("/s/e1.mkv", "PLAY", 1000, 5000);
        WatchHistoryDb.InsertEvent("/s/e1.mkv", "STOP", 2000);

        remember("/s/e1.mkv", 4000);
        remember("/s/e2.mkv", 4000);
        Assert.Equal("PLAY:5000,STOP:4000,DURATION:4000", Durations());
        remember("/s/e1.mkv", 6000);
        Assert.Equal("PLAY:6000,STOP:6000,DURATION:4000", Durations());
    }

    internal static void NewHistoryDatabase()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(TalvelioPaths.WatchHistoryDbPath);
    }

    private static string Durations()
    {
        using var conn = new SqliteConnection("Data Source=" + TalvelioPaths.WatchHistoryDbPath);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT GROUP_CONCAT(EventType||':'||DurationMs) FROM (SELECT * FROM WatchHistory ORDER BY Id)";
        return (string)cmd.ExecuteScalar()!;
    }
}
