/*
 * Shows the watch history in a grid that only ShowRows fills, from the loaded entries, the chosen
 * mode, the search text, the sort choice and the current edition. Reload reads the entries and
 * their counts and then calls ShowRows. Mode buttons, search, sort and entitlement changes call
 * only ShowRows, so they never reread the repository. Grid row i is always Rows[i], which is how
 * the context menu finds its item. Marking unseen, hiding and unhiding write through their stores
 * and then call Reload, so the rows and counts match what was stored.
 */
using SolriRen.Services;

namespace SolriRen;

/// <summary>
/// The History window. Every edition sees its most recently watched titles; an edition with
/// <see cref="ProFeature.WatchHistory"/> gets the full view: episodes, movies and series modes with
/// their counts, search, sorting, hiding and unhiding titles and marking items unseen.
/// </summary>
internal sealed class WatchHistoryForm : Form
{
    /// <summary>Rows the recent list of an edition without full history shows.</summary>
    internal const int RecentLimit = 20;

    /// <summary>
    /// Palette shared by this window and the hidden-titles dialog. Bar is also the header selection
    /// color, so a selected column header looks the same as an unselected one.
    /// </summary>
    private static readonly Color Bg = Color.FromArgb(13, 15, 19);
    private static readonly Color Bar = Color.FromArgb(17, 19, 24);
    private static readonly Color InputBg = Color.FromArgb(31, 35, 43);
    private static readonly Color TextLight = Color.FromArgb(235, 239, 245);
    private static readonly Color Muted = Color.FromArgb(145, 153, 166);
    private static readonly Color Accent = Color.FromArgb(83, 177, 238);
    private static readonly Color Gold = Color.FromArgb(231, 188, 85);

    /// <summary>
    /// One button per view mode. ShowRows relabels each with its count and colors only the button
    /// for _mode with the accent.
    /// </summary>
    private readonly Dictionary<WatchHistoryViewMode, Button> _modeButtons = new();
    private readonly TextBox _search;
    private readonly ComboBox _sort;
    private readonly StyledSettingsButton _hidden;
    private readonly Panel _proBanner;
    private readonly DataGridView _grid;
    private readonly Label _status;
    private readonly ToolStripMenuItem _markUnseen;
    private readonly ToolStripMenuItem _hide;
    private readonly EventHandler _entitlementChanged;
    /// <summary>
    /// The entries last read by Reload. ShowRows rebuilds Rows from this list, so searching or
    /// switching modes costs no repository read.
    /// </summary>
    private IReadOnlyList<WatchHistoryEntry> _entries = [];
    /// <summary>
    /// The window opens on the series view when full history is available.
    /// </summary>
    private WatchHistoryViewMode _mode = WatchHistoryViewMode.Series;

    public WatchHistoryForm()
    {
        Text = UiText.T("Watch History");
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1000, 660);
        MinimumSize = new Size(760, 480);
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Bg;
        ForeColor = TextLight;
        Font = new Font("Segoe UI", 9.75F);

        var tools = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 58,
            BackColor = Bar,
            Padding = new Padding(16, 12, 16, 8),
            WrapContents = false
        };
        // The array order sets the buttons from left to right. Each lambda captures its own loop
        // variable, so every button switches to its own mode.
        foreach (WatchHistoryViewMode mode in new[] { WatchHistoryViewMode.Series, WatchHistoryViewMode.Episodes, WatchHistoryViewMode.Movies })
        {
            var button = new Button
            {
                Width = 130,
                Height = 34,
                FlatStyle = FlatStyle.Flat,
                BackColor = Bar,
                Font = new Font("Segoe UI Semibold", 9.75F),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 6, 0)
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(54, 63, 75);
            button.Click += (_, _) =>
            {
                _mode = mode;
                ShowRows();
            };
            _modeButtons[mode] = button;
            tools.Controls.Add(button);
        }

        _search = new TextBox
        {
            Width = 230,
            BackColor = InputBg,
            ForeColor = TextLight,
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(18, 6, 6, 0)
        };
        // Every keystroke rebuilds the rows. There is no delay before the search applies.
        _search.TextChanged += (_, _) => ShowRows();
        tools.Controls.Add(_search);

        _sort = new ComboBox
        {
            Width = 150,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = InputBg,
            ForeColor = TextLight,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(6, 6, 6, 0)
        };
        // ShowRows maps index 1 to TitleAscending and any other index to DateDescending, so these
        // items must stay in this order.
        _sort.Items.AddRange([UiText.T("Newest first"), UiText.T("Title A–Z")]);
        _sort.SelectedIndex = 0;
        _sort.SelectedIndexChanged += (_, _) => ShowRows();
        tools.Controls.Add(_sort);

        _hidden = new StyledSettingsButton(ButtonTone.Secondary) { Text = UiText.T("Hidden titles…"), Width = 130, Height = 34, Margin = new Padding(6, 0, 0, 0) };
        _hidden.Click += (_, _) => ShowHiddenTitles();
        tools.Controls.Add(_hidden);

        _proBanner = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.FromArgb(30, 27, 18), Padding = new Padding(16, 8, 16, 8) };
        var goPro = new StyledSettingsButton(ButtonTone.Primary) { Text = UiText.T("Go Pro"), Dock = DockStyle.Right, Width = 110 };
        // Opens the upgrade offer for the History feature. An entitlement change it causes reaches
        // this window through the EntitlementService.Changed handler below.
        goPro.Click += (_, _) => ProUpgradeForm.ShowForFeature(this, ProFeature.WatchHistory);
        _proBanner.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = Gold,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = UiText.T("Your most recently watched titles. Talvelio Pro unlocks the full History view with browsing, filtering and the additional history tools.")
        });
        _proBanner.Controls.Add(goPro);

        // MultiSelect is off, so CurrentRow is the single row SelectedRow reads.
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BorderStyle = BorderStyle.None,
            BackgroundColor = Bg,
            GridColor = Color.FromArgb(33, 38, 46),
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
            EnableHeadersVisualStyles = false,
            ColumnHeadersHeight = 34,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
        };
        _grid.RowTemplate.Height = 32;
        _grid.DefaultCellStyle.BackColor = Bg;
        _grid.DefaultCellStyle.ForeColor = TextLight;
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(28, 44, 60);
        _grid.DefaultCellStyle.SelectionForeColor = Color.White;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Bar;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
        _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Bar;
        // ShowRows adds its four values in this column order: title, detail, progress, watched.
        _grid.Columns.Add("Title", UiText.T("Title"));
        _grid.Columns.Add("Detail", UiText.T("Details"));
        _grid.Columns.Add("Progress", UiText.T("Progress"));
        _grid.Columns.Add("Watched", UiText.T("Last watched"));
        // The weights add up to 100, so they read as shares of the width. For example, the title
        // gets 40 of every 100 pixels.
        _grid.Columns[0].FillWeight = 40;
        _grid.Columns[1].FillWeight = 25;
        _grid.Columns[2].FillWeight = 12;
        _grid.Columns[3].FillWeight = 23;

        var menu = new ContextMenuStrip { BackColor = Bar, ForeColor = TextLight, ShowImageMargin = false };
        _markUnseen = new ToolStripMenuItem(UiText.T("Set as unseen"));
        _markUnseen.Click += (_, _) =>
        {
            if (SelectedRow() is { } row)
                MarkUnseen(row);
        };
        _hide = new ToolStripMenuItem(UiText.T("Hide from history"));
        _hide.Click += (_, _) =>
        {
            if (SelectedRow() is { } row)
                HideTitle(row);
        };
        menu.Items.Add(_markUnseen);
        menu.Items.Add(_hide);
        // Right-clicking a row selects it first, so the menu acts on the row under the pointer.
        _grid.CellMouseDown += (_, e) =>
        {
            // RowIndex is -1 on the column header, which is skipped. A column index of -1 is
            // clamped to the first cell, so CurrentCell always gets a real cell.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)];
        };
        menu.Opening += (_, e) =>
        {
            WatchHistoryViewRow? row = SelectedRow();
            // The tools belong to the full history; a series row stands for many episodes, so it
            // can be hidden but not marked unseen as a whole.
            e.Cancel = row is null || !HasFullHistory;
            // A null row fails this pattern as well, but the menu is already cancelled in that
            // case.
            _markUnseen.Enabled = row is { IsSeriesAggregate: false };
        };
        _grid.ContextMenuStrip = menu;

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Bar, Padding = new Padding(16, 10, 16, 10) };
        var close = new StyledSettingsButton(ButtonTone.Secondary) { Text = UiText.T("Close"), Dock = DockStyle.Right, Width = 104, DialogResult = DialogResult.OK };
        _status = new Label { Dock = DockStyle.Fill, ForeColor = Muted, TextAlign = ContentAlignment.MiddleLeft };
        footer.Controls.Add(_status);
        footer.Controls.Add(close);
        // Escape triggers Close, and the DialogResult of Close ends a modal ShowDialog.
        CancelButton = close;

        // Docking is laid out in reverse z-order. The footer and tools dock first, the banner then
        // docks below the tools, and the grid, added first, fills only the space that is left.
        Controls.Add(_grid);
        Controls.Add(_proBanner);
        Controls.Add(tools);
        Controls.Add(footer);

        // The event may be raised off the UI thread, so ShowRows is marshalled with BeginInvoke.
        // Without a handle, or after disposal, BeginInvoke would throw, so the call is skipped. A
        // form still without a handle gets its rows from the constructor's Reload.
        _entitlementChanged = (_, _) =>
        {
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(new Action(ShowRows));
        };
        EntitlementService.Changed += _entitlementChanged;
        // Changed is static, so without this unsubscribe the service would keep a reference to the
        // closed form and keep calling into it.
        Disposed += (_, _) => EntitlementService.Changed -= _entitlementChanged;

        // The rows are built before the handle exists, so the window opens already filled.
        Reload();
    }

    /// <summary>The rows on screen, in grid order.</summary>
    internal IReadOnlyList<WatchHistoryViewRow> Rows { get; private set; } = [];

    /// <summary>The number of movies, series and episodes in the loaded history.</summary>
    internal WatchHistoryViewCounts Counts { get; private set; } = new(0, 0, 0);

    /// <summary>
    /// The setter has no equality check, so assigning the current mode still rebuilds the rows.
    /// </summary>
    internal WatchHistoryViewMode Mode
    {
        get => _mode;
        set
        {
            _mode = value;
            ShowRows();
        }
    }

    /// <summary>
    /// Checked on every call, never cached. Every rebuild and every action therefore sees the
    /// current edition.
    /// </summary>
    private static bool HasFullHistory => EntitlementService.Has(ProFeature.WatchHistory);

    /// <summary>Reads the history again (hidden titles are left out by the repository).</summary>
    internal void Reload()
    {
        try
        {
            _entries = WatchHistoryRepository.ReadRecent();
        }
        catch (Exception ex)
        {
            // Any read failure leaves an empty history and a diagnostic. The window still opens,
            // with zero counts.
            _entries = [];
            StartupDiagnostics.Write("Watch history could not be read.", ex);
        }

        // The counts cover every loaded entry. They do not depend on the edition or the search
        // text.
        Counts = WatchHistoryViewBuilder.Count(_entries);
        ShowRows();
    }

    private void ShowRows()
    {
        bool full = HasFullHistory;
        // The edition is read again on every rebuild. An upgrade or downgrade therefore toggles
        // the banner and the tools without reopening the window.
        _proBanner.Visible = !full;
        _search.Enabled = full;
        _sort.Enabled = full;
        _hidden.Enabled = full;
        foreach ((WatchHistoryViewMode mode, Button button) in _modeButtons)
        {
            // Any mode not listed, which is Series among the three, shows the series count.
            int count = mode switch
            {
                WatchHistoryViewMode.Movies => Counts.Movies,
                WatchHistoryViewMode.Episodes => Counts.Episodes,
                _ => Counts.Series
            };
            // The upper-cased enum name is the text key. For example, Series with 12 series gives
            // the key SERIES and the label "SERIES (12)" before translation.
            button.Text = $"{UiText.T(mode.ToString().ToUpperInvariant())} ({count})";
            button.Enabled = full;
            // Without full history every button is muted, including the one for the current mode.
            button.ForeColor = full && mode == _mode ? Accent : Muted;
        }

        // Without full history, the mode, search and sort are ignored and the fixed recent list is
        // shown.
        Rows = full
            ? WatchHistoryViewBuilder.Build(_entries, _mode, _search.Text, _sort.SelectedIndex == 1 ? WatchHistorySortMode.TitleAscending : WatchHistorySortMode.DateDescending)
            : RecentRows(_entries);

        // The grid is cleared and refilled in the order of Rows. SelectedRow depends on grid row i
        // being Rows[i].
        _grid.Rows.Clear();
        foreach (WatchHistoryViewRow row in Rows)
        {
            // Series rows show no progress. Rows whose DurationMs is null, zero or negative show
            // none either. Otherwise P0 rounds to a whole percent, so 0.456 shows as 46 percent in
            // the current culture.
            string progress = row.IsSeriesAggregate || row.DurationMs is not > 0 ? "" : $"{row.Progress:P0}";
            // DateTimeOffset.MinValue marks a row without a date and gives an empty cell. Other
            // dates are shown in local time in the short "g" pattern of UiText.Culture.
            string watched = row.LastWatchedUtc == DateTimeOffset.MinValue ? "" : row.LastWatchedUtc.ToLocalTime().ToString("g", UiText.Culture);
            _grid.Rows.Add(row.DisplayTitle, row.Detail, progress, watched);
        }

        // The full status counts the shown rows against all loaded titles. For example, a search
        // may give "3 shown · 40 movies · 12 series · 300 episodes".
        _status.Text = full
            ? UiText.Format("{0} shown · {1} movies · {2} series · {3} episodes", Rows.Count, Counts.Movies, Counts.Series, Counts.Episodes)
            : UiText.Format("{0} recently watched", Rows.Count);
    }

    /// <summary>
    /// The list without full history: movies and series together, newest first, the first
    /// <see cref="RecentLimit"/> of them.
    /// </summary>
    internal static IReadOnlyList<WatchHistoryViewRow> RecentRows(IEnumerable<WatchHistoryEntry> entries)
    {
        // The entries are read into a list once, because both Build calls enumerate them.
        List<WatchHistoryEntry> list = entries.ToList();
        // Episodes get no rows of their own and appear through their series row. For example, 15
        // movies and 10 series merge into 25 rows, and the 20 newest are kept. OrderByDescending
        // is stable, so at equal dates movies stay ahead of series.
        return WatchHistoryViewBuilder.Build(list, WatchHistoryViewMode.Movies, "", WatchHistorySortMode.DateDescending)
            .Concat(WatchHistoryViewBuilder.Build(list, WatchHistoryViewMode.Series, "", WatchHistorySortMode.DateDescending))
            .OrderByDescending(row => row.LastWatchedUtc)
            .Take(RecentLimit)
            .ToList();
    }

    private WatchHistoryViewRow? SelectedRow()
    {
        // Without a current row the index is -1. The range check returns null whenever the grid
        // and Rows disagree.
        int index = _grid.CurrentRow?.Index ?? -1;
        return index >= 0 && index < Rows.Count ? Rows[index] : null;
    }

    /// <summary>
    /// Archives the item's playback events so it shows as not watched, then reloads; the same
    /// manual-state action the episode buttons use, which leaves one neutral zero-position event.
    /// </summary>
    internal void MarkUnseen(WatchHistoryViewRow row)
    {
        // The guard repeats the menu's conditions because this method is internal and can be
        // called without the menu.
        if (!HasFullHistory || row.IsSeriesAggregate)
            return;
        WatchHistoryManualState.MarkUnseen(row.FilePath, null, row.SeriesId, row.SeasonNumber, row.EpisodeNumber);
        // A missing TMDB id is sent as 0. The reset scope is "title" for movies and "episode" for
        // everything else.
        PlaybackAnalytics.EnqueueWatchStateResetAsync(row.MediaType, row.TmdbId ?? 0, row.MediaType == "movie" ? "title" : "episode", row.SeasonNumber, row.EpisodeNumber);
        // The history is read again so the item's new state shows at once.
        Reload();
    }

    internal void HideTitle(WatchHistoryViewRow row)
    {
        // Unlike MarkUnseen, hiding allows series rows, so a whole series can be hidden.
        if (!HasFullHistory)
            return;
        WatchHistoryVisibilityStore.Hide(row);
        // The repository leaves hidden titles out, so the reload drops the title from the grid and
        // the counts.
        Reload();
    }

    private void ShowHiddenTitles()
    {
        using var dialog = new Form
        {
            Text = UiText.T("Hidden titles"),
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(460, 380),
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            BackColor = Bg,
            ForeColor = TextLight,
            Font = Font
        };
        var list = new ListBox
        {
            Dock = DockStyle.Fill,
            BackColor = InputBg,
            ForeColor = TextLight,
            BorderStyle = BorderStyle.None,
            IntegralHeight = false
        };
        // The keys are shown sorted without regard to case, in their raw stored form.
        foreach (string key in WatchHistoryVisibilityStore.ReadHiddenKeys().OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            list.Items.Add(key);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8), BackColor = Bar };
        var close = new StyledSettingsButton(ButtonTone.Secondary) { Text = UiText.T("Close"), DialogResult = DialogResult.OK };
        var unhide = new StyledSettingsButton(ButtonTone.Primary) { Text = UiText.T("Show again") };
        // Does nothing without a selection. Otherwise the key is unhidden in the store and removed
        // from the list, and the main window reloads while the dialog stays open.
        unhide.Click += (_, _) =>
        {
            if (list.SelectedItem is not string key)
                return;
            UnhideKey(key);
            list.Items.Remove(key);
            Reload();
        };
        // The panel flows right to left, so Close, added first, sits at the right edge and Show
        // again sits to its left.
        buttons.Controls.Add(close);
        buttons.Controls.Add(unhide);
        dialog.Controls.Add(list);
        dialog.Controls.Add(buttons);
        dialog.CancelButton = close;
        TalvelioDialogPolish.Mark(dialog, "Hidden titles");
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Turns a stored hidden key back into the parts <see cref="WatchHistoryVisibilityStore.KeyFor"/>
    /// builds it from ("movie:603", "tv-series:abc", "movie-title:heat") and unhides it.
    /// </summary>
    internal static void UnhideKey(string key)
    {
        // Checked first, so "movie-title:603" gives the title "603" and not an id. Tracing
        // "movie-title:heat": the mark is at index 5, the type is "movie", and the title begins
        // after the seven characters of "-title:", giving "heat". A value above 0 means the key
        // has a type before the mark.
        int titleMark = key.IndexOf("-title:", StringComparison.Ordinal);
        if (titleMark > 0)
        {
            WatchHistoryVisibilityStore.Unhide(key[..titleMark], null, null, key[(titleMark + 7)..]);
            return;
        }

        // Checked before the generic colon split because a series key may be text such as "abc",
        // which would not parse as a number.
        if (key.StartsWith("tv-series:", StringComparison.Ordinal))
        {
            WatchHistoryVisibilityStore.Unhide("tv", null, key["tv-series:".Length..], null);
            return;
        }

        // For "movie:603", colon is 5, so the type is "movie" and the id is 603. A key that
        // matches none of the three shapes, or has no number after its colon, is not unhidden.
        int colon = key.IndexOf(':');
        if (colon > 0 && int.TryParse(key[(colon + 1)..], out int id))
            WatchHistoryVisibilityStore.Unhide(key[..colon], id, null, null);
    }
}
