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
            Until(() => player.IsPlaying && player.Spu >= 0);
            Call(form, "ToggleFullScreenNew");
            Assert.True((bool)Field(form, "_isFullscreen")!);
            void Key(Keys key) => Call(form, "HandleFullscreenHotkey", key);
            string Status() => ((Label)Field(form, "_fsStatusLabel")!).Text;

            Key(Keys.Space);
            Until(() => player.State == VLCState.Paused);
            Assert.Equal(VLCState.Paused, player.State);
            long at = player.Time;
            Key(Keys.Right);
            Until(() => player.Time == at + 5000);
            Assert.Equal((at + 5000, "+5 sec"), (player.Time, Status()));
            Key(Keys.Left);
            Until(() => player.Time == at);
            Assert.Equal((at, "-5 sec"), (player.Time, Status()));
            Key(Keys.Up);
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
            Assert.Same(form, ((Control)Field(form, "videoViewPlayer")!).FindForm());

            // Stop from the UI thread, as the Stop buttons do, returns and the stop is handled.
            player.Stop();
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
            Call(form, "ApplyLibrarySearch", " suola ", false); Look();
            Call(form, "ApplyLibrarySearch", "", false); Look();
            Call(form, "SelectLibraryCategory", LibraryCategory.Unidentified); Look();
        });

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
    public void NoneOfTheAboveTakesDownTheCardOfTheMatchChosenEarlier()
    {
        var poster = Path.Combine(_dir, "poster.png");
        using (var bitmap = new Bitmap(8, 12)) bitmap.Save(poster);
        OnShownForm(form =>
        {
            Publish(form, "movie", 201, "Cold Meridian", poster);
            new LibraryLifecycleStore().BeginScan("/m", LibraryScanOrganizer.BuildFromMedia("/m", [], [new LibraryMovie { Title = "Cold Meridian", Year = 2016, FilePath = "/m/201.mkv" }]));
            Call(form, "RejectSuggestedLibraryMatch", "/m", "Cold Meridian", "movie", 2016, null);
            Assert.Empty(((Panel)Field(form, "cardContainer")!).Controls.OfType<TitleCard>());
        });
    }

    private static void Publish(Form1 form, string type, int id, string title, string poster, string? original = null)
    {
        var structure = new SeriesStructure { MediaType = type, SeriesId = id.ToString(), SeriesTitle = title };
        if (type == "movie") structure.MoviePath = $"/m/{id}.mkv";
        else structure.Episodes.Add(new EpisodeInfo { Path = $"/s/{id}/e1.mkv", SeasonNumber = 1, EpisodeNumber = 1 });
        Call(form, "PublishReadyTitle", structure, new ResolvedSeries { TmdbId = id, Title = title, OriginalTitle = original }, poster);
    }

    private static object? Call(Form1 form, string name, params object?[] args)
        => typeof(Form1).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args);

    internal static object? Field(Form1 form, string name)
        => typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form);

    private static void Until(Func<bool> done)
    {
        for (var i = 0; i < 250 && !done(); i++)
        {
            Thread.Sleep(20);
            Application.DoEvents();
        }
    }

    /// <summary>Runs the body on an STA thread with the main window shown, then closes it.</summary>
    private static void OnShownForm(Action<Form1> body)
    {
        Exception? failure = null;
        var ui = new Thread(() =>
        {
            var continuations = ContinuationControl?.GetValue(null);
            try
            {
                using var marshal = new Control();
                marshal.CreateControl();
                ContinuationControl?.SetValue(null, marshal);
                using var form = new Form1();
                form.Show();
                Application.DoEvents();
                body(form);
                form.Close();
            }
            catch (Exception ex)
            {
                failure = ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;
            }
            finally
            {
                ContinuationControl?.SetValue(null, continuations);
            }
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(TimeSpan.FromSeconds(30)), "the window did not close");
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Mono posts await continuations through this control; see Form1Tests.</summary>
    private static readonly FieldInfo? ContinuationControl = typeof(WindowsFormsSynchronizationContext)
        .GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);

    private static byte[] SilentWav(int seconds)
    {
        const int rate = 8000;
        var data = rate * 2 * seconds;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF".ToCharArray()); w.Write(36 + data); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(data); w.Write(new byte[data]);
        return ms.ToArray();
    }
}
