namespace SolriRen;

/// <summary>
/// Auto-scrolling panel for long content (the title cards, help texts). It tells listeners
/// whenever its scroll offset or content may have moved, so a
/// <see cref="TalvelioVerticalScrollbarControl"/> placed over its right edge can follow it.
/// </summary>
public sealed class TalvelioScrollPanel : Panel
{
    public TalvelioScrollPanel()
    {
        AutoScroll = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        WheelUnderPointerFilter.Register();
    }

    /// <summary>
    /// Raised after a scroll, a wheel turn, a resize or a layout pass.
    /// </summary>
    public event EventHandler? ScrollStateChanged;

    /// <summary>
    /// How far the content is scrolled down, in pixels.
    /// </summary>
    public int VerticalOffset => -AutoScrollPosition.Y;

    /// <summary>
    /// Height of the scrolled content; larger than the client height when there is something to
    /// scroll.
    /// </summary>
    public int ContentHeight => DisplayRectangle.Height;

    public int MaxVerticalOffset => Math.Max(0, ContentHeight - ClientSize.Height);

    /// <summary>
    /// Scrolls to the given offset from the top, clamped to the content.
    /// </summary>
    public void SetVerticalScroll(int offset)
    {
        int y = Math.Max(0, Math.Min(offset, MaxVerticalOffset));
        // The setter takes positive coordinates although the getter returns negative ones.
        AutoScrollPosition = new Point(-AutoScrollPosition.X, y);
        OnScrollStateChanged();
    }

    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        OnScrollStateChanged();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        OnScrollStateChanged();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Mono takes the scroll range from the children's places before the dock layout moves
        // them, so a second pass takes it from where they now are.
        base.OnLayout(levent);
        OnScrollStateChanged();
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        OnScrollStateChanged();
    }

    private void OnScrollStateChanged() => ScrollStateChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Mono sends a wheel turn to the focused control, not to the control under the pointer, and
    /// the cards and this panel never take focus. Outside Windows a message filter on the
    /// program's own windows therefore hands a wheel turn over a panel, or over its drawn
    /// scrollbar, to that panel; on Windows the system's own routing stays.
    /// </summary>
    private sealed class WheelUnderPointerFilter : IMessageFilter
    {
        private const int WM_MOUSEWHEEL = 0x020A;
        private static bool _registered;

        public static void Register()
        {
            if (_registered || Environment.OSVersion.Platform is not (PlatformID.Unix or PlatformID.MacOSX)) return;
            _registered = true;
            Application.AddMessageFilter(new WheelUnderPointerFilter());
        }

        /// <summary>
        /// Looks for the panel under the pointer in the window of the control the turn was sent to;
        /// true drops the message once that panel has taken it.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WM_MOUSEWHEEL) return false;
            Point pointer = Control.MousePosition;
            Control? under = Control.FromHandle(m.HWnd)?.FindForm();
            // Focus can stay in a progress window that has been hidden; the turn then belongs to
            // the last shown window under the pointer.
            if (under is not { Visible: true })
                under = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible && form.Bounds.Contains(pointer));
            for (Control? child = under; child != null; child = under.GetChildAtPoint(under.PointToClient(pointer), GetChildAtPointSkip.Invisible))
                under = child;
            if (under is TalvelioVerticalScrollbarControl bar) under = bar.Source;
            while (under != null && under is not TalvelioScrollPanel) under = under.Parent;
            if (under is not TalvelioScrollPanel panel) return false;
            Point local = panel.PointToClient(pointer);
            panel.OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, local.X, local.Y, (short)((m.WParam.ToInt64() >> 16) & 0xFFFF)));
            return true;
        }
    }
}
