/*
 * Drives the Windows Forms settings, watch history and title selection dialogs through their
 * controls, over a data folder set up for the test run. It then checks what ends up in the
 * settings file, the SQLite watch history and the backend's analytics log. The class belongs to
 * the "AppSettings" collection, so xUnit runs its tests one at a time alongside the other classes
 * that use the same process-wide settings. Settings are reset after each test, and MakeHistory
 * recreates the history database.
 */
using Microsoft.Data.Sqlite;
using SolriRen.Backend;
using SolriRen.Services;

namespace SolriRen.Tests;

/// <summary>
/// The settings and history dialogs, driven through their inputs, over the data folder of this
/// test run.
/// </summary>
[Collection("AppSettings")]
public sealed class DialogTests : IDisposable
{
    public DialogTests() => SettingsAndHistoryTests.UseTestDataRoot();

    /// <summary>
    /// Clears the settings store so the next test does not see this test's edits.
    /// </summary>
    public void Dispose() => AppSettingsStore.Reset();

    [Fact]
    public void SettingsChangedInTheFormAndSavedAreReadBackNormalised()
    {
        AppSettingsStore.Load();
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solriren-library-" + Guid.NewGuid())).FullName;
        using (var form = new SettingsForm(AppSettingsStore.Current))
        {
            // Padded with spaces so the test can check that the saved value is trimmed.
            Input<TextBox>(form, nameof(AppSettings.LibraryFolder)).Text = "  " + folder + "  ";
            Input<ComboBox>(form, nameof(AppSettings.SubtitleFontFamily)).Text = "  Arial ";
            Input<ComboBox>(form, nameof(AppSettings.PrimarySubtitleLanguage)).SelectedItem = "German";
            // Same language as the primary: once saved, the fallback is read back off even though
            // its box is checked here.
            Input<ComboBox>(form, nameof(AppSettings.SecondarySubtitleLanguage)).SelectedItem = "German";
            Input<CheckBox>(form, nameof(AppSettings.SubtitleSecondaryFallback)).Checked = true;
            Input<ComboBox>(form, nameof(AppSettings.SubtitleDownloadMode)).SelectedItem = "Ask";
            Input<NumericUpDown>(form, nameof(AppSettings.WatchedThresholdPercent)).Value = 85;
            // Given with a trailing slash, which the saved URL drops.
            Input<TextBox>(form, nameof(AppSettings.BackendUrl)).Text = "http://127.0.0.1:5999/";
            // TrySave hands back its failure message, which is shown if this assert fails.
            Assert.True(form.TrySave(out string error), error);
        }

        // Reloads from disk so the asserts see the saved file rather than the form's copy.
        AppSettingsStore.Load();
        AppSettings back = AppSettingsStore.Current;
        Assert.Equal(folder, back.LibraryFolder);
        Assert.Equal("Arial", back.SubtitleFontFamily);
        // German is stored as its code "de".
        Assert.Equal(("de", "de", false), (back.PrimarySubtitleLanguage, back.SecondarySubtitleLanguage, back.SubtitleSecondaryFallback));
        Assert.Equal(("Ask", 85), (back.SubtitleDownloadMode, back.WatchedThresholdPercent));
        Assert.Equal("http://127.0.0.1:5999", back.BackendUrl);
    }

    [Theory]
    [InlineData(nameof(AppSettings.LibraryFolder), "/no/such/library")]
    [InlineData(nameof(AppSettings.ImageBaseUrl), "ftp://images.example")]
    public void ARejectedInputSavesNothing(string field, string value)
    {
        AppSettingsStore.Load();
        string before = File.Exists(AppSettingsStore.SettingsPath) ? File.ReadAllText(AppSettingsStore.SettingsPath) : "";
        using var form = new SettingsForm(AppSettingsStore.Current);
        // A valid change is made together with the bad one, so any partial save would show up in
        // the file.
        Input<CheckBox>(form, nameof(AppSettings.AutoPlayNextEpisode)).Checked = !AppSettingsStore.Current.AutoPlayNextEpisode;
        // The two cases are a library folder that does not exist and an ftp image URL.
        Input<TextBox>(form, field).Text = value;

        Assert.False(form.TrySave(out string error));
        Assert.Contains(value, error);
        // The error must name the rejected value, and the settings file, or its absence, must stay
        // exactly as it was.
        Assert.Equal(before, File.Exists(AppSettingsStore.SettingsPath) ? File.ReadAllText(AppSettingsStore.SettingsPath) : "");
    }

    [Fact]
    public void HistoryShowsTheRecentListToEveryEditionAndTheFullViewWithHidingToPro()
    {
        // Four plays: two movies, then two episodes of one series, each newer than the one before.
        MakeHistory("""
            ('/m/alpha.mkv','PLAY','2024-01-01T10:00:00Z',1000,4000,'movie',1,'Alpha',NULL,NULL),
            ('/m/beta.mkv','PLAY','2024-01-02T10:00:00Z',1000,4000,'movie',2,'Beta',NULL,NULL),
            ('/s/e1.mkv','PLAY','2024-01-03T10:00:00Z',500,1000,'tv',7,'Show',1,1),
            ('/s/e2.mkv','PLAY','2024-01-04T10:00:00Z',500,1000,'tv',7,'Show',1,2)
            """);
        EntitlementService.SetFree("test");
        using var form = new WatchHistoryForm();

        // The recent list runs newest first and shows the series only once for both of its
        // episodes.
        Assert.Equal(new[] { "Show", "Beta", "Alpha" }, form.Rows.Select(r => r.DisplayTitle));
        form.HideTitle(form.Rows[1]);
        // In the free edition, hiding has no effect, so all three rows remain.
        Assert.Equal(3, form.Rows.Count);

        var pro = new LocalEntitlementProvider();
        pro.Set(EntitlementSnapshot.Pro());
        using (EntitlementService.UseProviderForTests(pro))
        {
            form.Mode = WatchHistoryViewMode.Movies;
            // Under Pro, Beta can be hidden from the movies view.
            form.HideTitle(form.Rows.Single(r => r.DisplayTitle == "Beta"));

            Assert.Equal(new WatchHistoryViewCounts(1, 1, 2), form.Counts);
            // Once Beta is hidden, the movies view holds only Alpha.
            Assert.Equal("Alpha", Assert.Single(form.Rows).DisplayTitle);
            form.Mode = WatchHistoryViewMode.Series;
            // The series row sums its episodes and names the latest one watched.
            Assert.Equal("2 episodes · latest S01E02", Assert.Single(form.Rows).Detail);
        }
    }

    [Fact]
    public void SetAsUnseenInTheHistoryAndOnACardArchivesTheRowsAndSendsAWatchStateReset()
    {
        string catalogue = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solriren-catalogue-" + Guid.NewGuid().ToString("N"))).FullName;
        // A real BackendServer on a free port receives the reset events and appends them to
        // analytics/events.jsonl in its catalogue folder.
        using var server = new BackendServer(catalogue, 0);
        server.Start();
        AppSettingsStore.Load();
        AppSettingsStore.Current.BackendUrl = server.Url;
        MakeHistory("""
            ('/s/e1.mkv','PLAY','2024-01-03T10:00:00Z',500,1000,'tv',71,'Show',1,1),
            ('/s/e1.mkv','STOP','2024-01-03T11:00:00Z',900,1000,'tv',71,'Show',1,1)
            """);
        var pro = new LocalEntitlementProvider();
        pro.Set(EntitlementSnapshot.Pro());
        using var _ = EntitlementService.UseProviderForTests(pro);
        using var form = new WatchHistoryForm { Mode = WatchHistoryViewMode.Episodes };
        // The history rows belong to series 71; the card holds series 72, whose episode has no
        // history rows.
        using var card = new TitleCard { Structure = new SeriesStructure { SeriesId = "72", Episodes = { new EpisodeInfo { Path = "/s/72/e2.mkv", SeasonNumber = 1, EpisodeNumber = 2 } } } };

        form.MarkUnseen(Assert.Single(form.Rows));
        var episode = card.Controls.OfType<EpisodeButton>().Single();
        ((ToolStripMenuItem)typeof(EpisodeButton).GetField("_menuSetUnseen", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(episode)!).PerformClick();

        using (var conn = new SqliteConnection("Data Source=" + TalvelioPaths.WatchHistoryDbPath))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Counts the audit rows archived as MANUAL_UNSEEN, and lists the episode's remaining
            // WatchHistory rows as EventType:PositionMs.
            cmd.CommandText = "SELECT (SELECT COUNT(*) FROM WatchHistoryAudit WHERE ArchiveReason='MANUAL_UNSEEN'), (SELECT GROUP_CONCAT(EventType||':'||PositionMs) FROM WatchHistory WHERE FilePath='/s/e1.mkv')";
            using var r = cmd.ExecuteReader();
            r.Read();
            // Both inserted rows must be archived, leaving a single MANUAL_UNSEEN event at
            // position 0.
            Assert.Equal((2L, "MANUAL_UNSEEN:0"), (r.GetInt64(0), r.GetString(1)));
        }
        Assert.Equal(0d, Assert.Single(form.Rows).Progress);

        string events = Path.Combine(catalogue, "analytics", "events.jsonl");
        string[] Resets() => (File.Exists(events) ? File.ReadAllLines(events) : [])
            .Select(line => System.Text.Json.JsonDocument.Parse(line).RootElement)
            // Events other tests left unsent reach this backend too.
            .Where(e => e.GetProperty("eventType").GetString() == "watch_state_reset" && e.GetProperty("tmdbId").GetInt32() is 71 or 72)
            .Select(e => $"{e.GetProperty("mediaType")}|{e.GetProperty("tmdbId")}|{e.GetProperty("resetScope")}|S{e.GetProperty("seasonNumber")}E{e.GetProperty("episodeNumber")}")
            .OrderBy(line => line, StringComparer.Ordinal).ToArray();
        // Events reach the backend asynchronously, so this waits up to about 10 s (100 × 100 ms)
        // for both to arrive.
        for (int i = 0; i < 100 && Resets().Length < 2; i++) Thread.Sleep(100);
        // The list is sorted ordinally above, so the order in which the two events arrive does not
        // matter.
        Assert.Equal(new[] { "tv|71|episode|S1E1", "tv|72|episode|S1E2" }, Resets());
        Directory.Delete(catalogue, true);
    }

    [Fact]
    public void AMovieChosenInTheTitleSelectionKeepsItsTitleWhenASeriesOfTheSameIdIsCached()
    {
        TmdbCache.EnsureDatabase();
        // Caches a series with another name under the same id 603.
        TmdbCache.UpsertTvSeries(new TvSeriesEntry { TmdbId = 603, Name = "Harbour Lights", FirstAirDate = "2019-04-02" });
        // The dialog opens in movie mode with a single candidate.
        using var dialog = new TitleSelectionForm("Quiet Orbit", [("603", "Quiet Orbit", 2016)], null, "movie");

        // Pressing Enter accepts the current choice.
        Form1RuleTests.Raise(dialog, "OnKeyDown", new KeyEventArgs(Keys.Enter));

        // The movie keeps its own title and year; the cached series name must not replace them.
        Assert.Equal(("603", "Quiet Orbit", 2016), (dialog.SelectedSeriesID, dialog.SelectedSeriesTitle, dialog.SelectedStartYear));
    }

    /// <summary>
    /// Controls are named after the AppSettings property they edit; exactly one match must exist,
    /// and it must be of type T.
    /// </summary>
    private static T Input<T>(Form form, string name) where T : Control =>
        Assert.IsType<T>(Assert.Single(form.Controls.Find(name, true)));

    private static void MakeHistory(string rows)
    {
        // Every call starts a fresh database with its schema, so only the given rows exist.
        SettingsAndHistoryTests.NewHistoryDatabase();
        WatchHistoryDb.InitializeDatabase();
        using var conn = new SqliteConnection("Data Source=" + TalvelioPaths.WatchHistoryDbPath);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // rows holds SQL VALUES tuples in the column order listed here.
        cmd.CommandText = """
            INSERT INTO WatchHistory(FilePath,EventType,EventTimeUTC,PositionMs,DurationMs,MediaType,TmdbId,MediaTitle,SeasonNumber,EpisodeNumber) VALUES
            """ + rows + ";";
        cmd.ExecuteNonQuery();
    }
}
