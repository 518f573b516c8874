namespace SolriRen;

using System.Runtime.CompilerServices;
using System.Windows.Forms;

internal static class UpdateSettingsIntegration {
    private const int WmPaint = 0x000F;
    private const int WmShowWindow = 0x0018;
    private const int WmWindowPosChanged = 0x0047;
    private static readonly ConditionalWeakTable<SettingsForm, object> Attached = new();
    private static bool _installed;

    /// <summary>
    /// Puts the clickable update badge on the footer of every Settings window as it is shown; a
    /// click opens the update dialog for the available release. WM_SHOWWINDOW is sent straight to
    /// the window and never reaches a filter: the first WM_PAINT of a visible form, which is queued,
    /// stands in for it, as does the first WM_WINDOWPOSCHANGED that Mono's loop hands on.
    /// </summary>
    internal static void Install() {
        if (_installed)
            return;
        _installed = true;
        Application.AddMessageFilter(new SettingsShownFilter());
    }

    private static void Attach(SettingsForm form) {
        if (form.IsDisposed || Attached.TryGetValue(form, out _))
            return;
        Control? footer = form.Controls.Find(SettingsForm.FooterButtonRowName, true).FirstOrDefault();
        if (footer is null)
            return;
        Attached.Add(form, footer);
        UpdateNotificationBadge.Attach(footer, () => {
            if (UpdateNotificationBadge.AvailableManifest is { } manifest) {
                using var dialog = new UpdateAvailableForm(manifest);
                dialog.ShowDialog(form);
            }
        });
    }

    private sealed class SettingsShownFilter : IMessageFilter {
        public bool PreFilterMessage(ref Message m) {
            bool show = m.Msg == WmShowWindow && m.WParam != IntPtr.Zero;
            if (!show && m.Msg != WmWindowPosChanged && m.Msg != WmPaint)
                return false;
            if (Control.FromHandle(m.HWnd) is not SettingsForm form || !form.Visible && !show || Attached.TryGetValue(form, out _))
                return false;
            try {
                form.BeginInvoke(new Action(() => Attach(form)));
            }
            catch {
            }
            return false;
        }
    }
}
