using LibVLCSharp.Shared;

namespace SolriRen;

/// <summary>
/// The fullscreen controller: the floating control panel shown where the user clicks, and the
/// logic that panel and the bottom-bar popups share (the Shared* members): playback, the 7-band
/// equalizer and the subtitle tracks here, the subtitle style in the SubtitleStyle part, and the
/// panel's drawing and clicks in the Controller part.
/// </summary>
internal sealed partial class FullscreenControllerOverlay : Control
{
    /// <summary>
    /// The popup shows LibVLC's first seven bands (60 Hz to 6 kHz); the others stay at 0 dB.
    /// </summary>
    internal const int EqualizerBandCount = 7;
    /// <summary>LibVLC accepts band gains from -20 to +20 dB.</summary>
    private const float EqualizerRangeDb = 20f;

    /// <summary>
    /// Panel layout in 96-DPI units: a time and progress row above one row of eleven 40-unit
    /// buttons 8 units apart, with 12 units of padding around.
    /// </summary>
    private const int Pad = 12, ProgressRowHeight = 18, RowGap = 10, ButtonSize = 40, ButtonGap = 8, ButtonCount = 11;

    private MediaPlayer _mp;
    private readonly float[] _equalizerDb = new float[EqualizerBandCount];
    private bool _equalizerEnabled;

    public event Action? Interaction;
    public event Action? CloseRequested;
    public event Action? RestoreRequested;
    public event Action<string>? StatusRequested;

    public FullscreenControllerOverlay(MediaPlayer mp)
    {
        _mp = mp;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Color.FromArgb(24, 25, 27);
        ForeColor = Color.Gainsboro;
        // The saved bands are in dB; Normalize has already made them seven values within ±20.
        var settings = AppSettingsStore.Current;
        settings.Normalize();
        Array.Copy(settings.FullscreenEqualizerBands, _equalizerDb, EqualizerBandCount);
        _equalizerEnabled = settings.FullscreenEqualizerEnabled;
        ReapplyEqualizer();
    }

    /// <summary>
    /// Display scale against 96 DPI, read from the window once it exists (1 before that).
    /// </summary>
    private float UiScale { get; set; } = 1f;

    private int S(float value) => (int)Math.Round(value * UiScale);

    /// <summary>The panel is one bar, so its height is the main bar height.</summary>
    internal int MainBarHeight => S(Pad * 2 + ProgressRowHeight + RowGap + ButtonSize);

    internal Size DesiredSize => new(S(Pad * 2 + ButtonCount * ButtonSize + (ButtonCount - 1) * ButtonGap), MainBarHeight);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        using var g = CreateGraphics();
        UiScale = g.DpiX / 96f;
    }

    /// <summary>
    /// Points the controller at a new player after the old one was replaced; the caller reapplies
    /// the equalizer once the new player has media.
    /// </summary>
    public void RebindPlayer(MediaPlayer mp)
    {
        _mp = mp;
        Invalidate();
    }

    // ---------- Playback ----------

    private void TogglePlayPause()
    {
        if (_mp is null) return;
        if (_mp.IsPlaying) _mp.Pause();
        else _mp.Play();
    }

    private void StopPlayback() => _mp?.Stop();

    private void SeekBy(long deltaMs)
    {
        MediaPlayerCommands.SeekRelativeMs(_mp, deltaMs);
        StatusRequested?.Invoke(deltaMs < 0 ? "-5 sec" : "+5 sec");
    }

    private void AdjustVolume(int delta) =>
        StatusRequested?.Invoke("Volume " + MediaPlayerCommands.AdjustVolumePercent(_mp, delta) + "%");

    private void ToggleMute() =>
        StatusRequested?.Invoke(MediaPlayerCommands.ToggleMute(_mp) ? "Muted" : "Unmuted");

    /// <summary>
    /// A fraction of the timeline from 0 to 1; ignored while the length is unknown.
    /// </summary>
    private void SeekToFraction(float fraction)
    {
        if (_mp is null || _mp.Length <= 0) return;
        _mp.Position = Math.Clamp(fraction, 0f, 1f);
    }

    // ---------- Equalizer ----------

    internal bool SharedEqualizerEnabled
    {
        get => _equalizerEnabled;
        set
        {
            _equalizerEnabled = value;
            SaveAndApplyEqualizer();
        }
    }

    /// <summary>
    /// Band positions as the popup sliders show them: 0 at -20 dB, 0.5 at 0 dB, 1 at +20 dB.
    /// Values outside 0..1 are clamped on the way in.
    /// </summary>
    internal float[] SharedEqualizerBands
    {
        get => _equalizerDb.Select(db => (db + EqualizerRangeDb) / (2f * EqualizerRangeDb)).ToArray();
        set
        {
            for (var i = 0; i < EqualizerBandCount; i++) _equalizerDb[i] = SliderToDb(value[i]);
            SaveAndApplyEqualizer();
        }
    }

    internal void SharedSetEqualizerBand(int band, float value)
    {
        _equalizerDb[band] = SliderToDb(value);
        SaveAndApplyEqualizer();
    }

    internal void SharedToggleEqualizer()
    {
        SharedEqualizerEnabled = !_equalizerEnabled;
        StatusRequested?.Invoke(_equalizerEnabled ? "Equalizer on" : "Equalizer off");
    }

    /// <summary>
    /// Sets the saved bands on the current player when the equalizer is on, and removes any
    /// equalizer when it is off. LibVLC copies the values, so the Equalizer object is freed at
    /// once; a player without media keeps them for the next playback.
    /// </summary>
    public void ReapplyEqualizer()
    {
        if (_mp is null) return;
        if (!_equalizerEnabled)
        {
            _mp.UnsetEqualizer();
            return;
        }
        using var equalizer = new Equalizer();
        for (var i = 0; i < EqualizerBandCount; i++) equalizer.SetAmp(_equalizerDb[i], (uint)i);
        _mp.SetEqualizer(equalizer);
    }

    private static float SliderToDb(float value) => Math.Clamp(value, 0f, 1f) * 2f * EqualizerRangeDb - EqualizerRangeDb;

    private void SaveAndApplyEqualizer()
    {
        var settings = AppSettingsStore.Current;
        settings.FullscreenEqualizerBands = (float[])_equalizerDb.Clone();
        settings.FullscreenEqualizerEnabled = _equalizerEnabled;
        AppSettingsStore.Save();
        ReapplyEqualizer();
        Invalidate();
    }

    // ---------- Subtitle tracks ----------

    /// <summary>
    /// The player's subtitle tracks, LibVLC's "Disable" entry (id -1) included, so the list also
    /// turns subtitles off. A track without a name is listed by its id.
    /// </summary>
    internal List<(int Id, string Name)> SharedSubtitleTracks() =>
        _mp?.SpuDescription
            .Select(t => (t.Id, string.IsNullOrWhiteSpace(t.Name) ? "Track " + t.Id : t.Name))
            .ToList() ?? [];

    internal int SharedSelectedSubtitleTrack
    {
        get => _mp?.Spu ?? -1;
        set => SharedSelectSubtitleTrack(value);
    }

    internal void SharedSelectSubtitleTrack(int trackId)
    {
        if (_mp is null) return;
        _mp.SetSpu(trackId);
        Invalidate();
    }
}
