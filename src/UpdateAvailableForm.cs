/*
 * Shows a dialog for an available update, built from a ClientUpdateManifest: a title, the current
 * version next to the manifest's version, the release notes as bullets, a status line and four
 * actions. Install downloads and runs the update through ClientUpdateService and reports progress
 * in the status label. Postpone and Skip record the choice with ClientUpdateService and then
 * close, while Not now only closes. The four buttons are first built with fixed positions, then
 * moved into a bottom flow panel that can wrap them onto a second row, and the form grows taller
 * to make room.
 */
namespace SolriRen;

using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class UpdateAvailableForm : Form {
    /// <summary>
    /// Palette used by the form, the labels and the notes box.
    /// </summary>
    private static readonly Color Bg = Color.FromArgb(0x0D, 0x0F, 0x13);
    private static readonly Color Surface = Color.FromArgb(0x18, 0x1B, 0x21);
    private static readonly Color TextLight = Color.FromArgb(0xEB, 0xEF, 0xF5);
    private static readonly Color Muted = Color.FromArgb(0x91, 0x99, 0xA6);

    /// <summary>
    /// Kept so InstallAsync can download this release and the Skip button can record its version.
    /// </summary>
    private readonly ClientUpdateManifest _manifest;
    private readonly Label _status;
    private readonly StyledSettingsButton _install;
    private readonly StyledSettingsButton _cancel;
    private readonly StyledSettingsButton _postpone;
    private readonly StyledSettingsButton _skip;

    /// <summary>
    /// Builds a fixed-size dialog that opens centered on its owner, has no taskbar entry and no
    /// minimize or maximize boxes.
    /// </summary>
    internal UpdateAvailableForm(ClientUpdateManifest manifest) {
        _manifest = manifest;
        Text = UiText.T("DraviVex update");
        BackColor = Bg;
        ForeColor = TextLight;
        Font = new Font("Segoe UI", 10F);
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(680, 520);
        MinimumSize = new Size(620, 460);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;

        var title = new Label {
            AutoSize = true,
            Text = UiText.T("New update available"),
            Font = new Font("Segoe UI Semibold", 20F),
            ForeColor = Color.White,
            Location = new Point(28, 24),
        };
        Controls.Add(title);

        var versions = new Label {
            AutoSize = true,
            Text = $"DraviVex {ClientUpdateService.CurrentVersionString}  →  {manifest.Version}",
            Font = new Font("Segoe UI Semibold", 11F),
            ForeColor = Color.FromArgb(0x4F, 0xB4, 0xF2),
            Location = new Point(31, 68),
        };
        Controls.Add(versions);

        var prompt = new Label {
            Text = UiText.T("Do you want to install it now?"),
            ForeColor = Muted,
            Location = new Point(31, 101),
            Size = new Size(615, 28),
        };
        Controls.Add(prompt);

        // With no notes a single generic bullet is shown; otherwise each note gets a bullet and
        // notes are separated by a blank line, so notes "A" and "B" become "• A", an empty line,
        // then "• B".
        var notes = new RichTextBox {
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Surface,
            ForeColor = TextLight,
            Font = new Font("Segoe UI", 10F),
            Location = new Point(31, 133),
            Size = new Size(615, 225),
            DetectUrls = false,
            TabStop = false,
            Text = manifest.Notes.Length == 0
                ? $"• {UiText.T("General improvements and fixes.")}"
                : string.Join(Environment.NewLine + Environment.NewLine, manifest.Notes.Select(note => "• " + note)),
        };
        Controls.Add(notes);

        // Stays empty until InstallAsync writes the download progress or a failure message into
        // it.
        _status = new Label {
            Text = "",
            ForeColor = Muted,
            Location = new Point(31, 370),
            Size = new Size(615, 28),
        };
        Controls.Add(_status);

        _install = MakeButton("Install update", ButtonTone.Primary, 132);
        _install.Location = new Point(514, 447);
        // InstallAsync catches every exception from the download, so this async handler does not
        // let a failed install escape.
        _install.Click += async (_, _) => await InstallAsync();
        Controls.Add(_install);

        _cancel = MakeButton("Not now", ButtonTone.Secondary, 86);
        _cancel.Location = new Point(418, 447);
        _cancel.Click += (_, _) => Close();
        Controls.Add(_cancel);
        _postpone = MakeButton("Postpone 3 days", ButtonTone.Secondary, 142);
        _postpone.Location = new Point(266, 447);
        _postpone.Click += (_, _) => { ClientUpdateService.PostponeFor(TimeSpan.FromDays(3)); Close(); };
        Controls.Add(_postpone);

        _skip = MakeButton("Skip this update", ButtonTone.Secondary, 142);
        _skip.Location = new Point(31, 447);
        _skip.Click += (_, _) => { ClientUpdateService.SkipVersion(_manifest.Version); Close(); };
        Controls.Add(_skip);
        // The height of 98 fits two rows of buttons: each row takes 38 for the button plus a 10
        // bottom margin, so 2 × 48 = 96.
        var buttons = new FlowLayoutPanel {
            Left = 31,
            Top = 430,
            Width = 615,
            Height = 98,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            BackColor = BackColor,
        };
        // The height grows in two steps: 550 makes room for buttons that wrap onto a second row,
        // then +42 = 592 for the header, which moves the undocked controls down by its height.
        ClientSize = new Size(ClientSize.Width, 550);
        // Each button keeps its preset width unless its text needs more, which allows for
        // translated labels. For example, text measuring 120 gives 150, which replaces a preset
        // 132. Inside the flow panel the panel decides each position, so the Location values set
        // earlier no longer apply.
        foreach (var button in new[] { _skip, _postpone, _cancel, _install }) {
            button.Width = Math.Max(button.Width, TextRenderer.MeasureText(button.Text, button.Font).Width + 30);
            button.Anchor = AnchorStyles.None;
            button.Margin = new Padding(0, 0, 10, 10);
            buttons.Controls.Add(button);
        }
        // Enter triggers Install and Escape triggers Not now.
        AcceptButton = _install;
        CancelButton = _cancel;
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + 42);
        // Added after that growth, so the bottom-anchored panel moves down only with the header.
        Controls.Add(buttons);
        TalvelioDialogPolish.Mark(this, UiText.T("DraviVex update"), false, true);
    }

    protected override void OnLoad(EventArgs e) {
        base.OnLoad(e);
        TalvelioUiActivationPump.ActivateDialog(this);
    }

    private StyledSettingsButton MakeButton(string text, ButtonTone tone, int width) {
        return new StyledSettingsButton(tone) {
            Text = UiText.T(text),
            Width = width,
            Height = 38,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
        };
    }

    /// <summary>
    /// The Progress&lt;int&gt; is created on the UI thread, so its callback updates the label on
    /// that thread. A value of 42 shows "Downloading update… 42%", and 100 or more shows the
    /// installer message. The download gets CancellationToken.None and cannot be cancelled from the
    /// dialog. Only the failure path calls SetBusy(false), so after a successful call the buttons
    /// stay disabled.
    /// </summary>
    private async Task InstallAsync() {
        SetBusy(true);
        try {
            var progress = new Progress<int>(value => {
                _status.Text = value >= 100
                    ? UiText.T("Starting installer…")
                    : UiText.Format("Downloading update… {0}%", value);
            });
            await ClientUpdateService.DownloadAndInstallAsync(_manifest, progress, CancellationToken.None);
        } catch (Exception ex) {
            _status.Text = UiText.T("Update could not be installed.");
            MessageBox.Show(
                this,
                UiText.T("The update could not be downloaded or verified.") + "\n\n" + ex.Message,
                UiText.T("DraviVex update"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            SetBusy(false);
        }
    }

    /// <summary>
    /// Turns all four buttons and the wait cursor on or off together, so no other choice can be
    /// made while a download is running.
    /// </summary>
    private void SetBusy(bool busy) {
        _install.Enabled = !busy;
        _cancel.Enabled = !busy;
        _postpone.Enabled = !busy;
        _skip.Enabled = !busy;
        UseWaitCursor = busy;
    }
}
