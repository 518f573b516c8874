namespace SolriRen;

/// <summary>Brings a dialog to the front once its window is up.</summary>
internal static class TalvelioUiActivationPump
{
    /// <summary>
    /// Called from OnLoad: the activation is queued behind the pending window messages, so it runs
    /// after the dialog is shown.
    /// </summary>
    internal static void ActivateDialog(Form dialog)
    {
        dialog.BeginInvoke((Action)(() =>
        {
            if (dialog.IsDisposed) return;
            dialog.BringToFront();
            dialog.Activate();
        }));
    }
}
