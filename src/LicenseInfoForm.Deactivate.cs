using SolriRen.Services;

namespace SolriRen;

internal sealed partial class LicenseInfoForm
{
    /// <summary>
    /// Frees this computer's seat on the licence server and removes the local licence, after the
    /// user confirms, since the stored key is deleted with it.
    /// </summary>
    private async Task DeactivateAsync()
    {
        if (MessageBox.Show(
                this,
                UiText.T("Deactivate Talvelio Pro on this computer? The license key stored here is removed, so copy it first if you want to use it again."),
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        _deactivate.Enabled = false;
        UseWaitCursor = true;
        try
        {
            await ProPurchaseCoordinator.DeactivateCurrentAsync(CancellationToken.None);
            MessageBox.Show(this, UiText.T("Talvelio Pro was deactivated on this computer."));
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                UiText.T("This computer could not be deactivated.") + "\n\n" + ex.Message,
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            RefreshState();
        }
    }
}
