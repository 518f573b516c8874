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
        SqliteConnection.ClearAllPools();
        File.Delete(TalvelioPaths.WatchHistoryDbPath);
        Assert.Empty(WatchHistoryRepository.ReadRecent());
        TalvelioPaths.EnsureDirs();
        // The WatchHistory table as WatchHistoryDb.InitializeDatabase creates it.
        Exec("""
            CREATE TABLE WatchHistory(Id INTEGER PRIMARY KEY AUTOINCREMENT, FilePath TEXT NOT NULL,
              EventType TEXT NOT NULL, EventTimeUTC TEXT NOT NULL, PositionMs INTEGER NOT NULL,
              DurationMs INTEGER, EpisodeId TEXT, SeriesId TEXT, SeasonNumber INTEGER,
              EpisodeNumber INTEGER, MediaType TEXT NOT NULL DEFAULT 'tv', TmdbId INTEGER, MediaTitle TEXT);
            INSERT INTO WatchHistory(FilePath,EventType,EventTimeUTC,PositionMs,DurationMs,MediaType,TmdbId,MediaTitle,SeasonNumber,EpisodeNumber) VALUES
              ('/s/e1.mkv','PLAY','2024-01-01T10:00:00Z',1000,NULL,'',7,'Show',1,1),
              ('/s/e1.mkv','DURATION','2024-01-03T10:00:00Z',0,3000000,'tv',7,'Show',1,1),
              ('/s/e1.mkv','STOP','2024-01-02T10:00:00Z',2000,NULL,'tv',7,'Show',1,1),
              ('/s/e2.mkv','PLAY','2024-01-04T10:00:00Z',500,NULL,'tv',7,'Show',1,2),
              ('/m/film.mkv','PLAY','2024-01-05T10:00:00Z',10,100,'movie',9,'  ',NULL,NULL);
            """);

        var recent = WatchHistoryRepository.ReadRecent();

        Assert.Equal(new[] { "/m/film.mkv", "/s/e2.mkv", "/s/e1.mkv" }, recent.Select(e => e.FilePath));
        Assert.Equal("film", recent[0].DisplayTitle);
        Assert.Equal((2000L, 3000000L), (recent[2].PositionMs, recent[2].DurationMs));
        Assert.Equal(DateTimeOffset.Parse("2024-01-04T10:00:00Z"), WatchHistoryRepository.ReadLatestPlayedSeries()["7"]);
        var series = Assert.Single(WatchHistoryViewBuilder.Build(recent, WatchHistoryViewMode.Series, "", false));
        Assert.Equal(2, series.ItemCount);

        WatchHistoryVisibilityStore.Hide(series);
        Assert.Equal("/m/film.mkv", Assert.Single(WatchHistoryRepository.ReadRecent()).FilePath);
    }

    private static void Exec(string sql)
    {
        using var conn = new SqliteConnection("Data Source=" + TalvelioPaths.WatchHistoryDbPath);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
