using System.Diagnostics;
using LibVLCSharp.Shared;
using SolriRen.Services;
using SolriRen.Services.AiSubtitles;

namespace SolriRen;

/// <summary>
/// The AI subtitle session of the playing file: chunks around the playhead are planned, made
/// (or taken from the chunk cache), stitched into one subtitle file and shown by the player.
/// </summary>
public partial class Form1
{
    private static readonly TimeSpan AiSeekTolerance = TimeSpan.FromSeconds(5);

    private AiSubtitleLivePresenter? _aiSubtitleLivePresenter;
    private CancellationTokenSource? _aiSubtitleSessionCts;
    private Task? _aiSubtitleSessionTask;
    private int _spuBeforeAiSubtitles = -1;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        AiSubtitleUiCommandHub.ActivateRequested -= OnAiSubtitleActivateRequested;
        AiSubtitleUiCommandHub.ActivateRequested += OnAiSubtitleActivateRequested;
        AiSubtitleUiCommandHub.DeactivateRequested -= OnAiSubtitleDeactivateRequested;
        AiSubtitleUiCommandHub.DeactivateRequested += OnAiSubtitleDeactivateRequested;
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // The hub is static: a closed window must not stay subscribed (a restart opens a new one).
        if (!RecreatingHandle)
        {
            AiSubtitleUiCommandHub.ActivateRequested -= OnAiSubtitleActivateRequested;
            AiSubtitleUiCommandHub.DeactivateRequested -= OnAiSubtitleDeactivateRequested;
            _aiSubtitleSessionCts?.Cancel();
        }
        base.OnHandleDestroyed(e);
    }

    /// <summary>
    /// Starts AI subtitles in the target language for the playing file, replacing a running
    /// session. Needs Talvelio Pro, a playing file of known length and the AI runtime (installed
    /// on first use). The chunks are made in the background; this returns once the session runs.
    /// </summary>
    private async Task<(bool ok, string? message)> StartAiSubtitleStreamingAsync(
        AiSubtitleTargetLanguage targetLanguage,
        Progress<AiSubtitleChunkSessionProgress>? progress = null)
    {
        if (!EntitlementService.Has(ProFeature.AiSubtitles))
            return (false, "AI subtitles are part of Talvelio Pro.");

        string? videoPath = _currentVideoPath;
        MediaPlayer? player = _mediaPlayer;
        if (player is null || string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
            return (false, "Start playing a file first.");

        await StopAiSubtitleStreamingAsync(restoreEmbeddedSubtitles: false).ConfigureAwait(true);

        AiSubtitleRuntimePaths paths;
        try
        {
            var install = new Progress<string>(text => ShowAiSubtitleUiStatus(text, 4000));
            paths = await AiRuntimeProvisioner.EnsureInstalledAsync(targetLanguage, install).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Write("AI subtitle runtime unavailable.", ex);
            return (false, ex.Message);
        }

        IReadOnlyList<string> missing = paths.MissingFor(targetLanguage);
        if (missing.Count > 0)
            return (false, "The AI subtitle engine is incomplete: " + string.Join(", ", missing));

        bool preferGpu = AppSettingsStore.Current.AiPreferGpuAcceleration;
        if (preferGpu)
            paths = AiSubtitleRuntimeLocator.PreferGpuWhisperIfAvailable(paths);

        IAiSubtitleTranslator? translator = null;
        if (AiSubtitleLanguageCatalog.RequiresMachineTranslation(targetLanguage))
        {
            AiTranslationModelPaths model = AiSubtitleRuntimeLocator.ResolveMultilingualTranslation(paths);
            translator = new M2M100SubtitleTranslator(
                paths.CTranslate2TranslatorPath,
                paths.SentencePieceEncodePath,
                paths.SentencePieceDecodePath,
                model.ModelDirectory,
                model.SentencePieceModelPath);
        }

        var cache = new AiSubtitleChunkCache();
        var processor = new AiSubtitleChunkProcessor(new AiSubtitleToolchain(paths.FfmpegPath, paths.WhisperCliPath), cache, translator);
        var request = new AiSubtitleRequest(videoPath, paths.WhisperModelPath, "auto", targetLanguage, AiProcessingProfile.Automatic, preferGpu);

        DisableNativeSubtitleTrackForAi();
        var presenter = new AiSubtitleLivePresenter(this);
        var cts = new CancellationTokenSource();
        _aiSubtitleLivePresenter = presenter;
        _aiSubtitleSessionCts = cts;
        _aiSubtitleStreamingTargetLanguage = targetLanguage;
        _aiSubtitleSessionTask = Task.Run(() => RunAiSubtitleSessionAsync(player, request, processor, cache, presenter, progress, cts.Token));
        return (true, null);
    }

    /// <summary>
    /// Ends the running session and removes its subtitles from view. restoreEmbeddedSubtitles
    /// brings back the subtitle track shown before; persistDisable records that AI subtitles are
    /// off, so a player rebuild does not start them again.
    /// </summary>
    private async Task StopAiSubtitleStreamingAsync(bool restoreEmbeddedSubtitles = true, bool persistDisable = false)
    {
        CancellationTokenSource? cts = _aiSubtitleSessionCts;
        Task? session = _aiSubtitleSessionTask;
        AiSubtitleLivePresenter? presenter = _aiSubtitleLivePresenter;
        _aiSubtitleSessionCts = null;
        _aiSubtitleSessionTask = null;
        _aiSubtitleLivePresenter = null;
        if (persistDisable)
            _aiSubtitleStreamingTargetLanguage = null;

        try { cts?.Cancel(); } catch { }
        if (session is not null)
        {
            try { await session.ConfigureAwait(true); } catch { }
        }
        cts?.Dispose();
        presenter?.Hide();

        if (restoreEmbeddedSubtitles && _mediaPlayer is not null && _spuBeforeAiSubtitles >= 0)
        {
            try { _mediaPlayer.SetSpu(_spuBeforeAiSubtitles); } catch { }
        }
        if (restoreEmbeddedSubtitles)
            _spuBeforeAiSubtitles = -1;
    }

    /// <summary>
    /// Turns the file's own subtitle track off, remembering it so a stop can bring it back.
    /// </summary>
    private void DisableNativeSubtitleTrackForAi()
    {
        if (_mediaPlayer is null) return;
        try
        {
            int current = _mediaPlayer.Spu;
            if (current >= 0 && _aiSubtitleLivePresenter is null)
                _spuBeforeAiSubtitles = current;
            _mediaPlayer.SetSpu(-1);
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Write("Native subtitle track could not be turned off for AI subtitles.", ex);
        }
    }

    /// <summary>
    /// A short status line: over the fullscreen picture, or in the playback log when windowed
    /// (the windowed caller shows failures in a message box itself).
    /// </summary>
    private void ShowAiSubtitleUiStatus(string text, int showMs)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(() => ShowAiSubtitleUiStatus(text, showMs))); } catch { }
            return;
        }

        PlaybackDiagnostics.Write("[AI subtitles] " + text);
        if (_isFullscreen)
            ShowFsStatus(text, showMs);
    }

    /// <summary>
    /// 83 seconds gives "1:23"; an hour and more gives "1:02:03".
    /// </summary>
    private static string FormatAiChunkTime(TimeSpan time)
        => time.TotalHours >= 1
            ? ((int)time.TotalHours).ToString(System.Globalization.CultureInfo.InvariantCulture) + time.ToString(@"\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture)
            : ((int)time.TotalMinutes).ToString(System.Globalization.CultureInfo.InvariantCulture) + time.ToString(@"\:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Plans the chunks from the playhead, makes the first of them, publishes the stitched
    /// subtitles and plans again. A seek away from the chunk being made cancels it and the plan
    /// starts over at the new position. Ends on cancellation, at the media end or on a failure.
    /// </summary>
    private static async Task RunAiSubtitleSessionAsync(
        MediaPlayer player,
        AiSubtitleRequest request,
        IAiSubtitleChunkProcessor processor,
        AiSubtitleChunkCache cache,
        AiSubtitleLivePresenter presenter,
        IProgress<AiSubtitleChunkSessionProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            TimeSpan duration = TimeSpan.Zero;
            // A file just opened reports its length a moment later.
            for (int attempt = 0; attempt < 100 && duration <= TimeSpan.Zero; attempt++)
            {
                duration = TimeSpan.FromMilliseconds(Math.Max(0, player.Length));
                if (duration <= TimeSpan.Zero)
                    await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
            if (duration <= TimeSpan.Zero)
                throw new InvalidOperationException("The length of the playing file is unknown.");

            presenter.Publish(cache.GetReadyStitchInputs(request, duration));
            while (!cancellationToken.IsCancellationRequested)
            {
                TimeSpan playhead = TimeSpan.FromMilliseconds(Math.Max(0, player.Time));
                IReadOnlyList<AiSubtitleChunk> plan = AiSubtitleChunkPlanner.Plan(playhead, duration, cache.GetReadyKeys(request, duration));
                if (plan.Count == 0)
                {
                    if (playhead >= duration) return;
                    await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                AiSubtitleChunk chunk = plan[0];
                progress?.Report(new AiSubtitleChunkSessionProgress { Stage = AiSubtitleChunkSessionStage.Processing, Chunk = chunk, ProcessingProfile = request.ProcessingProfile });
                using var chunkCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                using var seekWatch = WatchForSeek(player, chunk, chunkCts);
                var elapsed = Stopwatch.StartNew();
                try
                {
                    await processor.ProcessAsync(request, chunk, chunkCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    progress?.Report(new AiSubtitleChunkSessionProgress { Stage = AiSubtitleChunkSessionStage.Cancelled, Chunk = chunk });
                    continue;
                }

                presenter.Publish(cache.GetReadyStitchInputs(request, duration));
                progress?.Report(new AiSubtitleChunkSessionProgress
                {
                    Stage = AiSubtitleChunkSessionStage.Stitching,
                    Chunk = chunk,
                    ProcessingElapsed = elapsed.Elapsed,
                    ProcessingProfile = request.ProcessingProfile
                });
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            progress?.Report(new AiSubtitleChunkSessionProgress { Stage = AiSubtitleChunkSessionStage.Cancelled });
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Write("AI subtitle session failed.", ex);
            progress?.Report(new AiSubtitleChunkSessionProgress { Stage = AiSubtitleChunkSessionStage.Failed, Message = ex.Message });
        }
    }

    /// <summary>
    /// Cancels the chunk when the playhead leaves it by more than the tolerance: a seek before it
    /// or past its end, where another chunk is now needed first.
    /// </summary>
    private static System.Threading.Timer WatchForSeek(MediaPlayer player, AiSubtitleChunk chunk, CancellationTokenSource chunkCts)
        => new(_ =>
        {
            try
            {
                TimeSpan playhead = TimeSpan.FromMilliseconds(Math.Max(0, player.Time));
                if (playhead < chunk.Start - AiSeekTolerance || playhead > chunk.End + AiSeekTolerance)
                    chunkCts.Cancel();
            }
            catch (ObjectDisposedException) { }
        }, null, 500, 500);

    /// <summary>
    /// Shows the stitched chunks of a session as a subtitle track of the player. Each update is a
    /// new file, which the player adds as its selected track.
    /// </summary>
    private sealed class AiSubtitleLivePresenter
    {
        private readonly Form1 _owner;
        private readonly string _directory = Path.Combine(TalvelioPaths.CacheDir, "ai-live", Guid.NewGuid().ToString("N"));
        private int _version;
        private int _chunksShown;
        private bool _hidden;
        private int _trackId = -1;

        public AiSubtitleLivePresenter(Form1 owner) => _owner = owner;

        /// <summary>
        /// Stitches the ready chunks into the next file and hands it to the player; nothing new
        /// to show leaves the track as it is.
        /// </summary>
        public void Publish(IReadOnlyList<AiSubtitleStitchInput> ready)
        {
            if (ready.Count == 0 || ready.Count == _chunksShown) return;
            Directory.CreateDirectory(_directory);
            string path = Path.Combine(_directory, $"live-{Interlocked.Increment(ref _version):D4}.srt");
            SrtChunkStitcher.Stitch(ready, path);
            _chunksShown = ready.Count;
            _owner.SafeUi(() => Attach(path));
        }

        public void ToggleVisibility()
        {
            MediaPlayer? player = _owner._mediaPlayer;
            if (player is null) return;
            _hidden = !_hidden;
            try { player.SetSpu(_hidden ? -1 : _trackId); } catch { }
        }

        public void Hide()
        {
            _hidden = true;
            try { _owner._mediaPlayer?.SetSpu(-1); } catch { }
            try { Directory.Delete(_directory, recursive: true); } catch { }
        }

        private void Attach(string path)
        {
            MediaPlayer? player = _owner._mediaPlayer;
            if (player is null || !ReferenceEquals(_owner._aiSubtitleLivePresenter, this)) return;
            try
            {
                player.AddSlave(MediaSlaveType.Subtitle, new Uri(path).AbsoluteUri, select: !_hidden);
                _trackId = player.SpuDescription.Select(track => track.Id).DefaultIfEmpty(-1).Max();
                if (!_hidden && _trackId >= 0)
                    player.SetSpu(_trackId);
            }
            catch (Exception ex)
            {
                PlaybackDiagnostics.Write("AI subtitles could not be shown.", ex);
            }
        }
    }
}
