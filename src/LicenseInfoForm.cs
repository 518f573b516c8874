/*
 * A license dialog whose texts, colours and enabled buttons are set by RefreshState from the Pro
 * entitlement, the stored license key and the result of LicenseUiPolicy. RefreshState runs when
 * the dialog is shown and again after the upgrade call returns, so an activation made there
 * appears at once. The copy button puts the stored key on the clipboard and reports success, a
 * missing key or failure in a message box. The deactivate button hands off to DeactivateAsync.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SolriRen.Services;

namespace SolriRen
{
    internal sealed partial class LicenseInfoForm : Form
    {
        /// <summary>
        /// Kept as fields because RefreshState rewrites their text, colour and enabled state after
        /// construction.
        /// </summary>
        private readonly Label _status;
        private readonly Label _details;
        private readonly Button _primary;
        private readonly Button _copy;
        private readonly Button _deactivate;

        public LicenseInfoForm()
        {
            Text = UiText.T("DraviVex License");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(590, 472);
            BackColor = Color.FromArgb(16, 18, 22);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10F);
            TalvelioDialogPolish.Mark(this, "License", false, true);

            Controls.Add(new Label
            {
                Text = UiText.T("TALVELIO PRO LICENSE"),
                Left = 30,
                Top = 25,
                Width = 530,
                Height = 40,
                ForeColor = Color.FromArgb(255, 210, 55),
                Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold)
            });

            _status = new Label
            {
                Left = 30,
                Top = 82,
                Width = 530,
                Height = 34,
                Font = new Font("Segoe UI Semibold", 13F, FontStyle.Bold)
            };
            Controls.Add(_status);

            _details = new Label
            {
                Left = 30,
                Top = 126,
                Width = 530,
                Height = 150,
                ForeColor = Color.Gainsboro
            };
            Controls.Add(_details);

            _primary = MakeButton("GO PRO / ACTIVATE", 30, 305, 180);
            _primary.BackColor = Color.FromArgb(255, 210, 55);
            _primary.ForeColor = Color.FromArgb(24, 24, 20);
            // The state is refreshed after the upgrade call returns, so a purchase or activation
            // made there shows up here.
            _primary.Click += (_, __) =>
            {
                ProUpgradeForm.ShowForFeature(this, ProFeature.WatchHistory);
                RefreshState();
            };

            _copy = MakeButton(UiText.T("COPY LICENSE KEY"), 220, 305, 160);
            _copy.Click += (_, __) =>
            {
                // Copies the full stored key, not the masked form shown in the details label.
                var key = ProPurchaseCoordinator.CurrentLicenseKey();
                if (string.IsNullOrWhiteSpace(key))
                {
                    MessageBox.Show(this, UiText.T("No Talvelio Pro license key is stored on this computer."));
                    return;
                }

                // Clipboard access can throw, for example when another program holds the
                // clipboard. The failure is reported instead of being raised.
                try
                {
                    Clipboard.SetText(key);
                    MessageBox.Show(this, UiText.T("License key copied."));
                }
                catch
                {
                    MessageBox.Show(this, UiText.T("Could not copy the license key."));
                }
            };

            _deactivate = MakeButton(UiText.T("DEACTIVATE THIS PC"), 390, 305, 170);
            _deactivate.Click += async (_, __) => await DeactivateAsync();

            var close = MakeButton("CLOSE", 440, 365, 120);
            close.DialogResult = DialogResult.Cancel;

            Controls.Add(_primary);
            Controls.Add(_copy);
            Controls.Add(_deactivate);
            Controls.Add(close);
            CancelButton = close;
            // The license state is first loaded on Shown, so the constructor makes no entitlement
            // or key lookups.
            Shown += (_, __) => RefreshState();
        }

        /// <summary>
        /// Every button gets the dark flat style, fixed height and hand cursor. Callers recolour
        /// afterwards, as _primary does.
        /// </summary>
        internal static Button MakeButton(string text, int x, int y, int width)
        {
            return new Button
            {
                Text = UiText.T(text),
                Left = x,
                Top = y,
                Width = width,
                Height = 38,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(34, 38, 46),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
        }

        private void RefreshState()
        {
            // isPro only picks the status colour and the benefit sentence. The status text,
            // primary button text and every enabled flag come from LicenseUiPolicy.
            var isPro = EntitlementService.IsPro;
            var hasStoredKey = !string.IsNullOrWhiteSpace(ProPurchaseCoordinator.CurrentLicenseKey());
            // The masked key is what the user sees. The full key is read only to decide whether a
            // key is stored.
            var licenseKey = ProLicenseStore.MaskedLicenseKey();
            var uiState = LicenseUiPolicy.Build(isPro, hasStoredKey, licenseKey);
            _status.Text = UiText.T(uiState.StatusText);
            _status.ForeColor = isPro
                ? Color.FromArgb(115, 220, 120)
                : Color.FromArgb(180, 185, 195);
            _details.Text =
                UiText.Format("License: {0}", licenseKey) + "\n\n" +
                UiText.T(isPro ? "Ads are disabled and full Watch History is unlocked." : "Upgrade once to remove ads and unlock full Watch History.") + "\n\n" +
                UiText.T("One Pro license can activate up to three computers. Keep your license key somewhere safe.");

            _primary.Text = UiText.T(uiState.PrimaryButtonText);
            _primary.Enabled = uiState.PrimaryEnabled;
            _copy.Enabled = uiState.CopyEnabled;
            _deactivate.Enabled = uiState.DeactivateEnabled;
        }
    }
}
