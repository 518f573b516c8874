/*
 * Exercises Form1's rules by invoking its non-public members and reading its private fields
 * through reflection, on a window shown on an STA thread by OnShownForm. Playback uses the
 * window's own LibVLC player with the dummy audio output and silent WAV files written into a
 * per-test temporary folder. Lookups are served from that folder by a local backend whose URL is
 * written into settings. Asynchronous work such as player events, posted UI handlers and backend
 * lookups is awaited with Until, which pumps messages while polling. Modal dialogs are answered by
 * a timer in AnswerDialogs.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using LibVLCSharp.Shared;
using SolriRen.Models;

namespace SolriRen.Tests;

/// <summary>
/// Rules of the main window, run through Form1's own members on a shown window: the fullscreen
/// hotkeys, and the order and filtering of the published title cards.
/// </summary>
[Collection("AppSettings")]
public sealed class Form1RuleTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own unique folder, and
    /// Dispose deletes it recursively with everything written into it.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solriren-rules-" + Guid.NewGuid().ToString("N"))).FullName;

    public Form1RuleTests()
    {
        SettingsAndHistoryTests.UseTestDataRoot();
        AppSettingsStore.Reset();
    }

    public void Dispose()
    {
        AppSettingsStore.Reset();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void FullscreenHotkeysToggleSubtitlesPauseSeekSetTheVolumeAndLeave()
    {
        var wav = Path.Combine(_dir, "silence.wav");
        // Twenty seconds long, so the file is still playing while all the hotkeys below are
        // pressed.
        File.WriteAllBytes(wav, SilentWav(seconds: 20));
        var srt = Path.Combine(_dir, "silence.srt");
        // A cue never reached: with no picture to show it on, a due cue stalls the player for seconds.
        File.WriteAllText(srt, "1\n00:00:18,000 --> 00:00:19,000\nHello\n\n");
        OnShownForm(form =>
        {
            var player = (MediaPlayer)Field(form, "_mediaPlayer")!;
            // This machine has no sound card; the dummy output keeps no volume and reports 0.
            player.SetAudioOutput("dummy");
            using var media = new Media((LibVLC)Field(form, "_libVLC")!, wav, FromType.FromPath);
            player.Media = media;
            player.AddSlave(MediaSlaveType.Subtitle, new Uri(srt).AbsoluteUri, true);
            player.Play();
            // Waits for a subtitle track to be selected as well, so the later S toggle has a track
            // to restore.
            Until(() => player.IsPlaying && player.Spu >= 0);
            Call(form, "ToggleFullScreen");
            Assert.True((bool)Field(form, "_isFullscreen")!);
            void Key(Keys key) => Call(form, "HandleFullscreenHotkey", key);
            string Status() => ((Label)Field(form, "_fsStatusLabel")!).Text;

            Key(Keys.Space);
            Until(() => player.State == VLCState.Paused);
            Assert.Equal(VLCState.Paused, player.State);
            // Read after the pause so both seeks are measured from a fixed point: Right must land
            // exactly 5000 ms later and Left must land back on the same time.
            long at = player.Time;
            Key(Keys.Right);
            Until(() => player.Time == at + 5000);
            Assert.Equal((at + 5000, "+5 sec"), (player.Time, Status()));
            Key(Keys.Left);
            Until(() => player.Time == at);
            Assert.Equal((at, "-5 sec"), (player.Time, Status()));
            Key(Keys.Up);
            // The dummy output reports a volume of 0, so Up gives 5% and Down returns to 0%, a
            // step of 5 each way.
            Assert.Equal("Volume: 5%", Status());
            Key(Keys.Down);
            Assert.Equal("Volume: 0%", Status());
            Key(Keys.Space);
            Until(() => player.State == VLCState.Playing);
            Assert.Equal(VLCState.Playing, player.State);

            // Off, then back on with the track that was showing.
            int track = player.Spu;
            Key(Keys.S);
            Assert.Equal(-1, player.Spu);
            Key(Keys.S);
            Assert.Equal(track, player.Spu);

            Key(Keys.Escape);
            Assert.False((bool)Field(form, "_isFullscreen")!);
            Assert.Null(Field(form, "_fsForm"));
            // Leaving fullscreen disposes and clears the fullscreen form and puts the video view
            // back inside the main window.
            Assert.Same(form, ((Control)Field(form, "videoViewPlayer")!).FindForm());

            // Stop from the UI thread, as the Stop buttons do, returns and the stop is handled.
            player.Stop();
            // A zeroed known length is the sign that the window handled the Stopped event.
            Until(() => (long)Field(form, "_lastKnownLengthMs")! == 0);
            Assert.Equal(0L, (long)Field(form, "_lastKnownLengthMs")!);
        });
    }

    [Fact]
    public void CardsAreListedByTitleOrLastPlayAndFilteredByCategoryAndSearch()
    {
        SettingsAndHistoryTests.NewHistoryDatabase();
        WatchHistoryDb.InitializeDatabase();
        // Amber Coast was played before Harbour Lights; the rest never.
        WatchHistoryDb.InsertEvent("/s/102/e1.mkv", "PLAY", 0, mediaType: "tv", tmdbId: 102);
        WatchHistoryDb.InsertEvent("/s/101/e1.mkv", "PLAY", 0, mediaType: "tv", tmdbId: 101);
        var poster = Path.Combine(_dir, "poster.png");
        using (var bitmap = new Bitmap(8, 12)) bitmap.Save(poster);
        var seen = new List<string>();
        OnShownForm(form =>
        {
            void Look() => seen.Add(string.Join(",", ((Panel)Field(form, "cardContainer")!).Controls.OfType<TitleCard>()
                .Where(card => card.Visible).OrderBy(card => card.Top).Select(card => card.SeriesTitle)));
            Publish(form, "tv", 101, "Harbour Lights", poster);
            Publish(form, "tv", 102, "Amber Coast", poster);
            Publish(form, "movie", 201, "Cold Meridian", poster);
            Publish(form, "tv", 103, "Salt Roads", poster, original: "Suolatiet");
            Publish(form, "movie", 202, "Bright Orchard", poster);
            // The first title published was a series, so the series are shown.
            Call(form, "ReorderAndRestyleTitleCards"); Look();
            Call(form, "SortByAbc"); Look();
            Call(form, "SortByLatest"); Look();
            Call(form, "SortByLatest"); Look();
            Call(form, "SelectLibraryCategory", LibraryCategory.Movies); Look();
            Call(form, "ApplyLibrarySearch", "orch", false); Look();
            Call(form, "SelectLibraryCategory", LibraryCategory.TvShows); Look();
            // The padded, lower-case text matches only through the original title Suolatiet, so
            // the search is trimmed, case-insensitive and also checks original titles.
            Call(form, "ApplyLibrarySearch", " suola ", false); Look();
            Call(form, "ApplyLibrarySearch", "", false); Look();
            Call(form, "SelectLibraryCategory", LibraryCategory.Unidentified); Look();
        });

        // Expected trace: ascending by title; SortByAbc when already sorted by title reverses it;
        // SortByLatest puts the latest play first and never-played titles last; a second
        // SortByLatest reverses that order; the movies; the "orch" search; that search kept after
        // switching to series, which gives none; the original-title match; the series again once
        // the search is cleared, still in reversed latest order; and no unidentified titles.
        Assert.Equal(
        [
            "Amber Coast,Harbour Lights,Salt Roads",
            "Salt Roads,Harbour Lights,Amber Coast",
            "Harbour Lights,Amber Coast,Salt Roads",
            "Salt Roads,Amber Coast,Harbour Lights",
            "Bright Orchard,Cold Meridian",
            "Bright Orchard",
            "",
            "Salt Roads",
            "Salt Roads,Amber Coast,Harbour Lights",
            ""
        ], seen);
    }

    [Fact]
    public void TheSubtitlePopupsStayOpenOnTheirSizeTabAndTheArrowSavesALargerSize()
    {
        OnShownForm(form =>
        {
            Call(form, "ToggleFullScreen");
            var host = (Form)Field(form, "_fullscreenControllerHost")!;
            // A click as the message filter passes it on: the hook's callback, the control, then
            // the handler the callback posted.
            void Click(Control target, int x, int y)
            {
                var screen = target.PointToScreen(new Point(x, y));
                // Delivered in the order the message filter uses: first the hook callback with
                // physical screen coordinates, then the control's own mouse-down, then Refresh and
                // DoEvents so the handler the callback posted actually runs.
                Call(form, "OnFullscreenMouseClickFromHook", new PhysicalScreenPoint(screen.X, screen.Y), MouseButtons.Left, 0u);
                Raise(target, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
                target.Refresh();
                Application.DoEvents();
            }
            // The bottom bar's popup, then the floating controller's from its subtitles button.
            Call(form, "ToggleBottomSubtitles");
            var fromBar = (Form)Field(form, "_bottomPopupForm")!;
            Call(form, "ShowFullscreenController", new Point(400, 300));
            // Presses the subtitles button on the floating controller, which opens that
            // controller's popup as the host's single owned form.
            Click(host.Controls[0], 416, 60);
            foreach (var popup in new[] { fromBar, host.OwnedForms.Single() })
            {
                // A click on the size tab must leave the popup open. The click near the right edge
                // at y 92 then hits the arrow that enlarges the size.
                Click(popup.Controls[0], popup.Width / 2, 50);
                Assert.True(popup.Visible);
                Click(popup.Controls[0], popup.Width - 30, 92);
            }
        });
        // Reloading from disk proves the enlarged size was saved, not only held in memory; the two
        // arrow clicks, one per popup, end at 120.
        AppSettingsStore.Load();
        Assert.Equal(120, AppSettingsStore.Current.SubtitleSizePercent);
    }

    [Fact]
    public void AFileThatStartsPlayingGetsItsSubtitleSearchedAutomaticallyOrAfterAskingFirst()
    {
        // The series file lists three season-1 episodes, but the served folder has online
        // subtitles only for episodes 1 and 2. Episode 3 therefore finds none in Automatic mode,
        // and episode 2 is kept for the Ask case.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "series")).FullName, "101.json"), "{\"name\":\"Harbour Lights\",\"seasons\":[{\"seasonNumber\":1,\"episodes\":[{\"episodeNumber\":1},{\"episodeNumber\":2},{\"episodeNumber\":3}]}]}");
        var online = Directory.CreateDirectory(Path.Combine(_dir, "subtitles", "tv", "101", "en")).FullName;
        foreach (var episode in new[] { 1, 2 })
            File.WriteAllText(Path.Combine(online, $"Harbour.Lights.S01E0{episode}.srt"), "1\n00:00:18,000 --> 00:00:19,000\nHello\n\n");
        using var backend = LocalBackend();
        string? asked = null;
        OnShownForm(form =>
        {
            var player = (MediaPlayer)Field(form, "_mediaPlayer")!;
            player.SetAudioOutput("dummy");
            Call(form, "ToggleFullScreen");
            string Status() => ((Label)Field(form, "_fsStatusLabel")!).Text;
            void Play(string mode, int episode, Func<bool> done)
            {
                AppSettingsStore.Current.SubtitleDownloadMode = mode;
                var video = Path.Combine(_dir, $"Harbour.Lights.S01E0{episode}.wav");
                File.WriteAllBytes(video, SilentWav(seconds: 20));
                Call(form, "BottomBarForm_EpisodePathClicked", video);
                Until(done);
            }

            Play("Automatic", 3, () => Status() == "No English subtitle found");
            Assert.Equal("No English subtitle found", Status());
            Play("Automatic", 1, () => player.Spu >= 0);
            Assert.Equal("English subtitle loaded", Status());
            // The downloaded subtitle is stored beside the video, named after it with an .en.srt
            // suffix.
            Assert.True(File.Exists(Path.Combine(_dir, "Harbour.Lights.S01E01.en.srt")));

            // The question is answered No, and no search starts.
            AnswerDialogs(() => Play("Ask", 2, () => asked is not null && player.IsPlaying), box =>
            {
                asked = box.Text;
                box.DialogResult = DialogResult.No;
            });
            Application.DoEvents();
            // The status still shows the earlier episode's message, which confirms that declining
            // started no search.
            Assert.Equal(("Subtitles", "English subtitle loaded"), (asked, Status()));
        });
    }

    [Fact]
    public void DeletingTheWatchHistoryInSettingsEmptiesTheCardsRingsAtOnce()
    {
        SettingsAndHistoryTests.NewHistoryDatabase();
        WatchHistoryDb.InitializeDatabase();
        // A STOP at 5000 of 10000 ms gives the card's episode a progress of 0.5 and status 2, as
        // asserted below.
        WatchHistoryDb.InsertEvent("/s/101/e1.mkv", "STOP", 5000, 10000, seriesId: "101", seasonNumber: 1, episodeNumber: 1, mediaType: "tv", tmdbId: 101);
        var poster = Path.Combine(_dir, "poster.png");
        using (var bitmap = new Bitmap(8, 12)) bitmap.Save(poster);
        OnShownForm(form =>
        {
            Publish(form, "tv", 101, "Harbour Lights", poster);
            var episode = ((Panel)Field(form, "cardContainer")!).Controls.OfType<TitleCard>().Single().Controls.OfType<EpisodeButton>().Single();
            Assert.Equal((2, 0.5f), (episode.Status, episode.ProgressRatio));

            using var settings = new SettingsForm(AppSettingsStore.Current) { Owner = form };
            // Yes to "Delete the whole local watch history?", then OK.
            AnswerDialogs(() => typeof(SettingsForm).GetMethod("DeleteWatchHistory", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(settings, null),
                box => box.DialogResult = DialogResult.Yes);
            // The same button objects are read again, so the reset reaches the cards already on
            // screen without them being republished.
            Assert.Equal((0, 0f), (episode.Status, episode.ProgressRatio));
        });
    }

    [Fact]
    public void TheOverviewAndTheHelpTextShowWrappedWholeAndHelpScrollsToItsEnd()
    {
        // A label counts as whole when its height covers the word-wrapped text measured at its own
        // width.
        static void Whole(Label label) => Assert.True(
            label.Height >= TextRenderer.MeasureText(label.Text, label.Font, new Size(label.Width, 0), TextFormatFlags.WordBreak).Height,
            $"{label.Height} px for: {label.Text}");
        var poster = Path.Combine(_dir, "poster.png");
        using (var bitmap = new Bitmap(8, 12)) bitmap.Save(poster);
        OnShownForm(form =>
        {
            var structure = new SeriesStructure { MediaType = "tv", SeriesId = "101", SeriesTitle = "Harbour Lights" };
            Call(form, "PublishReadyTitle", structure, new ResolvedSeries { TmdbId = 101, Title = "Harbour Lights",
                Overview = "A lighthouse keeper's family on a stormy coast. They keep the lamp burning through the worst winter in a century." }, poster);
            Call(form, "OnSeriesSelected", structure);
            var info = (TopLeftInfoPanelControl)Field(form, "_topLeftInfoTmdb")!;
            Whole((Label)typeof(TopLeftInfoPanelControl).GetField("_lblOverviewContent", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(info)!);

            Label? text = null;
            TalvelioScrollPanel? scroll = null;
            // As the program starts: its dialogs get the drawn scrollbars once shown.
            TalvelioDialogPolish.Install();
            AnswerDialogs(() => HelpAboutForms.ShowHelp(form), help =>
            {
                // Until the drawn scrollbar exists, this tick does nothing; the timer fires again
                // every 100 ms and retries.
                if (Form1Tests.Descendants(help).OfType<TalvelioScrollableControlScrollbar>().SingleOrDefault() is not { } bar) return;
                scroll = Form1Tests.Descendants(help).OfType<TalvelioScrollPanel>().Single();
                text = scroll.Controls.OfType<Label>().Single();
                // The wheel over the drawn scrollbar, far past the end.
                Raise(bar, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120 * 100));
                help.Close();
            });
            Whole(text!);
            Assert.True(text!.Bottom <= scroll!.ClientSize.Height, $"the text ends at {text.Bottom}, below {scroll.ClientSize.Height}");
        });
    }

    /// <summary>
    /// Runs a call that opens modal windows on the shown main window; each modal window that opens
    /// is handed to answer, which closes it.
    /// </summary>
    private static void AnswerDialogs(Action call, Action<Form> answer)
    {
        // The timer runs on the UI thread and still ticks while call blocks inside a modal loop,
        // because that loop keeps pumping messages. Each tick hands the topmost visible modal form
        // to answer, which must close it, or the next tick hands over the same form again.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible) is { } dialog) answer(dialog);
        };
        timer.Start();
        call();
    }

    [Fact]
    public void NoneOfTheAboveTakesDownTheCardOfTheMatchChosenEarlier()
    {
        var poster = Path.Combine(_dir, "poster.png");
        using (var bitmap = new Bitmap(8, 12)) bitmap.Save(poster);
        OnShownForm(form =>
        {
            Publish(form, "movie", 201, "Cold Meridian", poster);
            // Registering a scan of /m holding this movie gives the reject call a suggested match
            // to act on. Rejecting it must also remove the card published earlier.
            new LibraryLifecycleStore().BeginScan("/m", LibraryScanOrganizer.BuildFromMedia("/m", [], [new LibraryMovie { Title = "Cold Meridian", Year = 2016, FilePath = "/m/201.mkv" }]));
            Call(form, "RejectSuggestedLibraryMatch", "/m", "Cold Meridian", "movie", 2016, null);
            Assert.Empty(((Panel)Field(form, "cardContainer")!).Controls.OfType<TitleCard>());
        });
    }

    /// <summary>
    /// Builds the smallest publishable title: a movie with the path /m/{id}.mkv, or a series with
    /// one S1E1 episode. These files are never opened, so they need not exist.
    /// </summary>
    private static void Publish(Form1 form, string type, int id, string title, string poster, string? original = null)
    {
        var structure = new SeriesStructure { MediaType = type, SeriesId = id.ToString(), SeriesTitle = title };
        if (type == "movie") structure.MoviePath = $"/m/{id}.mkv";
        else structure.Episodes.Add(new EpisodeInfo { Path = $"/s/{id}/e1.mkv", SeasonNumber = 1, EpisodeNumber = 1 });
        Call(form, "PublishReadyTitle", structure, new ResolvedSeries { TmdbId = id, Title = title, OriginalTitle = original }, poster);
    }

    /// <summary>
    /// Looked up by name alone, so each name must belong to a single non-public instance method.
    /// Exceptions thrown by the callee arrive wrapped in TargetInvocationException.
    /// </summary>
    private static object? Call(Form1 form, string name, params object?[] args)
        => typeof(Form1).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);

    internal static object? Field(Form1 form, string name)
        => typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form);

    private static void Until(Func<bool> done)
    {
        // Polls for at most 250 × 20 ms, about five seconds, pumping messages each time, and
        // returns quietly on timeout. Callers therefore assert after it so that a timeout still
        // fails.
        for (var i = 0; i < 250 && !done(); i++)
        {
            Thread.Sleep(20);
            Application.DoEvents();
        }
    }

    /// <summary>Runs the body on an STA thread with the main window shown, then closes it.</summary>
    private static void OnShownForm(Action<Form1> body)
        => Form1Tests.OnWindowThread(form =>
        {
            form.Show();
            Application.DoEvents();
            body(form);
            form.Close();
        }, TimeSpan.FromSeconds(30));

    /// <summary>
    /// A canonical 44-byte RIFF/WAVE header for PCM, mono, 16-bit, 8000 Hz (byte rate 16000, block
    /// align 2), followed by zero samples. For example, 20 seconds gives 320000 data bytes and a
    /// RIFF size of 320036.
    /// </summary>
    internal static byte[] SilentWav(int seconds)
    {
        const int rate = 8000;
        var data = rate * 2 * seconds;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // BinaryWriter's default UTF-8 encoding writes each of these ASCII characters as one byte.
        w.Write("RIFF".ToCharArray()); w.Write(36 + data); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(data); w.Write(new byte[data]);
        return ms.ToArray();
    }

    [Fact]
    public void AnEpisodeChosenOnACardPlaysWithItsContextAndGoesOnToTheNextSeason()
    {
        SettingsAndHistoryTests.NewHistoryDatabase();
        // The one-second S01E02 ends almost at once, so auto-play has to find S02E01 in a
        // different folder.
        AppSettingsStore.Current.AutoPlayNextEpisode = true;
        var e02 = Wav("Season 1/Harbour.Lights.S01E02.wav", 1);
        var s02 = Wav("Season 2/Harbour.Lights.S02E01.wav", 20);
        using var backend = LocalBackend();
        OnShownForm(form =>
        {
            var plays = CountPlays(form);
            var card = PublishFiles(form, "tv", 101, "Harbour Lights", (e02, 1, 2), (s02, 2, 1));
            ClickEpisode(card, e02);
            // Plays the episode chosen by the click. The wait needs two starts and two history
            // rows, one for each episode.
            Call(form, "PlayPendingPreviewOrResume");
            Until(() => plays() == 2 && WatchHistoryRepository.ReadRecent().Count == 2);
        });

        // The end of S01E02 starts S02E01 (in another folder); both rows carry series, season and episode.
        Assert.Equal(
            [(s02, "101", 2, 1), (e02, "101", 1, 2)],
            WatchHistoryRepository.ReadRecent().Select(e => (e.FilePath, e.SeriesId, e.SeasonNumber, e.EpisodeNumber)));
    }

    [Fact]
    public void AUsersClickOnAMovieCardPlaysItButTheSelectionAtStartDoesNot()
    {
        var movie = Wav("Quiet.Orbit.2016.wav", 20);
        using var backend = LocalBackend();
        OnShownForm(form =>
        {
            var plays = CountPlays(form);
            var card = PublishFiles(form, "movie", 603, "Quiet Orbit", (movie, 0, 0));
            // Publishing selects the movie and fills the info panel, but that selection must not
            // start playback.
            Until(() => InfoTitle(form) == "Quiet Orbit");
            Assert.Null(Field(form, "_currentVideoPath"));

            Raise(card, "OnClick", EventArgs.Empty);
            Until(() => plays() == 1);
            Assert.Equal((movie, 1), (Field(form, "_currentVideoPath"), plays()));
        });
    }

    [Fact]
    public void AnEpisodeClickOnAnotherCardShowsThatCardsTitle()
    {
        var e01 = Wav("Cedar.Point.S01E01.wav", 1);
        using var backend = LocalBackend();
        OnShownForm(form =>
        {
            var harbour = PublishFiles(form, "tv", 101, "Harbour Lights", (Wav("Harbour.Lights.S01E01.wav", 1), 1, 1));
            var cedar = PublishFiles(form, "tv", 102, "Cedar Point", (e01, 1, 1));
            Raise(harbour, "OnClick", EventArgs.Empty);
            ClickEpisode(cedar, e01);
            // The title's backdrop, loading meanwhile, leaves the episode chosen for Play.
            Until(() => Field(form, "_pendingEpisodePreviewPath") is null);
            Assert.Equal(("Cedar Point", "102", e01), (InfoTitle(form), Field(form, "_selectedPreviewSeriesId"), Field(form, "_pendingEpisodePreviewPath")));
        });
    }

    [Fact]
    public void PlayAfterTheEndStartsTheFileAgain()
    {
        var wav = Wav("short.wav", 1);
        OnShownForm(form =>
        {
            var plays = CountPlays(form);
            Call(form, "PlayImportedPath", wav);
            // One start, and a surface no longer in Playing mode, mean the one-second file has
            // ended.
            Until(() => plays() == 1 && (PlayerSurfaceMode)Field(form, "_playerSurfaceMode")! != PlayerSurfaceMode.Playing);

            // The mini player's Play.
            Call(form, "TogglePlayStopFromOverlay");
            Until(() => plays() == 2);
            Assert.Equal(2, plays());
        });
    }

    /// <summary>
    /// Counts the player's starts. Without a sound card the dummy audio output plays a file in a
    /// moment, too briefly to be seen playing.
    /// </summary>
    private static Func<int> CountPlays(Form1 form)
    {
        var player = (MediaPlayer)Field(form, "_mediaPlayer")!;
        player.SetAudioOutput("dummy");
        var plays = 0;
        // Playing is raised on a LibVLC thread, so the counter is updated with Interlocked and
        // read with Volatile.
        player.Playing += (_, _) => Interlocked.Increment(ref plays);
        return () => Volatile.Read(ref plays);
    }

    private string Wav(string name, int seconds)
    {
        var path = Path.Combine(_dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, SilentWav(seconds));
        return path;
    }

    /// <summary>A backend stand-in serving this test's folder as its catalogue, so the lookups and analytics of a played title stay on this machine.</summary>
    private SolriRen.Backend.BackendServer LocalBackend()
    {
        var server = new SolriRen.Backend.BackendServer(_dir, 0);
        server.Start();
        // Lookups and analytics now go to this server. The caller's using disposes it after the
        // test.
        AppSettingsStore.Current.BackendUrl = server.Url;
        return server;
    }

    /// <summary>Publishes a title of real files (a movie's file, or episodes with season and episode) and returns its card.</summary>
    private TitleCard PublishFiles(Form1 form, string type, int id, string title, params (string Path, int Season, int Episode)[] files)
    {
        var poster = Path.Combine(_dir, "poster.png");
        using (var bitmap = new Bitmap(8, 12)) bitmap.Save(poster);
        var structure = new SeriesStructure { MediaType = type, SeriesId = id.ToString(), SeriesTitle = title, MoviePath = type == "movie" ? files[0].Path : "" };
        if (type != "movie")
            structure.Episodes.AddRange(files.Select(file => new EpisodeInfo { Path = file.Path, SeasonNumber = file.Season, EpisodeNumber = file.Episode }));
        Call(form, "PublishReadyTitle", structure, new ResolvedSeries { TmdbId = id, Title = title }, poster);
        // The card is found by the reference of the structure it was published with.
        return ((Panel)Field(form, "cardContainer")!).Controls.OfType<TitleCard>().Single(card => card.Structure == structure);
    }

    /// <summary>
    /// Episode buttons act on mouse-up, so that is the handler raised.
    /// </summary>
    private static void ClickEpisode(TitleCard card, string path)
        => Raise(card.Controls.OfType<EpisodeButton>().Single(button => button.Path == path), "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));

    /// <summary>
    /// Calls Control's protected On… method directly, as if the event had come from real input.
    /// </summary>
    internal static void Raise(Control control, string name, EventArgs args)
        => typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [args]);

    private static string InfoTitle(Form1 form)
        => ((Label)typeof(TopLeftInfoPanelControl).GetField("_lblTitleUnderPoster", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Field(form, "_topLeftInfoTmdb"))!).Text;

    [Fact]
    public void TheWheelOverTheListScrollsTheLastOfEightCardsIntoView()
    {
        var poster = Path.Combine(_dir, "poster.png");
        using (var bitmap = new Bitmap(8, 12)) bitmap.Save(poster);
        OnShownForm(form =>
        {
            for (var id = 201; id <= 208; id++) Publish(form, "movie", id, $"Movie {id}", poster);
            var list = (Panel)Field(form, "cardContainer")!;
            Cursor.Position = list.PointToScreen(new Point(list.Width / 2, list.Height / 2));
            // Ten turns of the wheel, past the end, sent as Mono sends them: to the focused
            // control, here the window itself, not to the list under the pointer.
            var post = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI")!.GetMethods(BindingFlags.Static | BindingFlags.NonPublic).First(method => method.Name == "PostMessage" && method.GetParameters().Length == 4);
            for (var turn = 0; turn < 10; turn++)
                post.Invoke(null, [form.Handle, Enum.ToObject(post.GetParameters()[1].ParameterType, 0x020A), (IntPtr)(-120 << 16), IntPtr.Zero]);
            int Bottom() => list.Controls.OfType<TitleCard>().Max(card => card.Bottom);
            Until(() => Bottom() <= list.ClientSize.Height);
            Assert.True(Bottom() <= list.ClientSize.Height, $"the last card ends at {Bottom()}, below {list.ClientSize.Height}");
        });
    }

    [Fact]
    public void NoneOfTheAboveOnTheSelectedTitleShowsTheTopCardInTheInfoPanel()
    {
        using var backend = LocalBackend();
        OnShownForm(form =>
        {
            PublishFiles(form, "movie", 202, "Cold Meridian", ("/m/202.mkv", 0, 0));
            PublishFiles(form, "movie", 201, "Amber Coast", ("/m/201.mkv", 0, 0));
            // Amber Coast is published second but comes first by title, so it becomes the selected
            // title.
            Until(() => Field(form, "_selectedPreviewSeriesId") is "201");
            new LibraryLifecycleStore().BeginScan("/m", LibraryScanOrganizer.BuildFromMedia("/m", [], [new LibraryMovie { Title = "Amber Coast", Year = 2016, FilePath = "/m/201.mkv" }]));
            Call(form, "RejectSuggestedLibraryMatch", "/m", "Amber Coast", "movie", 2016, null);
            // After rejecting the selected title's match, the remaining top card, Cold Meridian,
            // must take over the info panel.
            Until(() => Field(form, "_selectedPreviewSeriesId") is "202");
            Assert.Equal(("Cold Meridian", "202"), (InfoTitle(form), Field(form, "_selectedPreviewSeriesId")));
        });
    }

    [Fact]
    public void AFilePlayedToItsEndIsLoggedAsEndedWithNoStopAfter()
    {
        SettingsAndHistoryTests.NewHistoryDatabase();
        var wav = Wav("short.wav", 1);
        static string? Events()
        {
            using var history = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + TalvelioPaths.WatchHistoryDbPath);
            history.Open();
            using var events = history.CreateCommand();
            // Concatenates the event types in insertion order, for example "PLAY,END".
            events.CommandText = "SELECT GROUP_CONCAT(EventType) FROM (SELECT EventType FROM WatchHistory ORDER BY Id)";
            return events.ExecuteScalar() as string;
        }
        OnShownForm(form =>
        {
            CountPlays(form);
            Call(form, "PlayImportedPath", wav);
            Until(() => Events()?.Contains("END") == true);
            // LibVLC's own Stopped after the end is handled next.
            Application.DoEvents();
            Assert.Equal("PLAY,END", Events());
        });
    }

    [Fact]
    public void AfterAStopThePreviewShowsTheEpisodesStillAgain()
    {
        var e01 = Wav("Harbour.Lights.S01E01.wav", 20);
        using var backend = LocalBackend();
        OnShownForm(form =>
        {
            CountPlays(form);
            PlayerSurfaceMode Mode() => (PlayerSurfaceMode)Field(form, "_playerSurfaceMode")!;
            ClickEpisode(PublishFiles(form, "tv", 101, "Harbour Lights", (e01, 1, 1)), e01);
            // The still its lookup found.
            Call(form, "ApplySeriesPreviewStillImage", Path.Combine(_dir, "poster.png"));
            Call(form, "PlayPendingPreviewOrResume");
            Until(() => Mode() == PlayerSurfaceMode.Playing);
            // A Stop button's Stop.
            ((MediaPlayer)Field(form, "_mediaPlayer")!).Stop();
            Until(() => Mode() != PlayerSurfaceMode.Playing);
            Assert.NotNull(Overlay(form, "_preview"));
        });
    }

    [Fact]
    public void AMoviesCaptionLeavesThePreviewWhenAnEpisodeIsChosen()
    {
        var e01 = Wav("Harbour.Lights.S01E01.wav", 1);
        using var backend = LocalBackend();
        OnShownForm(form =>
        {
            // The movie's file is gone, so choosing it shows its preview without playing.
            Raise(PublishFiles(form, "movie", 603, "Quiet Orbit", (Path.Combine(_dir, "Quiet.Orbit.2016.mkv"), 0, 0)), "OnClick", EventArgs.Empty);
            Until(() => Overlay(form, "_movieTitle") is not null);
            ClickEpisode(PublishFiles(form, "tv", 1399, "Harbour Lights", (e01, 1, 1)), e01);
            Call(form, "ApplySeriesPreviewStillImage", Path.Combine(_dir, "poster.png"));
            // Choosing an episode, and applying its still, must clear the movie caption from the
            // overlay.
            Assert.Null(Overlay(form, "_movieTitle"));
        });
    }

    private static object? Overlay(Form1 form, string name)
        => typeof(PreviewOverlayHostPanel).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Field(form, "_playerOverlayHost"));

    [Fact]
    public void AtTheEndTheNextVideoOfTheFolderPlaysNotASubtitleLeftThere()
    {
        AppSettingsStore.Current.AutoPlayNextEpisode = true;
        var e01 = Wav("Harbour.Lights.S01E01.wav", 1);
        // E02's video was deleted after watching; its subtitle stays.
        File.WriteAllText(Path.Combine(_dir, "Harbour.Lights.S01E02.srt"), "1\n00:00:01,000 --> 00:00:02,000\nLine\n");
        var e03 = Wav("Harbour.Lights.S01E03.mkv", 20);
        using var backend = LocalBackend();
        OnShownForm(form =>
        {
            var plays = CountPlays(form);
            ClickEpisode(PublishFiles(form, "tv", 101, "Harbour Lights", (e01, 1, 1)), e01);
            Call(form, "PlayPendingPreviewOrResume");
            Until(() => plays() == 2);
            // Two starts, with E03 as the current path, show that auto-play skipped the leftover
            // E02 subtitle and went to the next video.
            Assert.Equal((e03, 2), (Field(form, "_currentVideoPath"), plays()));
        });
    }
}
