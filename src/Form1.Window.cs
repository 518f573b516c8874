using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SolriRen.Configuration;
using SolriRen.Models;
using SolriRen.Services;

namespace SolriRen;

/// <summary>
/// Window state of the main form (borderless move and pseudo-maximize, sorting, preview and
/// fullscreen state) and the services the constructor creates.
/// </summary>
public partial class Form1
{
    /// <summary>
    /// Fade time of the fullscreen bottom bar when it shows or hides.
    /// </summary>
    private const int BottomAnimationMs = 250;
    private const int WmSetIcon = 0x0080;
    private const int WmNcLButtonDown = 0x00A1;
    private const int HtCaption = 2;

    private BackendOptions _backendOptions;
    private bool _tmdbEnsuredOnce;

    // Title sort row.
    private bool _abcHover;
    private bool _abcSorted;
    private bool _latestHover;
    private bool _latestSorted;

    // Layout.
    private bool _advertContentAvailable;
    private bool _interactiveResizeActive;
    private bool _isPseudoMaximized;
    private int _layoutTransitionDepth;
    private Point _windowDragCursorStart;
    private Point _windowDragLocationStart;
    private bool _windowDragFallbackWired;

    // Preview surface.
    private PlayerSurfaceMode _playerSurfaceMode;
    private EpisodeContext _pendingEpisodePreviewContext;
    private string? _pendingEpisodePreviewPath;
    private EpisodeContext _selectedPreviewEpisodeContext;
    private string? _selectedPreviewSeriesId;
    private string? _selectedPreviewImageLocalPath;
    private string? _appliedOverlayPreviewImagePath;
    private CancellationTokenSource _previewArtworkCts;
    private int _previewArtworkSerial;
    private Control _surfaceRevealExpectedParent;
    private bool _surfaceRevealForFullscreen;
    private long _surfaceRevealInitialMediaTimeMs;
    private int _surfaceRevealElapsedTicks;
    private int _surfaceRevealStableTicks;

    // Fullscreen.
    private string? _autoFullscreenAppliedPath;
    private string? _subtitleDownloadModeAppliedPath;
    private string? _subtitleToggleMedia;
    private BottomControlState _bottomControlState;
    private long? _bottomBarLeaveTick;
    private PhysicalScreenPoint? _floatingOpeningClickPhysicalPoint;
    private Point _lastFullscreenPointer;
    private bool _cursorHidden;
    private LowLevelKeyboardHook _keyboardHook;
    private LowLevelMouseHook _mouseHook;

    private float CurrentUiScale => UiScaleController.UiScale;

    /// <summary>
    /// Milliseconds of a monotonic clock (net48 has no Environment.TickCount64).
    /// </summary>
    private static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));

    /// <summary>
    /// Shows the series in the info panel and, while nothing plays, its backdrop on the player
    /// surface. Playback is never interrupted by a selection.
    /// </summary>
    private void OnSeriesSelected(SeriesStructure structure)
    {
        if (structure is null || IsDisposed) return;
        HideDropPanels();

        TitleCard? card = cardContainer?.Controls.OfType<TitleCard>().FirstOrDefault(c => ReferenceEquals(c.Structure, structure));
        ResolvedSeries? metadata = card?.Metadata;
        try
        {
            _topLeftInfoTmdb?.SetSeriesInfo(
                metadata?.Title ?? structure.SeriesTitle,
                metadata?.FirstAirDate is { Length: >= 4 } date ? date.Substring(0, 4) : structure.ReleaseYear?.ToString(CultureInfo.InvariantCulture) ?? "",
                string.Join(", ", metadata?.Genres ?? new List<string>()),
                metadata?.Overview ?? structure.Plot ?? "",
                string.Join(", ", metadata?.Cast ?? new List<string>()),
                metadata?.FirstAirDate ?? "",
                card?.PosterUrl ?? structure.ArtworkPath ?? "",
                "");
        }
        catch (Exception ex)
        {
            PlaybackDiagnostics.Write("Series info could not be shown.", ex);
        }

        if (_playerSurfaceMode == PlayerSurfaceMode.Playing)
        {
            _selectedPreviewSeriesId = structure.SeriesId;
            return;
        }

        _ = ApplyPreviewArtworkAfterStopAsync(metadata?.BackdropPath ?? "", structure.SeriesId, structure.MediaType);
    }

    /// <summary>
    /// The borderless window maximizes to the working area of its screen (the taskbar stays
    /// visible) and restores to the bounds it had before.
    /// </summary>
    private void ToggleWindowMaximize()
    {
        RunAtomicLayoutTransition(() =>
        {
            if (_isPseudoMaximized)
            {
                _isPseudoMaximized = false;
                if (!_normalWindowRestoreBounds.IsEmpty)
                    Bounds = _normalWindowRestoreBounds;
            }
            else
            {
                if (WindowState != FormWindowState.Normal)
                    WindowState = FormWindowState.Normal;
                _normalWindowRestoreBounds = Bounds;
                _isPseudoMaximized = true;
                Bounds = Screen.FromControl(this).WorkingArea;
            }

            _pendingResponsiveLayout = true;
            ApplyResponsiveLayoutCore();
        });
        _btnMaximize?.Invalidate();
    }

    /// <summary>
    /// Dragging the empty top row moves the window, as a title bar would. Where user32 is not
    /// there (Mono outside Windows) the row moves the window itself while the button is held.
    /// </summary>
    private void TopMenuRow_MouseDownForWindowMove(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || e.Clicks > 1 || _isPseudoMaximized) return;
        try
        {
            ReleaseCapture();
            SendMessage(Handle, WmNcLButtonDown, (IntPtr)HtCaption, IntPtr.Zero);
            return;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }

        if (sender is not Control row) return;
        _windowDragCursorStart = Cursor.Position;
        _windowDragLocationStart = Location;
        if (_windowDragFallbackWired) return;
        _windowDragFallbackWired = true;
        row.MouseMove += (_, move) =>
        {
            if (move.Button != MouseButtons.Left || _isPseudoMaximized) return;
            Point cursor = Cursor.Position;
            Location = new Point(
                _windowDragLocationStart.X + cursor.X - _windowDragCursorStart.X,
                _windowDragLocationStart.Y + cursor.Y - _windowDragCursorStart.Y);
        };
    }

    /// <summary>
    /// Shows a found episode still or movie backdrop on the preview surface, unless a video plays
    /// there. Safe to call from any thread.
    /// </summary>
    private void ApplySeriesPreviewStillImage(string localPath)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action<string>(ApplySeriesPreviewStillImage), localPath); } catch { }
            return;
        }

        if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath)) return;
        _selectedPreviewImageLocalPath = localPath;
        if (_playerSurfaceMode != PlayerSurfaceMode.Playing)
            SetOverlayPreviewImageFromPath(localPath);
    }

    /// <summary>
    /// Downloads the movie's backdrop into the image cache and shows it, when the movie (given by
    /// its file) is still the one waiting in the preview.
    /// </summary>
    private async Task EnsureMovieBackdropShownAsync(int tmdbId, string? filePath = null)
    {
        if (tmdbId <= 0) return;
        string? local = await ResolveSeriesBackdropLocalPathSafe(tmdbId.ToString(CultureInfo.InvariantCulture), "movie").ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(local)) return;
        if (filePath is not null && !string.Equals(filePath, _pendingEpisodePreviewPath, StringComparison.InvariantCultureIgnoreCase)) return;
        ApplySeriesPreviewStillImage(local);
    }

    /// <summary>
    /// The first positive value, or 0.
    /// </summary>
    private static int FirstNonZero(int? first, int? second, int? third = default)
        => new[] { first, second, third }.FirstOrDefault(x => x > 0) ?? 0;

    private sealed record LiveEpisodeStill(string EpisodeStillLocalPath);

    /// <summary>
    /// The still this session already resolved for the episode (the in-memory cache of
    /// ResolveEpisodePreviewImageLocalPathSafe), or null.
    /// </summary>
    private LiveEpisodeStill? FindResolvedEpisodeStill(EpisodeContext ctx)
    {
        string mediaType = string.Equals(ctx.MediaType, "movie", StringComparison.OrdinalIgnoreCase) ? "movie" : "tv";
        return _episodeStillLocalCache.TryGetValue($"{mediaType}:{ctx.SeriesId}:{ctx.SeasonNumber}:{ctx.EpisodeNumber}", out string? path) && !string.IsNullOrWhiteSpace(path)
            ? new LiveEpisodeStill(path)
            : null;
    }

    private static Control? FindSettingsFooterButtonRow(SettingsForm dialog)
        => dialog.Controls.Find(SettingsForm.FooterButtonRowName, true).FirstOrDefault();

    private static bool TryPersistSettingsDialog(SettingsForm dialog, out string error)
        => dialog.TrySave(out error);

    private static void ResetSettingsRescanRequest(SettingsForm dialog)
        => dialog.RescanRequested = false;

    /// <summary>
    /// Sends a window message. Without user32 (Mono outside Windows) nothing is sent: the callers
    /// only pause redraw or set icons, which that platform does without.
    /// </summary>
    private static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
    {
        try { return SendMessageNative(hWnd, msg, wParam, lParam); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return IntPtr.Zero; }
    }

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern IntPtr SendMessageNative(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    /// <summary>
    /// Form.DpiChanged and its handler type are missing on Mono; the subscription is made in its own
    /// method so only it fails there.
    /// </summary>
    private static void SubscribeDpiChanged(Form form, Action handler)
    {
        try { SubscribeDpiChangedCore(form, handler); }
        catch (MissingMethodException) { }
        catch (TypeLoadException) { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SubscribeDpiChangedCore(Form form, Action handler)
        => form.DpiChanged += (_, _) => handler();

    /// <summary>Queues a UI action to run after the current call returns, like SafeUi from another thread.</summary>
    private void PostUi(Action a)
    {
        try
        {
            if (!IsDisposed && IsHandleCreated) BeginInvoke(a);
        }
        catch { }
    }
}
