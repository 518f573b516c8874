/*
 * Drives the player surface for episode previews and the AI subtitle toggle. A preview refresh
 * looks up a backdrop image under a 30-second timeout, and both a serial counter and the pending
 * episode path let a newer selection override an older one that finishes late. The two AI subtitle
 * handlers can be raised from any thread. Each one re-posts itself to the UI thread, then starts
 * or stops subtitle streaming, reports failures as status text or log entries, and redraws the
 * fullscreen overlay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolriRen.Models;
using SolriRen.Services.AiSubtitles;

namespace SolriRen;

public partial class Form1
{
    /// <summary>
    /// Only the latest request is applied: a successful result is dropped unless its file path
    /// still matches _pendingEpisodePreviewPath, and a failure is dropped if a newer call has
    /// raised the serial.
    /// </summary>
    private async Task RefreshEpisodePreviewSurfaceAsync(EpisodeContext ctx)
    {
        int serial = Interlocked.Increment(ref _previewArtworkSerial);
        try
        {
            // The previous request's source is only cancelled, not disposed, because that
            // request's own finally disposes it; the try absorbs the exception if it already has.
            _previewArtworkCts?.Cancel();
        }
        catch
        {
        }

        // The 30-second timeout cancels a slow image lookup, which then lands in the catch and
        // shows the preview without an image.
        var artworkCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            _previewArtworkCts = artworkCts;

            try
            {
                string? backdrop = await ResolveEpisodePreviewImageLocalPathSafe(ctx, artworkCts.Token);

                // Paths compare case-insensitively, so a backdrop for a file that is no longer the
                // pending selection is discarded.
                if (!string.Equals(ctx.FilePath, _pendingEpisodePreviewPath, StringComparison.InvariantCultureIgnoreCase))
                    return;

                _selectedPreviewEpisodeContext = ctx;
                _selectedPreviewSeriesId = ctx.SeriesId;
                _selectedPreviewImageLocalPath = backdrop;

                // While playback is active the mode stays Playing; only the selected context and
                // image change underneath it.
                if (_playerSurfaceMode != PlayerSurfaceMode.Playing)
                    _playerSurfaceMode = PlayerSurfaceMode.EpisodePreview;

                ApplyPlayerSurfaceState();
            }
            catch
            {
                // A failed or timed-out lookup still shows the episode preview with a null image
                // path, unless a newer request has taken over.
                if (serial != _previewArtworkSerial)
                    return;

                _selectedPreviewEpisodeContext = ctx;
                _selectedPreviewSeriesId = ctx.SeriesId;
                _selectedPreviewImageLocalPath = null;

                if (_playerSurfaceMode != PlayerSurfaceMode.Playing)
                    _playerSurfaceMode = PlayerSurfaceMode.EpisodePreview;

                try
                {
                    ApplyPlayerSurfaceState();
                }
                catch
                {
                }
            }
        }
        finally
        {
            artworkCts.Dispose();
        }
    }

    /// <summary>
    /// Because this handler is async void, no caller observes its exceptions, so every failure is
    /// caught and turned into status text and a log entry.
    /// </summary>
    private async void OnAiSubtitleActivateRequested(AiSubtitleTargetLanguage targetLanguage)
    {
        if (IsDisposed)
            return;

        if (InvokeRequired)
        {
            try
            {
                // A call from another thread re-enters the handler on the UI thread through
                // BeginInvoke; a failure to post is ignored.
                BeginInvoke(new Action(() => OnAiSubtitleActivateRequested(targetLanguage)));
            }
            catch
            {
            }
            return;
        }

        try
        {
            CloseBottomPopup();
            // Native subtitles are switched off before the AI stream starts.
            DisableNativeSubtitleTrackForAi();

            // Progress<T> is created on the UI thread, so its callbacks are posted back there;
            // each stage only writes a log line, and stages without a matching branch are ignored.
            var progress = new Progress<AiSubtitleChunkSessionProgress>(value =>
            {
                if (value.Stage == AiSubtitleChunkSessionStage.Processing &&
                    value.Chunk != null)
                {
                    string profile = value.ProcessingProfile?.ToString()
                                     ?? "unknown";
                    PlaybackDiagnostics.Write(
                        $"[AI subtitles] processing " +
                        $"{FormatAiChunkTime(value.Chunk.Start)}-" +
                        $"{FormatAiChunkTime(value.Chunk.End)} " +
                        $"profile={profile}");
                    return;
                }

                // A completed chunk is logged only when both the chunk and its elapsed time are
                // present.
                if (value.Stage == AiSubtitleChunkSessionStage.Stitching &&
                    value.Chunk != null &&
                    value.ProcessingElapsed.HasValue)
                {
                    string profile = value.ProcessingProfile?.ToString()
                                     ?? "unknown";
                    PlaybackDiagnostics.Write(
                        $"[AI subtitles] completed " +
                        $"{FormatAiChunkTime(value.Chunk.Start)}-" +
                        $"{FormatAiChunkTime(value.Chunk.End)} " +
                        $"elapsedMs=" +
                        $"{value.ProcessingElapsed.Value.TotalMilliseconds:0} " +
                        $"profile={profile}");
                    return;
                }

                if (value.Stage == AiSubtitleChunkSessionStage.Cancelled)
                {
                    PlaybackDiagnostics.Write(
                        "[AI subtitles] chunk plan cancelled/rebased");
                    return;
                }

                if (value.Stage == AiSubtitleChunkSessionStage.Failed)
                {
                    PlaybackDiagnostics.Write(
                        "[AI subtitles] failed: " +
                        (value.Message ?? "unknown error"));
                }
            });

            (bool ok, string? message) =
                await StartAiSubtitleStreamingAsync(targetLanguage, progress)
                    .ConfigureAwait(true);

            // On failure the selection is cleared, and the message box is skipped in fullscreen,
            // where the 4.5-second status text is the only notice.
            if (!ok)
            {
                AiSubtitleUiCommandHub.ClearSelection();
                ShowAiSubtitleUiStatus(
                    message ?? "AI subtitles could not start.",
                    4500);

                if (!_isFullscreen)
                {
                    MessageBox.Show(
                        this,
                        message ?? "AI subtitles could not start.",
                        "AI subtitles",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }

            // The fullscreen overlay is redrawn whether or not the start succeeded.
            try { _fullscreenController?.Invalidate(); } catch { }
        }
        catch (Exception ex)
        {
            AiSubtitleUiCommandHub.ClearSelection();
            PlaybackDiagnostics.Write(
                "AI subtitle UI start failed.",
                ex);
            ShowAiSubtitleUiStatus("AI subtitles failed to start", 4500);
        }
    }

    private async void OnAiSubtitleDeactivateRequested()
    {
        if (IsDisposed)
            return;

        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(OnAiSubtitleDeactivateRequested));
            }
            catch
            {
            }
            return;
        }

        try
        {
            // The stop passes persistDisable: true, and the overlay is redrawn only after the stop
            // completes; unlike activation, a failure here is only logged, with no status text.
            await StopAiSubtitleStreamingAsync(persistDisable: true)
                .ConfigureAwait(true);
            try { _fullscreenController?.Invalidate(); } catch { }
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Write("AI subtitle deactivation failed.", ex);
        }
    }
}
