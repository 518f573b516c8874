/*
 * A modal search dialog that returns a trimmed title query through Query, together with the dialog
 * result. Search or Enter closes with the typed text, and Cancel or Escape returns Cancel. Show
 * All empties the box before closing with OK, so the caller receives an empty query. The existing
 * text is fully selected when the dialog appears, so typing replaces the previous query.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolriRen
{
    internal sealed class LibrarySearchForm : Form
    {
        private readonly TextBox _query;

        /// <summary>
        /// Trimmed, so a query made only of spaces comes back as empty.
        /// </summary>
        internal string Query => _query.Text.Trim();

        internal LibrarySearchForm(string currentQuery)
        {
            Text = UiText.T("Search library");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 230);
            BackColor = Color.FromArgb(16, 18, 22);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10F);

            Controls.Add(new Label
            {
                Text = UiText.T("SEARCH TITLES"),
                Left = 24,
                Top = 20,
                Width = 472,
                Height = 30,
                ForeColor = Color.FromArgb(83, 177, 238),
                Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold)
            });

            _query = new TextBox
            {
                Left = 24,
                Top = 61,
                Width = 472,
                Height = 32,
                Text = currentQuery ?? string.Empty,
                PlaceholderText = UiText.T("Series title…"),
                BackColor = Color.FromArgb(31, 35, 43),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 11F)
            };
            Controls.Add(_query);

            var search = MakeButton("SEARCH", 204, 119, 92, Color.FromArgb(83, 177, 238));
            // Because this button's DialogResult is OK, clicking it, or pressing Enter through
            // AcceptButton, closes the dialog without any handler code.
            search.DialogResult = DialogResult.OK;

            var all = MakeButton("SHOW ALL", 304, 119, 92, Color.FromArgb(48, 54, 64));
            // Clearing before closing is what produces the empty query. With LibrarySearchPolicy,
            // an empty query is inactive and matches every title.
            all.Click += (_, __) =>
            {
                _query.Clear();
                DialogResult = DialogResult.OK;
                Close();
            };

            var cancel = MakeButton("CANCEL", 404, 119, 92, Color.FromArgb(48, 54, 64));
            cancel.DialogResult = DialogResult.Cancel;

            Controls.Add(search);
            Controls.Add(all);
            Controls.Add(cancel);
            AcceptButton = search;
            CancelButton = cancel;
            TalvelioDialogPolish.Mark(this, "Search library", false, true);
            // Focus and selection wait for Shown, because the text box cannot take focus before
            // the form is visible.
            Shown += (_, __) =>
            {
                _query.Focus();
                _query.SelectAll();
            };
        }

        /// <summary>
        /// The text passes through UiText.T; position and colour come from the caller, while
        /// height, flat style and hand cursor are shared by all three buttons.
        /// </summary>
        private static Button MakeButton(string text, int x, int y, int width, Color backColor)
        {
            return new Button
            {
                Text = UiText.T(text),
                Left = x,
                Top = y,
                Width = width,
                Height = 38,
                FlatStyle = FlatStyle.Flat,
                BackColor = backColor,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
        }
    }
}
