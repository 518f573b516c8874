/*
 * Runs the fullscreen playback controls and the main window's startup and layout. A mouse-hook
 * click is classified where it arrives and handed to the UI thread with BeginInvoke. There it
 * refreshes the bottom bar, closes the bottom popup, hides the floating controller or opens it at
 * the click point. A polling tick shows the cursor again and restarts its hide timer whenever the
 * pointer moves. The same tick reveals the bottom bar in the lowest 5% of the fullscreen client
 * area and hides it 3 seconds after the pointer leaves, and it never shows the bar together with
 * the floating controller unless a bottom popup is open. The rest starts LibVLC and the player,
 * sets up the form, icon, events and advert banner, and places the main panels from layout policy
 * results.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace SolriRen;

public partial class Form1 : Form
{
    /// <summary>
    /// Copies the reveal flag, cover and counters into locals before the shared fields are reset,
    /// so the log line at the end still reports them. Fullscreen then puts the floating controller
    /// host back on top of the video view, and embedded resyncs the mini-player overlay. Errors in
    /// either branch are swallowed.
    /// </summary>
    private void FinishSurfaceReveal(bool targetAttached, long currentTime)
    {
        bool wasFullscreen = _surfaceRevealForFullscreen;
        Panel cover = _surfaceRevealCover;
        int ticks = _surfaceRevealElapsedTicks;
        int stable = _surfaceRevealStableTicks;

        // The timer is stopped and its handler removed before the fields are cleared, so no
        // further tick runs against the emptied reveal state.
        _surfaceRevealTimer.Stop();
        _surfaceRevealTimer.Tick -= SurfaceRevealTimer_Tick;
        _surfaceRevealCover = null;
        _surfaceRevealExpectedParent = null;
        _surfaceRevealElapsedTicks = 0;
        _surfaceRevealStableTicks = 0;
        DisposeSurfaceCurtain(cover);

        if (wasFullscreen)
        {
            try
            {
                // Reading Handle on a control without one would create it, so the host is
                // repositioned only when the video view already has a handle and the host is
                // shown.
                if (_fullscreenControllerHost?.Visible == true && videoViewPlayer.IsHandleCreated)
                {
                    _fullscreenControllerHost.EnsureFloatingTopmost(videoViewPlayer.Handle);
                }
            }
            catch
            {
            }
        }
        else
        {
            try { SyncMiniPlayerPlaybackOverlay(); } catch { }
        }

        PlaybackDiagnostics.Write(
            $"Surface reveal complete. target={(wasFullscreen ? "fullscreen" : "embedded")}, " +
            $"attached={targetAttached}, ticks={ticks}, stableTicks={stable}, " +
            $"mediaTime={currentTime}");
    }

    /// <summary>
    /// Does the same state reset as FinishSurfaceReveal but without the topmost or overlay work and
    /// without logging. With disposeCover false the cover panel stays where it is, but these fields
    /// stop tracking it.
    /// </summary>
    private void CancelPendingSurfaceReveal(bool disposeCover)
    {
        _surfaceRevealTimer.Stop();
        _surfaceRevealTimer.Tick -= SurfaceRevealTimer_Tick;

        Panel cover = _surfaceRevealCover;
        _surfaceRevealCover = null;
        _surfaceRevealExpectedParent = null;
        _surfaceRevealElapsedTicks = 0;
        _surfaceRevealStableTicks = 0;
        if (disposeCover)
        {
            DisposeSurfaceCurtain(cover);
        }
    }

    /// <summary>
    /// Null is a no-op. Whichever curtain field points at this panel is cleared first, so neither
    /// field keeps a disposed panel. Hiding, detaching and disposing each sit in their own try, so
    /// one failure does not skip the later steps.
    /// </summary>
    private void DisposeSurfaceCurtain(Panel? cover)
    {
        if (cover is null) return;
        if (_fullscreenSurfaceCurtain == cover) _fullscreenSurfaceCurtain = null;
        if (_embeddedSurfaceCurtain == cover) _embeddedSurfaceCurtain = null;
        try { cover.Visible = false; } catch { }
        try { cover.Parent?.Controls.Remove(cover); } catch { }
        try { cover.Dispose(); } catch { }
    }

    /// <summary>
    /// Removes the fullscreen subscriptions: the video view handle handler, both hooks (stopped,
    /// disposed and their fields nulled) and the two timer tick handlers. The timers themselves are
    /// not stopped here.
    /// </summary>
    private void CleanupFullscreenHooks()
    {
        videoViewPlayer.HandleCreated -= FullscreenVideoView_HandleCreated;
        try { _mouseHook?.Stop(); _mouseHook?.Dispose(); } catch { }
        _mouseHook = null;
        try { _keyboardHook?.Stop();
                _keyboardHook?.Dispose(); } catch { }
        _keyboardHook = null;
        _bottomBarStateTimer.Tick -= BottomBarStateTimer_Tick;
        _hideCursorTimer.Tick -= HideCursorTimer_Tick;
    }

    /// <summary>
    /// If the video view's native handle is created while the fullscreen controller is shown,
    /// topmost ordering is re-applied against the new handle.
    /// </summary>
    private void FullscreenVideoView_HandleCreated(object? sender, EventArgs e)
    {
        if (_isFullscreen && _fullscreenControllerHost?.Visible == true)
        {
            _fullscreenControllerHost.EnsureFloatingTopmost(videoViewPlayer.Handle);
        }
    }

    /// <summary>
    /// Sizes the bottom bar to the full width of the fullscreen client area in screen coordinates,
    /// on its bottom edge, and keeps the bar's own height. For example, a client area at screen
    /// (0,0) of 1920x1080 with an 80-pixel bar gives (0,1000,1920,80). The floating controller host
    /// is repositioned afterwards.
    /// </summary>
    private void LayoutBottomBar()
    {
        if (_fsForm is null) return;

        if (_bottomBarForm is not null)
        {
            Rectangle screen = _fsForm.RectangleToScreen(_fsForm.ClientRectangle);
            _bottomBarForm.SetTargetBounds(new Rectangle(
                screen.Left,
                screen.Bottom - _bottomBarForm.Height,
                screen.Width,
                _bottomBarForm.Height));
            _bottomBarForm.BringToFront();
        }

        _fullscreenControllerHost?.RepositionAfterOwnerChange();
    }

    private void BottomBarStateTimer_Tick(object sender, EventArgs e)
    {
        if (_fsForm is null || _bottomBarForm is null) return;

        Point cursor = Cursor.Position;
        // The cursor is shown again (once, if hidden) and the hide timer restarted only when the
        // pointer actually moved, so a still pointer stays hidden after the timer fires.
        if (cursor != _lastFullscreenPointer)
        {
            _lastFullscreenPointer = cursor;
            if (_cursorHidden) Cursor.Show();
            _cursorHidden = false;
            _hideCursorTimer.Stop();
            _hideCursorTimer.Start();
        }

        Rectangle screen = _fsForm.RectangleToScreen(_fsForm.ClientRectangle);
        // While the floating controller is up and no bottom popup is open, the bar is forced
        // hidden and the rest of the tick is skipped, so the two controls are never shown
        // together.
        if (_floatingControlState != FloatingControlState.Hidden && !_bottomPopupActive)
        {
            if (_bottomControlState != BottomControlState.Hidden)
            {
                ForceBottomBarHidden();
            }
            return;
        }
        // The reveal zone is the bottom 5% of the client area, rounded up. With Top 0 and Height
        // 1080, bottomRevealTop = Ceiling(1026.0) = 1026. With Height 1079, 1025.05 rounds up to
        // 1026.
        int bottomRevealTop = screen.Top + (int)Math.Ceiling(screen.Height * 0.95d);
        bool insideBottomRevealZone = screen.Contains(cursor) && cursor.Y >= bottomRevealTop;
        // The bar's bounds count only while it is visible, so a hidden bar's area does not keep it
        // open.
        bool onBar = _bottomBarForm.IsBarVisible && _bottomBarForm.Bounds.Contains(cursor);

        if (onBar)
        {
            // The cursor's screen position is passed to the bar only while the pointer is over it.
            _bottomBarForm.HandleMouseMove(cursor);
        }

        // Being in the zone, being on the bar or having a popup open keeps the bar up and cancels
        // any leave timing. ShowBar is called only on the change from Hidden, not on every tick.
        if (insideBottomRevealZone || onBar || _bottomPopupActive)
        {
            _bottomBarLeaveTick = null;
            if (_bottomControlState == BottomControlState.Hidden)
            {
                _bottomBarForm.ShowBar(BottomAnimationMs);
            }
            _bottomControlState = BottomControlState.Visible;
            return;
        }

        // The leave time is set on the first tick outside the zone (??=) and kept on later ticks.
        // For example, if the pointer leaves at 10,000 ms, the bar hides on the first tick at or
        // after 13,000 ms, unless the pointer returns first and clears the leave time.
        if (_bottomControlState != BottomControlState.Hidden)
        {
            _bottomControlState = BottomControlState.HidePending;
            _bottomBarLeaveTick ??= TickCount64;
            if (TickCount64 - _bottomBarLeaveTick.Value >= 3000)
            {
                _bottomBarForm.HideBar(BottomAnimationMs);
                _bottomControlState = BottomControlState.Hidden;
                _bottomBarLeaveTick = null;
            }
        }
    }

    /// <summary>
    /// Ignores every button but the left one and does nothing until the fullscreen form, controller
    /// and host all exist. Any exception, including a failed BeginInvoke, is swallowed so the hook
    /// callback never throws.
    /// </summary>
    private void OnFullscreenMouseClickFromHook(PhysicalScreenPoint physicalScreenPoint, MouseButtons btn, uint tick)
    {
        if (_fsForm is null || _fullscreenController is null || _fullscreenControllerHost is null)
        {
            return;
        }

        if (btn != MouseButtons.Left)
        {
            return;
        }

        try
        {
            // Whether the click is on the controller or a popup is decided now, before the popup
            // handles the same click: a new tab can resize it away from the point.
            bool onControllerOrPopup = IsOnFullscreenControllerOrPopup(physicalScreenPoint);
            BeginInvoke(new Action(() => HandleFullscreenMouseClickOnUiThread(physicalScreenPoint, tick, onControllerOrPopup)));
        }
        catch
        {
        }
    }

    /// <summary>
    /// True when the point lies on the floating controller, one of its popups or the bottom bar's
    /// popup.
    /// </summary>
    private bool IsOnFullscreenControllerOrPopup(PhysicalScreenPoint physicalScreenPoint)
    {
        if (_fsForm is null || _fullscreenControllerHost is null) return false;
        // The form's Handle is read only when it already exists, so the conversion never forces a
        // handle to be created.
        ManagedScreenPoint managedScreenPoint = ScreenCoordinateConverter.PhysicalToManaged(_fsForm.IsHandleCreated ? _fsForm.Handle : IntPtr.Zero, physicalScreenPoint);
        return _fullscreenControllerHost.ContainsFloatingHwndAtPhysicalPoint(physicalScreenPoint)
            || _fullscreenControllerHost.ContainsInteractiveManagedScreenPoint(managedScreenPoint)
            || _bottomPopupForm?.Visible == true && _bottomPopupForm.Bounds.Contains(managedScreenPoint.ToPoint());
    }

    /// <summary>
    /// Checks run in a fixed order: suppression of the opening click, clicks outside the client
    /// area, controller or popup hits, bar hits, closing the bottom popup, hiding the controller,
    /// and otherwise opening it. Each click dismisses at most one layer.
    /// </summary>
    private void HandleFullscreenMouseClickOnUiThread(PhysicalScreenPoint physicalScreenPoint, uint hookTick, bool onControllerOrPopup)
    {
        if (_fsForm is null || _fullscreenController is null || _fullscreenControllerHost is null)
        {
            return;
        }

        IntPtr hostHandle = _fsForm.IsHandleCreated ? _fsForm.Handle : IntPtr.Zero;
        ManagedScreenPoint managedScreenPoint = ScreenCoordinateConverter.PhysicalToManaged(hostHandle, physicalScreenPoint);
        uint dpi = ScreenCoordinateConverter.GetDpi(hostHandle);
        var mouseClickContext = new FullscreenMouseClickContext(
            physicalScreenPoint,
            managedScreenPoint,
            hookTick,
            dpi);

        Point managedPoint = mouseClickContext.ManagedScreenPoint.ToPoint();
        long now = TickCount64;
        // A click at the exact physical point of the click that opened the controller is ignored
        // within 175 ms of it, so a second report of that click does not close what it just
        // opened. For example, opened at 5000 and clicked at 5120 gives age 120, which is ignored,
        // while 5200 gives age 200, which hides the controller. A negative age is never ignored.
        if (_floatingControlState != FloatingControlState.Hidden &&
            mouseClickContext.PhysicalScreenPoint == _floatingOpeningClickPhysicalPoint)
        {
            long age = now - _floatingOpeningClickTick;
            if (age >= 0 && age <= 175)
            {
                return;
            }
        }

        // Clicks that fall outside the fullscreen form's client area on screen are dropped.
        Rectangle screen = _fsForm.RectangleToScreen(_fsForm.ClientRectangle);
        if (!screen.Contains(managedPoint))
        {
            return;
        }

        // Clicks on the floating controller, its popups or the bottom popup belong to them and
        // never close them; like clicks inside the bar they only refresh the bar's hide delay.
        if (onControllerOrPopup)
        {
            KeepBottomBarVisible();
            return;
        }

        if (_bottomBarForm?.IsBarVisible == true && _bottomBarForm.Bounds.Contains(managedPoint))
        {
            KeepBottomBarVisible();
            return;
        }

        // If the bottom popup is open, the click only closes it, and a visible floating controller
        // stays open until a further click.
        if (_bottomPopupActive)
        {
            CloseBottomPopup();
            return;
        }

        if (_floatingControlState != FloatingControlState.Hidden)
        {
            HideFullscreenController();
            return;
        }

        // Stores the physical point and the time of the opening click so the suppression check
        // above can recognise that click again.
        _floatingOpeningClickPhysicalPoint = mouseClickContext.PhysicalScreenPoint;
        _floatingOpeningClickTick = now;
        ShowFullscreenController(managedPoint);
    }

    /// <summary>
    /// Does nothing if the controller, host or fullscreen form is missing or disposed. The bar is
    /// hidden and the state set to Visible before ShowAt, so the next bar tick already treats the
    /// controller as shown. The video view handle is passed only if it already exists; otherwise
    /// IntPtr.Zero is passed.
    /// </summary>
    private void ShowFullscreenController(Point screenPoint)
    {
        if (_fullscreenController is null || _fullscreenController.IsDisposed ||
            _fullscreenControllerHost is null || _fullscreenControllerHost.IsDisposed ||
            _fsForm is null)
        {
            return;
        }

        ForceBottomBarHidden();
        _floatingControlState = FloatingControlState.Visible;
        _fullscreenControllerHost.ShowAt(
            _fsForm,
            screenPoint,
            videoViewPlayer.IsHandleCreated ? videoViewPlayer.Handle : IntPtr.Zero);
    }

    private void KeepFullscreenControllerVisible()
    {
        _ = _fullscreenController;
    }

    /// <summary>
    /// Clearing the leave time restarts the 3-second hide delay from the next tick outside the
    /// zone. When the floating controller is up without a bottom popup, the bar is hidden instead.
    /// This method also handles the bottom popup's Interaction event.
    /// </summary>
    private void KeepBottomBarVisible()
    {
        if (_floatingControlState != FloatingControlState.Hidden && !_bottomPopupActive)
        {
            ForceBottomBarHidden();
            return;
        }
        _bottomBarLeaveTick = null;
    }

    private void ToggleBottomEqualizer()
    {
        ToggleBottomPopup(equalizer: true);
    }

    /// <summary>
    /// A live presenter, when one exists, takes priority. Otherwise the player's subtitle track is
    /// toggled. An active track is remembered and turned off with -1. When the track is off, the
    /// remembered track is chosen again if it is still listed, else the first listed id, and
    /// nothing happens if no tracks are listed. For example, with ids [2,3] and track 3 on, the
    /// first call sets -1 and the next call sets 3.
    /// </summary>
    private void ToggleFullscreenSubtitles()
    {
        if (_mediaPlayer is null) return;

        if (_aiSubtitleLivePresenter is not null)
        {
            _aiSubtitleLivePresenter.ToggleVisibility();
            return;
        }

        using (Media? media = _mediaPlayer.Media)
        {
            string? media_mrl = media?.Mrl;
            // The remembered track is reset whenever the media MRL differs by ordinal comparison,
            // so a track id from the previous file is never reused.
            if (!string.Equals(media_mrl, _subtitleToggleMedia, StringComparison.Ordinal))
            {
                _lastEnabledSubtitleTrack = -1;
                _subtitleToggleMedia = media_mrl;
            }

            int currentSubtitle = _mediaPlayer.Spu;
            if (currentSubtitle >= 0)
            {
                _lastEnabledSubtitleTrack = currentSubtitle;
                _mediaPlayer.SetSpu(-1);
                return;
            }

            // Negative ids are filtered out, so the -1 "off" value is never chosen as a track to
            // enable.
            int[] tracks = _mediaPlayer.SpuDescription
                .Where(t => t.Id >= 0)
                .Select(t => t.Id)
                .ToArray();

            int next = tracks.Contains(_lastEnabledSubtitleTrack)
                ? _lastEnabledSubtitleTrack
                : tracks.DefaultIfEmpty(-1).First();
            if (next >= 0) _mediaPlayer.SetSpu(next);
        }
    }

    private void ToggleBottomSubtitles()
    {
        ToggleBottomPopup(equalizer: false);
    }

    /// <summary>
    /// FullscreenUiPolicy decides from the popup's open state and whether its kind matches the
    /// request if the request only closes it. Otherwise any popup is closed and a new one of the
    /// requested kind is created and owned by the fullscreen form. The bar is then forced visible
    /// and the popup is anchored to it, inside the working area of the screen that holds the
    /// anchor.
    /// </summary>
    private void ToggleBottomPopup(bool equalizer)
    {
        if (_fullscreenController is null || _fsForm is null || _bottomBarForm is null) return;

        var kind = equalizer ? BottomBarPopupKind.Equalizer : BottomBarPopupKind.Subtitles;
        if (FullscreenUiPolicy.ShouldClosePopupOnRequestedToggle(
                _bottomPopupActive,
                _bottomPopupForm?.Kind == kind))
        {
            CloseBottomPopup();
            return;
        }

        CloseBottomPopup();
        // Because the fullscreen form owns the popup, the popup stays above it. Interaction with
        // the popup resets the bar's hide delay.
        _bottomPopupForm = new BottomBarPopupForm(kind, _fullscreenController) { Owner = _fsForm };
        _bottomPopupForm.Interaction += KeepBottomBarVisible;
        // The popup flag, the cleared leave time and the Visible state are set before ShowBar, so
        // following bar ticks keep the bar shown while the popup is open.
        _bottomPopupActive = true;
        _bottomBarForm.SetPopupState(equalizer, !equalizer);
        _bottomBarLeaveTick = null;
        _bottomControlState = BottomControlState.Visible;
        _bottomBarForm.ShowBar(BottomAnimationMs);
        Point anchor = _bottomBarForm.GetPopupAnchorScreen(equalizer);
        Rectangle workingArea = Screen.FromPoint(anchor).WorkingArea;
        _bottomPopupForm.ShowAnchored(_fsForm, anchor, workingArea);
    }


    /// <summary>
    /// The Interaction handler is removed before Close, so closing cannot call back into
    /// KeepBottomBarVisible. The flags and leave time are reset even when no popup exists, so
    /// callers can call this without checking first.
    /// </summary>
    private void CloseBottomPopup()
    {
        if (_bottomPopupForm is not null)
        {
            _bottomPopupForm.Interaction -= KeepBottomBarVisible;
            try { _bottomPopupForm.Close(); } catch { }
            try { _bottomPopupForm.Dispose(); } catch { }
            _bottomPopupForm = null;
        }
        _bottomPopupActive = false;
        _bottomBarForm?.SetPopupState(false, false);
        _bottomBarLeaveTick = null;
    }

    /// <summary>
    /// Closes the controller's own popup, hides the overlay and also closes the bottom popup. The
    /// bar is not shown here; the tick shows it again once the pointer enters the zone.
    /// </summary>
    private void HideFullscreenController()
    {
        _fullscreenController?.ClosePopup();
        _fullscreenControllerHost?.HideOverlay();
        _floatingControlState = FloatingControlState.Hidden;
        CloseBottomPopup();
    }

    /// <summary>
    /// Clears the leave time along with the state, so the next reveal starts with a fresh 3-second
    /// delay.
    /// </summary>
    private void ForceBottomBarHidden()
    {
        _bottomBarLeaveTick = null;
        _bottomControlState = BottomControlState.Hidden;
        _bottomBarForm?.HideBar(true);
    }

    private void HideCursorTimer_Tick(object sender, EventArgs e)
    {
        // Hidden once: one Show undoes one Hide, and movement restarts the timer.
        _hideCursorTimer.Stop();
        _cursorHidden = true;
        try { Cursor.Hide(); } catch { }
    }

    /// <summary>
    /// Walks the title cards in container order, and the first match wins. A movie card matches
    /// when its normalized movie path equals the file's under PathKey.Comparer, and it gets season
    /// 0 and episode 0. Otherwise a card that resolves a season and episode for the path is used.
    /// With no match the bar keeps its previous context, and an error on one card moves on to the
    /// next.
    /// </summary>
    private void UpdateBottomBarContextFromPath(string filePath)
    {
        if (_bottomBarForm is null || _bottomBarForm.IsDisposed) return;
        if (string.IsNullOrWhiteSpace(filePath)) return;
        if (cardContainer is null) return;

        foreach (Control control in cardContainer.Controls)
        {
            if (control is not TitleCard card) continue;
            try
            {
                if (card.IsMovie && !string.IsNullOrWhiteSpace(card.Structure.MoviePath) &&
                    PathKey.Comparer.Equals(PathKey.Normalize(card.Structure.MoviePath), PathKey.Normalize(filePath)))
                {
                    _bottomBarForm.SetContext(card.Structure, 0, 0);
                    return;
                }

                if (card.TryResolveSeasonEpisodeForPath(filePath, out int season, out int episode))
                {
                    _bottomBarForm.SetContext(card.Structure, season, episode);
                    return;
                }
            }
            catch
            {
                // UI context is best-effort only.
            }
        }
    }
    [Conditional("DEBUG")]
    private static void DebugFullscreen(string message)
    {
    }
    /// <summary>
    /// Core.Initialize runs before any LibVLC object is created. The LibVLC instance is built by
    /// the subtitle style engine from the current settings, and the player's events are bound at
    /// once. Any failure is logged and rethrown to the caller.
    /// </summary>
    private void InitVlc()
    {
        PlaybackDiagnostics.Write("Initializing LibVLC.");
        try
        {
            Core.Initialize();

            _libVLC = SubtitleStyleEngine.Create(SubtitleStyleSettings.Current);
            _mediaPlayer = new MediaPlayer(_libVLC);
            BindMediaPlayerEvents(_mediaPlayer);

            PlaybackDiagnostics.Write("LibVLC and MediaPlayer initialized successfully.");
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Write("LibVLC initialization failed.", ex);
            throw;
        }
    }

    /// <summary>
    /// The logging lambdas read _currentVideoPath when each event fires, not when they are bound.
    /// Because they are anonymous, they cannot be unsubscribed later.
    /// </summary>
    private void BindMediaPlayerEvents(MediaPlayer player)
    {
        player.Playing += MediaPlayer_Playing;
        player.EncounteredError += (_, _) =>
            PlaybackDiagnostics.Write("MediaPlayer EncounteredError. path=" + (_currentVideoPath ?? "<none>"));
        player.EndReached += (_, _) =>
            PlaybackDiagnostics.Write("MediaPlayer EndReached. path=" + (_currentVideoPath ?? "<none>"));
        player.Stopped += (_, _) =>
            PlaybackDiagnostics.Write($"MediaPlayer Stopped. path={_currentVideoPath ?? "<none>"}, switching={_isSwitchingMedia}");
    }


    /// <summary>
    /// Player mouse input is turned off on every Playing event. Automatic fullscreen happens once
    /// per path, compared without case. The path is stored before the call is queued, so later
    /// Playing events for the same file do not enter fullscreen again. When both paths are null
    /// they compare equal, so fullscreen is not entered.
    /// </summary>
    private void MediaPlayer_Playing(object? sender, EventArgs e)
    {
        if (_mediaPlayer is null) return;
        try { _mediaPlayer.EnableMouseInput = false; } catch { }
        bool startFullscreenNow =
            AppSettingsStore.Current.StartPlaybackFullscreen &&
            !_isFullscreen &&
            !string.Equals(_autoFullscreenAppliedPath, _currentVideoPath, StringComparison.OrdinalIgnoreCase);

        if (!startFullscreenNow) return;

        _autoFullscreenAppliedPath = _currentVideoPath;
        try
        {
            BeginInvoke(new Action(EnterFullScreen));
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Write("Automatic fullscreen failed.", ex);
        }
    }

    private void InitDatabase()
    {
        WatchHistoryDb.InitializeDatabase(true);
    }

    private void InitFormBasics()
    {
        StartPosition = FormStartPosition.CenterScreen;
        // The window starts square at 90% of the primary screen's working-area height; a
        // 1040-pixel height gives 936x936. MinimumSize, set afterwards, keeps both sides at 720 or
        // more.
        int initialSize = (int)(Screen.PrimaryScreen.WorkingArea.Height * 0.90);
        Width = initialSize;
        Height = initialSize;
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = true;
        ControlBox = false;
        ShowIcon = true;
        ShowInTaskbar = true;
        MinimumSize = new Size(720, 720);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "DraviVex";
        BackColor = Color.Black;
        LoadTalvelioWindowIcon();
        // The native icon is re-applied each time the form's handle is created, which covers a
        // load that ran before any handle existed.
        HandleCreated += (_, _) => ApplyNativeTalvelioWindowIcon();

        try
        {
            DoubleBuffered = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing icon file leaves the default icon in place without logging. The 32x32 image is
    /// cloned because loadedIcon is disposed at the end of its using scope. If the handle already
    /// exists, the icon is applied natively at once; otherwise the HandleCreated handler does it.
    /// </summary>
    private void LoadTalvelioWindowIcon()
    {
        try
        {
            string icoPath = Path.Combine(AppContext.BaseDirectory, "dravivex.ico");

            if (!File.Exists(icoPath))
            {
                return;
            }

            using Icon loadedIcon = new Icon(icoPath, new Size(32, 32));
            Icon = (Icon)loadedIcon.Clone();

            if (IsHandleCreated)
            {
                ApplyNativeTalvelioWindowIcon();
            }
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Write("Could not load Talvelio window icon.", ex);
        }
    }

    private void ApplyNativeTalvelioWindowIcon()
    {
        try
        {
            if (!IsHandleCreated || Icon is null)
            {
                return;
            }

            IntPtr iconHandle = Icon.Handle;

            // In WM_SETICON, wParam 0 sets the small icon and 1 the big icon, so both use the same
            // handle.
            SendMessage(Handle, WmSetIcon, new IntPtr(0), iconHandle);
            SendMessage(Handle, WmSetIcon, new IntPtr(1), iconHandle);
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Write("Could not apply native Talvelio window icon.", ex);
        }
    }

    private void WireFormEvents()
    {
        ResizeBegin += (_, _) => BeginInteractiveResize();
        Resize += (_, _) =>
        {
            HandleResponsiveResize();
        };
        ResizeEnd += (_, _) => EndInteractiveResize();
        LocationChanged += (_, _) =>
        {
            try { SyncMiniPlayerPlaybackOverlay(); } catch { }
        };
        // The advert panel is built during Load. Library initialization is queued to run after
        // Load returns, and StartLibraryServices runs even if that initialization failed.
        Load += (s, e) =>
        {
            _isFirstRun = false;
            ConfigureMainWindowMaximizeMode();
            EnsureAdvertPanel();
            PositionAdvertPanel();
            BeginInvoke(new Action(async () =>
            {
                try
                {
                    await InitializeLibrariesAsync();
                }
                catch (Exception ex)
                {
                    StartupDiagnostics.Write("Library initialization failed.", ex);
                }
                StartLibraryServices();
            }));
        };
        FormClosing += (_, _) =>
        {
            // The volume is saved only when remembering is on and a player exists, and it is
            // clamped to 0..100, so 125 is stored as 100.
            if (!AppSettingsStore.Current.RememberLastVolume || _mediaPlayer is null) return;
            try
            {
                AppSettingsStore.Current.LastVolume = Math.Clamp(_mediaPlayer.Volume, 0, 100);
                AppSettingsStore.Save();
            }
            catch (Exception ex)
            {
                PlaybackDiagnostics.Write("Could not save last volume.", ex);
            }
        };
    }

    /// <summary>
    /// Returns early while a live panel exists. It creates a hidden black panel filled by a
    /// zoom-mode picture box and adds it to the form.
    /// </summary>
    private void EnsureAdvertPanel()
    {
        try
        {
            if (_advertPanel is not null && !_advertPanel.IsDisposed) return;
            _advertPanel = new Panel { BackColor = Color.Black, Visible = false };
            _advertPictureBox = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
            _advertPanel.Controls.Add(_advertPictureBox);
            Controls.Add(_advertPanel);
        }
        catch { }
    }

    /// <summary>
    /// The image is copied into a new Bitmap, so the passed image stays the caller's to dispose,
    /// while the previously shown copy is disposed here. Null clears the banner and marks content
    /// unavailable, and then the panel and the responsive layout are recalculated.
    /// </summary>
    internal void SetAdvertBannerImage(Image? image)
    {
        EnsureAdvertPanel();
        if (_advertPanel is null || _advertPanel.IsDisposed || _advertPictureBox is null || _advertPictureBox.IsDisposed) return;
        _advertPictureBox.Image?.Dispose();
        _advertPictureBox.Image = image is null ? null : new Bitmap(image);
        _advertContentAvailable = image is not null;
        PositionAdvertPanel();
        _pendingResponsiveLayout = true;
        HandleResponsiveResize();
    }

    private void PositionAdvertPanel()
    {
        if (_advertPanel is null || _advertPanel.IsDisposed) return;
        // With the AdFree entitlement or no content, the panel is hidden and collapsed to zero
        // height at the bottom edge.
        if (SolriRen.Services.EntitlementService.Has(SolriRen.Services.ProFeature.AdFree) || !_advertContentAvailable)
        {
            _advertPanel.Visible = false;
            _advertPanel.SetBounds(0, ClientSize.Height, Math.Max(1, ClientSize.Width), 0);
            return;
        }

        try
        {
            MainWindowLayoutGeometry geometry = MainWindowLayoutPolicy.Calculate(ClientSize, 90);
            // The top is the client height minus the banner height, never below 0. A 1000-pixel
            // client with a 90-pixel banner puts it at y 910. Any failure hides the panel.
            _advertPanel.SetBounds(0, Math.Max(0, ClientSize.Height - geometry.BannerHeight), Math.Max(1, ClientSize.Width), geometry.BannerHeight);
            _advertPanel.Visible = geometry.BannerHeight > 0;
            if (_advertPanel.Visible)
            {
                _advertPanel.BringToFront();
            }
        }
        catch
        {
            _advertPanel.Visible = false;
        }
    }

    private int CurrentAdvertReservedHeight
    {
        get
        {
            // Reserves the same 90 that PositionAdvertPanel passes to the layout policy, or 0 when
            // no banner shows, so the content layout and the banner agree.
            if (!_advertContentAvailable || SolriRen.Services.EntitlementService.Has(SolriRen.Services.ProFeature.AdFree))
                return 0;
            return 90;
        }
    }

    private void BuildLayout()
    {
    }

    /// <summary>
    /// The menu spans the top. The left column width comes from the responsive policy, the
    /// top-right region fills the rest of topRegion, and the card container fills the area right of
    /// the column below the menu. A stage child with empty bounds keeps its previous bounds.
    /// </summary>
    private void ResizeAllPanels()
    {
        MainWindowLayoutGeometry geometry = MainWindowLayoutPolicy.Calculate(ClientSize, CurrentAdvertReservedHeight);
        MainContentResponsiveLayout responsiveLayout = MainContentResponsivePolicy.Calculate(
            ClientSize,
            _normalLayoutReferenceClientSize,
            _isPseudoMaximized,
            CurrentAdvertReservedHeight);
        int leftColumnWidth = responsiveLayout.LeftColumnWidth;

        if (menuPanel is not null)
        {
            menuPanel.SetBounds(0, 0, ClientSize.Width, geometry.MenuHeight);
        }

        LayoutHeaderBands(geometry);

        try
        {
            if (topLeft is not null && !topLeft.IsDisposed)
            {
                // Keeps the width between 1 and the client width minus 1; a client 800 wide with a
                // requested 900 gives 799.
                topLeft.Width = Math.Clamp(leftColumnWidth, 1, Math.Max(1, ClientSize.Width - 1));
            }
        }
        catch
        {
        }

        if (topRight is not null && topLeft is not null)
        {
            topRight.Dock = DockStyle.None;
            topRight.SetBounds(leftColumnWidth, 0, Math.Max(1, topRegion.ClientSize.Width - leftColumnWidth), topRegion.ClientSize.Height);
            topLeft.Height = topRegion.ClientSize.Height;
        }

        PositionLibraryCategories();

        EnsureLeftColumnPanel();
        if (leftColumnPanel is not null && !leftColumnPanel.IsDisposed)
        {
            // With a left column panel present, the info and player panels are placed inside it
            // with a 1-pixel inset. Otherwise they are placed on the form and shifted down by the
            // menu height.
            leftColumnPanel.SetBounds(0, geometry.MenuHeight, leftColumnWidth, geometry.ContentHeight);
            LeftColumnStageLayout stage = LeftColumnChildLayoutPolicy.CalculateStage(responsiveLayout.LeftStageClientSize);
            if (!stage.InfoBounds.IsEmpty)
            {
                infoPanel?.SetBounds(
                    1 + stage.InfoBounds.Left,
                    1 + stage.InfoBounds.Top,
                    stage.InfoBounds.Width,
                    stage.InfoBounds.Height);
            }

            if (!stage.PlayerBounds.IsEmpty)
            {
                playerPanel?.SetBounds(
                    1 + stage.PlayerBounds.Left,
                    1 + stage.PlayerBounds.Top,
                    stage.PlayerBounds.Width,
                    stage.PlayerBounds.Height);
            }
        }
        else
        {
            LeftColumnStageLayout stage = LeftColumnChildLayoutPolicy.CalculateStage(responsiveLayout.LeftStageClientSize);
            if (!stage.InfoBounds.IsEmpty)
            {
                infoPanel?.SetBounds(stage.InfoBounds.Left, geometry.MenuHeight + stage.InfoBounds.Top, stage.InfoBounds.Width, stage.InfoBounds.Height);
            }

            if (!stage.PlayerBounds.IsEmpty)
            {
                playerPanel?.SetBounds(stage.PlayerBounds.Left, geometry.MenuHeight + stage.PlayerBounds.Top, stage.PlayerBounds.Width, stage.PlayerBounds.Height);
            }
        }

        ResizeLeftColumnInnerSurfaces();

        cardContainer?.SetBounds(leftColumnWidth, geometry.MenuHeight, Math.Max(1, ClientSize.Width - leftColumnWidth), geometry.ContentHeight);
    }

    /// <summary>
    /// Each inner surface is resized only while it is still a child of its panel, so surfaces
    /// parented elsewhere are left alone. Dock and Bounds are both set before PerformLayout, and
    /// each panel has its own try so one failure does not block the other.
    /// </summary>
    private void ResizeLeftColumnInnerSurfaces()
    {
        try
        {
            if (infoPanel is not null && !infoPanel.IsDisposed)
            {
                if (_topLeftInfoTmdb is not null && !_topLeftInfoTmdb.IsDisposed && ReferenceEquals(_topLeftInfoTmdb.Parent, infoPanel))
                {
                    _topLeftInfoTmdb.Dock = DockStyle.Fill;
                    _topLeftInfoTmdb.Bounds = infoPanel.ClientRectangle;
                }

                if (_topLeftInfo is not null && !_topLeftInfo.IsDisposed && ReferenceEquals(_topLeftInfo.Parent, infoPanel))
                {
                    _topLeftInfo.Dock = DockStyle.Fill;
                    _topLeftInfo.Bounds = infoPanel.ClientRectangle;
                }
                infoPanel.PerformLayout();
            }
        }
        catch
        {
        }

        try
        {
            if (playerPanel is not null && !playerPanel.IsDisposed)
            {
                if (_playerVideoHost is not null && !_playerVideoHost.IsDisposed && ReferenceEquals(_playerVideoHost.Parent, playerPanel))
                {
                    _playerVideoHost.Dock = DockStyle.Fill;
                    _playerVideoHost.Bounds = playerPanel.ClientRectangle;
                }

                if (_playerOverlayHost is not null && !_playerOverlayHost.IsDisposed && ReferenceEquals(_playerOverlayHost.Parent, playerPanel))
                {
                    _playerOverlayHost.Dock = DockStyle.Fill;
                    _playerOverlayHost.Bounds = playerPanel.ClientRectangle;
                }
                playerPanel.PerformLayout();
            }
        }
        catch
        {
        }
    }
}
