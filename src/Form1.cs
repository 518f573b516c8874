/*
 * Drives the embedded player area of the main form. It resolves a local image file for an episode
 * or movie preview by going through in-memory caches, metadata lookups, the stored still or
 * backdrop path and a download into MediaImageCache, and it switches the shared video slot between
 * the image overlay and the LibVLC video view according to _playerSurfaceMode. When the episode
 * changes, it records a STOP event for the outgoing file in watch history, swaps the LibVLC Media
 * and works out a resume position from that history. Startup library loading, restoring remembered
 * external imports and handling external launches all run under _externalImportGate, so they never
 * interleave.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using SolriRen.Configuration;
using SolriRen.Dtos;
using SolriRen.Models;
using SolriRen.Services;
using Button = System.Windows.Forms.Button;
using CheckBox = System.Windows.Forms.CheckBox;
using ComboBox = System.Windows.Forms.ComboBox;
using FlowLayoutPanel = System.Windows.Forms.FlowLayoutPanel;
using ListBox = System.Windows.Forms.ListBox;
using Padding = System.Windows.Forms.Padding;
using TextBox = System.Windows.Forms.TextBox;
using TrackBar = System.Windows.Forms.TrackBar;

namespace SolriRen;

public partial class Form1 : Form
{
    /// <summary>
    /// Movies and TV episodes follow separate paths. Any media type other than "movie" is treated
    /// as "tv", and the cache key combines type, series id, season and episode, for example
    /// "tv:1399:1:2". Every failure, including cancellation, ends in null rather than an exception.
    /// </summary>
    private async Task<string?> ResolveEpisodePreviewImageLocalPathSafe(
        EpisodeContext? ctx,
        CancellationToken ct = default)
    {
        try
        {
            if (ctx is null)
                return null;

            // Normalising to exactly "movie" or "tv" keeps cache keys stable whatever casing or
            // value the context carries.
            var mediaType = string.Equals(ctx.MediaType, "movie", StringComparison.OrdinalIgnoreCase)
                ? "movie"
                : "tv";

            var cacheKey = $"{mediaType}:{ctx.SeriesId}:{ctx.SeasonNumber}:{ctx.EpisodeNumber}";

            if (mediaType == "movie")
            {
                // A movie has no series-level fallback, so a usable cache hit is only returned
                // while the file still exists on disk.
                if (_episodeStillLocalCache.TryGetValue(cacheKey, out var cachedMovieStill) &&
                    MediaImageCache.IsValidCachedFile(cachedMovieStill ?? ""))
                {
                    return !string.IsNullOrWhiteSpace(cachedMovieStill) && File.Exists(cachedMovieStill)
                        ? cachedMovieStill
                        : null;
                }

                // Movies use the backdrop as their preview. The metadata service is only asked
                // when the context carries no path and SeriesId parses to a positive id.
                string? movieBackdropPath = ctx.StillPath;

                if (string.IsNullOrWhiteSpace(movieBackdropPath) &&
                    _movieMetadataService is not null &&
                    int.TryParse(ctx.SeriesId, out var movieTmdbId) &&
                    movieTmdbId > 0)
                {
                    try
                    {
                        var movie = await _movieMetadataService
                            .LoadMovieAsync(movieTmdbId, ct);

                        movieBackdropPath = movie?.BackdropPath;
                        // The fetched path is written back onto the shared context, so later calls
                        // with the same context skip the metadata request. If the lookup throws,
                        // the path stays empty and the download step below yields null.
                        ctx.StillPath = movieBackdropPath;
                    }
                    catch
                    {
                    }
                }

                var movieLocalPath = await ResolvePreviewImageLocalPathSafe(
                    movieBackdropPath,
                    ct);

                // A miss is stored as null under the movie key, so the next call consults the
                // cache entry before repeating the metadata and download work.
                _episodeStillLocalCache[cacheKey] =
                    !string.IsNullOrWhiteSpace(movieLocalPath) && File.Exists(movieLocalPath)
                        ? movieLocalPath
                        : null;

                return _episodeStillLocalCache[cacheKey];
            }

            if (_episodeStillLocalCache.TryGetValue(cacheKey, out var cachedStill) &&
                MediaImageCache.IsValidCachedFile(cachedStill ?? ""))
            {
                // The cached still was accepted but the file has since disappeared, so the series
                // backdrop is used instead of repeating the episode lookup.
                return !string.IsNullOrWhiteSpace(cachedStill) && File.Exists(cachedStill)
                    ? cachedStill
                    : await ResolveSeriesBackdropLocalPathSafe(ctx.SeriesId, "tv", ct);
            }

            string? stillPath = ctx.StillPath;
            // The season and episode numbers default to 0 when they are missing, and the lookup
            // runs only for a numeric, positive series id.
            if (string.IsNullOrWhiteSpace(stillPath) &&
                _metadataService is not null &&
                int.TryParse(ctx.SeriesId, out var tmdbId) &&
                tmdbId > 0)
            {
                try
                {
                    var still = await _metadataService
                        .LoadEpisodeStillAsync(tmdbId, ctx.SeasonNumber ?? 0, ctx.EpisodeNumber ?? 0, ct);

                    stillPath = still?.StillPath;
                    // As in the movie branch, the context keeps the fetched still path so it is
                    // reused by later calls.
                    ctx.StillPath = stillPath;
                }
                catch
                {
                }
            }

            var stillLocalPath = await ResolveStillLocalPathSafe(stillPath, ct);

            if (!string.IsNullOrWhiteSpace(stillLocalPath) && File.Exists(stillLocalPath))
            {
                // Only a still that really exists on disk is cached under the episode key.
                _episodeStillLocalCache[cacheKey] = stillLocalPath;
                return stillLocalPath;
            }

            // The episode miss is recorded as null. The series backdrop returned below is cached
            // by ResolveSeriesBackdropLocalPathSafe under its own key, never under the episode
            // key.
            _episodeStillLocalCache[cacheKey] = null;

            var seriesBackdropFallback =
                await ResolveSeriesBackdropLocalPathSafe(ctx.SeriesId, "tv", ct);

            if (!string.IsNullOrWhiteSpace(seriesBackdropFallback) && File.Exists(seriesBackdropFallback))
                return seriesBackdropFallback;

            return null;
        }
        catch
        {
            return null;
        }
    }


    /// <summary>
    /// Returns a local backdrop file for a series or movie id, cached under a key such as "tv:1399"
    /// or "movie:603". Non-numeric ids, a missing metadata service and an empty remote path are all
    /// cached as null. An exception is returned as null without being cached, so a later call tries
    /// again.
    /// </summary>
    private async Task<string?> ResolveSeriesBackdropLocalPathSafe(
    string? seriesId,
    string mediaType = "tv",
    CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(seriesId))
                return null;

            mediaType = string.Equals(mediaType, "movie", StringComparison.OrdinalIgnoreCase)
                ? "movie"
                : "tv";

            var cacheKey = mediaType + ":" + seriesId;

            if (_seriesBackdropLocalCache.TryGetValue(cacheKey, out var cached) &&
                MediaImageCache.IsValidCachedFile(cached ?? ""))
                return cached;

            // Ids that do not parse, or that are zero or negative, are negative-cached because no
            // lookup could ever succeed for them.
            if (!int.TryParse(seriesId, out var tmdbId) || tmdbId <= 0)
            {
                _seriesBackdropLocalCache[cacheKey] = null;
                return null;
            }

            string? remote = null;

            if (mediaType == "movie")
            {
                if (_movieMetadataService is null)
                {
                    _seriesBackdropLocalCache[cacheKey] = null;
                    return null;
                }

                var movie = await _movieMetadataService
                    .LoadMovieAsync(tmdbId, ct);

                remote = movie?.BackdropPath;
            }
            else
            {
                if (_metadataService is null)
                {
                    _seriesBackdropLocalCache[cacheKey] = null;
                    return null;
                }

                var series = await _metadataService
                    .LoadSeriesAsync(tmdbId, ct);

                remote = series?.BackdropPath;
            }

            if (string.IsNullOrWhiteSpace(remote))
            {
                _seriesBackdropLocalCache[cacheKey] = null;
                return null;
            }

            // Whatever the download step returns, including null, is cached as is.
            var localPath = await ResolvePreviewImageLocalPathSafe(remote, ct);

            _seriesBackdropLocalCache[cacheKey] = localPath;
            return localPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A path that already names an existing file is returned unchanged. Any other path is treated
    /// as relative to the configured backend and downloaded at interactive priority. A blank path,
    /// a missing base URL, a blank result or any exception all give null.
    /// </summary>
    private async Task<string?> ResolveStillLocalPathSafe(string? stillPath, CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(stillPath))
                return null;

            if (File.Exists(stillPath))
                return stillPath;

            var baseUrl = GetConfiguredBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
                return null;

            var localPath = await MediaImageCache.EnsureDownloadedAsync(
                stillPath,
                baseUrl,
                ct,
                ImagePriority.Interactive);

            if (string.IsNullOrWhiteSpace(localPath))
                return null;

            return localPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Follows the same steps as ResolveStillLocalPathSafe and is used for backdrops rather than
    /// episode stills.
    /// </summary>
    private async Task<string?> ResolvePreviewImageLocalPathSafe(string? imagePath, CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(imagePath))
                return null;

            if (File.Exists(imagePath))
                return imagePath;

            var baseUrl = GetConfiguredBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
                return null;

            var localPath = await MediaImageCache.EnsureDownloadedAsync(
                imagePath,
                baseUrl,
                ct,
                ImagePriority.Interactive);

            if (string.IsNullOrWhiteSpace(localPath))
                return null;

            return localPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gives null when backend options are absent or the base URL is blank, which makes both
    /// download helpers give up without a network call.
    /// </summary>
    private string? GetConfiguredBaseUrl()
    {
        try
        {
            if (_backendOptions is not null && !string.IsNullOrWhiteSpace(_backendOptions.BaseUrl))
                return _backendOptions.BaseUrl;
        }
        catch
        {
        }

        return null;
    }

    private void ApplyPlayerSurfaceState()
    {
        // The method can be reached from background continuations, so it re-posts itself to the UI
        // thread and returns before touching any controls.
        if (InvokeRequired) { BeginInvoke(ApplyPlayerSurfaceState); return; }
        var playing = _playerSurfaceMode == PlayerSurfaceMode.Playing;

        // Reattaching the video view first ensures both branches below work on a view that is
        // parented and bound to the current player.
        EnsureEmbeddedVideoViewAttached();
        if (playing)
        {
            // While playing, the preview image is cleared and every overlay button is disabled,
            // because the video view covers the slot.
            SetOverlayPreviewImageFromPath(null);
            _playerOverlayHost.IsPlaying = false;
            _playerOverlayHost.PlaybackActive = false;
            _playerOverlayHost.FullscreenEnabled = false;
            _playerOverlayHost.PlayEnabled = false;
            _playerOverlayHost.Visible = MiniPlayerOverlayPolicy.ShowEmbeddedPreviewPanel(playingMode: true);
            videoViewPlayer.Visible = true;
            videoViewPlayer.BringToFront();
            // After VideoView — otherwise the overlay stays under the video (both share one slot).
            SyncMiniPlayerPlaybackOverlay();
        }
        else
        {
            _miniPlaybackOverlay?.HideOverlay();
            videoViewPlayer.Visible = false;
            // Play is offered only when a pending episode context exists and its file is present.
            // This matches the checks PlayPendingPreviewOrResume makes before it calls Play().
            var canPlay =
                _pendingEpisodePreviewContext is not null &&
                !string.IsNullOrWhiteSpace(_pendingEpisodePreviewPath) &&
                File.Exists(_pendingEpisodePreviewPath);

            _playerOverlayHost.IsPlaying = false;
            _playerOverlayHost.PlaybackActive = false;
            _playerOverlayHost.PlayEnabled = canPlay;
            _playerOverlayHost.FullscreenEnabled = false;
            _playerOverlayHost.Visible = MiniPlayerOverlayPolicy.ShowEmbeddedPreviewPanel(playingMode: false);
            // The overlay goes in front of the hidden video view, and the currently selected
            // preview image is shown on it.
            _playerOverlayHost.BringToFront();
            SetOverlayPreviewImageFromPath(_selectedPreviewImageLocalPath);
        }

        if (panelControls is not null)
        {
            // MiniPlayer: hidden, not removed — otherwise these buttons are missing the next time the player opens.
            panelControls.Visible = false;
            panelControls.Enabled = false;
            panelControls.Height = 0;
        }

        LogEmbeddedSurface("surface state applied");
    }

    private void EnsureEmbeddedVideoViewAttached()
    {
        // In fullscreen the video view belongs to another host, so it is left there and not pulled
        // back into the embedded slot.
        if (_isFullscreen || _playerVideoHost is null || videoViewPlayer is null)
            return;

        if (!ReferenceEquals(videoViewPlayer.Parent, _playerVideoHost))
        {
            // The view is detached from its current parent before it is added, so it is never
            // listed in two control collections.
            videoViewPlayer.Parent?.Controls.Remove(videoViewPlayer);
            _playerVideoHost.Controls.Add(videoViewPlayer);
        }

        videoViewPlayer.Dock = DockStyle.Fill;

        if (_mediaPlayer is not null &&
            !ReferenceEquals(videoViewPlayer.MediaPlayer, _mediaPlayer))
        {
            // The player is rebound only when it differs, which avoids resetting the view's output
            // needlessly.
            videoViewPlayer.MediaPlayer = _mediaPlayer;
        }

        _playerVideoHost.Visible = true;
        // Sending the host to the back lets the overlay, when brought to front, sit above the
        // video inside the shared slot.
        _playerVideoHost.SendToBack();
    }

    /// <summary>
    /// Writes a single diagnostic line describing the parent, visibility, dock and binding of the
    /// video view. Every member is read through null-conditional access, and any exception is
    /// swallowed so logging can never break a state change.
    /// </summary>
    private void LogEmbeddedSurface(string reason)
    {
        try
        {
            var parentName = videoViewPlayer?.Parent?.Name;
            if (string.IsNullOrWhiteSpace(parentName))
                parentName = videoViewPlayer?.Parent?.GetType().Name ?? "<none>";

            PlaybackDiagnostics.Write(
                $"Player surface: reason={reason}, mode={_playerSurfaceMode}, fullscreen={_isFullscreen}, " +
                $"videoParent={parentName}, videoVisible={videoViewPlayer?.Visible}, videoDock={videoViewPlayer?.Dock}, " +
                $"mediaPlayerAttached={ReferenceEquals(videoViewPlayer?.MediaPlayer, _mediaPlayer)}, overlayVisible={_playerOverlayHost?.Visible}, " +
                $"overlayEnabled={_playerOverlayHost?.Enabled}, controlsEnabled={panelControls?.Enabled}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows the image at the given path on the overlay. A blank or missing path clears the image,
    /// and on any failure the image and the remembered path are both reset.
    /// </summary>
    private void SetOverlayPreviewImageFromPath(string? imagePath)
    {
        try
        {
            if (_playerOverlayHost is null || _playerOverlayHost.IsDisposed)
                return;

            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                _appliedOverlayPreviewImagePath = null;
                _playerOverlayHost.SetPreviewImage(null);
                return;
            }

            // The path comparison ignores case, so re-applying the same file skips a needless
            // decode and bitmap swap.
            if (string.Equals(_appliedOverlayPreviewImagePath, imagePath, StringComparison.InvariantCultureIgnoreCase))
                return;

            // The file-backed bitmap is copied into a new Bitmap and then disposed. The copy
            // handed to the overlay is therefore not tied to the file on disk.
            using var img = new System.Drawing.Bitmap(imagePath);
            var clone = new System.Drawing.Bitmap(img);

            _playerOverlayHost.SetPreviewImage(clone);
            _appliedOverlayPreviewImagePath = imagePath;
        }
        catch
        {
            try
            {
                _appliedOverlayPreviewImagePath = null;
                _playerOverlayHost?.SetPreviewImage(null);
            }
            catch
            {
            }
        }
    }

    private void ReturnToCurrentPreviewState()
    {
        try
        {
            // The preview mode is chosen by priority: a selected episode comes first, then a
            // selected series id, and otherwise the surface is empty.
            if (_selectedPreviewEpisodeContext is not null)
                _playerSurfaceMode = PlayerSurfaceMode.EpisodePreview;
            else if (!string.IsNullOrWhiteSpace(_selectedPreviewSeriesId))
                _playerSurfaceMode = PlayerSurfaceMode.SeriesPreview;
            else
                _playerSurfaceMode = PlayerSurfaceMode.Empty;

            ApplyPlayerSurfaceState();
        }
        catch
        {
        }
    }

    private void EnterPlayingState()
    {
        try
        {
            _playerSurfaceMode = PlayerSurfaceMode.Playing;
            ApplyPlayerSurfaceState();
        }
        catch
        {
        }
    }

    private void SetPreviewModeUi()
    {
        ReturnToCurrentPreviewState();
    }

    private void SetPlaybackModeUi()
    {
        EnterPlayingState();
    }

    /// <summary>
    /// Forgets the selected preview image. The surface is re-rendered only outside Playing mode,
    /// since that mode shows no preview image anyway.
    /// </summary>
    private void HideEpisodePreviewStill()
    {
        try
        {
            _selectedPreviewImageLocalPath = null;

            if (_playerSurfaceMode != PlayerSurfaceMode.Playing)
                ApplyPlayerSurfaceState();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Starts playback with whatever Media the player already holds, provided a pending context and
    /// an existing pending file are set; otherwise nothing happens.
    /// </summary>
    private void PlayPendingPreviewOrResume()
    {
        try
        {
            if (_mediaPlayer is null)
                return;

            if (_pendingEpisodePreviewContext is null ||
                string.IsNullOrWhiteSpace(_pendingEpisodePreviewPath) ||
                !File.Exists(_pendingEpisodePreviewPath))
            {
                return;
            }

            // Mapping the path to its context lets SwitchMediaSafely and PreparePendingResumeSeek
            // find episode ids for this file later.
            _currentEpisodeContext = _pendingEpisodePreviewContext;
            _contextByPath[_pendingEpisodePreviewPath] = _pendingEpisodePreviewContext;

            var played = _mediaPlayer.Play();
            PlaybackDiagnostics.Write($"Play() returned {played}. path={_pendingEpisodePreviewPath}");
            PlaybackDiagnostics.Write($"Embedded playback start. fullscreen={_isFullscreen}, path={_pendingEpisodePreviewPath}");

            // When Play() reports failure, the surface returns to the matching preview state, so
            // the overlay and play button stay usable.
            if (played)
                EnterPlayingState();
            else
                ReturnToCurrentPreviewState();

            try
            {
                SyncOverlayPlayingState();
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Write("Playback start failed. path=" + (_pendingEpisodePreviewPath ?? "<none>"), ex);
        }
    }

    /// <summary>
    /// Replaces the player's Media with the given file. Before doing so it records where the
    /// outgoing file stopped and prepares any resume seek. Missing player, missing LibVLC, or a
    /// blank or nonexistent path are ignored, and these checks run before the call is marshalled to
    /// the UI thread.
    /// </summary>
    private void SwitchMediaSafely(string filePath)
    {
        PlaybackDiagnostics.Write(
            $"Episode switch requested. path={filePath}, exists={File.Exists(filePath)}");

        if (_mediaPlayer is null)
            return;

        if (_libVLC is null)
            return;

        if (string.IsNullOrWhiteSpace(filePath))
            return;

        if (!File.Exists(filePath))
            return;

        if (InvokeRequired)
        {
            try
            {
                // The call is re-posted to the UI thread with the same path, and the current
                // invocation ends here.
                BeginInvoke(new Action<string>(SwitchMediaSafely), filePath);
            }
            catch
            {
            }
            return;
        }

        var oldPath = _currentVideoPath;
        var oldMedia = _currentMedia;

        // _isSwitchingMedia stays set for the whole switch and is cleared in finally, even when
        // the switch fails.
        _isSwitchingMedia = true;

        try
        {
            if (!string.IsNullOrWhiteSpace(oldPath) && File.Exists(oldPath))
            {
                long outMs = 0;
                long lenMs = 0;

                // Cached last-known values are preferred over querying the player. Any read
                // failure counts as 0.
                try { outMs = _lastKnownTimeMs > 0 ? _lastKnownTimeMs : _mediaPlayer.Time; } catch { outMs = 0; }
                try { lenMs = _lastKnownLengthMs > 0 ? _lastKnownLengthMs : _mediaPlayer.Length; } catch { lenMs = 0; }

                if (outMs < 0) outMs = 0;
                if (lenMs < 0) lenMs = 0;
                // The position is clamped into the range 0 to length. For example, a reported
                // 3,700,000 ms against a length of 3,600,000 ms is stored as 3,600,000 ms.
                if (lenMs > 0 && outMs > lenMs) outMs = lenMs;

                _contextByPath.TryGetValue(oldPath, out var oldCtx);

                try
                {
                    // The STOP event carries episode metadata when a context was recorded for the
                    // old path; otherwise those fields are null. Failures here are ignored so the
                    // switch still goes ahead.
                    WatchHistoryDb.InsertEvent(
                        oldPath,
                        eventType: "STOP",
                        positionMs: outMs,
                        durationMs: lenMs > 0 ? lenMs : null,
                        episodeId: oldCtx?.EpisodeId,
                        seriesId: oldCtx?.SeriesId,
                        seasonNumber: oldCtx?.SeasonNumber,
                        episodeNumber: oldCtx?.EpisodeNumber);
                }
                catch { }

                if (lenMs > 0)
                {
                    try { WatchHistoryDb.UpsertDurationSmart(oldPath, lenMs); } catch { }
                }

                try { RefreshWatchUiForFile(oldPath); } catch { }
            }

            // The old Media is stopped and detached before the new one is assigned. The old object
            // itself is disposed only in finally, once the player no longer references it.
            try { _mediaPlayer.Stop(); }
            catch (Exception ex) { PlaybackDiagnostics.Write("Stop before episode switch failed.", ex); }

            try { _mediaPlayer.Media = null; }
            catch (Exception ex) { PlaybackDiagnostics.Write("Clearing media before episode switch failed.", ex); }

            // Resetting the cached time and length prevents values from the previous file from
            // leaking into the next STOP event.
            _lastKnownTimeMs = 0;
            _lastKnownLengthMs = 0;

            _currentVideoPath = filePath;
            _lastSelectedPath = filePath;

            // The resume seek is computed with the new path before the new Media is assigned, and
            // the path is stored with it so the seek belongs to this file only.
            PreparePendingResumeSeek(filePath);

            _currentMedia = new LibVLCSharp.Shared.Media(
                _libVLC!,
                filePath,
                LibVLCSharp.Shared.FromType.FromPath);

            _mediaPlayer.Media = _currentMedia;

            PlaybackDiagnostics.Write(
                "Switched media created and assigned successfully. path=" + filePath);

            try { RefreshWatchUiForFile(filePath); } catch { }
            try { UpdateBottomBarContextFromPath(filePath); } catch { }
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Write("Episode switch failed. path=" + filePath, ex);
        }
        finally
        {
            if (oldMedia is not null)
            {
                try { oldMedia.Dispose(); } catch { }
            }

            _isSwitchingMedia = false;
        }
    }

    /// <summary>
    /// Sets _pendingResumeSeekMs and _pendingResumeSeekPath, or leaves both null. Both are cleared
    /// first, so an early return or an exception never leaves a seek from an earlier file behind.
    /// </summary>
    private void PreparePendingResumeSeek(string? filePath)
    {
        _pendingResumeSeekMs = null;
        _pendingResumeSeekPath = null;

        try
        {
            if (!AppSettingsStore.Current.ResumePlayback)
                return;

            if (string.IsNullOrWhiteSpace(filePath))
                return;

            if (!File.Exists(filePath))
                return;

            // The current episode context is used first, and the per-path context only when there
            // is none.
            var ctx = _currentEpisodeContext;
            if (ctx is null)
                _contextByPath.TryGetValue(filePath, out ctx);

            long pos = 0;
            long len = 0;

            // Lookups by episode id come first. Path-based lookups below fill in any position or
            // duration that is still zero.
            if (ctx is not null && !string.IsNullOrWhiteSpace(ctx.EpisodeId))
            {
                try { pos = WatchHistoryDb.GetMaxPositionMsByEpisodeId(ctx.EpisodeId); }
                catch { pos = 0; }

                try { len = WatchHistoryDb.GetMaxDurationMsByEpisodeId(ctx.EpisodeId); }
                catch { len = 0; }
            }

            if (pos <= 0)
            {
                try { pos = WatchHistoryDb.GetMaxPositionMsSmart(filePath); }
                catch { pos = 0; }
            }

            if (len <= 0)
            {
                try { len = WatchHistoryDb.GetMaxDurationMsSmart(filePath); }
                catch { len = 0; }
            }

            if (pos <= 0)
                return;

            // Positions under one second are not worth resuming.
            if (pos < 1000)
                return;

            if (len > 0)
            {
                // A position at or past the watched threshold counts as finished. With a length of
                // 2,400,000 ms and a 90 percent threshold, the cutoff is 2,160,000 ms: 2,200,000
                // ms gives no seek, while 600,000 ms resumes at 600,000 ms.
                if (pos >= (long)(len * (AppSettingsStore.Current.WatchedThresholdPercent / 100d)))
                    return;

                if (pos > len)
                    pos = len;
            }

            _pendingResumeSeekMs = pos;
            _pendingResumeSeekPath = filePath;
        }
        catch
        {
            _pendingResumeSeekMs = null;
            _pendingResumeSeekPath = null;
        }
    }

    private void BindEpisodePreviewHandlers()
    {
    }

    /// <summary>
    /// Holding _externalImportGate for the whole startup load makes an external launch wait until
    /// the library and the remembered imports are in place.
    /// </summary>
    internal async Task InitializeLibrariesAsync()
    {
        await _externalImportGate.WaitAsync();
        try
        {
            var folder = AppSettingsStore.Current.LibraryFolder;
            StartupDiagnostics.Write(
                $"Library startup: folder={folder}, scan={AppSettingsStore.Current.ScanLibraryOnStartup}");
            if (Directory.Exists(folder))
            {
                _lastSelectedPath = folder;
                _activeLifecycleRoot = folder;
                // The saved lifecycle state is read on a worker thread so the UI thread is not
                // blocked by disk access.
                var saved = await Task.Run(() => new LibraryLifecycleStore().Read(folder));
                // Show only validated cached titles first: still renders as Ready, avoids blocking on full folder scan.
                if (saved.Count > 0)
                {
                    // Layout is suspended while many cards are published and resumed in finally,
                    // so one relayout happens even if publishing throws.
                    cardContainer.SuspendLayout();
                    try
                    {
                        foreach (var item in saved.Where(x => x.State == LibraryProcessingState.Ready))
                            PublishReadyTitle(item.Structure, item.Metadata, item.Poster);
                    }
                    finally
                    {
                        cardContainer.ResumeLayout(true);
                    }

                    RefreshLifecycleStatus();
                    StartupDiagnostics.Write($"Library startup: restored {saved.Count} saved titles.");
                    // A rescan happens only when some saved title's structure fingerprint no
                    // longer matches and ScanLibraryOnStartup is enabled. Saved entries that are
                    // not Ready are still included in this fingerprint check.
                    var structureChanged = await Task.Run(() =>
                        saved.Any(item => item.Fingerprint != LibraryLifecycleStore.Fingerprint(item.Structure)));
                    _libraryFolderScannedAtStart = structureChanged && AppSettingsStore.Current.ScanLibraryOnStartup;
                    if (_libraryFolderScannedAtStart)
                        await SyncLibraryFromFolder(folder, showProgress: false);
                }
                else
                {
                    StartupDiagnostics.Write("Library startup: no saved library; starting initial import.");
                    // With no saved state, a full load runs whether or not ScanLibraryOnStartup is
                    // set.
                    _libraryFolderScannedAtStart = true;
                    await LoadLibraryFromFolder(folder);
                }
            }

            // Remembered external imports are restored even when the library folder does not
            // exist.
            await RestoreExternalImportsCoreAsync();
        }
        finally
        {
            _externalImportGate.Release();
        }
    }

    /// <summary>
    /// Activate requests, and requests with no supported and existing video paths, only bring the
    /// app forward and never take the gate. Other requests are described, remembered, synced per
    /// root folder and then activated. Play mode then plays the first accepted path. If no path can
    /// be described, the method returns without activating.
    /// </summary>
    internal async Task HandleExternalLaunchAsync(ExternalLaunchRequest request)
    {
        if (request.Mode == ExternalLaunchMode.Activate)
        {
            ActivateFromExternalLaunch();
            return;
        }

        // Paths are filtered to supported videos that exist and are deduplicated ignoring case, so
        // paths[0] is the first accepted path in request order.
        var paths = request.Paths
            .Where(ExternalMediaDiscovery.IsSupportedVideo)
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (paths.Length == 0)
        {
            ActivateFromExternalLaunch();
            return;
        }

        await _externalImportGate.WaitAsync();
        try
        {
            var registrations = paths
                .Select(ExternalMediaDiscovery.Describe)
                .Where(item => item is not null)
                .Cast<ExternalImportRegistration>()
                .ToList();
            if (registrations.Count == 0)
                return;

            // Registrations are persisted before syncing, so they are restored at the next startup
            // even if a sync fails.
            RememberExternalImports(registrations);
            foreach (var rootGroup in registrations.GroupBy(item => item.RootPath, StringComparer.OrdinalIgnoreCase))
            {
                var root = rootGroup.Key;
                if (!Directory.Exists(root))
                    continue;
                // Only items whose media type is "tv" or "movie" become forced titles, and each
                // title appears once per root.
                var tvTitles = rootGroup
                    .Where(item => string.Equals(item.MediaType, "tv", StringComparison.OrdinalIgnoreCase))
                    .Select(item => item.ParsedTitle)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var movieTitles = rootGroup
                    .Where(item => string.Equals(item.MediaType, "movie", StringComparison.OrdinalIgnoreCase))
                    .Select(item => item.ParsedTitle)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                await SyncLibraryFromFolder(
                    root,
                    showProgress: false,
                    forcedTvTitles: tvTitles,
                    forcedMovieTitles: movieTitles);
            }

            ActivateFromExternalLaunch();
            if (request.Mode == ExternalLaunchMode.Play)
                PlayImportedPath(paths[0]);
        }
        finally
        {
            _externalImportGate.Release();
        }
    }

    /// <summary>
    /// Takes no gate itself. In this file it is called only from InitializeLibrariesAsync, which
    /// already holds _externalImportGate.
    /// </summary>
    private async Task RestoreExternalImportsCoreAsync()
    {
        // Null entries, and entries missing a root or title, are dropped before grouping so a
        // damaged settings list cannot break startup.
        var imports = (AppSettingsStore.Current.ExternalImports ?? new List<ExternalImportRegistration>())
            .Where(item => item is not null
                           && !string.IsNullOrWhiteSpace(item.RootPath)
                           && !string.IsNullOrWhiteSpace(item.ParsedTitle))
            .ToArray();
        foreach (var rootGroup in imports.GroupBy(item => item.RootPath, StringComparer.OrdinalIgnoreCase))
        {
            var root = rootGroup.Key;
            // A root folder that no longer exists is skipped but stays in settings.
            if (!Directory.Exists(root))
                continue;
            var tvTitles = rootGroup
                .Where(item => string.Equals(item.MediaType, "tv", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.ParsedTitle)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var movieTitles = rootGroup
                .Where(item => string.Equals(item.MediaType, "movie", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.ParsedTitle)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            await SyncLibraryFromFolder(
                root,
                showProgress: false,
                forcedTvTitles: tvTitles,
                forcedMovieTitles: movieTitles);
        }
    }

    /// <summary>
    /// Merges registrations into the stored list, using root, media type and title as a
    /// case-insensitive key. A match only has its SeedPath updated. Duplicates within one batch
    /// collapse into the first entry added, and settings are saved once at the end.
    /// </summary>
    private static void RememberExternalImports(IEnumerable<ExternalImportRegistration> registrations)
    {
        var settings = AppSettingsStore.Current;
        settings.ExternalImports ??= new List<ExternalImportRegistration>();
        foreach (var registration in registrations)
        {
            var existing = settings.ExternalImports.FirstOrDefault(item =>
                string.Equals(item.RootPath, registration.RootPath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.MediaType, registration.MediaType, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.ParsedTitle, registration.ParsedTitle, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                settings.ExternalImports.Add(registration);
            }
            else
            {
                existing.SeedPath = registration.SeedPath;
            }
        }
        AppSettingsStore.Save();
    }
}
