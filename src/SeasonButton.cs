/*
 * Draws a small round button labeled with a season number. Its border color follows Status and
 * thickens on hover, and a green arc can show progress. A left mouse release raises SeasonClicked
 * with the current season number, and each property setter stores its value and repaints.
 */
using System.Drawing.Drawing2D;

namespace SolriRen;

public sealed class SeasonButton : Control
{
    private int _seasonNumber;
    private int _status; // 0-inactive, 1-active, 2-watched
    private bool _hover;
    private float _progressRatio = 0f;

    public int SeasonNumber
    {
        get => _seasonNumber;
        set
        {
            _seasonNumber = value;
            Invalidate();
        }
    }

    public int Status
    {
        get => _status;
        set
        {
            _status = value;
            Invalidate();
        }
    }

    public float ProgressRatio
    {
        get => _progressRatio;
        set
        {
            // A NaN or infinite value is corrected to 0
            float safeValue = value;
            if (float.IsNaN(safeValue) || float.IsInfinity(safeValue))
                safeValue = 0f;

            // Clamped to 0 through 1, so 1.5 is stored as 1 and -0.2 as 0.
            _progressRatio = Math.Clamp(safeValue, 0f, 1f);
            Invalidate();
        }
    }

    /// <summary>
    ///     Raised when the button is clicked.
    /// </summary>
    public event Action<int>? SeasonClicked;

    public SeasonButton()
    {
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.SupportsTransparentBackColor,
            true);

        Width = Height = 26;
        Cursor = Cursors.Hand;
        BackColor = Color.Transparent;

        MouseEnter += (_, __) =>
        {
            _hover = true;
            Invalidate();
        };

        MouseLeave += (_, __) =>
        {
            _hover = false;
            Invalidate();
        };

        MouseUp += SeasonButton_MouseUp;
    }

    /// <summary>
    /// Raised on button release rather than through Click, and right or middle releases are
    /// ignored.
    /// </summary>
    private void SeasonButton_MouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
            SeasonClicked?.Invoke(_seasonNumber);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        float w = Width;
        float h = Height;
        // A control two pixels or smaller in either direction draws nothing.
        if (w <= 2 || h <= 2) return;

        float cx = w / 2f;
        float cy = h / 2f;
        // The radius leaves a two-pixel margin for the border stroke. At the default 26 by 26 it
        // is 11, and it never drops below 1.
        float r = Math.Max(1f, Math.Min(w, h) / 2f - 2f);

        // ----------------------------------------------------
        // Circle border
        // ----------------------------------------------------
        int thickness = _hover ? 3 : 2;
        // Any status other than 1 or 2 gets the inactive grey.
        Color borderColor = _status switch
        {
            1 => Color.FromArgb(83, 177, 238), // active
            2 => Color.White, // seen
            _ => Color.FromArgb(80, 80, 80) // inactive
        };

        using (Pen p = new Pen(borderColor, thickness))
            g.DrawEllipse(p, cx - r, cy - r, r * 2, r * 2);

        // ----------------------------------------------------
        // Progress Circle (Draw on top of border)
        // ----------------------------------------------------
        if (_progressRatio > 0.001f)
        {
            // The arc appears only for ratios above 0.001. Starting at -90 degrees puts it at the
            // top, and GDI+ sweeps positive angles clockwise, so a ratio of 0.25 draws a 90-degree
            // arc from the top round to the right side.
            float sweepAngle = 360f * _progressRatio;
            if (sweepAngle < 0.1f) sweepAngle = 0.1f;

            using Pen pg = new Pen(Color.Lime, 2f)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };
            g.DrawArc(pg, cx - r, cy - r, r * 2, r * 2, -90, sweepAngle);
        }

        // ----------------------------------------------
        // Season number inside circle (always shown)
        // ----------------------------------------------
        using Font f = new Font("Segoe UI", 12, FontStyle.Regular, GraphicsUnit.Pixel);
        using SolidBrush sb = new SolidBrush(_status == 0
            ? Color.FromArgb(125, 125, 125)
            : Color.White);

        // The number is grey for status 0 and white otherwise. It is centered by its measured
        // size, so one-digit and two-digit numbers both sit in the middle.
        string txt = _seasonNumber.ToString();
        SizeF sz = g.MeasureString(txt, f);
        g.DrawString(txt, f, sb, cx - sz.Width / 2, cy - sz.Height / 2);
    }
}
