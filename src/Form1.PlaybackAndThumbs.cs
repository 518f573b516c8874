/*
 * Builds the embedded LibVLC player surface and swaps media when the user picks an episode or
 * movie. Selection flows from OnEpisodeSelected, which records the context, into
 * PrepareMediaPreviewSelection. That method writes a STOP watch-history event for the outgoing
 * file, replaces the Media on the shared player and queues watch-UI refreshes. A preview still or
 * backdrop is then loaded without blocking the caller. A WinForms timer mirrors the player's
 * position into the progress bar, time label and overlays, and skips ticks while _isSwitchingMedia
 * is set. Dispose detaches the VideoView before releasing the media, player and LibVLC in that
 * order.
 */
using LibVLCSharp.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolriRen.Configuration;
using SolriRen.Models;
using SolriRen.Services;

namespace SolriRen
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Episode contexts keyed by file path, ignoring case. OnEpisodeSelected fills it, and
        /// PrepareMediaPreviewSelection reads it to tag the outgoing file's STOP event with series
        /// and episode details.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Models.EpisodeContext> _contextByPath =
            new(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Keys are compared with PathKey.Comparer, not the culture-insensitive ignore-case
        /// comparer that _contextByPath uses.
        /// </summary>
        private readonly Dictionary<string, TitleCard> _titleCardByEpisodePath = new Dictionary<string, TitleCard>(PathKey.Comparer);

        /// <summary>
        /// Receives durations learned from the player when switching away from a file, tagged with
        /// the source "player".
        /// </summary>
        private readonly DurationProbeService _durationProbe = new DurationProbeService();
        /// <summary>
        /// Series backdrop paths ignore case in their keys, while the episode still cache below
        /// compares keys ordinally, so keys differing only in case are distinct there.
        /// </summary>
        private readonly Dictionary<string, string> _seriesBackdropLocalCache = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        private readonly Dictionary<string, string> _episodeStillLocalCache = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Initial and maximum count of one, so at most one holder can be inside the gate at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _externalImportGate = new SemaphoreSlim(1, 1);

        private int _lastEnabledSubtitleTrack = -1;
        private long _floatingOpeningClickTick = long.MinValue;

        /// <summary>
        /// Three UI-thread timers with fixed periods: 50 ms, 3 s and 25 ms.
        /// </summary>
        private readonly System.Windows.Forms.Timer _bottomBarStateTimer = new System.Windows.Forms.Timer { Interval = 50 };
        private readonly System.Windows.Forms.Timer _hideCursorTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        private readonly System.Windows.Forms.Timer _surfaceRevealTimer = new System.Windows.Forms.Timer { Interval = 25 };
        /// <summary>
        /// Size.Empty and NaN start these as "nothing committed yet"; because NaN compares unequal
        /// to every float, the first scale comparison can never match.
        /// </summary>
        private System.Drawing.Size _lastCommittedLayoutClientSize = System.Drawing.Size.Empty;
        private System.Drawing.Size _normalLayoutReferenceClientSize = System.Drawing.Size.Empty;
        private float _lastCommittedTitleCardScale = float.NaN;

        private readonly Dictionary<LibraryCategory, Button> _categoryButtons =
            new Dictionary<LibraryCategory, Button>();

        private string _unidentifiedRowsSignature = "";

        private bool _isFirstRun = true;
        private bool _abcSortedAsc = true;
        private bool _latestNewestFirst = true;
        private string _titleSearchQuery = "";

        private readonly HashSet<string> _publishedTitleKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _enrichmentStarted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _activeLifecycleRoot = "";
        /// <summary>
        /// Computed when the form's fields initialize, so no automatic retry falls due in the first
        /// 15 seconds.
        /// </summary>
        private DateTime _nextAutomaticRetry = DateTime.UtcNow.AddSeconds(15);
        private readonly Dictionary<string, int> _automaticRetryCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly LocalizedOverviewClient _localizedOverviews = new LocalizedOverviewClient();
        private DateTime _lastLoggedEventTimeUtc = DateTime.MinValue;
        /// <summary>
        /// Restarting this 400 ms timer on each request collapses a burst of requests into one
        /// tick.
        /// </summary>
        private readonly System.Windows.Forms.Timer _subtitleRecreateDebounce = new() { Interval = 400 };
        private Rectangle _normalWindowRestoreBounds = Rectangle.Empty;

        /// <summary>
        /// Construction order matters: settings and the VLC/database layer first, then the metadata
        /// clients, then UI building, and playback settings last, once the player and controls
        /// exist.
        /// </summary>
        public Form1()
        {
            // Load runs here only when the settings file does not exist yet.
            if (!System.IO.File.Exists(AppSettingsStore.SettingsPath))
            {
                AppSettingsStore.Load();
            }

            InitVlc();
            InitDatabase();

            // Both metadata services share the one MetadataApiClient built from the backend
            // options.
            _backendOptions = new BackendOptions();
            _metadataApiClient = new MetadataApiClient(_backendOptions);
            _metadataService = new SeriesMetadataService(_metadataApiClient);
            _movieMetadataService = new MovieMetadataService(_metadataApiClient);

            EnsureTmdbCacheDbOnce();
            InitFormBasics();
            BuildMenuPanel();
            InitializeLibraryStatus();
            WireEntitlementEvents();
            BuildMainPanels();
            BuildPlayerUi();
            BuildCardContainer();
            WireFormEvents();
            StartPlaybackTimer();
            ResizeAllPanels();

            // Each overlay step has its own try, so a failure in one neither skips the next nor
            // aborts construction.
            try { InstallMinimalPlayerOverlay(); } catch { }
            try { WirePlayerEventsForFullscreen(); } catch { }
            try { ApplyPlayerSurfaceState(); } catch { }

            // ApplyPlaybackSettings returns early without a media player, so it must run after
            // InitVlc.
            ApplyPlaybackSettings();
            ApplyEntitlements();
        }

        /// <summary>
        /// Picks the startup volume. With RememberLastVolume on and LastVolume 35, the player gets
        /// 35; otherwise DefaultVolume is used. A player that rejects the value is logged, not
        /// thrown.
        /// </summary>
        private void ApplyPlaybackSettings()
        {
            if (_mediaPlayer == null)
                return;

            int volume = AppSettingsStore.Current.RememberLastVolume
                ? AppSettingsStore.Current.LastVolume
                : AppSettingsStore.Current.DefaultVolume;

            try
            {
                _mediaPlayer.Volume = volume;
            }
            catch (Exception ex)
            {
                PlaybackDiagnostics.Write("Could not apply volume setting.", ex);
            }
        }

        /// <summary>
        /// Does nothing if the configured folder is missing; otherwise it records the folder as the
        /// last selected path before loading the library from it.
        /// </summary>
        private void ScanConfiguredLibrary()
        {
            string folder = AppSettingsStore.Current.LibraryFolder;
            if (!System.IO.Directory.Exists(folder))
                return;

            _lastSelectedPath = folder;
            LoadLibraryFromFolder(folder);
        }

        protected override void Dispose(bool disposing)
        {
            // Once only: a form can be disposed twice (Mono's Application.Exit closes, which
            // disposes, and disposes again), and LibVLC released twice crashes in native code.
            if (disposing && !IsDisposed)
            {
                try
                {
                    _libraryStatusTimer?.Stop();
                    _libraryStatusTimer?.Dispose();
                }
                catch { }

                // Cancelling these sources lets pending thumbnail and artwork loads stop before
                // the controls they target are torn down.
                try { _thumbLoadCts?.Cancel(); } catch { }
                try { _previewArtworkCts?.Cancel(); } catch { }
                try { playbackTimer?.Stop(); } catch { }

                try
                {
                    _surfaceRevealTimer.Stop();
                    _surfaceRevealTimer.Dispose();
                }
                catch { }

                try
                {
                    _miniPlaybackOverlay?.HideOverlay();
                    _miniPlaybackOverlay?.Dispose();
                }
                catch { }

                try
                {
                    _subtitleRecreateDebounce.Stop();
                    _subtitleRecreateDebounce.Dispose();
                }
                catch { }

                // Detaches the VideoView first, then releases media, player and LibVLC. The media
                // was created from the LibVLC instance, so it goes before it. Each step has its
                // own try so one failure does not skip the rest.
                try { videoViewPlayer.MediaPlayer = null; } catch { }
                try { _currentMedia?.Dispose(); } catch { }
                try { _mediaPlayer?.Dispose(); } catch { }
                try { _libVLC?.Dispose(); } catch { }
                try { UnwireEntitlementEvents(); } catch { }
            }

            base.Dispose(disposing);
        }

        // =====================================================================
        // BUILD PLAYER / UI
        // =====================================================================
        private void BuildPlayerUi()
        {
            // Builds the main panels if the host panel is missing, and gives up if there is still
            // no panel afterwards.
            if (playerPanel == null)
            {
                BuildMainPanels();
            }

            if (playerPanel == null)
            {
                return;
            }

            // Black backdrop sent to the back; the VideoView is placed inside it and the overlay
            // host sits in front.
            if (_playerVideoHost == null || _playerVideoHost.IsDisposed)
            {
                _playerVideoHost = new System.Windows.Forms.Panel
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    BackColor = System.Drawing.Color.Black
                };
                playerPanel.Controls.Add(_playerVideoHost);
                _playerVideoHost.SendToBack();
            }

            if (videoViewPlayer == null || videoViewPlayer.IsDisposed)
            {
                // Starts hidden; it is attached to the media player only if one exists at this
                // point.
                videoViewPlayer = new LibVLCSharp.WinForms.VideoView
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    BackColor = System.Drawing.Color.Black,
                    Visible = false
                };

                if (_mediaPlayer != null)
                {
                    videoViewPlayer.MediaPlayer = _mediaPlayer;
                }

                _playerVideoHost.Controls.Add(videoViewPlayer);
                videoViewPlayer.SendToBack();
                PlaybackDiagnostics.Write($"VideoView initialized. mediaPlayerAttached={videoViewPlayer.MediaPlayer is not null}");
            }

            // The overlay host is brought to the front so it paints above the video host.
            if (_playerOverlayHost == null || _playerOverlayHost.IsDisposed)
            {
                _playerOverlayHost = new PreviewOverlayHostPanel
                {
                    Dock = DockStyle.Fill
                };
                playerPanel.Controls.Add(_playerOverlayHost);
                _playerOverlayHost.BringToFront();
            }

            // The bottom control strip is created hidden and disabled, and the block below forces
            // it hidden, disabled and zero-height on every call, so it never takes layout space.
            if (panelControls == null || panelControls.IsDisposed)
            {
                panelControls = new System.Windows.Forms.Panel
                {
                    Dock = System.Windows.Forms.DockStyle.Bottom,
                    Height = 48,
                    BackColor = System.Drawing.Color.FromArgb(18, 18, 18),
                    Visible = false,
                    Enabled = false
                };
                playerPanel.Controls.Add(panelControls);

                panelControls.SendToBack();
            }

            try
            {
                panelControls.Visible = false;
                panelControls.Enabled = false;
                panelControls.Height = 0;
            }
            catch { }

            try { _playerOverlayHost?.BringToFront(); } catch { }

            // Buttons are laid out left to right from the previous control's Right: Play 10–54,
            // Pause 60–104, Stop 110–154, FullScreen 164–208, progress bar 218–438, and the label
            // starts at 448.
            if (btnPlay == null)
            {
                btnPlay = new System.Windows.Forms.Button
                {
                    Text = "▶",
                    Width = 44,
                    Height = 34,
                    Left = 10,
                    Top = 7,
                    Visible = false,
                    Enabled = false
                };

                btnPlay.Click += (_, _) =>
                {
                    try
                    {
                        PlayPendingPreviewOrResume();
                    }
                    catch
                    {
                    }
                };

                panelControls.Controls.Add(btnPlay);
            }

            if (btnPause == null)
            {
                btnPause = new System.Windows.Forms.Button
                {
                    Text = "||",
                    Width = 44,
                    Height = 34,
                    Left = btnPlay.Right + 6,
                    Top = 7,
                    Visible = false,
                    Enabled = false
                };

                btnPause.Click += (_, _) =>
                {
                    try
                    {
                        _mediaPlayer?.Pause();
                    }
                    catch
                    {
                    }
                };

                panelControls.Controls.Add(btnPause);
            }

            if (btnStop == null)
            {
                btnStop = new System.Windows.Forms.Button
                {
                    Text = "■",
                    Width = 44,
                    Height = 34,
                    Left = btnPause.Right + 6,
                    Top = 7,
                    Visible = false,
                    Enabled = false
                };

                btnStop.Click += (_, _) =>
                {
                    try
                    {
                        _mediaPlayer?.Stop();
                    }
                    catch
                    {
                    }
                };

                panelControls.Controls.Add(btnStop);
            }

            if (btnFullScreen == null)
            {
                btnFullScreen = new System.Windows.Forms.Button
                {
                    Text = "⛶",
                    Width = 44,
                    Height = 34,
                    Left = btnStop.Right + 10,
                    Top = 7,
                    Visible = false,
                    Enabled = false
                };

                // Fullscreen toggles only while the player is playing. ToggleFullScreen is found
                // by reflection, including non-public methods; if no such method exists, the click
                // does nothing.
                btnFullScreen.Click += (_, _) =>
                {
                    try
                    {
                        if (_mediaPlayer == null || !_mediaPlayer.IsPlaying)
                            return;

                        var method = this.GetType().GetMethod(
                            "ToggleFullScreen",
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.NonPublic);

                        method?.Invoke(this, null);
                    }
                    catch
                    {
                    }
                };

                panelControls.Controls.Add(btnFullScreen);
            }

            if (progressBarPlayback == null)
            {
                // A range of 0–1000 lets the timer store playback position in thousandths of the
                // media length.
                progressBarPlayback = new System.Windows.Forms.ProgressBar
                {
                    Left = btnFullScreen.Right + 10,
                    Top = 14,
                    Width = 220,
                    Height = 18,
                    Minimum = 0,
                    Maximum = 1000,
                    Visible = false,
                    Enabled = false
                };

                panelControls.Controls.Add(progressBarPlayback);
            }

            if (lblPlaybackInfo == null)
            {
                lblPlaybackInfo = new System.Windows.Forms.Label
                {
                    Text = "",
                    ForeColor = System.Drawing.Color.White,
                    AutoSize = true,
                    Left = progressBarPlayback.Right + 10,
                    Top = 16,
                    Visible = false,
                    Enabled = false
                };

                panelControls.Controls.Add(lblPlaybackInfo);
            }
            // The surface state is applied last, after every control exists.
            try
            {
                ApplyPlayerSurfaceState();
            }
            catch
            {
            }
        }

        // =====================================================================
        // TIMER
        // =====================================================================
        private void StartPlaybackTimer()
        {
            if (playbackTimer != null)
                return;

            playbackTimer = new System.Windows.Forms.Timer
            {
                Interval = RESUME_SEEK_TIMER_MS
            };

            playbackTimer.Tick += (_, _) =>
            {
                try
                {
                    // PrepareMediaPreviewSelection sets this flag while the Media is being
                    // replaced, and ticks in that window are skipped.
                    if (_isSwitchingMedia)
                        return;

                    if (_mediaPlayer == null)
                        return;

                    long length = _mediaPlayer.Length;
                    // With no known length the bar resets to 0 and the tick ends; the label,
                    // overlays and fullscreen button keep their last state.
                    if (length <= 0)
                    {
                        if (progressBarPlayback != null)
                            progressBarPlayback.Value = 0;
                        return;
                    }

                    // Position is clamped to 0..1 and scaled to the bar's range, e.g. 0.4567
                    // becomes 456.7, which rounds to 457.
                    float pos = _mediaPlayer.Position;
                    pos = Math.Clamp(pos, 0f, 1f);

                    int value = (int)Math.Round(pos * 1000.0);
                    value = Math.Clamp(value, 0, 1000);

                    if (progressBarPlayback != null)
                        progressBarPlayback.Value = value;

                    if (lblPlaybackInfo != null)
                    {
                        // Time is clamped into 0..length before formatting. For example, 3,723,000
                        // ms shows as 01:02:03.
                        var current = _mediaPlayer.Time;
                        if (current < 0) current = 0;
                        if (current > length) current = length;

                        lblPlaybackInfo.Text =
                            $"{TimeSpan.FromMilliseconds(current):hh\\:mm\\:ss} / {TimeSpan.FromMilliseconds(length):hh\\:mm\\:ss}";
                    }

                    // The overlay always receives the new position but is repainted only while
                    // visible.
                    if (_playerOverlayHost != null && !_playerOverlayHost.IsDisposed)
                    {
                        // Shared playback state for fullscreen / embedded overlays
                        _playerOverlayHost.PlaybackPosition = pos;

                        if (_playerOverlayHost.Visible)
                        {
                            _playerOverlayHost.Invalidate();
                        }
                    }

                    if (_miniPlaybackOverlay != null && !_miniPlaybackOverlay.IsDisposed && _miniPlaybackOverlay.Visible)
                    {
                        _miniPlaybackOverlay.SetPlaybackPosition(pos);
                    }

                    // The fullscreen button is enabled only while playing; an IsPlaying call that
                    // throws counts as not playing.
                    if (btnFullScreen != null)
                    {
                        bool isPlaying = false;
                        try { isPlaying = _mediaPlayer.IsPlaying; } catch { isPlaying = false; }
                        btnFullScreen.Enabled = isPlaying;
                    }
                }
                catch
                {
                    // no-op
                }
            };

            playbackTimer.Start();
        }

        // =====================================================================
        // CARD CONTAINER
        // =====================================================================
        private void BuildCardContainer()
        {
            if (cardContainer != null && !cardContainer.IsDisposed && cardContainer.Parent != null)
            {
                EnsureLibraryScrollbar();
                return;
            }
            if (cardContainer == null)
            {
                cardContainer = new TalvelioScrollPanel();
            }

            cardContainer.SuspendLayout();
            try
            {
                cardContainer.BackColor = System.Drawing.Color.Black;
                cardContainer.AutoScroll = true;
                cardContainer.Margin = new System.Windows.Forms.Padding(0);

                // Padding is reset only for a container that is not a TalvelioScrollPanel; that
                // panel keeps its own padding.
                if (cardContainer is not TalvelioScrollPanel)
                {
                    cardContainer.Padding = new System.Windows.Forms.Padding(0);
                }

                if (cardContainer.Parent == null)
                {
                    this.Controls.Add(cardContainer);
                }

                // Undocked and anchored top-left, so its position and size come from explicit
                // layout code, not docking.
                cardContainer.Dock = System.Windows.Forms.DockStyle.None;
                cardContainer.Anchor = System.Windows.Forms.AnchorStyles.Top |
                                       System.Windows.Forms.AnchorStyles.Left;

                // A width under 200 is raised to a third of the client width, at least 420: a 1920
                // px client gives 633, a 1000 px client gives 420.
                if (cardContainer.Width < 200)
                    cardContainer.Width = Math.Max(420, (int)(this.ClientSize.Width * 0.33));

                // The menu comes to the front first, then the container, so the container ends up
                // above the menu.
                try { menuPanel?.BringToFront(); } catch { }
                try { cardContainer.BringToFront(); } catch { }
            }
            finally
            {
                // In finally, so layout resumes and the scrollbar syncs even if setup throws.
                cardContainer.ResumeLayout(true);
                cardContainer.Invalidate(true);
                EnsureLibraryScrollbar();
            }
        }

        /// <summary>
        /// Applies only to a TalvelioScrollPanel container. The custom scrollbar is rebuilt when
        /// missing, disposed or bound to a different panel, with the old one disposed first, and
        /// then synced.
        /// </summary>
        private void EnsureLibraryScrollbar()
        {
            var scroller = cardContainer as TalvelioScrollPanel;
            if (scroller == null || scroller.IsDisposed) return;
            if (_libraryScrollbar == null || _libraryScrollbar.IsDisposed || !ReferenceEquals(_libraryScrollbar.Source, scroller))
            {
                try { _libraryScrollbar?.Dispose(); } catch { }
                _libraryScrollbar = new TalvelioVerticalScrollbarControl(scroller);
            }
            _libraryScrollbar.SyncToSource();
            if (_libraryScrollbar.Visible) _libraryScrollbar.BringToFront();
        }

        /// <summary>
        /// The flag is set before the attempt, so a failed initialization is reported once in a
        /// message box with the full exception and not retried.
        /// </summary>
        private void EnsureTmdbCacheDbOnce()
        {
            if (_tmdbEnsuredOnce)
                return;

            _tmdbEnsuredOnce = true;

            try
            {
                TmdbCache.EnsureDatabase();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not initialize the metadata cache:\n\n" + ex,
                    "Metadata cache error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Awaits the still loader; callers use it fire-and-forget.
        /// </summary>
        private async Task ShowEpisodePreviewStillAndFinalizeAsync(
            Models.EpisodeContext ctx)
        {
            await ShowEpisodePreviewStillAsync(ctx);
        }

        /// <summary>
        /// Marked Conditional("DEBUG"), so calls to it are removed outside DEBUG builds; the body
        /// is empty either way.
        /// </summary>
        [Conditional("DEBUG")]
        private static void EpisodeSelectPerf(string message)
        {
        }

        /// <summary>
        /// Reuses the cached context for the path, or falls back to a bare context holding only the
        /// file path.
        /// </summary>
        private void OnEpisodeSelected(string videoPath)
        {
            if (string.IsNullOrWhiteSpace(videoPath))
                return;

            _contextByPath.TryGetValue(videoPath, out var ctx);
            if (ctx == null)
            {
                ctx = new Models.EpisodeContext
                {
                    FilePath = videoPath
                };
            }

            OnEpisodeSelected(ctx);
        }

        /// <summary>
        /// Records the context as both current and selected preview. Only a file that exists on
        /// disk becomes the pending preview and replaces the player's media; otherwise the pending
        /// preview is cleared. Either way the still is loaded in the background.
        /// </summary>
        private void OnEpisodeSelected(Models.EpisodeContext ctx)
        {
            if (ctx == null)
                return;

            try
            {
                _currentEpisodeContext = ctx;
                _selectedPreviewEpisodeContext = ctx;
                _selectedPreviewSeriesId = ctx.SeriesId;
                // A series backdrop still loading for an earlier selection gives way to this one.
                Interlocked.Increment(ref _previewArtworkSerial);

                if (!string.IsNullOrWhiteSpace(ctx.FilePath) && System.IO.File.Exists(ctx.FilePath))
                {
                    _pendingEpisodePreviewContext = ctx;
                    _pendingEpisodePreviewPath = ctx.FilePath;
                    _contextByPath[ctx.FilePath] = ctx;

                    PrepareMediaPreviewSelection(ctx.FilePath);

                    try
                    {
                        UpdateBottomBarContextFromPath(ctx.FilePath);
                    }
                    catch { }
                }
                else
                {
                    _pendingEpisodePreviewContext = null;
                    _pendingEpisodePreviewPath = null;
                }

                // Not awaited: selection returns at once while the still loads.
                _ = ShowEpisodePreviewStillAndFinalizeAsync(ctx);

                try { InstallMinimalPlayerOverlay(); } catch { }
                try { ApplyPlayerSurfaceState(); } catch { }
                try { SyncOverlayPlayingState(); } catch { }
                // Movies start playing right after selection; episodes only get a loaded preview.
                if (string.Equals(ctx.MediaType, "movie", StringComparison.OrdinalIgnoreCase))
                {
                    try { PlayPendingPreviewOrResume(); } catch { }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs the request before any guard, so even rejected paths appear in diagnostics.
        /// Requires a player, a LibVLC instance and an existing file.
        /// </summary>
        private void PrepareMediaPreviewSelection(string filePath)
        {
            PlaybackDiagnostics.Write($"Media requested. path={filePath}, exists={System.IO.File.Exists(filePath)}");

            if (_mediaPlayer == null)
                return;

            if (_libVLC == null)
                return;

            if (string.IsNullOrWhiteSpace(filePath))
                return;

            if (!System.IO.File.Exists(filePath))
                return;

            // Off the UI thread, the call is re-posted to the UI thread and this invocation
            // returns. The posted call runs the guards again.
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action<string>(PrepareMediaPreviewSelection), filePath);
                }
                catch
                {
                }
                return;
            }

            // The old media is captured before replacement and disposed in finally, after the new
            // media is assigned.
            var oldPath = _currentVideoPath;
            var oldMedia = _currentMedia;

            // Pauses the playback timer's updates until finally clears the flag.
            _isSwitchingMedia = true;

            try
            {
                // A STOP event is written only for a different, still-existing previous file
                // (case-insensitive compare), so re-selecting the same file records nothing.
                if (!string.IsNullOrWhiteSpace(oldPath) &&
                    System.IO.File.Exists(oldPath) &&
                    !string.Equals(oldPath, filePath, StringComparison.InvariantCultureIgnoreCase))
                {
                    long oldTime = 0;
                    long oldLength = 0;

                    // Cached values are preferred over the live player's. Time is then clamped
                    // into 0..length, e.g. 900,000 ms against a 600,000 ms length becomes 600,000.
                    try { oldTime = _lastKnownTimeMs > 0 ? _lastKnownTimeMs : _mediaPlayer.Time; } catch { oldTime = 0; }
                    try { oldLength = _lastKnownLengthMs > 0 ? _lastKnownLengthMs : _mediaPlayer.Length; } catch { oldLength = 0; }

                    if (oldTime < 0) oldTime = 0;
                    if (oldLength < 0) oldLength = 0;
                    if (oldLength > 0 && oldTime > oldLength) oldTime = oldLength;

                    _contextByPath.TryGetValue(oldPath, out var oldCtx);

                    try
                    {
                        // SeriesId "1399" gives 1399 for the tmdbId column; a non-numeric, zero or
                        // missing id gives null.
                        int? seriesId =
                            int.TryParse(oldCtx?.SeriesId, out var parsedSeriesId) && parsedSeriesId > 0
                                ? parsedSeriesId
                                : null;

                        // Without a cached context, only path, position and duration are filled
                        // and the other fields are null. Write failures are ignored.
                        WatchHistoryDb.InsertEvent(
                            filePath: oldPath,
                            eventType: "STOP",
                            positionMs: oldTime,
                            durationMs: oldLength > 0 ? oldLength : null,
                            episodeId: oldCtx?.EpisodeId,
                            seriesId: oldCtx?.SeriesId,
                            seasonNumber: oldCtx?.SeasonNumber,
                            episodeNumber: oldCtx?.EpisodeNumber,
                            mediaType: oldCtx?.MediaType,
                            tmdbId: seriesId,
                            mediaTitle: oldCtx?.Title
                        );
                    }
                    catch
                    {
                    }

                    // Duration is stored only when known, both in the probe and in watch history.
                    if (oldLength > 0)
                    {
                        _durationProbe.RememberDuration(oldPath, oldLength, "player");
                        try { WatchHistoryDb.UpsertDurationSmart(oldPath, oldLength); } catch { }
                    }
                }

                // Stop and clearing the media are tried and logged separately, so one failing does
                // not block the other.
                try
                {
                    _mediaPlayer.Stop();
                }
                catch (Exception ex)
                {
                    PlaybackDiagnostics.Write("Stop before media selection failed.", ex);
                }

                try
                {
                    _mediaPlayer.Media = null;
                }
                catch (Exception ex)
                {
                    PlaybackDiagnostics.Write("Clearing previous media failed.", ex);
                }

                // Resets cached time and length so the next switch does not attribute this file's
                // numbers to the new one.
                _lastKnownTimeMs = 0;
                _lastKnownLengthMs = 0;

                _currentVideoPath = filePath;
                _lastSelectedPath = filePath;

                _currentMedia = new Media(_libVLC, filePath, FromType.FromPath);

                _mediaPlayer.Media = _currentMedia;

                PlaybackDiagnostics.Write("Media created and assigned successfully. path=" + filePath);

                // The resume seek is prepared only after the new media is assigned to the player.
                PreparePendingResumeSeek(filePath);

                try { UpdateBottomBarContextFromPath(filePath); } catch { }

                // Queued with BeginInvoke so the refreshes run after this method finishes. The old
                // file is refreshed only if it differs under PathKey normalization, which is a
                // different comparison from the case-insensitive one above.
                BeginInvoke(new Action(() =>
                {
                    if (!string.IsNullOrWhiteSpace(oldPath) &&
                        !PathKey.Comparer.Equals(PathKey.Normalize(oldPath), PathKey.Normalize(filePath)))
                    {
                        try
                        {
                            RefreshWatchUiForFile(oldPath);
                        }
                        catch
                        {
                        }
                    }

                    try
                    {
                        RefreshWatchUiForFile(filePath);
                    }
                    catch
                    {
                    }
                }));
            }
            catch (Exception ex)
            {
                PlaybackDiagnostics.Write("Media creation/selection failed. path=" + filePath, ex);
            }
            finally
            {
                // Runs even when creating the new media fails, so the old media is released and
                // the switching flag is always cleared.
                if (oldMedia != null)
                {
                    try
                    {
                        oldMedia.Dispose();
                    }
                    catch
                    {
                    }
                }

                _isSwitchingMedia = false;
            }
        }

        /// <summary>
        /// Shows a local still at once if one exists. If not, and always for movies, it fetches
        /// metadata, then applies any still found afterwards.
        /// </summary>
        private async Task ShowEpisodePreviewStillAsync(Models.EpisodeContext ctx)
        {
            if (ctx == null)
                return;

            // The season id comes from a CSV lookup by season number, falling back to the
            // context's TmdbId; season and episode numbers default to 0 when unknown.
            string tmdbSeasonId = TmdbDictCsv.Get("tv_seasons.csv", ctx.SeasonNumber?.ToString(), "series_id")
                   ?? ctx.TmdbId.ToString();

            int tmdbSeasonNumber = ctx.SeasonNumber ?? 0;
            int tmdbEpisodeNumber = ctx.EpisodeNumber ?? 0;

            var existing = await ResolveEpisodePreviewImageLocalPathSafe(ctx);
            // A resolved path counts only if it is non-blank, not the marker "NONE" (trimmed, any
            // case), and the file exists.
            var localValid = !string.IsNullOrWhiteSpace(existing) && existing.Trim().ToUpperInvariant() != "NONE" && System.IO.File.Exists(existing);
            var isMovie = string.Equals(ctx.MediaType, "movie", StringComparison.OrdinalIgnoreCase);

            if (localValid) ApplySeriesPreviewStillImage(existing);
            if (!localValid || isMovie)
            {
                try
                {
                    if (isMovie)
                    {
                        // After ConfigureAwait(false) the code may resume off the UI thread, so
                        // the overlay's movie update is posted with BeginInvoke.
                        await EnsureMovieBackdropShownAsync(ctx.TmdbId, ctx.FilePath).ConfigureAwait(false);
                        if (_playerOverlayHost != null)
                        {
                            BeginInvoke(new Action(() =>
                            {
                                try { _playerOverlayHost.SetTmdbMovie(ctx.TmdbId, ctx.Title); } catch { }
                            }));
                        }
                    }
                    else
                    {
                        var result = await _metadataService.GetEpisodeMetadataAsync(ctx.SeriesName, ctx.SeasonNumber ?? 0, ctx.EpisodeNumber ?? 0, ctx.ReleaseYear, ctx.FilePath).ConfigureAwait(false);
                        if (result.IsSuccess)
                        {
                            var seasonRow = result.Value.Season.EffectiveRow;
                            var episodeRow = result.Value.Episode.EffectiveRow;
                            // Each candidate is drawn from the season or episode row, then the
                            // identified values, then the context. The locals are replaced only
                            // when all four come out positive.
                            var earlySeasonTmdbId = FirstNonZero(seasonRow?.TmdbId,
                                result.Value.Series.EffectiveRow?.TmdbId ?? result.Value.Series.Identified?.TmdbId ?? 0,
                                ctx.TmdbId);
                            var earlyEpisodeTmdbId = FirstNonZero(episodeRow?.TmdbId ?? result.Value.Episode.Identified?.TmdbId ?? 0, earlySeasonTmdbId);
                            var earlySeasonNumber = FirstNonZero(seasonRow?.SeasonNumber ?? result.Value.Season.Identified?.SeasonNumber ?? 0, ctx.SeasonNumber ?? 0);
                            var earlyEpisodeNumber = FirstNonZero(episodeRow?.EpisodeNumber ?? result.Value.Episode.Identified?.EpisodeNumber ?? 0, ctx.EpisodeNumber ?? 0);

                            if (earlySeasonTmdbId > 0 && earlyEpisodeTmdbId > 0 && earlySeasonNumber > 0 && earlyEpisodeNumber > 0)
                            {
                                tmdbSeasonId = earlySeasonTmdbId.ToString();
                                tmdbSeasonNumber = earlySeasonNumber;
                                tmdbEpisodeNumber = earlyEpisodeNumber;
                            }
                        }
                    }
                }
                catch { }
                // The still is applied only if the record's local file exists.
                var record = FindResolvedEpisodeStill(ctx);
                if (record != null && File.Exists(record.EpisodeStillLocalPath))
                {
                    ApplySeriesPreviewStillImage(record.EpisodeStillLocalPath);
                }
            }
        }

        /// <summary>
        /// Empty ids are ignored. For movies, the id is parsed as an integer, and a non-numeric id
        /// throws and is swallowed. For TV, series metadata is fetched using the selected context's
        /// name and path, or empty strings if nothing is selected.
        /// </summary>
        private async Task ShowSeriesPreviewBackdropAsync(string seriesId, string backdropPath, string mediaType = "tv")
        {
            if (string.IsNullOrWhiteSpace(seriesId))
                return;

            if (string.Equals(mediaType, "movie", StringComparison.OrdinalIgnoreCase))
            {
                try { await EnsureMovieBackdropShownAsync(int.Parse(seriesId)).ConfigureAwait(false); } catch { }
                try
                {
                    if (_playerOverlayHost != null)
                    {
                        BeginInvoke(new Action(() =>
                        {
                            try { _playerOverlayHost.SetTmdbMovie(int.Parse(seriesId), null); } catch { }
                        }));
                    }
                }
                catch { }
                return;
            }

            try
            {
                var ctx = _selectedPreviewEpisodeContext;
                var result = await _metadataService.GetSeriesMetadataAsync(
                    ctx?.SeriesName ?? "",
                    0,
                    ctx?.FilePath ?? "").ConfigureAwait(false);

                string? localPath = null;
                // A local path is computed only when the lookup succeeded and the backdrop file
                // exists on disk.
                if (result.IsSuccess && result.Value.Series.Row?.BackdropPath is not null && File.Exists(result.Value.Series.Row.BackdropPath))
                {
                    localPath = ImageHelper.ToQualifiedUri(result.Value.Series.Row.BackdropPath).LocalPath;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the selected and applied preview paths. The surface drops to Empty unless it is
        /// Playing, so active playback is not blanked; the surface and overlay state are then
        /// reapplied.
        /// </summary>
        private void ClearPreviewOverlayImageSafe()
        {
            try
            {
                _selectedPreviewImageLocalPath = null;
                _appliedOverlayPreviewImagePath = null;

                if (_playerSurfaceMode != PlayerSurfaceMode.Playing)
                {
                    _playerSurfaceMode = PlayerSurfaceMode.Empty;
                }

                ApplyPlayerSurfaceState();
                SyncOverlayPlayingState();
            }
            catch
            {
            }
        }

    }
}
