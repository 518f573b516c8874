/*
 * Shows a red bell marker whenever an update is known, either drawn by a host control's own paint
 * code or as a small clickable child control. Publish sets the shared static AvailableManifest and
 * raises AvailabilityChanged. Every registered target handles that event by repainting or
 * repositioning, and calls from another thread are posted back to the control's thread with
 * BeginInvoke. Each target unsubscribes from the static event when it is disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SolriRen;
internal sealed class UpdateNotificationBadge : Control
{
    /// <summary>
    /// Null means no update is currently known, and both the painted and the child-control badges
    /// then hide.
    /// </summary>
    internal static ClientUpdateManifest? AvailableManifest { get; private set; }
    private static readonly ConditionalWeakTable<Control, object> PaintedTargets = new();
    private static event Action? AvailabilityChanged;

    internal static void Publish(ClientUpdateCheckResult result)
    {
        // A failed check leaves the earlier result in place, so a badge from a previous successful
        // check stays. Any other non-Available status clears it.
        if (result.Status == ClientUpdateCheckStatus.Failed) return;
        AvailableManifest = result.Status == ClientUpdateCheckStatus.Available ? result.Manifest : null;
        AvailabilityChanged?.Invoke();
    }

    internal static void AttachPainted(Control target)
    {
        // The weak table stops one control from being registered twice and does not keep the
        // control alive.
        if (PaintedTargets.TryGetValue(target, out _)) return;
        PaintedTargets.Add(target, new object());
        AvailabilityChanged += Refresh;
        target.VisibleChanged += (_, _) => Refresh();
        target.HandleCreated += (_, _) => Refresh();
        // Without removing the handler, the static event would keep every disposed target
        // reachable.
        target.Disposed += (_, _) => AvailabilityChanged -= Refresh;
        Refresh();

        void Refresh()
        {
            if (target.IsDisposed) return;
            if (target.InvokeRequired)
            {
                target.BeginInvoke((Action)Refresh);
                return;
            }
            target.Invalidate();
        }
    }

    internal static void DrawOn(Control target, Graphics graphics)
    {
        if (AvailableManifest is null || !PaintedTargets.TryGetValue(target, out _)) return;
        // Scale is DPI divided by 96. At 144 DPI the bell is 16 × 1.5 = 24 pixels wide and sits 2
        // pixels inside the right edge. The transform is reset so the position uses client
        // coordinates, and it is restored afterward.
        float scale = ScreenCoordinateConverter.GetDpi(target.IsHandleCreated ? target.Handle : IntPtr.Zero) / 96f;
        var state = graphics.Save();
        try
        {
            graphics.ResetTransform();
            graphics.TranslateTransform(
                Math.Max(0, target.ClientSize.Width - (16f * scale) - 2f),
                2f);
            graphics.ScaleTransform(scale, scale);
            DrawBell(graphics);
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    internal static void Attach(Control target, Action click)
    {
        var badge = new UpdateNotificationBadge { Size = new Size(16, 16), Cursor = Cursors.Hand };
        target.Controls.Add(badge);
        void Place()
        {
            if (target.IsDisposed) return;
            if (target.InvokeRequired) { target.BeginInvoke((Action)Place); return; }
            // Places the badge in the top-right corner with a 2-pixel inset, so a width of 300
            // gives x = 282. BringToFront keeps it above the other children.
            badge.Location = new Point(Math.Max(0, target.ClientSize.Width - badge.Width - 2), 2);
            badge.Visible = AvailableManifest is not null;
            badge.BringToFront();
        }
        AvailabilityChanged += Place;
        target.Resize += (_, _) => Place();
        target.HandleCreated += (_, _) => Place();
        target.VisibleChanged += (_, _) => Place();
        target.Disposed += (_, _) => AvailabilityChanged -= Place;
        badge.Click += (_, _) => click();
        Place();
    }

    private UpdateNotificationBadge()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        AccessibleName = UiText.T("Update available");
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        DrawBell(e.Graphics);
    }

    /// <summary>
    /// Draws in a 16-unit box: a curved dome flaring to a base line, a small clapper ellipse below
    /// it and a knob on top.
    /// </summary>
    private static void DrawBell(Graphics graphics)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var bell = new SolidBrush(Color.FromArgb(220, 65, 65));
        using var path = new GraphicsPath();
        path.AddBezier(4, 11, 4, 2, 12, 2, 12, 11);
        path.AddLine(12, 11, 14, 12);
        path.AddLine(14, 12, 2, 12);
        path.CloseFigure();
        graphics.FillPath(bell, path);
        graphics.FillEllipse(bell, 6, 13, 4, 2);
        graphics.FillEllipse(bell, 7, 1, 2, 2);
    }
}
