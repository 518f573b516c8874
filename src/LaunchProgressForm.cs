using System.Drawing.Drawing2D;

namespace SolriRen;

/// <summary>
/// Small borderless "starting up" box shown over the main window while a library import or sync
/// prepares, before the full <see cref="ProgressForm"/> opens: title, status line and a sweeping
/// bar.
/// </summary>
public sealed class LaunchProgressForm : Form
{
    private static readonly Color Accent = Color.FromArgb(83, 177, 238);

    private readonly System.Windows.Forms.Timer _sweepTimer;
    private string _title = string.Empty;
    private string _status = string.Empty;
    private int _sweep;

    public LaunchProgressForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        ClientSize = new Size(420, 112);
        BackColor = Color.FromArgb(20, 20, 20);
        DoubleBuffered = true;
        ResizeRedraw = true;

        _sweepTimer = new System.Windows.Forms.Timer { Interval = 40 };
        _sweepTimer.Tick += (_, _) => { _sweep = (_sweep + 10) % 1000; Invalidate(); };
        Shown += (_, _) => _sweepTimer.Start();
    }

    public void SetTitle(string title) => Ui(() => { _title = title ?? string.Empty; Text = _title; Invalidate(); });

    public void SetStatus(string status) => Ui(() => { _status = status ?? string.Empty; Invalidate(); Update(); });

    /// <summary>
    /// Centres the box over the owner window, kept inside the owner's screen.
    /// </summary>
    public void PositionNearOwner(Form owner)
    {
        if (owner is null || owner.IsDisposed) return;
        StartPosition = FormStartPosition.Manual;
        Location = CenterOver(owner.Bounds, Size, Screen.FromControl(owner).WorkingArea);
    }

    internal static Point CenterOver(Rectangle owner, Size size, Rectangle workArea)
    {
        int x = owner.Left + (owner.Width - size.Width) / 2;
        int y = owner.Top + (owner.Height - size.Height) / 2;
        // Clamped so the box stays fully on the screen; a box wider than the screen starts at its
        // left edge.
        x = Math.Max(workArea.Left, Math.Min(x, workArea.Right - size.Width));
        y = Math.Max(workArea.Top, Math.Min(y, workArea.Bottom - size.Height));
        return new Point(x, y);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        Rectangle r = ClientRectangle;
        if (r.Width <= 0 || r.Height <= 0) return;

        using (var back = new LinearGradientBrush(r, Color.FromArgb(60, 60, 60), Color.FromArgb(14, 14, 14), LinearGradientMode.Vertical))
            g.FillRectangle(back, r);
        using (var border = new Pen(Color.FromArgb(95, 95, 95)))
            g.DrawRectangle(border, 0, 0, r.Width - 1, r.Height - 1);

        using (var titleFont = new Font("Segoe UI Light", 14f))
            TextRenderer.DrawText(g, _title, titleFont, new Rectangle(18, 14, r.Width - 36, 30), Accent,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        using (var statusFont = new Font("Segoe UI", 9.5f))
            TextRenderer.DrawText(g, _status, statusFont, new Rectangle(18, 48, r.Width - 36, 24), Color.FromArgb(200, 200, 200),
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        // A block sweeps through the track from left to right while the window is up.
        var track = new Rectangle(18, r.Height - 26, r.Width - 36, 6);
        using (var trackBrush = new SolidBrush(Color.FromArgb(45, 45, 45)))
            g.FillRectangle(trackBrush, track);
        int block = track.Width / 4;
        int x = track.Left - block + (int)((long)_sweep * (track.Width + block) / 1000);
        var state = g.Save();
        g.SetClip(track);
        using (var blockBrush = new SolidBrush(Accent))
            g.FillRectangle(blockBrush, x, track.Top, block, track.Height);
        g.Restore(state);
    }

    private void Ui(Action action)
    {
        if (IsDisposed || Disposing) return;
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _sweepTimer.Stop();
            _sweepTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
