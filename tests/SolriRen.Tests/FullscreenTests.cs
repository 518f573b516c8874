/*
 * Tests fullscreen playback helpers without real devices. The keyboard and mouse hook fallbacks
 * get synthetic window messages through IMessageFilter. Other tests cover screen-coordinate
 * conversion, placement and hit testing of the floating controller, bottom-bar progress from watch
 * history, equalizer persistence, and seek and volume limits on a LibVLC player. One LibVLC
 * instance with dummy outputs is built lazily and shared by the tests that need it.
 */
using LibVLCSharp.Shared;

namespace SolriRen.Tests;

[Collection("AppSettings")]
public class FullscreenTests
{
    public FullscreenTests() => SettingsAndHistoryTests.UseTestDataRoot();

    /// <summary>
    /// Core.Initialize runs once inside the Lazy, before the first LibVLC is created; the dummy
    /// audio and video outputs keep playback off real devices.
    /// </summary>
    private static readonly Lazy<LibVLC> Vlc = new(() => { Core.Initialize(); return new LibVLC("--aout=dummy", "--vout=dummy"); });

    /// <summary>
    /// Builds a message with no window handle and lParam zero; only the message number and wParam
    /// vary.
    /// </summary>
    private static Message Msg(int msg, long wParam) => Message.Create(IntPtr.Zero, msg, new IntPtr(wParam), IntPtr.Zero);

    [Fact]
    public void KeyboardHookFallbackPassesKeyPressesToTheCallbackAndSwallowsHandledKeys()
    {
        var seen = new List<Keys>();
        // The callback's return value decides whether a key is swallowed: true for every key
        // except A.
        using var hook = new LowLevelKeyboardHook(k => { seen.Add(k); return k != Keys.A; });
        hook.Start();
        IMessageFilter filter = hook;
        var hotkeys = new[] { Keys.Escape, Keys.S, Keys.Space, Keys.Left, Keys.Right, Keys.Up, Keys.Down };
        foreach (var key in hotkeys)
        {
            var m = Msg(0x0100, (long)key);
            // Each hotkey press reaches the callback and is swallowed, because the callback
            // returned true.
            Assert.True(filter.PreFilterMessage(ref m));
        }
        var other = Msg(0x0100, (long)Keys.A);
        var keyUp = Msg(0x0101, (long)Keys.Space);
        // A is reported but not swallowed. The Space key-up message never reaches the callback, so
        // seen ends with A.
        Assert.False(filter.PreFilterMessage(ref other));
        Assert.False(filter.PreFilterMessage(ref keyUp));
        Assert.Equal(hotkeys.Append(Keys.A), seen);
    }

    [Fact]
    public void MouseHookFallbackReportsMovesAndPressesAtThePointerWithoutSwallowing()
    {
        var moves = new List<PhysicalScreenPoint>();
        var clicks = new List<(PhysicalScreenPoint Point, MouseButtons Button)>();
        using var hook = new LowLevelMouseHook(moves.Add, (p, b, _) => clicks.Add((p, b)));
        hook.Start();
        IMessageFilter filter = hook;
        // Five messages give one move, three presses and one release. The fourth carries 2 in its
        // high word, which the hook reports as XButton2. None of them is swallowed.
        foreach (var (msg, wParam) in new[] { (0x0200, 0L), (0x0201, 0L), (0x0204, 0L), (0x020B, 2L << 16), (0x0202, 0L) })
        {
            var m = Msg(msg, wParam);
            Assert.False(filter.PreFilterMessage(ref m));
        }
        // The points come from the current pointer position, not from the messages, whose lParam
        // is zero.
        var pointer = new PhysicalScreenPoint(Control.MousePosition.X, Control.MousePosition.Y);
        Assert.Equal([pointer], moves);
        Assert.Equal([(pointer, MouseButtons.Left), (pointer, MouseButtons.Right), (pointer, MouseButtons.XButton2)], clicks);
    }

    [Fact]
    public void WithoutUser32PhysicalAndManagedPointsAgreeAndClicksHitTheShownController()
    {
        var physical = new PhysicalScreenPoint(640, 360);
        PhysicalScreenPoint? opening = new PhysicalScreenPoint(640, 360);
        // A nullable point compares equal to a plain one with the same coordinates.
        Assert.True(physical == opening);
        // With a zero window handle the conversion leaves the coordinates unchanged, and the DPI
        // is still positive.
        Assert.Equal(new Point(640, 360), ScreenCoordinateConverter.PhysicalToManaged(IntPtr.Zero, physical).ToPoint());
        Assert.True(ScreenCoordinateConverter.GetDpi(IntPtr.Zero) > 0);

        using var owner = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(0, 0, 1000, 700) };
        owner.Show();
        // The overlay is built without a player, because only its layout is used here.
        using var overlay = new FullscreenControllerOverlay(null!) { Dock = DockStyle.Fill };
        using var host = new FullscreenControllerHostForm(overlay);
        // A click near the right edge keeps the whole controller inside the fullscreen form.
        host.ShowAt(owner, new Point(990, 300), IntPtr.Zero);
        // The expected bounds come from the same policy, fed the owner's screen rectangle, the
        // click point, and the overlay's desired size and bar height.
        var expected = FullscreenUiPolicy.CalculateFloatingBounds(owner.RectangleToScreen(owner.ClientRectangle), new Point(990, 300), overlay.DesiredSize, overlay.MainBarHeight);
        Assert.Equal(expected, host.Bounds);
        var inside = new Point(host.Left + 5, host.Top + 5);
        Assert.True(host.ContainsInteractiveManagedScreenPoint(new ManagedScreenPoint(inside.X, inside.Y)));
        Assert.True(host.ContainsFloatingHwndAtPhysicalPoint(new PhysicalScreenPoint(inside.X, inside.Y)));
        // A point 5 px left of the host misses it; after HideOverlay even the inside point no
        // longer hits.
        Assert.False(host.ContainsInteractiveManagedScreenPoint(new ManagedScreenPoint(host.Left - 5, inside.Y)));
        host.HideOverlay();
        Assert.False(host.ContainsFloatingHwndAtPhysicalPoint(new PhysicalScreenPoint(inside.X, inside.Y)));
    }

    [Fact]
    public void BottomBarMarksPlayedDownloadedAndMissingEpisodesAndWeighsTheSeasonByKnownDurations()
    {
        SettingsAndHistoryTests.NewHistoryDatabase();
        WatchHistoryDb.InitializeDatabase();
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solriren-bar-" + Guid.NewGuid())).FullName;
        var episodes = Enumerable.Range(1, 4)
            .Select(n => new EpisodeInfo { SeasonNumber = 1, EpisodeNumber = n, Path = Path.Combine(folder, $"Show.S01E0{n}.mkv") })
            .ToList();
        foreach (var e in episodes.Take(3)) File.WriteAllText(e.Path, "");
        var show = new SeriesStructure { SeriesId = "7", EpisodesBySeason = { [1] = episodes } };
        // Episode 1 is found by series, season and episode; episode 2 only by its file path.
        WatchHistoryDb.InsertEvent("/elsewhere/e1.mkv", "STOP", 1200000, 2400000, seriesId: "7", seasonNumber: 1, episodeNumber: 1);
        WatchHistoryDb.InsertEvent(episodes[1].Path, "STOP", 300000, 600000);
        var bar = new BottomBarStateCalculator();

        // Each tuple is (state, fraction). Episode 1 has 1,200,000 of 2,400,000 ms watched, and
        // episode 2 has 300,000 of 600,000, so both are 0.5 at state 2. Episode 3 has a file but
        // no history, state 1; episode 4 has no file, state 0. For the season, 1,500,000 ms is 25
        // min; the known lengths of 40 and 10 min average 25, so 4 × 25 = 100 min and 25 / 100 =
        // 0.25.
        Assert.Equal([(2, 0.5f), (2, 0.5f), (1, 0f), (0, 0f)], Enumerable.Range(1, 4).Select(n => bar.ComputeEpisodeState(show, 1, n)));
        // 25 minutes watched over 4 episodes at the known average of 25 minutes each.
        Assert.Equal((2, 0.25f), bar.ComputeSeasonState(show, 1));
        // Season 2 does not exist in the structure, which gives (0, 0).
        Assert.Equal((0, 0f), bar.ComputeSeasonState(show, 2));
    }

    [Fact]
    public void EqualizerBandsAreClampedToTwentyDecibelsAndSavedWithTheOnOffState()
    {
        var settings = AppSettingsStore.Current;
        // The saved values are copied first and written back in finally, because the overlay
        // writes to the shared settings.
        var savedBands = (float[])settings.FullscreenEqualizerBands.Clone();
        var savedEnabled = settings.FullscreenEqualizerEnabled;
        try
        {
            using var player = new MediaPlayer(Vlc.Value);
            using (var overlay = new FullscreenControllerOverlay(player))
            {
                overlay.SharedEqualizerEnabled = false;
                // Band values run from 0 to 1: 1.5 is clamped to 1 and −0.25 to 0.
                overlay.SharedSetEqualizerBand(0, 1.5f);
                overlay.SharedSetEqualizerBand(1, -0.25f);
                overlay.SharedSetEqualizerBand(2, 0.75f);
                // The toggle flips the disabled state set above to enabled.
                overlay.SharedToggleEqualizer();
                Assert.Equal([1f, 0f, 0.75f], overlay.SharedEqualizerBands.Take(3));
            }
            // Once the overlay is disposed, the settings hold the bands in decibels as 40 × value
            // − 20: 1 becomes +20, 0 becomes −20 and 0.75 becomes +10.
            Assert.True(settings.FullscreenEqualizerEnabled);
            Assert.Equal([20f, -20f, 10f], settings.FullscreenEqualizerBands.Take(3));

            // Reloading from disk and creating a new overlay restores the enabled flag and the
            // same 0–1 band values.
            AppSettingsStore.Load();
            using var reloaded = new FullscreenControllerOverlay(player);
            Assert.True(reloaded.SharedEqualizerEnabled);
            Assert.Equal([1f, 0f, 0.75f], reloaded.SharedEqualizerBands.Take(3));
        }
        finally
        {
            AppSettingsStore.Current.FullscreenEqualizerBands = savedBands;
            AppSettingsStore.Current.FullscreenEqualizerEnabled = savedEnabled;
            AppSettingsStore.Save();
        }
    }

    [Fact]
    public async Task SeekStaysWithinTheMediaAndVolumeNeverGoesBelowZero()
    {
        var wav = Path.Combine(Path.GetTempPath(), "solriren-fullscreen-silence.wav");
        // A 3 s silent WAV gives short media with a known end.
        File.WriteAllBytes(wav, Form1RuleTests.SilentWav(seconds: 3));
        using var player = new MediaPlayer(Vlc.Value);
        using var media = new Media(Vlc.Value, wav, FromType.FromPath);
        player.Media = media;
        Assert.True(player.Play());
        // Waits up to 100 × 50 ms for playback to report a length, then pauses so the position
        // stays put.
        for (var i = 0; i < 100 && (player.Length <= 0 || !player.IsPlaying); i++) await Task.Delay(50);
        player.SetPause(true);

        // A step back from the start is clamped to 0, and a step forward is clamped to the media's
        // length.
        Assert.Equal(0L, MediaPlayerCommands.SeekRelativeMs(player, -MediaPlayerCommands.SeekStepMs));
        Assert.Equal(player.Length, MediaPlayerCommands.SeekRelativeMs(player, MediaPlayerCommands.SeekStepMs));
        // The dummy audio output keeps no volume or mute state and reports 0, so Down stops at 0.
        Assert.Equal(0, MediaPlayerCommands.AdjustVolumePercent(player, -MediaPlayerCommands.VolumeStepPercent));
        player.Stop();
    }
}
