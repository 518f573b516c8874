using System.Drawing.Drawing2D;

namespace SolriRen;

/// <summary>
/// The floating panel itself: a time and progress row above the buttons for play/pause, seek,
/// stop, volume, mute, the equalizer and subtitles popups, leaving fullscreen and closing the
/// panel.
/// </summary>
internal sealed partial class FullscreenControllerOverlay
{
    private static readonly Color Accent = Color.FromArgb(105, 190, 246);
    private System.Windows.Forms.Timer? _refreshTimer;
    private BottomBarPopupForm? _popup;

    private enum PanelButton { PlayPause, Back, Stop, Forward, VolumeDown, Mute, VolumeUp, Equalizer, Subtitles, Restore, Close }

    private Rectangle ButtonBounds(PanelButton button) => new(
        S(Pad + (int)button * (ButtonSize + ButtonGap)), S(Pad + ProgressRowHeight + RowGap), S(ButtonSize), S(ButtonSize));

    /// <summary>The rail starts after the 150-unit time text and ends at the right padding.</summary>
    private Rectangle ProgressBounds => new(S(Pad + 158), S(Pad), Width - S(Pad * 2 + 158), S(ProgressRowHeight));

    /// <summary>
    /// Closes the equalizer or subtitles popup opened from this panel, if one is open.
    /// </summary>
    public void ClosePopup()
    {
        if (_popup is null) return;
        var popup = _popup;
        _popup = null;
        popup.Close();
        popup.Dispose();
        Invalidate();
    }

    /// <summary>
    /// Asking again for the open popup closes it; asking for the other one replaces it. The popup
    /// is owned by the panel's window and sits above the button that opened it.
    /// </summary>
    private void TogglePopup(BottomBarPopupKind kind, Rectangle button)
    {
        var sameKind = _popup?.Kind == kind;
        ClosePopup();
        if (sameKind || FindForm() is not Form owner) return;
        _popup = new BottomBarPopupForm(kind, this);
        _popup.Interaction += () => Interaction?.Invoke();
        var anchor = PointToScreen(new Point(button.Left + button.Width / 2, 0));
        _popup.ShowAnchored(owner, anchor, Screen.FromPoint(anchor).Bounds);
        Invalidate();
    }

    /// <summary>
    /// While the panel is shown it repaints four times a second so time and play state stay
    /// current.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (_refreshTimer is null)
        {
            _refreshTimer = new System.Windows.Forms.Timer { Interval = 250 };
            _refreshTimer.Tick += (_, _) => Invalidate();
        }
        _refreshTimer.Enabled = Visible;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        Interaction?.Invoke();
        var rail = ProgressBounds;
        if (rail.Contains(e.Location))
        {
            SeekToFraction((float)(e.X - rail.Left) / Math.Max(1, rail.Width));
            Invalidate();
            return;
        }
        foreach (PanelButton button in Enum.GetValues(typeof(PanelButton)))
        {
            var bounds = ButtonBounds(button);
            if (!bounds.Contains(e.Location)) continue;
            switch (button)
            {
                case PanelButton.PlayPause: TogglePlayPause(); break;
                case PanelButton.Back: SeekBy(-MediaPlayerCommands.SeekStepMs); break;
                case PanelButton.Stop: StopPlayback(); break;
                case PanelButton.Forward: SeekBy(MediaPlayerCommands.SeekStepMs); break;
                case PanelButton.VolumeDown: AdjustVolume(-MediaPlayerCommands.VolumeStepPercent); break;
                case PanelButton.Mute: ToggleMute(); break;
                case PanelButton.VolumeUp: AdjustVolume(MediaPlayerCommands.VolumeStepPercent); break;
                case PanelButton.Equalizer: TogglePopup(BottomBarPopupKind.Equalizer, bounds); break;
                case PanelButton.Subtitles: TogglePopup(BottomBarPopupKind.Subtitles, bounds); break;
                case PanelButton.Restore: RestoreRequested?.Invoke(); break;
                case PanelButton.Close: CloseRequested?.Invoke(); break;
            }
            Invalidate();
            return;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var surface = new LinearGradientBrush(ClientRectangle, Color.FromArgb(62, 64, 67), Color.FromArgb(24, 25, 27), LinearGradientMode.Vertical))
            g.FillRectangle(surface, ClientRectangle);
        using (var border = new Pen(Color.FromArgb(150, Accent), Math.Max(1, S(1f))))
            g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

        long time = 0, length = 0;
        var playing = false;
        var muted = false;
        if (_mp is not null)
        {
            time = Math.Max(0L, _mp.Time);
            length = Math.Max(0L, _mp.Length);
            playing = _mp.IsPlaying;
            muted = _mp.Mute;
        }
        using var font = new Font("Segoe UI", S(10f), FontStyle.Bold, GraphicsUnit.Pixel);
        TextRenderer.DrawText(g, FormatTime(time) + " / " + FormatTime(length), font, new Rectangle(S(Pad), S(Pad), S(150f), S(ProgressRowHeight)), Color.Gainsboro, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);

        var rail = ProgressBounds;
        var midY = rail.Top + rail.Height / 2;
        using (var back = new Pen(Color.FromArgb(110, 85, 85, 85), S(4f)))
            g.DrawLine(back, rail.Left, midY, rail.Right, midY);
        if (length > 0)
        {
            using var fill = new Pen(Accent, S(4f));
            g.DrawLine(fill, rail.Left, midY, rail.Left + (int)(rail.Width * Math.Min(1d, (double)time / length)), midY);
        }

        foreach (PanelButton button in Enum.GetValues(typeof(PanelButton)))
        {
            var active = button switch
            {
                PanelButton.Mute => muted,
                PanelButton.Equalizer => _popup?.Kind == BottomBarPopupKind.Equalizer || _equalizerEnabled,
                PanelButton.Subtitles => _popup?.Kind == BottomBarPopupKind.Subtitles,
                _ => false
            };
            DrawButton(g, font, ButtonBounds(button), Label(button, playing), active);
        }
    }

    private static string Label(PanelButton button, bool playing) => button switch
    {
        PanelButton.PlayPause => playing ? "❚❚" : "▶",
        PanelButton.Back => "-5s",
        PanelButton.Stop => "■",
        PanelButton.Forward => "+5s",
        PanelButton.VolumeDown => "VOL-",
        PanelButton.Mute => "MUTE",
        PanelButton.VolumeUp => "VOL+",
        PanelButton.Equalizer => "EQ",
        PanelButton.Subtitles => "SUB",
        PanelButton.Restore => "EXIT",
        _ => "✕"
    };

    private void DrawButton(Graphics g, Font font, Rectangle bounds, string text, bool active)
    {
        using (var fill = new SolidBrush(active ? Color.FromArgb(75, Accent) : Color.FromArgb(55, 10, 11, 12)))
            g.FillEllipse(fill, bounds);
        using (var ring = new Pen(active ? Accent : Color.FromArgb(145, 150, 150, 150), Math.Max(1, S(2f))))
            g.DrawEllipse(ring, Rectangle.Inflate(bounds, -S(1f), -S(1f)));
        TextRenderer.DrawText(g, text, font, bounds, active ? Accent : Color.Gainsboro, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>Hours are not wrapped at 24, so long media still reads correctly.</summary>
    private static string FormatTime(long ms)
    {
        var t = TimeSpan.FromMilliseconds(ms);
        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ClosePopup();
            _refreshTimer?.Dispose();
            _refreshTimer = null;
        }
        base.Dispose(disposing);
    }
}
