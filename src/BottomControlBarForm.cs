/*
 * Shows the playback bar as a borderless, top-most window that never takes focus, floating over
 * the player. Layout, hit testing and drawing are handed to the playback, season/episode and
 * renderer components, whose events are re-raised here. Every change draws a whole frame into a
 * premultiplied ARGB bitmap and pushes it through `UpdateLayeredWindow`, with `_alpha` as the
 * global opacity. When those native calls are missing, the frame falls back to `BackgroundImage`
 * and `Opacity`. `SetTargetBounds` must be called before showing or hiding, since the show and
 * hide positions start at 0.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;
using SolriRen.Subtitles;

namespace SolriRen;

public sealed class BottomControlBarForm : Form
{
    private readonly MediaPlayer _mp;

    private const int BarHeight = 90;
    /// <summary>
    /// Space in pixels between the playback controls' right edge and where the season/episode
    /// layout begins.
    /// </summary>
    private const int TITLE_GAP_PX = 80;

    /// <summary>
    /// Setting `Height` in the constructor raises `OnResize` before the child components exist, so
    /// every handler returns early until this becomes true.
    /// </summary>
    private bool _isInitialized;

    private System.Windows.Forms.Timer? _fadeTimer;
    /// <summary>
    /// Snapshot taken by `AnimateTo` and read on each `FadeTimer_Tick`.
    /// </summary>
    private double _fadeFrom, _fadeTo;
    private int _fadeMs;
    private DateTime _fadeStart;

    /// <summary>
    /// Ranges 0..1. It is both the fade level and, scaled to 0..255, the window's constant alpha,
    /// and it is 0.93 when fully shown.
    /// </summary>
    private double _alpha;
    private int _shownTop;
    /// <summary>
    /// Set to the target bounds' bottom, so hiding slides the bar down by one bar height while it
    /// fades.
    /// </summary>
    private int _hiddenTop;
    private int _animationFromTop;
    private int _animationToTop;

    /// <summary>
    /// Stays true while any alpha remains or an animation is running, including a hide that has not
    /// finished.
    /// </summary>
    public bool IsBarVisible => _alpha > 0.001 || _fadeTimer?.Enabled == true;

    /// <summary>
    /// Redraws every 60 ms (about 16 frames a second), but only while visible, so the frame keeps
    /// up with player state.
    /// </summary>
    private readonly System.Windows.Forms.Timer _uiTimer;

    #region Child components

    private readonly BottomBarPlaybackControls _playback;
    private readonly BottomBarSeasonEpisode _seasonEpisode;
    private readonly BottomBarRenderer _renderer;

    #endregion

    public event Action<string>? EpisodePathClicked;
    public event Action? Interaction;
    public event Action? EqualizerRequested;
    public event Action? SubtitlesRequested;
    public event Action<string>? StatusRequested;

    public BottomControlBarForm(MediaPlayer mp)
    {
        _mp = mp;
        _isInitialized = false;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        ShowInTaskbar = false;
        DoubleBuffered = true;
        Height = BarHeight;
        Opacity = 1;
        BackColor = Color.Black;

		_playback = new BottomBarPlaybackControls(_mp);
		_seasonEpisode = new BottomBarSeasonEpisode(new BottomBarStateCalculator());
		// The renderer gets the same component instances, so whatever state they hold is what gets
		// drawn.
		_renderer = new BottomBarRenderer(_mp, _playback, _seasonEpisode);

        // Child events are re-raised as this form's events, so owners subscribe in one place.
        _playback.EqualizerRequested += () => EqualizerRequested?.Invoke();
        _playback.SubtitlesRequested += () => SubtitlesRequested?.Invoke();
        // The subtitle check is handled here rather than passed on.
        _playback.CheckSubtitleRequested += CheckSubtitleAsync;
        _playback.StatusRequested += text => StatusRequested?.Invoke(text);

        _seasonEpisode.EpisodePathClicked += p => EpisodePathClicked?.Invoke(p);

        // Every press raises `Interaction`, even one that hits nothing. The playback controls get
        // the first chance, and the season/episode area is asked only when playback declines.
        MouseDown += (_, e) =>
        {
            if (!_isInitialized) return;

            Interaction?.Invoke();
            if (_playback.HandleMouseDown(e.Location, Width, Height))
            {
                RenderLayered();
                return;
            }
            if (_seasonEpisode.HandleMouseDown(e.Location))
            {
                RenderLayered();
                return;
            }
        };

        // Move and release events reach only the playback controls. Season/episode hover comes in
        // through `HandleMouseMove` with screen coordinates.
        MouseMove += (_, e) =>
        {
            if (_playback.HandleMouseMove(e.Location))
            {
                Interaction?.Invoke();
                RenderLayered();
            }
        };

        MouseUp += (_, e) =>
        {
            if (_playback.HandleMouseUp(e.Location))
            {
                Interaction?.Invoke();
                RenderLayered();
            }
        };

        _uiTimer = new System.Windows.Forms.Timer { Interval = 60 };
        _uiTimer.Tick += (_, __) =>
        {
            if (!_isInitialized) return;
            if (_alpha > 0.001) RenderLayered();
        };
        _uiTimer.Start();

        RecalcLayout();
        _isInitialized = true;
    }

    /// <summary>
    /// Returns at once while a download is busy. Otherwise it posts a searching status, awaits the
    /// search, and then, unless the form was disposed in the meantime, renders and posts the result
    /// text.
    /// </summary>
    private async void CheckSubtitleAsync()
    {
        if (SubtitleQuickDownload.IsBusy) return;

        StatusRequested?.Invoke(SubtitleQuickDownload.SearchingStatusText());
        RenderLayered();

        PreferredSubtitleOperationResult result = await SubtitleQuickDownload.FindPreferredAndAttachAsync(_mp, CancellationToken.None);
        if (IsDisposed)
        {
            return;
        }

        RenderLayered();
        StatusRequested?.Invoke(SubtitleQuickDownload.StatusText(result));
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // `NOACTIVATE` with `ShowWithoutActivation` keeps focus in the main window when the
            // bar is shown or clicked. `LAYERED` is required by `UpdateLayeredWindow`, and
            // `TOOLWINDOW` keeps the bar out of the task switcher.
            const int WS_EX_NOACTIVATE = 0x08000000;
            const int WS_EX_LAYERED = 0x00080000;
            const int WS_EX_TOOLWINDOW = 0x00000080;
            cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_LAYERED | WS_EX_TOOLWINDOW;
            return cp;
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (!_isInitialized) return;
        RenderLayered();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (!_isInitialized) return;
        // Child layout has to be recalculated before rendering, because the renderer draws at the
        // positions it sets.
        RecalcLayout();
        RenderLayered();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Timers are stopped before disposal so no `Tick` runs against a disposed form, and
            // each step is wrapped so one failure does not skip the rest.
            try { _uiTimer.Stop(); } catch { }
            try { _uiTimer.Dispose(); } catch { }
            try { _fadeTimer?.Stop(); } catch { }
            try { _fadeTimer?.Dispose(); } catch { }
        }
        base.Dispose(disposing);
    }

    #region Public API

    public void ShowBar(int fadeMs)
    {
        // 0.93 keeps the shown bar slightly translucent.
        AnimateTo(0.93, _shownTop, fadeMs);
        BringToFront();
    }

    public void HideBar(int fadeMs)
    {
        AnimateTo(0.0, _hiddenTop, fadeMs);
    }

    /// <summary>
    /// `immediate` jumps straight there. Otherwise a hide takes 350 ms and a show takes 250 ms.
    /// </summary>
    public void HideBar(bool immediate) => HideBar(immediate ? 0 : 350);
    public void ShowBar(bool immediate) => ShowBar(immediate ? 0 : 250);

    public void SetContext(
        SeriesStructure structure,
        int currentSeason,
        int currentEpisode)
    {
        if (!_isInitialized) return;

        _seasonEpisode.SetContext(structure, currentSeason, currentEpisode);
        RenderLayered();
    }

    public void SetPopupState(bool equalizer, bool subtitles)
    {
        _playback.EqualizerActive = equalizer;
        _playback.SubtitlesActive = subtitles;
        RenderLayered();
    }

    public Point GetPopupAnchorScreen(bool equalizer)
    {
        var local = _playback.GetPopupAnchor(equalizer);
        // Only the X offset is taken from the component, so the anchor always sits on the bar's
        // top edge in screen coordinates.
        return new Point(Left + local.X, Top);
    }

    /// <summary>
    /// Ignored while fully transparent. Screen points become form points by subtracting `Left` and
    /// `Top`; for example, (500,900) with the form at (100,850) gives (400,50).
    /// </summary>
    public void HandleMouseMove(Point screenPt)
    {
        if (!_isInitialized) return;
        if (_alpha <= 0.001) return;

        Interaction?.Invoke();

        Point local = new Point(
            screenPt.X - Left,
            screenPt.Y - Top
        );

        if (_seasonEpisode.HandleMouseMove(local))
        {
            RenderLayered();
        }
    }

    public void SetTargetBounds(Rectangle bounds)
    {
        _shownTop = bounds.Top;
        _hiddenTop = bounds.Bottom;
        // A visible bar keeps the higher of its current `Top` and the new shown top (for example,
        // 950 and 900 give 900), while a hidden bar is parked at the hidden top.
        Bounds = new Rectangle(bounds.Left, IsBarVisible ? Math.Min(Top, _shownTop) : _hiddenTop, bounds.Width, bounds.Height);
    }

    #endregion

    #region Animation & rendering

    private void AnimateTo(double target, int targetTop, int fadeMs)
    {
        if (!_isInitialized) return;

        // When the duration is zero or less, the target is applied at once and no timer is used.
        target = Math.Clamp(target, 0.0, 1.0);

        if (fadeMs <= 0)
        {
            _alpha = target;
            Top = targetTop;
            RenderLayered();
            return;
        }

        _fadeTimer ??= new System.Windows.Forms.Timer { Interval = 15 };
        // Removing the handler before adding it keeps exactly one subscription however often this
        // is called.
        _fadeTimer.Tick -= FadeTimer_Tick;
        _fadeTimer.Tick += FadeTimer_Tick;

        // The animation starts from the current alpha and `Top`, so reversing mid-animation
        // continues smoothly from where it is.
        _fadeFrom = _alpha;
        _fadeTo = target;
        _animationFromTop = Top;
        _animationToTop = targetTop;
        _fadeMs = fadeMs;
        _fadeStart = DateTime.UtcNow;

        _fadeTimer.Stop();
        _fadeTimer.Start();
    }

	private void FadeTimer_Tick(object? sender, EventArgs e)
	{
		if (!_isInitialized) return;

		// Progress comes from wall-clock time, so timer jitter cannot stretch the animation. At 1
		// or more, the final values are snapped in and the timer stops.
		var elapsedMs = (DateTime.UtcNow - _fadeStart).TotalMilliseconds;
		var progress = elapsedMs / _fadeMs;

		if (progress >= 1.0)
		{
			_alpha = _fadeTo;
			Top = _animationToTop;
			_fadeTimer?.Stop();
			RenderLayered();
			return;
		}

		// Smoothstep: eases the start and the end
		var t = progress * progress * (3 - 2 * progress);
		// For example, progress 0.25 gives t = 0.15625, so fading from 0 to 0.93 gives an alpha of
		// about 0.145.
		_alpha = _fadeFrom + (_fadeTo - _fadeFrom) * t;
		_alpha = Math.Clamp(_alpha, 0.0, 1.0);
		// `Top` uses the same t. For example, moving from 990 to 900 gives 990 − 14.06, which
		// rounds to 976.
		Top = (int)Math.Round(_animationFromTop + (_animationToTop - _animationFromTop) * t);

		RenderLayered();
	}

    private void RecalcLayout()
    {
        if (Width <= 0 || Height <= 0) return;

        // Playback is laid out first because the season/episode area starts at its right edge plus
        // the title gap.
        _playback.RecalcLayout(Width, Height);

        int rightEdge = _playback.GetRightEdgePx() + TITLE_GAP_PX;
        _seasonEpisode.RecalcLayout(Width, Height, rightEdge);
    }

    #region Layered rendering

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int x, y; public POINT(int x, int y) { this.x = x; this.y = y; } }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE { public int cx, cy; public SIZE(int cx, int cy) { this.cx = cx; this.cy = cy; } }

    /// <summary>
    /// Matches the native four-byte blend structure, which is why `Pack` is 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    private const int ULW_ALPHA = 0x00000002;
    private const byte AC_SRC_OVER = 0x00;
    /// <summary>
    /// Per-pixel alpha here expects premultiplied pixels, which is why the frame bitmap uses
    /// `Format32bppPArgb`.
    /// </summary>
    private const byte AC_SRC_ALPHA = 0x01;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UpdateLayeredWindow(
        IntPtr hwnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize,
        IntPtr hdcSrc, ref POINT pptSrc, int crKey, ref BLENDFUNCTION pblend, int dwFlags);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteObject(IntPtr hObject);

    private void RenderLayered()
    {
        if (!_isInitialized) return;
        if (IsDisposed) return;
        if (Width <= 0 || Height <= 0) return;

        // The bitmap is the size of the form and is cleared to transparent, so anything the
        // renderer leaves undrawn shows through.
        using var bitmap = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            _renderer.Render(g, Width, Height);
        }

        if (!_noLayeredWindows)
        {
            // The opacity byte is round(255 × alpha); for example, 0.93 gives 237. The first
            // missing DLL or entry point sets a static flag, so every later frame goes straight to
            // the fallback.
            try { ApplyBitmap(bitmap, (byte)Math.Round(255.0 * _alpha)); return; }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { _noLayeredWindows = true; }
        }
        // Without user32/gdi32 (Mono outside Windows) the frame becomes the form's background and
        // the fade its opacity.
        BackgroundImage?.Dispose();
        // Cloned because the `using` disposes the frame when the method ends. The previous
        // background is disposed first so it is not leaked.
        BackgroundImage = (Bitmap)bitmap.Clone();
        Opacity = _alpha;
    }

    private static bool _noLayeredWindows;

    private void ApplyBitmap(Bitmap bitmap, byte opacity)
    {
        var screenDc = GetDC(IntPtr.Zero);
        var memDc = CreateCompatibleDC(screenDc);
        var hBitmap = IntPtr.Zero;
        var oldBitmap = IntPtr.Zero;

        try
        {
            hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
            oldBitmap = SelectObject(memDc, hBitmap);

            SIZE size = new SIZE(bitmap.Width, bitmap.Height);
            POINT pointSrc = new POINT(0, 0);
            // The destination point also moves the window, which is how `Top` changes from the
            // animation reach the screen.
            POINT pointDst = new POINT(Left, Top);

            BLENDFUNCTION blend = new BLENDFUNCTION
            {
                BlendOp = AC_SRC_OVER,
                BlendFlags = 0,
                SourceConstantAlpha = opacity,
                AlphaFormat = AC_SRC_ALPHA
            };

            UpdateLayeredWindow(Handle, screenDc, ref pointDst, ref size, memDc, ref pointSrc, 0, ref blend, ULW_ALPHA);
        }
        finally
        {
            // The original bitmap is selected back before the handle is deleted, and handles are
            // freed in the reverse order they were obtained.
            if (oldBitmap != IntPtr.Zero) SelectObject(memDc, oldBitmap);
            if (hBitmap != IntPtr.Zero) DeleteObject(hBitmap);
            DeleteDC(memDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }
    #endregion

    #endregion
}
