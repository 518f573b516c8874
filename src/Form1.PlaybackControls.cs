using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using SolriRen.Subtitles;

namespace SolriRen
{
    public partial class Form1
    {
        private void InstallMinimalPlayerOverlay()
        {
            if (playerPanel == null) return;
            if (_playerOverlayHost == null || _playerOverlayHost.IsDisposed)
                BuildPlayerUi();
            if (_playerOverlayHost == null || _playerOverlayHost.IsDisposed) return;
            EnsureMiniPlayerPlaybackOverlay();
            // The general control bar is collapsed to zero height so it takes no layout space,
            // because the controls live inside the overlay host.
            if (panelControls != null)
            {
                // Hide the general bar; the controls live inside the host.
                panelControls.Visible = false;
                panelControls.Enabled = false;
                panelControls.Height = 0;
            }

            // Removing each handler before adding it keeps handlers from stacking when this method
            // runs more than once.
            _playerOverlayHost.PlayStopClicked -= TogglePlayStopFromOverlay;
            _playerOverlayHost.PlayStopClicked += TogglePlayStopFromOverlay;

            _playerOverlayHost.FullscreenClicked -= ToggleFullscreenFromOverlay;
            _playerOverlayHost.FullscreenClicked += ToggleFullscreenFromOverlay;

            _playerOverlayHost.SeekRequested -= SeekEmbeddedPlayer;
            _playerOverlayHost.SeekRequested += SeekEmbeddedPlayer;

            HookMediaPlayerStateEventsOnce();
            SyncOverlayPlayingState();
            ApplyPlayerSurfaceState();
            try { _playerOverlayHost.Invalidate(); } catch { }
        }

        private void ToggleFullscreenFromOverlay()
        {
            try
            {
                if (_mediaPlayer == null || _playerSurfaceMode != PlayerSurfaceMode.Playing) return;
                ToggleFullScreen();
            }
            catch
            {
                // Fullscreen is simply not entered.
            }
        }

        private void TogglePlayStopFromOverlay()
        {
            if (_mediaPlayer == null) return;

            try
            {
                if (_mediaPlayer.IsPlaying)
                {
                    _mediaPlayer.Pause();
                }
                else
                {
                    // If the preview was empty (or stopped at the end)
                    // and a next episode is held in memory, take it
                    // and play it in the blue box.
                    PlayPendingPreviewOrResume();
                    // After resuming, audio is unmuted and a zero volume is raised to 100 after a
                    // short delay.
                    ScheduleAudioRestoreAfterPlay();
                }
            }
            catch
            {
                // The UI must not break this flow.
            }

            SyncOverlayPlayingState();
        
            // Make sure the embedded state is applied
            try
            {
                ApplyPlayerSurfaceState();
            }
            catch
            {
                // The UI must not break this flow.
            }
        
            try { _playerOverlayHost?.Invalidate(); } catch { }
        }

        private void SeekEmbeddedPlayer(float position)
        {
            // Seeking is only done in the embedded playing state, never in fullscreen. The
            // position is clamped to the 0–1 fraction that LibVLC expects.
            if (_isFullscreen || _mediaPlayer == null || _playerSurfaceMode != PlayerSurfaceMode.Playing) return;

            try
            {
                _mediaPlayer.Position = Math.Clamp(position, 0f, 1f);
                PlaybackDiagnostics.Write($"Embedded seek requested. position={position:0.000}");
            }
            catch (Exception ex)
            {
                PlaybackDiagnostics.Write("Embedded seek failed.", ex);
            }
        }

        private void ScheduleAudioRestoreAfterPlay()
        {
            if (_mediaPlayer == null) return;

            if (_audioRestoreTimer == null)
            {
                _audioRestoreTimer = new System.Windows.Forms.Timer();
                // A 120 ms one-shot timer; stopping and restarting it on every play call means
                // rapid clicks collapse into a single restore.
                _audioRestoreTimer.Interval = 120;
                _audioRestoreTimer.Tick += (_, __) =>
                {
                    _audioRestoreTimer.Stop();

                    try
                    {
                        _mediaPlayer.Mute = false;
                        if (_mediaPlayer.Volume <= 0)
                            _mediaPlayer.Volume = 100;
                    }
                    catch
                    {
                        // UI audio must never break the playback flow.
                    }
                };
            }

            _audioRestoreTimer.Stop();
            _audioRestoreTimer.Start();
        }

        private void EnsureMiniPlayerPlaybackOverlay()
        {
            // Only one overlay form is created. Its handlers are attached once, at creation.
            if (_miniPlaybackOverlay != null && !_miniPlaybackOverlay.IsDisposed)
                return;

            _miniPlaybackOverlay = new MiniPlayerPlaybackOverlayForm();
            _miniPlaybackOverlay.PlayStopClicked += TogglePlayStopFromOverlay;
            _miniPlaybackOverlay.FullscreenClicked += ToggleFullscreenFromOverlay;
            _miniPlaybackOverlay.SeekRequested += SeekEmbeddedPlayer;
        }

        private void SyncMiniPlayerPlaybackOverlay(bool? knownPlaying = null)
        {
            EnsureMiniPlayerPlaybackOverlay();
            if (_miniPlaybackOverlay == null || _miniPlaybackOverlay.IsDisposed)
                return;

            bool shouldShow = MiniPlayerOverlayPolicy.ShowLayeredPlaybackOverlay(
                _playerSurfaceMode == PlayerSurfaceMode.Playing,
                _isFullscreen);

            if (!shouldShow || playerPanel == null || playerPanel.IsDisposed || !Visible)
            {
                _miniPlaybackOverlay.HideOverlay();
                return;
            }

            // Callers that already know the playing state pass it in, which avoids querying the
            // player again.
            bool playing = knownPlaying.GetValueOrDefault();
            if (!knownPlaying.HasValue)
            {
                try { playing = _mediaPlayer != null && _mediaPlayer.IsPlaying; } catch { }
            }

            float position = 0f;
            try { if (_mediaPlayer != null) position = Math.Clamp(_mediaPlayer.Position, 0f, 1f); } catch { }

            var targetScreenBounds = playerPanel.RectangleToScreen(playerPanel.ClientRectangle);
            _miniPlaybackOverlay.SetTargetBounds(targetScreenBounds);
            _miniPlaybackOverlay.SetState(playing, true, position);
            _miniPlaybackOverlay.ShowOverlay(this);
        }

        private void SyncOverlayPlayingState()
        {
            if (_playerOverlayHost == null || _playerOverlayHost.IsDisposed)
            {
                return;
            }

            bool isPlaying = false;

            try
            {
                isPlaying = _mediaPlayer != null && _mediaPlayer.IsPlaying;
            }
            catch
            {
            }

            bool hasPending = false;
            try
            {
                // Play stays enabled only while a pending episode exists on disk or something is
                // already playing.
                hasPending = _pendingEpisodePreviewContext != null &&
                             !string.IsNullOrWhiteSpace(_pendingEpisodePreviewPath) &&
                             File.Exists(_pendingEpisodePreviewPath);
            }
            catch
            {
                hasPending = false;
            }

            _playerOverlayHost.IsPlaying = isPlaying;
            // The host's own playback and fullscreen controls are kept off; the layered mini
            // overlay provides them instead.
            _playerOverlayHost.PlaybackActive = false;
            _playerOverlayHost.FullscreenEnabled = false;

            // Play is enabled when an episode is pending or already playing.
            // With nothing to resume, the click then tries to load the pending episode.
            // With no pending episode, the click only pauses/resumes.
            _playerOverlayHost.PlayEnabled = hasPending || isPlaying;
            SyncMiniPlayerPlaybackOverlay(isPlaying);
            LogEmbeddedSurface("controls synchronized");
        }

        private void HookMediaPlayerStateEventsOnce()
        {
            // The guard flag is set only once a player exists, so a call made before the player
            // exists can still hook it later.
            if (_mpStateEventsHooked) return;
            if (_mediaPlayer == null) return;
            _mpStateEventsHooked = true;

            _mediaPlayer.TimeChanged += (_, e) =>
            {
                try
                {
                    // Time and length events are ignored while switching media, so that values
                    // from the outgoing file are not stored.
                    if (_isSwitchingMedia) return;
                    long time = e.Time;
                    if (time < 0) time = 0;
                    _lastKnownTimeMs = time;
                    // Do not refresh the overlay here.
                }
                catch { }
            };

            _mediaPlayer.LengthChanged += (_, e) =>
            {
                try
                {
                    if (_isSwitchingMedia) return;
                    long len = e.Length;
                    if (len < 0) len = 0;
                    _lastKnownLengthMs = len;

                    // The reported length is recorded against the current path, so the duration is
                    // remembered for later.
                    if (!string.IsNullOrWhiteSpace(_currentVideoPath))
                        _durationProbe.RememberDuration(_currentVideoPath, len, "player");

                    // Do not refresh the overlay here.
                }
                catch { }
            };

            _mediaPlayer.Playing += (_, __) =>
            {
                // When VLC reports "Playing", wake the embedded surface and update the button.
                SafeUi(() =>
                {
                    EnterPlayingState();
                    SyncOverlayPlayingState();
                    SchedulePendingResumeSeek();
                    LogPlaybackEvent("PLAY", false);
                    ApplySubtitleDownloadMode();
                });
            };
            _mediaPlayer.Paused += (_, __) =>
            {
                SafeUi(() =>
                {
                    SyncOverlayPlayingState();
                    LogPlaybackEvent("PAUSE", true);
                });
            };
            _mediaPlayer.Stopped += (_, __) =>
            {
                // A Stop caused by a media switch must not reset the preview, or the incoming file
                // would be torn down. The Stopped that follows an end is the end's to handle.
                if (_isSwitchingMedia || _isEndingMedia) return;

                // LibVLC raises Stopped on the thread that called Stop, inside the player's lock,
                // so the UI work is posted: reading the player there would deadlock.
                PostUi(() =>
                {
                    SyncOverlayPlayingState();
                    LogPlaybackEvent("STOP", true);

                    _lastKnownTimeMs = 0;
                    _lastKnownLengthMs = 0;
                    ClearPendingResumeSeek();

                    ReturnToCurrentPreviewState();
                    SyncOverlayPlayingState();
                });
            };

            _mediaPlayer.EndReached += (_, __) =>
            {
                // Raised here, on LibVLC's thread, because LibVLC follows EndReached with a Stopped
                // of its own from that thread, until the Stop below ends the input.
                _isEndingMedia = true;
                SafeUi(() =>
                {
                    SyncOverlayPlayingState();
                    LogPlaybackEvent("END", true);

                    // LibVLC ignores Play on an ended player until Stop. Stopped as in a switch (no
                    // STOP is logged after the END), Play starts the file again.
                    _isSwitchingMedia = true;
                    try { _mediaPlayer.Stop(); } catch { }
                    _isSwitchingMedia = false;
                    _isEndingMedia = false;

                    _lastKnownTimeMs = 0;
                    _lastKnownLengthMs = 0;
                    ClearPendingResumeSeek();

                    ReturnToCurrentPreviewState();
                    SyncOverlayPlayingState();

                    // The next episode is chosen only after the preview state has been reset, and
                    // only when auto-play is enabled.
                    if (AppSettingsStore.Current.AutoPlayNextEpisode)
                        PlayNextEpisodeIfAvailable();
                });
            };
        }

        /// <summary>
        /// The Settings download mode, applied once per file when it starts playing, after the
        /// automatic fullscreen switch: Automatic runs the bottom bar's subtitle search and attach
        /// and shows its status, Ask runs it when the user says yes, Off does nothing.
        /// </summary>
        private async void ApplySubtitleDownloadMode()
        {
            if (_mediaPlayer is null || string.Equals(_subtitleDownloadModeAppliedPath, _currentVideoPath, StringComparison.OrdinalIgnoreCase)) return;
            _subtitleDownloadModeAppliedPath = _currentVideoPath;
            var mode = AppSettingsStore.Current.SubtitleDownloadMode;
            if (mode == "Off" || mode == "Ask" && MessageBox.Show(_fsForm ?? this, UiText.T("Download subtitles for this video?"), UiText.T("Subtitles"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            ShowFsStatus(SubtitleQuickDownload.SearchingStatusText());
            ShowFsStatus(SubtitleQuickDownload.StatusText(await SubtitleQuickDownload.FindPreferredAndAttachAsync(_mediaPlayer)));
        }

        private void PlayNextEpisodeIfAvailable()
        {
            var ctx = _currentEpisodeContext;
            // Films have no next episode.
            if (ctx == null || string.Equals(ctx.MediaType, "movie", StringComparison.OrdinalIgnoreCase)) return;

            // The next episode is the lowest season and episode strictly after the current one,
            // within the same series among the known contexts.
            var next = _contextByPath.Values
                .Where(x => string.Equals(x.SeriesId, ctx.SeriesId, StringComparison.OrdinalIgnoreCase))
                .Where(x => x.SeasonNumber > ctx.SeasonNumber || (x.SeasonNumber == ctx.SeasonNumber && x.EpisodeNumber > ctx.EpisodeNumber))
                .OrderBy(x => x.SeasonNumber)
                .ThenBy(x => x.EpisodeNumber)
                .FirstOrDefault();

            // If no known context follows, the names of the videos in the same folder are parsed
            // as a fallback. Files that fail to parse are skipped.
            if (next == null && !string.IsNullOrWhiteSpace(ctx.FilePath))
            {
                string? dir = Path.GetDirectoryName(ctx.FilePath);
                if (dir != null && Directory.Exists(dir))
                {
                    var parsed = Directory.EnumerateFiles(dir).Where(LibraryScanner.IsVideoFile)
                        .Select(path => new { FilePath = path, Ep = EpisodeFilenameParser.TryParse(Path.GetFileNameWithoutExtension(path)) })
                        .Where(x => x.Ep.Ok && (x.Ep.Season > ctx.SeasonNumber || (x.Ep.Season == ctx.SeasonNumber && x.Ep.Episode > ctx.EpisodeNumber)))
                        .OrderBy(x => x.Ep.Season)
                        .ThenBy(x => x.Ep.Episode)
                        .FirstOrDefault();

                    if (!string.IsNullOrWhiteSpace(parsed?.FilePath))
                    {
                        next = new Models.EpisodeContext
                        {
                            FilePath = parsed!.FilePath,
                            SeriesId = ctx.SeriesId,
                            SeasonNumber = parsed.Ep.Season,
                            EpisodeNumber = parsed.Ep.Episode
                        };
                    }
                }
            }

            // Nothing plays unless the chosen file actually exists.
            if (next == null || string.IsNullOrWhiteSpace(next.FilePath) || !File.Exists(next.FilePath)) return;

            _currentEpisodeContext = next;
            // The next episode also becomes the pending preview, so Play can restart it after a
            // stop.
            _pendingEpisodePreviewContext = next;
            _pendingEpisodePreviewPath = next.FilePath;
            SwitchMediaSafely(next.FilePath);
            if (_mediaPlayer?.Play() == true)
                EnterPlayingState();
        }

    }
}
