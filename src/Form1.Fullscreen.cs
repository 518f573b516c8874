/*
 * Moves video playback between the embedded player panel and a borderless, topmost fullscreen
 * window, and also covers playing an imported path and raising the window after an external
 * launch. EnterFullScreen builds the fullscreen form with its controller overlay, bottom bar,
 * status label, timers and low-level mouse and keyboard hooks, then moves the same VideoView and
 * MediaPlayer into it. ExitFullScreen tears these down and puts the view back into the embedded
 * host. In both directions a black curtain panel covers the surface while it moves, and a reveal
 * timer lifts it once FullscreenSurfaceTransitionPolicy says the view is ready. The state shared
 * across these methods is _fsForm and _isFullscreen: they are set together on entry, and on exit
 * _isFullscreen is cleared before _fsForm is nulled.
 */
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Text.Json;
using SolriRen.Models;
using SolriRen.Services;
using LibVLCSharp.Shared;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using SkiaSharp;

namespace SolriRen;

public partial class Form1 : Form
{
    /// <summary>
    /// Finds the card that owns the path so the richer card context can be passed on. When no card
    /// or episode matches, the raw path is selected instead. The movie branch returns without
    /// calling PlayPendingPreviewOrResume.
    /// </summary>
    private void PlayImportedPath(string path)
    {
        // The search covers every TitleCard in cardContainer, and the first match wins.
        var card = cardContainer.Controls
            .OfType<TitleCard>()
            .FirstOrDefault(candidate =>
            {
                var structure = candidate.Structure;
                // For a movie card only MoviePath is compared. For a series card, every path from
                // AllEpisodes is compared. Both comparisons ignore case.
                return structure.IsMovie
                    ? string.Equals(structure.MoviePath, path, StringComparison.OrdinalIgnoreCase)
                    : AllEpisodes(structure).Any(episode => string.Equals(episode.Path, path, StringComparison.OrdinalIgnoreCase));
            });

        // With no owning card, the plain path reaches OnEpisodeSelected without series id, season
        // or still.
        if (card == null)
        {
            OnEpisodeSelected(path);
            PlayPendingPreviewOrResume();
            return;
        }

        var structure = card.Structure;
        if (structure.IsMovie)
        {
            OnEpisodeSelected(CardContext(structure, null));
            return;
        }

        // The predicate above only answered yes or no, so the matching episode is looked up again
        // to build its context. If the lookup fails, this falls back to the raw path, as in the
        // no-card case.
        var episode = AllEpisodes(structure).FirstOrDefault(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
        if (episode == null)
        {
            OnEpisodeSelected(path);
            PlayPendingPreviewOrResume();
            return;
        }

        OnEpisodeSelected(CardContext(structure, episode));
        PlayPendingPreviewOrResume();
    }

    /// <summary>
    /// The full context of a card's file: its movie (no episode given), or one of its episodes
    /// with the series id, season, episode and still.
    /// </summary>
    private static SolriRen.Models.EpisodeContext CardContext(SeriesStructure structure, EpisodeInfo? episode)
        => episode == null
            ? new SolriRen.Models.EpisodeContext
            {
                MediaType = "movie",
                Title = structure.SeriesTitle,
                FilePath = structure.MoviePath,
                SeriesId = structure.SeriesId
            }
            : new SolriRen.Models.EpisodeContext
            {
                MediaType = "tv",
                Title = structure.SeriesTitle,
                FilePath = episode.Path,
                EpisodeId = episode.EpisodeId > 0 ? episode.EpisodeId.ToString() : null,
                SeriesId = structure.SeriesId,
                SeasonNumber = episode.SeasonNumber,
                EpisodeNumber = episode.EpisodeNumber,
                StillPath = episode.StillPath
            };

    /// <summary>
    /// Merges the flat Episodes list with every season list; a null season list counts as empty. It
    /// then keeps the first item for each path, ignoring case, so Episodes entries win because they
    /// come first. Example: Episodes holds "A.mkv" and season 1 holds "a.MKV" and "B.mkv"; the
    /// result is "A.mkv" and "B.mkv".
    /// </summary>
    private static IEnumerable<EpisodeInfo> AllEpisodes(SeriesStructure structure)
        => structure.Episodes
            .Concat(structure.EpisodesBySeason.Values.SelectMany(items => items ?? []))
            .GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First());

    /// <summary>
    /// This can be called from a thread other than the form's. In that case it queues itself on the
    /// UI thread through BeginInvoke and returns. If queuing throws, the call is silently dropped.
    /// </summary>
    private void ActivateFromExternalLaunch()
    {
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(ActivateFromExternalLaunch));
            }
            catch
            {
                // ignored
            }
            return;
        }

        // The window is restored first, so that Show and Activate act on a normal window rather
        // than a minimized one.
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        Show();
        BringToFront();
        Activate();
    }

    /// <summary>
    /// The direction is chosen only by _isFullscreen, which EnterFullScreen sets and ExitFullScreen
    /// clears.
    /// </summary>
    private void ToggleFullScreen()
    {
        if (!_isFullscreen)
        {
            EnterFullScreen();
        }
        else
        {
            ExitFullScreen();
        }
    }

    /// <summary>
    /// Does nothing when a fullscreen form already exists or there is no player to move.
    /// </summary>
    private void EnterFullScreen()
    {
        if (_fsForm != null) return;
        if (_mediaPlayer == null) return;

        // Paired with EndAtomicLayoutTransition in the finally block, so the transition is closed
        // even if a step below throws.
        BeginAtomicLayoutTransition();
        try
        {
        PlaybackDiagnostics.Write("Fullscreen enter requested.");
        // Stops any reveal still pending from an earlier exit and disposes its cover, so that
        // timer cannot act on the surface being moved now.
        CancelPendingSurfaceReveal(disposeCover: true);
        // The flag is set before the hooks and handlers are installed, because
        // OnFullscreenKeyFromHook returns false while it is clear.
        _isFullscreen = true;

        // Hide player callout (mini overlay) when entering fullscreen
        try
        {
            _miniPlaybackOverlay?.HideOverlay();
        }
        catch
        {
            // ignored
        }

        // Hide/disable minimal overlay during fullscreen (bottom bar + top bar only)
        if (_playerOverlayHost != null)
        {
            _playerOverlayHost.Enabled = false;
            _playerOverlayHost.Visible = false;
        }

        // Set up the fullscreen window on the current screen.
        var screenBounds = LayoutTransitionPolicy.NormalizeFullscreenBounds(Screen.FromControl(this).Bounds);

        // The borderless, topmost form covers the normalized screen bounds. KeyPreview lets
        // FsForm_KeyDown see keys before child controls do, and ShowInTaskbar false keeps it off
        // the taskbar.
        _fsForm = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Bounds = screenBounds,
            WindowState = FormWindowState.Normal,
            BackColor = Color.Black,
            TopMost = true,
            KeyPreview = true,
            ShowInTaskbar = false
        };
        // Layout stays suspended until ResumeLayout(true) runs below, after the curtain and status
        // label have been added.
        _fsForm.SuspendLayout();

        // Keeps the video view out of the tab order while it lives in the fullscreen form.
        try { videoViewPlayer.TabStop = false; } catch { }

        // The controller overlay gets its own host form. ExitFullScreen detaches the named
        // handlers wired here.
        _fullscreenController = new FullscreenControllerOverlay(_mediaPlayer)
        {
            Dock = DockStyle.Fill,
            Visible = true
        };
        _fullscreenController.Interaction += KeepFullscreenControllerVisible;
        _fullscreenController.SubtitleStyleChanged += RequestSubtitleStyleChange;
        _fullscreenController.CloseRequested += HideFullscreenController;
        _fullscreenController.RestoreRequested += ExitFullScreen;
        _fullscreenController.StatusRequested += text => ShowFsStatus(text, FsStatusShowMs);

        _fullscreenControllerHost = new FullscreenControllerHostForm(_fullscreenController);

        // Owning the bar by _fsForm ties its z-order and lifetime to the fullscreen window.
        _bottomBarForm = new BottomControlBarForm(_mediaPlayer) { Owner = _fsForm };
        _bottomBarForm.EpisodePathClicked += BottomBarForm_EpisodePathClicked;
        _bottomBarForm.Interaction += KeepBottomBarVisible;
        _bottomBarForm.EqualizerRequested += ToggleBottomEqualizer;
        _bottomBarForm.SubtitlesRequested += ToggleBottomSubtitles;
        _bottomBarForm.StatusRequested += text => ShowFsStatus(text, FsStatusShowMs);
        // Removing before adding leaves exactly one Tick subscription, however many enter and exit
        // cycles have run.
        _bottomBarStateTimer.Tick -= BottomBarStateTimer_Tick;
        _bottomBarStateTimer.Tick += BottomBarStateTimer_Tick;
        _bottomBarStateTimer.Start();
        // This timer is only wired here; it is started in the Shown handler.
        _hideCursorTimer.Tick -= HideCursorTimer_Tick;
        _hideCursorTimer.Tick += HideCursorTimer_Tick;

        // Mouse hook — clicks are routed to the fullscreen click handler.
        _mouseHook = new LowLevelMouseHook(
            _ => { },
            OnFullscreenMouseClickFromHook);
        // The move callback does nothing, so only clicks are acted on, through
        // OnFullscreenMouseClickFromHook.
        _mouseHook.Start();

        // Low-level keyboard hook (no form-focus needed for key handling).
        // Keeping this here prevents accidental engages when the fullscreen window is not
        // key-focused yet (ToggleFullScreen can be triggered externally).
        try
        {
            // Any earlier keyboard hook is stopped and disposed first, so only one hook feeds
            // OnFullscreenKeyFromHook.
            _keyboardHook?.Stop();
            _keyboardHook?.Dispose();
        }
        catch { }
        _keyboardHook = null;
        _keyboardHook = new LowLevelKeyboardHook(OnFullscreenKeyFromHook);
        _keyboardHook.Start();

        // Runs once the form is first shown: it activates and focuses it, builds the status UI,
        // and positions the bottom bar. It then starts with both the bar and the controller
        // hidden, with states matching. Each fragile step sits in its own try, so one failure does
        // not skip the rest.
        _fsForm.Shown += (_, __) =>
        {
            try
            {
                _fsForm.Activate();
            }
            catch
            {
                // ignored.
            }

            try
            {
                _fsForm.Focus();
            }
            catch
            {
                // ignored.
            }

            // UI inside fullscreen: set up the status element once, after the form is shown.
            EnsureFullscreenStatusUi();

            // Bottom bar popup must be positioned/parented to fullscreen window
            LayoutBottomBar();
            _bottomBarForm?.HideBar(immediate: true);
            _fullscreenControllerHost?.HideOverlay();
            _floatingControlState = FloatingControlState.Hidden;
            _bottomControlState = BottomControlState.Hidden;
            try
            {
                UpdateBottomBarContextFromPath(_currentVideoPath);
            }
            catch
            {
                // ignored.
            }

            // Stopping before starting restarts the cursor-hide countdown from zero.
            _hideCursorTimer.Stop();
            _hideCursorTimer.Start();
        };

        // The bar and status label are repositioned whenever the fullscreen window resizes, moves
        // or changes DPI.
        _fsForm.Resize += (_, __) =>
        {
            LayoutBottomBar();
            PositionFsStatusUi();
        };

        _fsForm.LocationChanged += (_, __) => { LayoutBottomBar(); };

        SubscribeDpiChanged(_fsForm, LayoutBottomBar);

        _fsForm.KeyDown += FsForm_KeyDown;

        // Hooks are also cleaned when the form closes by any route. ExitFullScreen calls
        // CleanupFullscreenHooks itself as well.
        _fsForm.FormClosed += (_, __) => CleanupFullscreenHooks();

        // The curtain needs _fsForm to exist and is created before the video view arrives, so the
        // first paint is black.
        var transitionCurtain = EnsureFullscreenSurfaceCurtain();
        EnsureFullscreenStatusUi();
        _fsForm.ResumeLayout(true);

        // Update forces a synchronous paint, so the black form is on screen before the view is
        // reparented.
        _fsForm.Show();
        try
        {
            _fsForm.Update();
        }
        catch
        {
            // ignored
        }

        // Move the VideoView to the new window without recreating the MediaPlayer.
        // We move the same MediaPlayer to the new surface so the user continues from the same moment.
        videoViewPlayer.HandleCreated -= FullscreenVideoView_HandleCreated;
        // Removing before adding keeps one subscription to FullscreenVideoView_HandleCreated.
        videoViewPlayer.HandleCreated += FullscreenVideoView_HandleCreated;

        try
        {
            // The view is hidden while it moves between parents.
            videoViewPlayer.Visible = false;
        }
        catch
        {
            // ignored
        }

        // The same control instance changes parent, and the MediaPlayer is not recreated, so
        // playback continues from the current moment.
        videoViewPlayer.Parent?.Controls.Remove(videoViewPlayer);
        videoViewPlayer.Dock = DockStyle.Fill;
        _fsForm.Controls.Add(videoViewPlayer);

        // The view is rebound only when it no longer points at _mediaPlayer.
        if (videoViewPlayer.MediaPlayer != _mediaPlayer)
        {
            videoViewPlayer.MediaPlayer = _mediaPlayer;
        }

        videoViewPlayer.Visible = true;
        videoViewPlayer.BringToFront();
        // The order matters: the view first comes in front of other controls, then the curtain
        // goes above it, so the video stays hidden until the reveal.
        transitionCurtain.BringToFront();
        PlaybackDiagnostics.Write("VideoView moved behind fullscreen transition curtain.");
        LogEmbeddedSurface("fullscreen reparented behind curtain");

        _bottomBarForm.Show();

        // Arms the reveal for the fullscreen target, with _fsForm as the parent the view must be
        // found in.
        StartSurfaceReveal(transitionCurtain, _fsForm, true);
        }
        finally
        {
            EndAtomicLayoutTransition();
        }
    }

    /// <summary>
    /// Returns true only for the listed hotkeys while a live fullscreen form and player exist.
    /// Every other key, or any exception, returns false.
    /// </summary>
    private bool OnFullscreenKeyFromHook(Keys key)
    {
        try
        {
            if (!_isFullscreen)
            {
                return false;
            }

            if (_fsForm == null || _fsForm.IsDisposed)
            {
                return false;
            }

            if (_mediaPlayer == null)
            {
                return false;
            }

            // Only exit hotkeys, Space, S and the four arrows are claimed; everything else is
            // passed over.
            if (!FullscreenUiPolicy.IsExitHotkey(key)
                && key != Keys.Space
                && key != Keys.S
                && key != Keys.Left
                && key != Keys.Right
                && key != Keys.Up
                && key != Keys.Down)
            {
                return false;
            }

            // Hotkeys only: the work is deferred to the form's thread, so LibVLC is never touched off the UI thread.
            try
            {
                // The hook callback may arrive off the form's thread. In that case the work is
                // queued with BeginInvoke and the key is reported handled at once.
                if (_fsForm.InvokeRequired)
                {
                    _ = _fsForm.BeginInvoke(() =>
                    {
                        try { HandleFullscreenHotkey(key); }
                        catch { }
                    });
                }
                else
                {
                    HandleFullscreenHotkey(key);
                }
            }
            catch
            {
                // ignored.
            }

            // True is returned even if queuing the work failed inside the inner try.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Applies one hotkey on the UI thread. An exit hotkey is checked first, and each branch
    /// returns after acting.
    /// </summary>
    private void HandleFullscreenHotkey(Keys key)
    {
        if (_mediaPlayer == null) return;

        if (FullscreenUiPolicy.IsExitHotkey(key))
        {
            ExitFullScreen();
            return;
        }

        if (key == Keys.S)
        {
            ToggleFullscreenSubtitles();
            return;
        }

        if (key == Keys.Space)
        {
            try
            {
                // Space toggles between play and pause based on the player's current IsPlaying
                // state.
                if (_mediaPlayer.IsPlaying)
                {
                    _mediaPlayer.Pause();
                }
                else
                {
                    _mediaPlayer.Play();
                }
            }
            catch
            {
                // ignored.
            }
            return;
        }

        if (key == Keys.Left)
        {
            // Seek back 5 seconds
            try { MediaPlayerCommands.SeekRelativeMs(_mediaPlayer, -MediaPlayerCommands.SeekStepMs); } catch { }
            ShowFsStatus("-5 sec", FsStatusShowMs);
            return;
        }

        if (key == Keys.Right)
        {
            // Seek forward 5 seconds
            try { MediaPlayerCommands.SeekRelativeMs(_mediaPlayer, +MediaPlayerCommands.SeekStepMs); } catch { }
            ShowFsStatus("+5 sec", FsStatusShowMs);
            return;
        }

        if (key == Keys.Up)
        {
            // AdjustVolumePercent returns the resulting volume, which is the number shown in the
            // status text.
            var p = MediaPlayerCommands.AdjustVolumePercent(_mediaPlayer, +MediaPlayerCommands.VolumeStepPercent);
            ShowFsStatus($"Volume: {p}%", FsStatusShowMs);
            return;
        }

        if (key == Keys.Down)
        {
            var p = MediaPlayerCommands.AdjustVolumePercent(_mediaPlayer, -MediaPlayerCommands.VolumeStepPercent);
            ShowFsStatus($"Volume: {p}%", FsStatusShowMs);
            return;
        }
    }

    /// <summary>
    /// Safe to call repeatedly. The label is created when missing or disposed, and the timer only
    /// when null; ExitFullScreen disposes and nulls both, so each fullscreen session rebuilds them.
    /// </summary>
    private void EnsureFullscreenStatusUi()
    {
        if (_fsForm == null) return;

        if (_fsStatusLabel == null || _fsStatusLabel.IsDisposed)
        {
            // The label stays hidden until ShowFsStatus sets its text and deadline.
            _fsStatusLabel = new Label
            {
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(220, 105, 185, 242),
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                Visible = false
            };

            _fsForm.Controls.Add(_fsStatusLabel);
            _fsStatusLabel.BringToFront();
        }

        if (_fsStatusTimer == null)
        {
            // Every 60 ms the timer polls the label's deadline, hides the label once the deadline
            // passes, and then stops itself.
            _fsStatusTimer = new System.Windows.Forms.Timer { Interval = 60 };
            _fsStatusTimer.Tick += (_, __) =>
            {
                try
                {
                    if (_fsStatusLabel == null) return;
                    if (!_fsStatusLabel.Visible) return;

                    // The Tag holds the UTC deadline written by ShowFsStatus. A label whose Tag is
                    // not a DateTime is never hidden here.
                    if (_fsStatusLabel.Tag is DateTime until)
                    {
                        if (DateTime.UtcNow >= until)
                        {
                            _fsStatusLabel.Visible = false;
                            _fsStatusTimer?.Stop();
                        }
                    }
                }
                catch
                {
                    // ignored
                }
            };
        }

        PositionFsStatusUi();
    }

    /// <summary>
    /// Pins the label 50 pixels from the top-left corner and raises it above the video and the
    /// curtain. This also runs on every resize.
    /// </summary>
    private void PositionFsStatusUi()
    {
        if (_fsForm == null) return;
        if (_fsStatusLabel == null) return;

        _fsStatusLabel.Left = 50;
        _fsStatusLabel.Top = 50;

        _fsStatusLabel.BringToFront();
    }

    /// <summary>
    /// Does nothing outside fullscreen. Each call replaces the deadline, so quick repeats keep the
    /// label up until the last one expires. The shortest display is 200 ms: showMs 50 gives 200,
    /// showMs 1500 gives 1500.
    /// </summary>
    private void ShowFsStatus(string text, int showMs = FsStatusShowMs)
    {
        try
        {
            if (_fsForm == null) return;
            EnsureFullscreenStatusUi();
            if (_fsStatusLabel == null) return;

            _fsStatusLabel.Text = text;
            _fsStatusLabel.Tag = DateTime.UtcNow.AddMilliseconds(Math.Max(200, showMs));
            _fsStatusLabel.Visible = true;
            _fsStatusLabel.BringToFront();

            // Restarting the timer makes the 60 ms polling begin again from the latest message.
            _fsStatusTimer?.Stop();
            _fsStatusTimer?.Start();
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// An episode picked in the bottom bar goes through the same selection and resume steps as the
    /// main card flow. A failure is logged with the path and not rethrown.
    /// </summary>
    private void BottomBarForm_EpisodePathClicked(string path)
    {
        try
        {
            PlaybackDiagnostics.Write("Fullscreen episode switch requested. path=" + path);
            // Reuse exact same selection flow used by main UI (cards -> OnEpisodeSelected).
            OnEpisodeSelected(path);
            PlayPendingPreviewOrResume();
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Write("Fullscreen episode switch failed. path=" + path, ex);
        }
    }

    /// <summary>
    /// Handles keys that reach the form itself, using the same mapping as HandleFullscreenHotkey.
    /// Handled is set on each mapped key, and SuppressKeyPress only on exit and S.
    /// </summary>
    private void FsForm_KeyDown(object? sender, KeyEventArgs e)
    {
        if (_mediaPlayer == null) return;

        if (FullscreenUiPolicy.IsExitHotkey(e.KeyCode))
        {
            ExitFullScreen();
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        if (e.KeyCode == Keys.S)
        {
            ToggleFullscreenSubtitles();
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }

        if (e.KeyCode == Keys.Space)
        {
            if (_mediaPlayer.IsPlaying) _mediaPlayer.Pause();
            else _mediaPlayer.Play();
            e.Handled = true;
            return;
        }

        if (e.KeyCode == Keys.Left)
        {
            // Seek back 5 seconds
            try { MediaPlayerCommands.SeekRelativeMs(_mediaPlayer, -MediaPlayerCommands.SeekStepMs); } catch { }
            ShowFsStatus("-5 sec", FsStatusShowMs);
            e.Handled = true;
            return;
        }

        if (e.KeyCode == Keys.Right)
        {
            // Seek forward 5 seconds
            try { MediaPlayerCommands.SeekRelativeMs(_mediaPlayer, +MediaPlayerCommands.SeekStepMs); } catch { }
            ShowFsStatus("+5 sec", FsStatusShowMs);
            e.Handled = true;
            return;
        }

        if (e.KeyCode == Keys.Up)
        {
            var p = MediaPlayerCommands.AdjustVolumePercent(_mediaPlayer, +MediaPlayerCommands.VolumeStepPercent);
            ShowFsStatus($"Volume: {p}%", FsStatusShowMs);
            e.Handled = true;
            return;
        }

        if (e.KeyCode == Keys.Down)
        {
            var p = MediaPlayerCommands.AdjustVolumePercent(_mediaPlayer, -MediaPlayerCommands.VolumeStepPercent);
            ShowFsStatus($"Volume: {p}%", FsStatusShowMs);
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// Negative time and length become 0, and time is capped at a known length. The percent is
    /// rounded and clamped to 0–100. Example: time 90,000 ms with length 3,600,000 ms gives 2.5,
    /// which Math.Round takes to even as 2, so "00:01:30 / 01:00:00 (2%)". An unknown length of 0
    /// gives 0%.
    /// </summary>
    private string BuildTimeStatusText()
    {
        try
        {
            if (_mediaPlayer == null) return "00:00:00 / 00:00:00 (0%)";

            long cur = 0;
            long dur = 0;
            try { cur = _mediaPlayer.Time; } catch { cur = 0; }
            try { dur = _mediaPlayer.Length; } catch { dur = 0; }

            if (cur < 0) cur = 0;
            if (dur < 0) dur = 0;
            if (dur > 0 && cur > dur) cur = dur;

            var pct = 0;
            if (dur > 0)
            {
                pct = (int)Math.Round((double)cur / dur * 100.0);
            }
            pct = Math.Clamp(pct, 0, 100);

            return $"{FormatHms(cur)} / {FormatHms(dur)} ({pct}%)";
        }
        catch
        {
            return "00:00:00 / 00:00:00 (0%)";
        }
    }

    /// <summary>
    /// Hours come from TotalHours, so they do not wrap at a day, and leftover milliseconds are
    /// dropped. Example: 90,061,000 ms becomes "25:01:01".
    /// </summary>
    private static string FormatHms(long ms)
    {
        if (ms < 0) ms = 0;
        var ts = TimeSpan.FromMilliseconds(ms);
        var h = (int)ts.TotalHours;
        var m = ts.Minutes;
        var s = ts.Seconds;
        return $"{h:00}:{m:00}:{s:00}";
    }

    // Leave fullscreen and reattach to the embedded view
    private void ExitFullScreen()
    {
        // Does nothing if no fullscreen form exists.
        if (_fsForm == null) return;
        Panel? returningEmbeddedCurtain = null;
        BeginAtomicLayoutTransition();
        try
        {
        PlaybackDiagnostics.Write("Fullscreen exit requested.");
        // Stops a pending reveal but keeps its cover, because the fullscreen curtain is reused
        // just below.
        CancelPendingSurfaceReveal(disposeCover: false);

        // The fullscreen curtain is raised and painted first, so the viewer sees black rather than
        // the video vanishing. The embedded curtain is then raised in playerPanel before the view
        // returns there.
        var returnCurtain = EnsureFullscreenSurfaceCurtain();
        returnCurtain.Visible = true;
        returnCurtain.BringToFront();
        try { _fsForm.Update(); } catch { }

        returningEmbeddedCurtain = EnsureEmbeddedSurfaceCurtain();
        if (returningEmbeddedCurtain != null)
        {
            returningEmbeddedCurtain.Visible = true;
            returningEmbeddedCurtain.BringToFront();
        }

        // The flag is cleared before ApplyResponsiveLayoutCore, so that layout runs with the
        // non-fullscreen state.
        _isFullscreen = false;
        ApplyResponsiveLayoutCore();

        try { _bottomBarStateTimer.Stop(); } catch { }
        try { _hideCursorTimer.Stop(); } catch { }
        // Timers and hooks are stopped before the forms they act on are closed.
        CleanupFullscreenHooks();

        try
        {
            _fullscreenControllerHost?.HideOverlay();
        }
        catch
        {
            // ignored.
        }

        // Each close and dispose has its own try, and the fields are nulled whatever happens, so
        // one failure cannot leave stale references.
        try { _bottomPopupForm?.Close(); } catch { }
        try { _bottomPopupForm?.Dispose(); } catch { }
        _bottomPopupForm = null;
        try { _fullscreenControllerHost?.Close(); } catch { }
        try { _fullscreenControllerHost?.Dispose(); } catch { }
        _fullscreenControllerHost = null;

        // The named handlers are detached before the bar is hidden, closed and disposed.
        if (_bottomBarForm != null)
        {
            _bottomBarForm.EpisodePathClicked -= BottomBarForm_EpisodePathClicked;
            _bottomBarForm.Interaction -= KeepBottomBarVisible;
            _bottomBarForm.EqualizerRequested -= ToggleBottomEqualizer;
            _bottomBarForm.SubtitlesRequested -= ToggleBottomSubtitles;
            try { _bottomBarForm.HideBar(immediate: true); } catch { }
            try { _bottomBarForm.Close(); } catch { }
            try { _bottomBarForm.Dispose(); } catch { }
        }
        _bottomBarForm = null;

        if (_fullscreenController != null)
        {
            _fullscreenController.Interaction -= KeepFullscreenControllerVisible;
            _fullscreenController.SubtitleStyleChanged -= RequestSubtitleStyleChange;
            _fullscreenController.CloseRequested -= HideFullscreenController;
            _fullscreenController.RestoreRequested -= ExitFullScreen;
        }
        try { _fullscreenController?.Dispose(); } catch { }
        _fullscreenController = null;

        // Status UI cleanup
        try { _fsStatusTimer?.Stop(); } catch { }
        // The status timer and label are dropped here; EnsureFullscreenStatusUi recreates them on
        // the next entry.
        try { _fsStatusTimer?.Dispose(); } catch { }
        _fsStatusTimer = null;
        try { _fsStatusLabel?.Dispose(); } catch { }
        _fsStatusLabel = null;

        // Release the VideoView from fullscreen and keep the MediaPlayer, so playback goes on from the same moment.
        try
        {
            // The view is hidden while it moves back to the embedded host.
            videoViewPlayer.Visible = false;
        }
        catch
        {
            // ignored
        }

        try
        {
            _fsForm.Controls.Remove(videoViewPlayer);
        }
        catch
        {
            // ignored
        }

        EnsureEmbeddedVideoViewAttached();
        PlaybackDiagnostics.Write("VideoView restored behind embedded transition curtain.");

        try
        {
            // The view is shown only when the surface mode is Playing. The overlay host is
            // re-enabled here after EnterFullScreen disabled it.
            videoViewPlayer.Visible = _playerSurfaceMode == PlayerSurfaceMode.Playing;
            videoViewPlayer.BringToFront();
            if (_playerOverlayHost != null)
                _playerOverlayHost.Enabled = true;
        }
        catch
        {
            // ignored
        }

        // Ensure the main form reattaches the same overlay visual instance and current playback state.
        try
        {
            // Reinstalls the minimal overlay and reapplies the current surface state to the
            // embedded player.
            InstallMinimalPlayerOverlay();
            ApplyPlayerSurfaceState();

            // When exiting fullscreen, hide the Player Callout
            try { _miniPlaybackOverlay?.HideOverlay(); } catch { }

            try { _playerOverlayHost?.Invalidate(); } catch { }
        }
        catch
        {
            // ignored
        }

        // Close the fullscreen form
        var fsFormToClose = _fsForm;
        // _fsForm is nulled before Close, so the FormClosed cleanup and any other handler already
        // see no fullscreen form. The curtain reference is dropped because it belonged to the
        // disposed form.
        _fsForm = null;
        try { fsFormToClose.Close(); } catch { }
        try { fsFormToClose.Dispose(); } catch { }
        _fullscreenSurfaceCurtain = null;

        // Bring the cursor back
        if (_cursorHidden) try { Cursor.Show(); } catch { }
        // The flag is reset even when Cursor.Show was skipped or threw.
        _cursorHidden = false;

        LogEmbeddedSurface("embedded playback reparented behind curtain");

        // The embedded reveal runs only when both the curtain and the video host exist. Otherwise
        // the mini playback overlay is synced at once.
        if (returningEmbeddedCurtain != null && _playerVideoHost != null)
        {
            StartSurfaceReveal(returningEmbeddedCurtain, _playerVideoHost, false);
        }
        else
        {
            try
            {
                // Bring back the in-app Player Callout after exiting fullscreen.
                SyncMiniPlayerPlaybackOverlay();
            }
            catch
            {
                // ignored
            }
        }
        }
        finally
        {
            EndAtomicLayoutTransition();
        }
    }

    /// <summary>
    /// Throws if there is no fullscreen form. The existing curtain is reused only while it is alive
    /// and parented to the current _fsForm; otherwise it is disposed and replaced. Either way it is
    /// left visible and on top.
    /// </summary>
    private Panel EnsureFullscreenSurfaceCurtain()
    {
        if (_fsForm == null)
            throw new InvalidOperationException("Fullscreen host is not available.");

        if (_fullscreenSurfaceCurtain == null
            || _fullscreenSurfaceCurtain.IsDisposed
            || _fullscreenSurfaceCurtain.Parent != _fsForm)
        {
            try { _fullscreenSurfaceCurtain?.Dispose(); } catch { }

            _fullscreenSurfaceCurtain = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                Margin = Padding.Empty,
                TabStop = false,
                Visible = true
            };

            _fsForm.Controls.Add(_fullscreenSurfaceCurtain);
        }

        _fullscreenSurfaceCurtain.Visible = true;
        _fullscreenSurfaceCurtain.BringToFront();
        return _fullscreenSurfaceCurtain;
    }

    /// <summary>
    /// Works like the fullscreen curtain but inside playerPanel, and returns null instead of
    /// throwing when the panel is missing or disposed.
    /// </summary>
    private Panel? EnsureEmbeddedSurfaceCurtain()
    {
        if (playerPanel == null || playerPanel.IsDisposed) return null;

        if (_embeddedSurfaceCurtain == null
            || _embeddedSurfaceCurtain.IsDisposed
            || _embeddedSurfaceCurtain.Parent != playerPanel)
        {
            try { _embeddedSurfaceCurtain?.Dispose(); } catch { }

            _embeddedSurfaceCurtain = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Black,
                Margin = Padding.Empty,
                TabStop = false,
                Visible = true
            };

            playerPanel.Controls.Add(_embeddedSurfaceCurtain);
        }

        _embeddedSurfaceCurtain.Visible = true;
        _embeddedSurfaceCurtain.BringToFront();
        return _embeddedSurfaceCurtain;
    }

    /// <summary>
    /// Records the cover, the target parent and the starting media time, and resets both tick
    /// counters. The cover then stays on top until FinishSurfaceReveal.
    /// </summary>
    private void StartSurfaceReveal(Panel cover, Control expectedParent, bool fullscreenTarget)
    {
        // The timer is stopped and its single Tick handler rewired, so a reveal already running is
        // replaced, not doubled.
        _surfaceRevealTimer.Stop();
        _surfaceRevealTimer.Tick -= SurfaceRevealTimer_Tick;
        _surfaceRevealTimer.Tick += SurfaceRevealTimer_Tick;

        _surfaceRevealCover = cover;
        _surfaceRevealExpectedParent = expectedParent;
        _surfaceRevealForFullscreen = fullscreenTarget;
        _surfaceRevealElapsedTicks = 0;
        _surfaceRevealStableTicks = 0;
        try { _surfaceRevealInitialMediaTimeMs = _mediaPlayer?.Time ?? 0; }
        catch { _surfaceRevealInitialMediaTimeMs = 0; }

        cover.Visible = true;
        cover.BringToFront();
        _surfaceRevealTimer.Start();
        PlaybackDiagnostics.Write(
            $"Surface reveal armed. target={(fullscreenTarget ? "fullscreen" : "embedded")}, " +
            $"parent={expectedParent.GetType().Name}, startTime={_surfaceRevealInitialMediaTimeMs}");
    }

    /// <summary>
    /// Each tick increases the elapsed count. The stable count grows only over consecutive ready
    /// ticks and drops to 0 on any tick that is not ready; for example, ready, ready, not ready,
    /// ready leaves it at 1.
    /// </summary>
    private void SurfaceRevealTimer_Tick(object? sender, EventArgs e)
    {
        _surfaceRevealElapsedTicks++;

        bool parentReady = false;
        try
        {
            // Ready means the expected parent and the view both have live handles, and the visible
            // view sits directly in that parent.
            parentReady = _surfaceRevealExpectedParent != null
                && !_surfaceRevealExpectedParent.IsDisposed
                && _surfaceRevealExpectedParent.IsHandleCreated
                && videoViewPlayer != null
                && !videoViewPlayer.IsDisposed
                && videoViewPlayer.IsHandleCreated
                && videoViewPlayer.Visible
                && videoViewPlayer.Parent == _surfaceRevealExpectedParent;
        }
        catch { parentReady = false; }

        if (parentReady) _surfaceRevealStableTicks++;
        else _surfaceRevealStableTicks = 0;

        bool playing = false;
        long currentTimeMs = _surfaceRevealInitialMediaTimeMs;
        try { playing = _mediaPlayer?.IsPlaying ?? false; } catch { }
        // If reading Time throws, the starting time is used, so that tick shows no progress.
        try { currentTimeMs = _mediaPlayer?.Time ?? currentTimeMs; } catch { }
        // The embedded layout check applies only when returning to the embedded player; a
        // fullscreen target skips it.
        bool embeddedReady = _surfaceRevealForFullscreen || IsEmbeddedLayoutReadyForReveal();
        // The decision is left to FullscreenSurfaceTransitionPolicy, with its own stable and
        // fallback tick counts.
        bool shouldReveal = FullscreenSurfaceTransitionPolicy.ShouldReveal(
            parentReady,
            embeddedReady,
            playing,
            _surfaceRevealInitialMediaTimeMs,
            currentTimeMs,
            _surfaceRevealStableTicks,
            _surfaceRevealElapsedTicks,
            FullscreenSurfaceTransitionPolicy.RequiredStableTicks,
            FullscreenSurfaceTransitionPolicy.FallbackTicks);
        // No reveal yet; the timer keeps ticking until the policy agrees.
        if (!shouldReveal) return;

        FinishSurfaceReveal(parentReady, currentTimeMs);
    }
}
