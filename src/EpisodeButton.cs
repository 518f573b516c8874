/*
 * A small round WinForms control shows an episode number inside a ring whose colour follows
 * Status, and a green arc for ProgressRatio. The number, status and progress setters call
 * Invalidate, so OnPaint redraws from the current fields; hovering thickens the ring. A left
 * mouse-up raises EpisodeClicked with Path. A right mouse-up opens the control's own menu, whose
 * two items raise the watched and unseen request events with the button itself. The host must
 * handle those events and set Status; the menu is disposed along with the control.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SolriRen
{
public sealed class EpisodeButton : Control
{
    private int _episodeNumber;
    private int _status; // 0=none grey, 1=next blue, 2=watched white
    private bool _hover;
    /// <summary>
    /// Always kept within 0..1 by the ProgressRatio setter, which is the only code that writes it.
    /// </summary>
    private float _progressRatio;
    private string _path;
    
    private readonly ContextMenuStrip _contextMenu;
    private readonly ToolStripMenuItem _menuSetWatched;
    private readonly ToolStripMenuItem _menuSetUnseen;
    
    public event Action<string>? EpisodeClicked;
    public event Action<EpisodeButton>? SetAsWatchedRequested;
    public event Action<EpisodeButton>? SetAsUnseenRequested;

    public int EpisodeNumber
    {
        get => _episodeNumber;
        set { _episodeNumber = value; Invalidate(); }
    }
    
    public int SeasonNumber { get; set; }
    public string? EpisodeId { get; set; }
    public string? SeriesId { get; set; }
    public int Status
    {
        get => _status;
        set { _status = value; Invalidate(); }
    }
    public float ProgressRatio
    {
        get => _progressRatio;
        set
        {
            var v = value;
            // NaN and infinities count as no progress; finite values are clamped, so 1.5 becomes 1
            // and -0.2 becomes 0.
            if (float.IsNaN(v) || float.IsInfinity(v)) v = 0f;
            _progressRatio = Math.Clamp(v, 0f, 1f);
            Invalidate();
        }
    }
    public string Path
    {
        get => _path;
        // Null is stored as an empty string, so EpisodeClicked never passes null.
        set => _path = value ?? "";
    }
    public string? StillPath { get; set; }

    public EpisodeButton()
    {
        _path = "";
        
        // Enable double buffering to prevent flickering
        SetStyle(ControlStyles.OptimizedDoubleBuffer | 
                 ControlStyles.AllPaintingInWmPaint | 
                 ControlStyles.UserPaint |
                 ControlStyles.ResizeRedraw |
                 ControlStyles.SupportsTransparentBackColor, true);
        
        // Initialize size FIRST before any paint can happen
        Width = Height = 26;
        Cursor = Cursors.Hand;
        BackColor = Color.Transparent;
        // Normal painting rules: Invalidate when status/progress changes (and OnPaint computes colors).
        
        // Setup context menu
        _contextMenu = new ContextMenuStrip();
        _menuSetWatched = new ToolStripMenuItem(UiText.T("Set as watched"));
        _menuSetUnseen = new ToolStripMenuItem(UiText.T("Set as unseen"));
        
        // The button passes itself rather than its path, so the host can read its ids and then set
        // its Status.
        _menuSetWatched.Click += (_, __) => SetAsWatchedRequested?.Invoke(this);
        _menuSetUnseen.Click += (_, __) => SetAsUnseenRequested?.Invoke(this);
        
        _contextMenu.Items.Add(_menuSetWatched);
        _contextMenu.Items.Add(_menuSetUnseen);
        
        // The hover flag only changes the ring thickness in OnPaint.
        MouseEnter += (_, __) => { _hover = true; Invalidate(); };
        MouseLeave += (_, __) => { _hover = false; Invalidate(); };

        // Click is handled via a single MouseUp hook to avoid duplicate per-button lambdas.
        MouseUp += EpisodeButton_MouseUp;
    }

    private void EpisodeButton_MouseUp(object? sender, MouseEventArgs e)
    {
        // Exceptions from subscribers or from showing the menu are swallowed here and do not leave
        // the mouse event.
        try
        {
            if (e.Button == MouseButtons.Left)
            {
                EpisodeClicked?.Invoke(_path);
            }
            else if (e.Button == MouseButtons.Right)
            {
                // When the host has assigned ContextMenuStrip, WinForms shows that menu itself, so
                // the built-in one is skipped and two menus never open.
                if (ContextMenuStrip != null) return;
                _contextMenu.Show(this, e.Location);
            }
        }
        catch
        {
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The private menu is not a child control, so it has to be disposed here.
            try { _contextMenu.Dispose(); } catch { }
        }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    
        float w = Width;
        float h = Height;
    
        // Skip painting if control is too small
        if (w <= 2 || h <= 2) return;
    
        float cx = w / 2f;
        float cy = h / 2f;
        // A 2px margin keeps the 3px hover pen inside the bounds; at the default 26x26 the radius
        // is 26/2 - 2 = 11.
        float radius = Math.Max(1f, Math.Min(w, h) / 2f - 2f);
    
        var baseColor = Color.FromArgb(80, 80, 80);
        var blue = Color.FromArgb(83, 177, 238);
        var green = Color.Lime;
        var white = Color.White;

        float thickness = _hover ? 3f : 2f;
        Color circleColor = _status switch
        {
            1 => blue,
            2 => white,
            _ => baseColor
        };

        // Fresh objects each paint = no color bleed
        using (var pen = new Pen(circleColor, thickness))
        {
            g.DrawEllipse(pen, cx - radius, cy - radius, radius * 2, radius * 2);
        }

        // Below 0.1% no arc is drawn. For a ratio of 0.25 the sweep is 90°.
        if (_progressRatio > 0.001f)
        {
            float sweep = 360f * _progressRatio;
            if (sweep < 0.1f) sweep = 0.1f;

            using var greenPen = new Pen(green, 2f)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };
            // -90° starts the arc at 12 o'clock, and GDI+ sweeps clockwise, so progress fills like
            // a clock hand.
            g.DrawArc(greenPen, cx - radius, cy - radius, radius * 2, radius * 2, -90f, sweep);
        }

        using var font = new Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(Color.White);

        string text = _episodeNumber.ToString();
        var sz = g.MeasureString(text, font);
        // Offsetting by half the measured size centres the number on the ring's centre.
        g.DrawString(text, font, brush, cx - sz.Width / 2f, cy - sz.Height / 2f);
    }
}

}
