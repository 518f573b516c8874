/*
 * Paints and drives a popup that shows either an equalizer with one vertical slider per band, or a
 * subtitle panel with LANGUAGE, SIZE and STYLE tabs. It reads and writes settings through the
 * FullscreenControllerOverlay Shared members, and AI subtitle choices through
 * AiSubtitleUiCommandHub. Each paint pass recomputes the clickable rectangles and stores them in
 * fields, and OnMouseDown tests clicks against those stored rectangles, so hit-testing follows the
 * latest paint. Pressing on a band, the size track or the color wheel sets a drag flag and
 * captures the mouse, which routes later moves to SetBand, SetSize or SetHue until OnMouseUp
 * clears it.
 */
using System.Drawing.Drawing2D;
using SolriRen.Services.AiSubtitles;

namespace SolriRen;

internal sealed class BottomBarPopupControl : Control
{
    private readonly BottomBarPopupKind _kind;
    private readonly FullscreenControllerOverlay _logic;
    /// <summary>
    /// Hit rectangle and track id for each embedded subtitle row drawn on the Language tab, with at
    /// most five rows; it is rebuilt on every subtitle paint.
    /// </summary>
    private readonly List<(Rectangle Bounds, int Track)> _tracks = [];
    private static readonly Color Accent = Color.FromArgb(105, 190, 246);
    private Tab _tab = Tab.Language;
    /// <summary>
    /// One full-height hit column per band, filled by DrawEqualizer; SetBand reads its Top and
    /// Height to turn a mouse Y into a band value.
    /// </summary>
    private readonly Rectangle[] _bands = new Rectangle[FullscreenControllerOverlay.EqualizerBandCount];
    private Rectangle _toggle, _left, _right, _track, _fontLeft, _fontRight;
    private Rectangle _textTarget, _backgroundTarget, _backgroundToggle, _black, _white, _wheel;
    private Rectangle _aiOriginal, _aiPrimary;
    /// <summary>
    /// -1 means no band drag is active; otherwise it holds the index of the band under capture.
    /// </summary>
    private int _dragBand = -1;
    private bool _dragSize, _dragColor;
    internal event Action? Interaction;
    internal event Action<Size>? DesiredSizeChanged;
    /// <summary>
    /// Logical size picked by popup kind and subtitle tab, then scaled for DPI; for example the
    /// Style tab at 144 DPI becomes 435 by 525 pixels. The host receives it through
    /// DesiredSizeChanged when the tab changes.
    /// </summary>
    internal Size DesiredSize => ScaleSize(_kind == BottomBarPopupKind.Equalizer ? new Size(286, 250) : _tab switch { Tab.Size => new Size(270, 120), Tab.Style => new Size(290, 350), _ => new Size(270, 300) });

    internal BottomBarPopupControl(BottomBarPopupKind kind, FullscreenControllerOverlay logic)
    {
        _kind = kind; _logic = logic;
        // Everything is drawn by hand in OnPaint, and ResizeRedraw repaints the popup when the
        // host resizes it after a tab switch.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// At 144 DPI the scale is 1.5, so S(10f) gives 15 pixels. The window's DPI is read through
    /// ScreenCoordinateConverter, since Mono's controls have no DeviceDpi.
    /// </summary>
    private float DpiScale => ScreenCoordinateConverter.GetDpi(IsHandleCreated ? Handle : IntPtr.Zero) / 96f;
    /// <summary>
    /// Rounds to the nearest whole pixel; R and ScaleSize apply the same scaling to each component.
    /// </summary>
    private int S(float value) => (int)Math.Round(value * DpiScale);
    private Size ScaleSize(Size size) => new(S(size.Width), S(size.Height));
    private Rectangle R(int x, int y, int w, int h) => new(S(x), S(y), S(w), S(h));
    /// <summary>
    /// Normalize runs before the setting is read, and an unrecognised language code falls back to
    /// English.
    /// </summary>
    private static AiSubtitleLanguageDescriptor PrimaryAiLanguage() { AppSettingsStore.Current.Normalize(); return AiSubtitleLanguageCatalog.TryFromCode(AppSettingsStore.Current.PrimarySubtitleLanguage, out var lang) ? lang : AiSubtitleLanguageCatalog.Get(AiSubtitleTargetLanguage.English); }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        using var surface = new LinearGradientBrush(ClientRectangle, Color.FromArgb(62, 64, 67), Color.FromArgb(24, 25, 27), LinearGradientMode.Vertical);
        g.FillRectangle(surface, ClientRectangle);
        // The border pen never drops below one pixel wide, even when scaling would round it to
        // zero.
        using (var border = new Pen(Color.FromArgb(150, Accent), Math.Max(1, S(1f)))) g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        using var header = new Font("Segoe UI", S(10f), FontStyle.Bold, GraphicsUnit.Pixel);
        TextRenderer.DrawText(g, _kind == BottomBarPopupKind.Equalizer ? "EQUALIZER" : "SUBTITLES", header, R(0, 6, 290, 27), Color.White, TextFormatFlags.HorizontalCenter);
        if (_kind == BottomBarPopupKind.Equalizer) DrawEqualizer(g); else DrawSubtitles(g);
    }

    private void DrawEqualizer(Graphics g)
    {
        _toggle = R(206, 7, 68, 24); DrawButton(g, _toggle, _logic.SharedEqualizerEnabled ? "ON" : "OFF", _logic.SharedEqualizerEnabled);
        var values = _logic.SharedEqualizerBands; var labels = new[] { "60", "170", "310", "600", "1K", "3K", "6K" };
        for (var i = 0; i < FullscreenControllerOverlay.EqualizerBandCount; i++)
        {
            // Rails are spaced 37 logical pixels apart starting at 31, so at 96 DPI band 2 sits at
            // x = 105.
            var x = S(31 + i * 37); var top = S(57f); var height = S(135f);
            using var rail = new Pen(Color.FromArgb(100, 190, 190, 190), S(3f)); g.DrawLine(rail, x, top, x, top + height);
            // Band values run from 0 at the bottom to 1 at the top; at 96 DPI a value of 0.8 gives
            // y = 57 + 0.2 × 135 = 84. The hit column is 26 pixels wide and spans the whole rail.
            var y = top + (int)((1f - values[i]) * height); _bands[i] = new Rectangle(x - S(13f), top, S(26f), height);
            using var brush = new SolidBrush(Accent); g.FillEllipse(brush, x - S(7f), y - S(7f), S(14f), S(14f));
            TextRenderer.DrawText(g, labels[i], Font, R(12 + i * 37, 204, 38, 22), Color.Gainsboro, TextFormatFlags.HorizontalCenter);
        }
    }

    private void DrawSubtitles(Graphics g)
    {
        // Three tabs share the width, and the last one takes the remainder, so a width of 271
        // gives 90, 90 and 91. The 38 to 70 logical band matches the tab-row test in OnMouseDown.
        var tabWidth = Width / 3; var tabY = S(38f);
        var languageTab = new Rectangle(0, tabY, tabWidth, S(32f));
        var sizeTab = new Rectangle(tabWidth, tabY, tabWidth, S(32f));
        var styleTab = new Rectangle(tabWidth * 2, tabY, Width - tabWidth * 2, S(32f));
        DrawButton(g, languageTab, "LANGUAGE", _tab == Tab.Language); DrawButton(g, sizeTab, "SIZE", _tab == Tab.Size); DrawButton(g, styleTab, "STYLE", _tab == Tab.Style);
        // Clearing the track and AI rectangles before drawing keeps rows from an earlier paint
        // from catching clicks on another tab.
        _tracks.Clear(); _aiOriginal = Rectangle.Empty; _aiPrimary = Rectangle.Empty;
        if (_tab == Tab.Language)
        {
            // While an AI target is active, no embedded track is drawn as selected.
            var y = S(72f); var active = _logic.SharedSelectedSubtitleTrack; var aiActive = AiSubtitleUiCommandHub.ActiveTarget.HasValue;
            foreach (var item in _logic.SharedSubtitleTracks().Take(5))
            {
                var rect = new Rectangle(S(8f), y, Width - S(16f), S(29f));
                _tracks.Add((rect, item.Id)); DrawButton(g, rect, item.Name.ToUpperInvariant(), !aiActive && active == item.Id); y += S(30f);
            }
            // AI tier entries sit below the embedded tracks. Two slots:
            // ORIGINAL (Pro) and the user's PRIMARY language.
            y += S(4f);
            _aiOriginal = new Rectangle(S(8f), y, Width - S(16f), S(29f));
            DrawButton(g, _aiOriginal, "AI ORIGINAL (PRO)", AiSubtitleUiCommandHub.IsActive(AiSubtitleTargetLanguage.Original));
            y += S(30f);
            var primary = PrimaryAiLanguage();
            _aiPrimary = new Rectangle(S(8f), y, Width - S(16f), S(29f));
            DrawButton(g, _aiPrimary, "AI " + primary.EnglishName.ToUpperInvariant() + " (PRO)", AiSubtitleUiCommandHub.IsActive(primary.Target));
            return;
        }
        if (_tab == Tab.Size)
        {
            // The size track fills the space between the arrow buttons, leaving an 8-pixel gap on
            // each side.
            _left = R(16, 78, 30, 28); _right = new Rectangle(Width - S(46f), S(78f), S(30f), S(28f)); _track = new Rectangle(_left.Right + S(8f), S(86f), _right.Left - _left.Right - S(16f), S(12f));
            DrawButton(g, _left, "<", false); DrawButton(g, _right, ">", false);
            using var rail = new Pen(Color.Gray, S(3f)); g.DrawLine(rail, _track.Left, _track.Top + _track.Height / 2, _track.Right, _track.Top + _track.Height / 2);
            // Sizes from 50 to 200 map onto the track width; for example 125 gives a ratio of 0.5
            // and places the knob at the middle.
            var ratio = (_logic.SharedSubtitleSize - 50) / 150f; var x = _track.Left + (int)(_track.Width * ratio);
            using var knob = new SolidBrush(Accent); g.FillEllipse(knob, x - S(6f), _track.Top, S(12f), S(12f));
            TextRenderer.DrawText(g, $"{_logic.SharedSubtitleSize}%", Font, new Rectangle(_track.Left, S(70f), _track.Width, S(18f)), Color.White, TextFormatFlags.HorizontalCenter);
            return;
        }
        DrawStyle(g);
    }

    private void DrawStyle(Graphics g)
    {
        var style = _logic.SharedSubtitleStyle;
        _fontLeft = R(12, 78, 28, 26); _fontRight = new Rectangle(Width - S(40f), S(78f), S(28f), S(26f));
        DrawButton(g, _fontLeft, "<", false); DrawButton(g, _fontRight, ">", false);
        TextRenderer.DrawText(g, style.FontFamily, Font, new Rectangle(_fontLeft.Right, S(78f), _fontRight.Left - _fontLeft.Right, S(26f)), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        _textTarget = R(12, 112, 120, 25); _backgroundTarget = new Rectangle(Width - S(132f), S(112f), S(120f), S(25f));
        DrawButton(g, _textTarget, "TEXT COLOR", !_logic.SharedEditingBackground); DrawButton(g, _backgroundTarget, "BACKGROUND", _logic.SharedEditingBackground);
        // The wheel is centred horizontally, and SetHue measures angles from this rectangle's
        // centre.
        _wheel = new Rectangle((Width - S(142f)) / 2, S(145f), S(142f), S(142f));
        // Draws 120 arcs of 4 degrees at 3-degree steps, so neighbouring segments overlap and
        // leave no gaps. Starting each arc at i − 90 puts hue 0 at the top, which matches the +90
        // offset in SetHue.
        for (var i = 0; i < 360; i += 3) { using var pen = new Pen(ColorFromHsv(i), S(10f)); g.DrawArc(pen, Rectangle.Inflate(_wheel, -S(5f), -S(5f)), i - 90f, 4f); }
        _black = R(18, 298, 70, 28); _white = new Rectangle(Width - S(88f), S(298f), S(70f), S(28f));
        DrawButton(g, _black, "BLACK", false); DrawButton(g, _white, "WHITE", false);
        _backgroundToggle = new Rectangle((Width - S(86f)) / 2, S(298f), S(86f), S(28f));
        DrawButton(g, _backgroundToggle, style.BackgroundEnabled ? "BG ON" : "BG OFF", style.BackgroundEnabled);
    }

    internal static Color ColorFromHsv(double hue)
    {
        // section picks one of six 60-degree spans and f is the position inside it; hue 90 gives
        // section 1 and f 0.5.
        var section = (int)Math.Floor(hue / 60d) % 6; var f = hue / 60d - Math.Floor(hue / 60d);
        // Channels range from 31 up to 255 instead of reaching 0; for hue 90, q = (1 − 0.44) × 255
        // = 142, so the colour is (142, 255, 31).
        var v = 255; var p = 31; var q = (int)((1d - f * .88d) * 255); var t = (int)((1d - (1d - f) * .88d) * 255);
        return section switch { 0 => Color.FromArgb(v, t, p), 1 => Color.FromArgb(q, v, p), 2 => Color.FromArgb(p, v, t), 3 => Color.FromArgb(p, q, v), 4 => Color.FromArgb(t, p, v), _ => Color.FromArgb(v, p, q) };
    }

    private void DrawButton(Graphics g, Rectangle bounds, string text, bool active)
    {
        // Active buttons get a translucent accent fill, and inactive ones a faint dark fill.
        using var fill = new SolidBrush(active ? Color.FromArgb(75, Accent) : Color.FromArgb(55, 10, 11, 12));
        g.FillRectangle(fill, bounds);
        TextRenderer.DrawText(g, text, Font, bounds, active ? Accent : Color.Gainsboro, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Non-left buttons return here, before Interaction fires and before any repaint.
        if (e.Button != MouseButtons.Left) return;
        Interaction?.Invoke();
        if (_kind == BottomBarPopupKind.Equalizer)
        {
            if (_toggle.Contains(e.Location)) _logic.SharedToggleEqualizer();
            else for (var i = 0; i < _bands.Length; i++) if (_bands[i].Contains(e.Location)) { _dragBand = i; Capture = true; SetBand(i, e.Y); break; }
        }
        else if (e.Y >= S(38f) && e.Y < S(70f)) { _tab = e.X < Width / 3 ? Tab.Language : e.X < Width * 2 / 3 ? Tab.Size : Tab.Style; DesiredSizeChanged?.Invoke(DesiredSize); }
        else if (_tab == Tab.Language)
        {
            // AI tier slots take priority over embedded-track hit-tests so the
            // popup row order stays "embedded tracks first, then AI tiers".
            if (_aiOriginal.Contains(e.Location)) AiSubtitleUiCommandHub.Request(AiSubtitleTargetLanguage.Original);
            else if (_aiPrimary.Contains(e.Location)) AiSubtitleUiCommandHub.Request(PrimaryAiLanguage().Target);
            else foreach (var item in _tracks) if (item.Bounds.Contains(e.Location)) { AiSubtitleUiCommandHub.Deactivate(); _logic.SharedSelectSubtitleTrack(item.Track); break; }
        }
        else if (_tab == Tab.Size)
        {
            // The arrows step the size by 10 and persist it straight away, while a drag on the
            // track persists only on release.
            if (_left.Contains(e.Location)) _logic.SharedSetSubtitleSize(_logic.SharedSubtitleSize - 10, true);
            else if (_right.Contains(e.Location)) _logic.SharedSetSubtitleSize(_logic.SharedSubtitleSize + 10, true);
            else if (_track.Contains(e.Location)) { _dragSize = true; Capture = true; SetSize(e.X); }
        }
        else if (_fontLeft.Contains(e.Location)) _logic.SharedCycleSubtitleFont(-1);
        else if (_fontRight.Contains(e.Location)) _logic.SharedCycleSubtitleFont(1);
        else if (_textTarget.Contains(e.Location)) _logic.SharedSetColorTarget(false);
        else if (_backgroundTarget.Contains(e.Location)) _logic.SharedSetColorTarget(true);
        else if (_backgroundToggle.Contains(e.Location)) _logic.SharedToggleBackground();
        else if (_black.Contains(e.Location)) _logic.SharedSetSubtitlePreset(Color.Black);
        else if (_white.Contains(e.Location)) _logic.SharedSetSubtitlePreset(Color.White);
        else if (_wheel.Contains(e.Location)) { _dragColor = true; Capture = true; SetHue(e.Location); }
        // Repaints after every handled left press, so a tab switch lays out its new hit rectangles
        // at once.
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Only one drag flag is set at a time, so at most one of these setters runs per move.
        if (_dragBand >= 0) SetBand(_dragBand, e.Y);
        else if (_dragSize) SetSize(e.X);
        else if (_dragColor) SetHue(e.Location);
        // Fires Interaction on every drag move as well as on the initial press.
        if (_dragBand >= 0 || _dragSize || _dragColor) Interaction?.Invoke();
    }

    /// <summary>
    /// Only the size drag sends a final value with persist set to true; a hue drag re-sends its
    /// last point without that flag. After that, all drag state is reset and mouse capture is
    /// released.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (_dragSize) SetSize(e.X, true); if (_dragColor) SetHue(e.Location); _dragBand = -1; _dragSize = _dragColor = false; Capture = false; Invalidate(); }
    /// <summary>
    /// Maps Y to a band value where the top gives 1 and the bottom gives 0, with Y clamped to the
    /// column; for a height of 135, a point 27 below the top gives 0.8. Math.Max guards against a
    /// zero-height column.
    /// </summary>
    private void SetBand(int band, int y) { var rect = _bands[band]; _logic.SharedSetEqualizerBand(band, 1f - Math.Clamp((float)(y - rect.Top) / Math.Max(1, rect.Height), 0f, 1f)); Invalidate(); }
    /// <summary>
    /// Clamps X to the track and maps it linearly onto 50 to 200; for example, halfway along gives
    /// 50 + 75 = 125.
    /// </summary>
    private void SetSize(int x, bool persist = false) { var ratio = Math.Clamp((float)(x - _track.Left) / Math.Max(1, _track.Width), 0f, 1f); _logic.SharedSetSubtitleSize(50 + (int)Math.Round(150f * ratio), persist); Invalidate(); }
    /// <summary>
    /// Atan2 measures the angle from the +X axis with Y pointing down; adding 90 makes the top 0
    /// degrees and increasing clockwise, and adding 360 before the modulo keeps the result in 0 to
    /// 360. A point straight above the centre gives 0, and one straight to its right gives 90.
    /// </summary>
    private void SetHue(Point p) { var hue = (Math.Atan2(p.Y - (_wheel.Top + _wheel.Height / 2d), p.X - (_wheel.Left + _wheel.Width / 2d)) * 180d / Math.PI + 90d + 360d) % 360d; _logic.SharedSetSubtitleHue(hue); Invalidate(); }
    private enum Tab { Language, Size, Style }
}
