/*
 * Hosts a BottomBarPopupControl in a borderless, topmost window set above a point on the bottom
 * bar, without taking activation from the window beneath. The form adopts the control's desired
 * size whenever it changes and re-places itself through PositionAtAnchor, and forwards the
 * control's Interaction event. ShowAnchored supplies the anchor and monitor bounds that every
 * later repositioning uses.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolriRen
{
    /// <summary>
    /// Borderless popup anchored above the fullscreen bottom bar. Stays topmost over
    /// fullscreen VLC without taking keyboard focus (WS_EX_NOACTIVATE).
    /// </summary>
    internal sealed class BottomBarPopupForm : Form
    {
        /// <summary>
        /// Win32 values: the WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW extended styles, the
        /// WM_MOUSEACTIVATE message and its MA_NOACTIVATE reply.
        /// </summary>
        private const int WsExNoActivate = 0x08000000;
        private const int WsExToolWindow = 0x00000080;
        private const int WmMouseActivate = 0x0021;
        private const int MaNoActivate = 3;

        private readonly BottomBarPopupControl _content;
        private Point _anchor;
        private Rectangle _monitorBounds;

        internal BottomBarPopupKind Kind { get; }

        internal event Action Interaction;

        internal BottomBarPopupForm(BottomBarPopupKind kind, FullscreenControllerOverlay sharedLogic)
        {
            Kind = kind;

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            BackColor = Color.FromArgb(25, 26, 28);
            Opacity = 0.96;
            AutoScaleMode = AutoScaleMode.Dpi;

            _content = new BottomBarPopupControl(kind, sharedLogic)
            {
                Dock = DockStyle.Fill
            };
            _content.Interaction += () => Interaction?.Invoke();
            _content.DesiredSizeChanged += size =>
            {
                // A size change resizes and re-anchors, so the popup grows upward and stays
                // centered on its anchor.
                ClientSize = size;
                PositionAtAnchor();
            };
            Controls.Add(_content);
            ClientSize = _content.DesiredSize;
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // No-activate keeps focus on the window beneath when shown; tool window keeps the
                // popup out of the taskbar and the Alt+Tab list.
                cp.ExStyle |= WsExNoActivate | WsExToolWindow;
                return cp;
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmMouseActivate)
            {
                // A click would otherwise activate the popup; answering MA_NOACTIVATE lets the
                // click through without activation.
                m.Result = (IntPtr)MaNoActivate;
                return;
            }
            base.WndProc(ref m);
        }

        internal void ShowAnchored(Form owner, Point anchor, Rectangle monitorBounds)
        {
            _anchor = anchor;
            _monitorBounds = monitorBounds;
            // Repeated calls on a visible popup only resize and move it.
            if (!Visible)
                Show(owner);
            Size = _content.DesiredSize;
            PositionAtAnchor();
            BringToFront();
        }

        private void PositionAtAnchor()
        {
            // Centers on the anchor's X inside the monitor; Math.Max keeps the upper bound at or
            // above the lower one when the popup is wider than the monitor, since Math.Clamp
            // throws otherwise. Example: anchor (300, 900) with a 200 by 150 popup gives x 200, y
            // 750.
            int x = Math.Clamp(_anchor.X - Width / 2, _monitorBounds.Left, Math.Max(_monitorBounds.Left, _monitorBounds.Right - Width));
            // The bottom edge sits at the anchor, but the top never rises above the monitor.
            int y = Math.Max(_monitorBounds.Top, _anchor.Y - Height);
            Location = new Point(x, y);
        }
    }
}
