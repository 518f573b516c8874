namespace SolriRen;

/// <summary>
/// Gives a borderless dialog back its resize edges: hit tests near the form's edges answer as
/// border hits, so Windows resizes the form from there. A few pixels of padding keep the edges
/// free of docked children.
/// </summary>
internal sealed class TalvelioResizableNativeWindow : NativeWindow
{
    private const int WmNcHitTest = 0x0084;
    private const int HtClient = 1;
    private const int HtLeft = 10;
    private const int HtRight = 11;
    private const int HtTop = 12;
    private const int HtTopLeft = 13;
    private const int HtTopRight = 14;
    private const int HtBottom = 15;
    private const int HtBottomLeft = 16;
    private const int HtBottomRight = 17;
    private const int Grip = 6;

    private readonly Form _form;

    public TalvelioResizableNativeWindow(Form form)
    {
        _form = form ?? throw new ArgumentNullException(nameof(form));
        Padding padding = form.Padding;
        if (padding.Left < 3 || padding.Top < 3 || padding.Right < 3 || padding.Bottom < 3)
        {
            form.Padding = new Padding(
                Math.Max(3, padding.Left),
                Math.Max(3, padding.Top),
                Math.Max(3, padding.Right),
                Math.Max(3, padding.Bottom));
        }
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg != WmNcHitTest || (int)m.Result != HtClient || _form.WindowState != FormWindowState.Normal)
            return;

        // LParam carries the screen point as two signed 16-bit halves.
        long lParam = m.LParam.ToInt64();
        Point screen = new((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF));
        int hit = HitTest(_form.PointToClient(screen), _form.ClientSize);
        if (hit != HtClient)
            m.Result = (IntPtr)hit;
    }

    internal static int HitTest(Point client, Size size)
    {
        bool left = client.X < Grip;
        bool right = client.X >= size.Width - Grip;
        bool top = client.Y < Grip;
        bool bottom = client.Y >= size.Height - Grip;
        if (top && left) return HtTopLeft;
        if (top && right) return HtTopRight;
        if (bottom && left) return HtBottomLeft;
        if (bottom && right) return HtBottomRight;
        if (left) return HtLeft;
        if (right) return HtRight;
        if (top) return HtTop;
        if (bottom) return HtBottom;
        return HtClient;
    }
}
