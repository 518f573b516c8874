/*
 * Adds a bottom-docked control bar for a LibVLC `MediaPlayer`. The bar has a thin progress strip
 * that seeks when clicked, play/pause, rewind, stop and forward buttons, and season and episode
 * labels, each followed by a flow panel. The constructor builds every child once, then hides the
 * bar until `ShowBar` is called. Each button's `Left` is read from the previous control's `Right`
 * at build time, so the order of creation fixes the layout. `OnPaint` draws a dark backdrop whose
 * opacity follows `Alpha`.
 */
using LibVLCSharp.Shared;

namespace SolriRen;

public class BottomControlBarControl : UserControl
{
    private readonly MediaPlayer _mp;
    private ProgressBar _progressBar;
    private Label _titleLabel;
    private Button _playPauseBtn, _rewBtn, _stopBtn, _fwdBtn;
    private Label _seasonLabel;
    private FlowLayoutPanel _seasonFlow;
    private Label _episodeLabel;
    private FlowLayoutPanel _episodeFlow;

    /// <summary>
    /// Matches the 6 px progress strip plus the 54 px left to the fill panel below it.
    /// </summary>
    public const int BarHeight = 60;
    /// <summary>
    /// Read only in `OnPaint`, where it is clamped to 0..1. Setting it does not repaint, so callers
    /// must invalidate the control themselves.
    /// </summary>
    public float Alpha { get; set; }

    public BottomControlBarControl(MediaPlayer mp)
    {
        _mp = mp;
        // `UserPaint` with `AllPaintingInWmPaint` lets `OnPaint` draw the whole backdrop itself,
        // and `ResizeRedraw` repaints it after every size change.
        SetStyle(ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw |
                 ControlStyles.UserPaint, true);
        Height = BarHeight;
        Dock = DockStyle.Bottom;
        BackColor = Color.Transparent;

        BuildUi();

        Visible = false;
    }

    public void ShowBar()
    {
        Visible = true;
        // Raises the bar above its siblings in the parent's z-order, so a control sharing the same
        // area cannot cover it.
        BringToFront();
    }

    public void HideBar()
    {
        Visible = false;
    }

    private void BuildUi()
    {
        _progressBar = new ProgressBar
        {
            Dock = DockStyle.Top,
            Height = 6,
            Minimum = 0,
            Maximum = 1000
        };

        _progressBar.MouseDown += (_, e) =>
        {
            // A length of zero or less means no usable media length, so the click is ignored.
            if (_mp == null || _mp.Length <= 0) return;
            if (_progressBar.Width <= 0) return;
            // Position is a 0..1 fraction of the media. For example, a click at x = 150 on a 600
            // px strip gives 0.25, and the clamp keeps edge clicks in range.
            _mp.Position = Math.Clamp((float)e.X / _progressBar.Width, 0, 1);
        };

        Controls.Add(_progressBar);

        var controlsPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent
        };
        Controls.Add(controlsPanel);

        // Positions here are fixed at construction, and nothing moves the following controls if
        // this label's width changes later.
        _titleLabel = new Label
        {
            Text = "TALVELIO",
            ForeColor = Color.LightBlue,
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            AutoSize = true,
            Left = 10,
            Top = 15,
            BackColor = Color.Transparent
        };
        controlsPanel.Controls.Add(_titleLabel);

        _playPauseBtn = new Button
        {
            Text = "▶",
            Width = 50,
            Height = 50,
            Left = _titleLabel.Right + 10,
            Top = 5,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(60, 60, 60),
            ForeColor = Color.White
        };
        _playPauseBtn.FlatAppearance.BorderSize = 0;
        _playPauseBtn.Click += (_, __) =>
        {
            // The playing state is read once, so the branch and the caption both act on the same
            // snapshot.
            bool wasPlaying = _mp.IsPlaying;
            if (wasPlaying)
            {
                _mp.Pause();
            }
            else
            {
                _mp.Play();
            }

            // The player changes state asynchronously, after the call returns, so the caption
            // shows the state asked for rather than reading the old one back.
            _playPauseBtn.Text = wasPlaying ? "▶" : "||";
        };
        controlsPanel.Controls.Add(_playPauseBtn);

        _rewBtn = new Button
        {
            Text = "◄◄",
            Width = 40,
            Height = 40,
            Left = _playPauseBtn.Right + 10,
            Top = 10
        };
        _rewBtn.Click += (_, __) =>
        {
            // `Time` is in milliseconds, so this goes back 10 s but never below 0. For example,
            // 4000 ms becomes 0. Any exception from the player is caught so the click handler
            // never throws.
            try { _mp.Time = Math.Max(_mp.Time - 10000, 0); } catch { }
        };
        controlsPanel.Controls.Add(_rewBtn);

        _stopBtn = new Button
        {
            Text = "■",
            Width = 40,
            Height = 40,
            Left = _rewBtn.Right + 10,
            Top = 10
        };
        _stopBtn.Click += (_, __) =>
        {
            // Exceptions from the player are caught so the click does not throw.
            try { _mp.Stop(); } catch { }
        };
        controlsPanel.Controls.Add(_stopBtn);

        _fwdBtn = new Button
        {
            Text = "►►",
            Width = 40,
            Height = 40,
            Left = _stopBtn.Right + 10,
            Top = 10
        };
        _fwdBtn.Click += (_, __) =>
        {
            // Jumps ahead 10 s, capped at the media length once it is known (above zero).
            try { MediaPlayerCommands.SeekRelativeMs(_mp, 10000); } catch { }
        };
        controlsPanel.Controls.Add(_fwdBtn);

        // Each label is followed by its flow panel, and the next label starts 20 px after that
        // panel's right edge.
        _seasonLabel = new Label
        {
            Text = UiText.T("SEASON"),
            ForeColor = Color.LightBlue,
            AutoSize = true,
            Left = _fwdBtn.Right + 20,
            Top = 20,
            BackColor = Color.Transparent
        };
        controlsPanel.Controls.Add(_seasonLabel);

        _seasonFlow = new FlowLayoutPanel
        {
            AutoSize = true,
            Left = _seasonLabel.Right + 5,
            Top = 15,
            BackColor = Color.Transparent
        };
        controlsPanel.Controls.Add(_seasonFlow);

        _episodeLabel = new Label
        {
            Text = UiText.T("EPISODE"),
            ForeColor = Color.LightBlue,
            AutoSize = true,
            Left = _seasonFlow.Right + 20,
            Top = 20,
            BackColor = Color.Transparent
        };
        controlsPanel.Controls.Add(_episodeLabel);

        _episodeFlow = new FlowLayoutPanel
        {
            AutoSize = true,
            Left = _episodeLabel.Right + 5,
            Top = 15,
            BackColor = Color.Transparent
        };
        controlsPanel.Controls.Add(_episodeFlow);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Alpha maps to 0..220. For example, 0.5 gives 110, and even at 1 the grey (30,30,30)
        // stays slightly see-through. The fill comes before `base.OnPaint` so paint handlers draw
        // on top of it.
        using var brush = new SolidBrush(
            Color.FromArgb((int)Math.Round(Math.Clamp(Alpha, 0f, 1f) * 220), 30, 30, 30)
        );
        e.Graphics.FillRectangle(brush, ClientRectangle);
        base.OnPaint(e);
    }
}
