/*
 * Shows one library title as a self-painted card whose child buttons come from the assigned
 * SeriesStructure: one SeasonButton per season and EpisodeButtons only for the selected season.
 * Assigning Structure rebuilds all buttons, applies each button's state from the shared
 * BottomBarStateCalculator, lays them out and repaints. Choosing a season rebuilds only the
 * episode buttons. Marking an episode writes to WatchHistoryDb and then re-reads that episode and
 * its season. Posters come from a local file or from a background download that is handed back to
 * the UI thread with BeginInvoke and cancelled when a newer poster is set. Every size is a design
 * pixel multiplied by _scale through S.
 */
using System.Drawing.Drawing2D;
using SolriRen.Models;
using SolriRen.Services;

namespace SolriRen;

/// <summary>
/// Card of one series or movie in the library list: poster on the left, title and a short info
/// line, and for a series a row of <see cref="SeasonButton"/>s with the
/// <see cref="EpisodeButton"/>s of the chosen season below. Buttons take the watch state the
/// bottom bar shows (<see cref="BottomBarStateCalculator"/>: grey none, blue on disk, white played,
/// green progress arc). Clicking the card raises <see cref="SeriesSelected"/>, an episode
/// <see cref="EpisodeSelected"/>; an episode's "Set as watched / unseen" goes to
/// <see cref="WatchHistoryDb"/>.
/// </summary>
public sealed class TitleCard : Control
{
    /// <summary>
    /// Design measures in pixels at scale 1; they are only used through S, so they follow
    /// ApplyUiScale.
    /// </summary>
    private const int DesignHeight = 136;
    private const int DesignButton = 26;
    private const int DesignGap = 4;

    private static readonly Color Accent = Color.FromArgb(83, 177, 238);
    /// <summary>
    /// One calculator instance is shared by all cards.
    /// </summary>
    private static readonly BottomBarStateCalculator States = new();

    private readonly DurationProbeService? _durationProbe;
    private readonly MetadataApiClient? _metadataApiClient;
    private readonly List<SeasonButton> _seasonButtons = new();
    private readonly List<EpisodeButton> _episodeButtons = new();
    /// <summary>
    /// Paths already handed to the duration probe, so each file is queued at most once per card; it
    /// uses PathKey's comparer, so differently written forms of one path count as one.
    /// </summary>
    private readonly HashSet<string> _probeQueued = new(PathKey.Comparer);
    private SeriesStructure _structure = new();
    private Image? _poster;
    private string _posterUrl = string.Empty;
    /// <summary>
    /// -1 means no season is selected, which is the case for a movie or a series with no seasons;
    /// no episode buttons are built then.
    /// </summary>
    private int _selectedSeason = -1;
    private float _scale = 1f;
    private bool _isAlternateRow;
    private bool _hover;
    /// <summary>
    /// Token of the poster download still pending, if any; each SetThumbnailPath cancels it and may
    /// replace it.
    /// </summary>
    private CancellationTokenSource? _posterCts;

    public event Action<SeriesStructure>? SeriesSelected;
    public event Action<string>? EpisodeSelected;

    public TitleCard()
    {
        // The card paints everything itself, double-buffered, and ResizeRedraw repaints it on
        // every size change.
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw,
            true);
        BackColor = Color.Black;
        ForeColor = Color.White;
        Cursor = Cursors.Hand;
        // Starting height only; LayoutButtons raises it when the episode rows need more room.
        Height = DesignHeight;
    }

    /// <param name="isAlternateRow">Starts with the shade of an odd row.</param>
    public TitleCard(SeriesStructure structure, ResolvedSeries? metadata, bool isAlternateRow, DurationProbeService durationProbe, MetadataApiClient metadataApiClient)
        : this()
    {
        _durationProbe = durationProbe;
        _metadataApiClient = metadataApiClient;
        _isAlternateRow = isAlternateRow;
        Metadata = metadata;
        // A non-blank metadata title wins over the folder-derived title.
        SeriesTitle = !string.IsNullOrWhiteSpace(metadata?.Title) ? metadata!.Title : structure.SeriesTitle;
        // A non-null metadata overview wins even when it is empty; otherwise the structure's plot
        // is used, then an empty string.
        Plot = metadata?.Overview ?? structure.Plot ?? string.Empty;
        // Structure is assigned last because its setter builds the buttons right away, and that
        // needs Metadata (for episode stills) and the duration probe (for episode states).
        Structure = structure;
    }

    public SeriesStructure Structure
    {
        get => _structure;
        set
        {
            // A null value becomes an empty structure, so the rest of the class never sees null.
            _structure = value ?? new SeriesStructure();
            List<int> seasons = SeasonNumbers(_structure);
            // The current season is kept when the new structure still has it; otherwise the lowest
            // season is chosen, or -1 when there is none. For example, selected 3 with new seasons
            // [1, 2] gives 1.
            if (!seasons.Contains(_selectedSeason)) _selectedSeason = seasons.Count > 0 ? seasons[0] : -1;
            BuildButtons();
        }
    }

    public ResolvedSeries? Metadata { get; set; }

    /// <summary>
    /// The title is stored in Control.Text and repainted on every set.
    /// </summary>
    public string? SeriesTitle { get => Text; set { Text = value ?? string.Empty; Invalidate(); } }

    public string Plot { get; set; } = string.Empty;

    /// <summary>
    /// Info line of the card, e.g. "12 Episodes".
    /// </summary>
    public string EpisodeCountText { get; set; } = string.Empty;

    /// <summary>
    /// Relative path of the next episode to watch, shown under the title.
    /// </summary>
    public string NextEpisode { get; set; } = string.Empty;

    /// <summary>
    /// Poster file (or backend image reference); an empty value clears the poster.
    /// </summary>
    public string PosterUrl
    {
        get => _posterUrl;
        set => SetThumbnailPath(value);
    }

    public bool IsMovie => _structure.IsMovie;

    public bool IsAlternateRow
    {
        get => _isAlternateRow;
        set
        {
            // An unchanged value skips the repaint.
            if (_isAlternateRow == value) return;
            _isAlternateRow = value;
            Invalidate();
        }
    }

    /// <summary>
    /// Shows the poster from a local file, read into memory so the cache may replace the file. A
    /// reference that is not a local file is fetched through the image cache from the backend.
    /// </summary>
    public void SetThumbnailPath(string path)
    {
        _posterUrl = path ?? string.Empty;
        // Cancelling first keeps a slower, older download from replacing the poster chosen now.
        _posterCts?.Cancel();
        _posterCts = null;
        if (string.IsNullOrWhiteSpace(_posterUrl))
        {
            SetPoster(null);
            return;
        }

        // A reference that exists as a file is loaded at once on the calling thread.
        if (File.Exists(_posterUrl))
        {
            SetPoster(LoadImage(_posterUrl));
            return;
        }

        if (_metadataApiClient is null) return;
        // The closure keeps its own token rather than reading the field, which a later call may
        // replace.
        var cts = _posterCts = new CancellationTokenSource();
        string reference = _posterUrl;
        string baseUrl = _metadataApiClient.BaseUrl;
        _ = Task.Run(async () =>
        {
            string local = await MediaImageCache.EnsureDownloadedAsync(reference, baseUrl, cts.Token, ImagePriority.Interactive).ConfigureAwait(false);
            // BeginInvoke needs a live window handle, so a disposed card, or one without a handle,
            // drops the result, as do an empty download result and a cancelled request.
            if (string.IsNullOrEmpty(local) || cts.IsCancellationRequested || IsDisposed || !IsHandleCreated) return;
            // The image is decoded on the worker thread; only the swap runs on the UI thread.
            Image? image = LoadImage(local);
            BeginInvoke(new Action(() =>
            {
                // The token is checked again on the UI thread because a newer poster may have been
                // requested after the download finished; an image that is not used is disposed.
                if (!cts.IsCancellationRequested) SetPoster(image);
                else image?.Dispose();
            }));
        }, cts.Token);
    }

    /// <summary>
    /// Scales the card from its 136 px design height; buttons and texts follow.
    /// </summary>
    public void ApplyUiScale(float scale)
    {
        // NaN, zero and negative scales are ignored and the previous scale stays.
        if (float.IsNaN(scale) || scale <= 0f) return;
        _scale = scale;
        LayoutButtons();
        Invalidate();
    }

    /// <summary>
    /// Finds the season and episode of one of this card's files.
    /// </summary>
    public bool TryResolveSeasonEpisodeForPath(string path, out int season, out int episode)
        => TryResolveSeasonEpisode(_structure, path, out season, out episode);

    /// <summary>
    /// Reads the watch state of one file again, with its season's summary.
    /// </summary>
    public void RefreshEpisodeFromDb(string filePath)
    {
        // A path that belongs to none of this card's episodes changes nothing.
        if (!TryResolveSeasonEpisodeForPath(filePath, out int season, out int episode)) return;
        // Episode buttons exist only for the shown season, so an episode from another season
        // updates just its season button.
        foreach (EpisodeButton button in _episodeButtons)
            if (button.SeasonNumber == season && button.EpisodeNumber == episode)
                ApplyEpisodeState(button);
        // The season summary is recomputed because it depends on the changed episode.
        foreach (SeasonButton button in _seasonButtons)
            if (button.SeasonNumber == season)
                ApplySeasonState(button);
    }

    public void RefreshAllFromDb()
    {
        foreach (SeasonButton button in _seasonButtons) ApplySeasonState(button);
        foreach (EpisodeButton button in _episodeButtons) ApplyEpisodeState(button);
    }

    internal static List<int> SeasonNumbers(SeriesStructure structure)
    {
        // A movie has no seasons, so it gets no season buttons.
        if (structure.IsMovie) return new List<int>();
        // An explicit Seasons list wins; otherwise the season keys and the episodes' season
        // numbers are merged. For example, keys {2} and episode seasons {1, 2} give [1, 2].
        IEnumerable<int> seasons = structure.Seasons.Count > 0
            ? structure.Seasons
            : structure.EpisodesBySeason.Keys.Concat(structure.Episodes.Select(e => e.SeasonNumber));
        return seasons.Distinct().OrderBy(s => s).ToList();
    }

    internal static List<EpisodeInfo> EpisodesOf(SeriesStructure structure, int season)
    {
        // A non-null list stored under the season wins over filtering the flat episode list.
        IEnumerable<EpisodeInfo> episodes = structure.EpisodesBySeason.TryGetValue(season, out var list) && list is not null
            ? list
            : structure.Episodes.Where(e => e.SeasonNumber == season);
        // One button per episode number: a second file for the same episode keeps the first.
        return episodes.GroupBy(e => e.EpisodeNumber).Select(g => g.First()).OrderBy(e => e.EpisodeNumber).ToList();
    }

    internal static bool TryResolveSeasonEpisode(SeriesStructure structure, string path, out int season, out int episode)
    {
        // Both outputs are 0 whenever false is returned.
        season = episode = 0;
        string key = PathKey.Normalize(path);
        // A path that normalizes to nothing cannot match any episode.
        if (key.Length == 0) return false;
        // The flat list is searched before the per-season lists, null lists are skipped, and the
        // first episode whose normalized path equals the key decides.
        EpisodeInfo? match = structure.Episodes
            .Concat(structure.EpisodesBySeason.Values.SelectMany(items => items ?? new List<EpisodeInfo>()))
            .FirstOrDefault(e => PathKey.Comparer.Equals(PathKey.Normalize(e.Path), key));
        if (match is null) return false;
        season = match.SeasonNumber;
        episode = match.EpisodeNumber;
        return true;
    }

    private void BuildButtons()
    {
        // Layout is suspended while buttons are removed and added in bulk.
        SuspendLayout();
        try
        {
            // Old buttons are removed from Controls and disposed, not only dropped from the lists.
            foreach (SeasonButton button in _seasonButtons) { Controls.Remove(button); button.Dispose(); }
            _seasonButtons.Clear();
            foreach (int season in SeasonNumbers(_structure))
            {
                var button = new SeasonButton { SeasonNumber = season };
                button.SeasonClicked += SelectSeason;
                _seasonButtons.Add(button);
                Controls.Add(button);
            }
            BuildEpisodeButtons();
        }
        finally
        {
            // ResumeLayout(false) does no layout pass; LayoutButtons sets the positions explicitly
            // just below.
            ResumeLayout(false);
        }
        // States are applied once all buttons exist, then layout, then repaint.
        RefreshAllFromDb();
        LayoutButtons();
        Invalidate();
    }

    private void BuildEpisodeButtons()
    {
        foreach (EpisodeButton button in _episodeButtons) { Controls.Remove(button); button.Dispose(); }
        _episodeButtons.Clear();
        if (_selectedSeason < 0) return;
        foreach (EpisodeInfo info in EpisodesOf(_structure, _selectedSeason))
        {
            var button = new EpisodeButton
            {
                SeasonNumber = _selectedSeason,
                EpisodeNumber = info.EpisodeNumber,
                Path = info.Path,
                SeriesId = _structure.SeriesId,
                EpisodeId = info.EpisodeId > 0 ? info.EpisodeId.ToString() : null,
                StillPath = StillFor(_selectedSeason, info.EpisodeNumber) ?? info.StillPath
            };
            button.EpisodeClicked += path => EpisodeSelected?.Invoke(path);
            button.SetAsWatchedRequested += b => MarkEpisode(b, watched: true);
            button.SetAsUnseenRequested += b => MarkEpisode(b, watched: false);
            _episodeButtons.Add(button);
            Controls.Add(button);
        }
    }

    /// <summary>
    /// Null when there is no metadata or no matching episode with a non-blank still.
    /// </summary>
    private string? StillFor(int season, int episode)
        => Metadata?.Seasons.SelectMany(s => s.Episodes)
            .FirstOrDefault(e => e.SeasonNumber == season && e.EpisodeNumber == episode && !string.IsNullOrWhiteSpace(e.StillPath))?.StillPath;

    private void SelectSeason(int season)
    {
        // Clicking the season already shown does nothing.
        if (season == _selectedSeason) return;
        _selectedSeason = season;
        foreach (SeasonButton button in _seasonButtons) ApplySeasonState(button);
        SuspendLayout();
        BuildEpisodeButtons();
        ResumeLayout(false);
        // The new episode buttons get their states before they are placed.
        foreach (EpisodeButton button in _episodeButtons) ApplyEpisodeState(button);
        // Layout runs again because the new season may need a different number of rows, and so a
        // different card height.
        LayoutButtons();
    }

    private void MarkEpisode(EpisodeButton button, bool watched)
    {
        string? episodeId = button.EpisodeId;
        // Without an id on the button, one is looked up by season and episode, but only when the
        // series id is known.
        if (string.IsNullOrWhiteSpace(episodeId) && !string.IsNullOrWhiteSpace(_structure.SeriesId))
            episodeId = WatchHistoryDb.GetEpisodeIdFromSeriesDb(_structure.SeriesId, button.SeasonNumber, button.EpisodeNumber);
        if (watched)
            WatchHistoryDb.MarkEpisodeAsWatched(button.Path, episodeId, _structure.SeriesId, button.SeasonNumber, button.EpisodeNumber);
        else
        {
            WatchHistoryDb.MarkEpisodeAsUnseen(button.Path, episodeId, _structure.SeriesId, button.SeasonNumber, button.EpisodeNumber);
            // A SeriesId that is not an integer is passed as 0.
            PlaybackAnalytics.EnqueueWatchStateResetAsync(_structure.MediaType, int.TryParse(_structure.SeriesId, out int tmdbId) ? tmdbId : 0, "episode", button.SeasonNumber, button.EpisodeNumber);
        }
        // Re-reads the marked episode and its season so both buttons show the new state at once.
        RefreshEpisodeFromDb(button.Path);
    }

    private void ApplySeasonState(SeasonButton button)
    {
        var (status, progress) = States.ComputeSeasonState(_structure, button.SeasonNumber);
        button.Status = status;
        button.ProgressRatio = progress;
    }

    private void ApplyEpisodeState(EpisodeButton button)
    {
        // The calculator's result is used unchanged unless the special case below applies.
        var (status, progress) = States.ComputeEpisodeState(_structure, button.SeasonNumber, button.EpisodeNumber);
        // Played without a stored duration: the file's probed length gives the ring, probed once.
        if (status == 2 && progress <= 0f && _durationProbe is not null && !string.IsNullOrWhiteSpace(button.Path))
        {
            // A known duration turns the stored maximum position into the ring, capped at 1; for
            // example, 1,200,000 ms of 2,400,000 ms gives 0.5. An unknown duration queues a probe
            // whose callback refreshes the episode unless the card is disposed by then.
            long duration = _durationProbe.GetKnownDuration(button.Path);
            if (duration > 0)
                progress = Math.Min(1f, WatchHistoryDb.GetMaxPositionMsSmart(button.Path) / (float)duration);
            else if (_probeQueued.Add(button.Path))
                _durationProbe.QueueProbe(button.Path, (path, _) => { if (!IsDisposed) RefreshEpisodeFromDb(path); });
        }
        button.Status = status;
        button.ProgressRatio = progress;
    }

    /// <summary>
    /// Rounds design pixels times the scale and never returns less than 1; for example, 26 at scale
    /// 1.5 gives 39.
    /// </summary>
    private int S(int designPixels) => Math.Max(1, (int)Math.Round(designPixels * _scale));

    private Rectangle PosterBounds()
    {
        int pad = S(8);
        // The poster uses the design height, not the current Height, so it keeps its size when
        // episode rows make the card taller; at scale 1 it is 80 by 120 at (8, 8).
        int h = Math.Max(1, S(DesignHeight) - pad * 2);
        return new Rectangle(pad, pad, h * 2 / 3, h);
    }

    /// <summary>
    /// Seasons in one row under the title, the chosen season's episodes wrapping below; the card
    /// grows when the episodes need more rows than its design height holds.
    /// </summary>
    private void LayoutButtons()
    {
        // At scale 1 the buttons are 26 px with 4 px gaps, starting at x = 102 (poster right edge
        // 88 plus 14) and y = 58.
        int size = S(DesignButton);
        int gap = S(DesignGap);
        int left = PosterBounds().Right + S(14);
        // The right limit is at least one button past left, so each row holds at least one button.
        int right = Math.Max(left + size, Width - S(10));
        int y = S(58);

        int x = left;
        foreach (SeasonButton button in _seasonButtons)
        {
            button.SetBounds(x, y, size, size);
            x += size + gap;
        }

        int bottom = S(DesignHeight);
        if (_episodeButtons.Count > 0)
        {
            y += size + S(8);
            x = left;
            foreach (EpisodeButton button in _episodeButtons)
            {
                // A row wraps when the next button would pass the right limit, never before its
                // first button. With a width of 400 at scale 1, the limit is 390 and nine buttons
                // fit per row (the ninth at x = 342).
                if (x + size > right && x > left)
                {
                    x = left;
                    y += size + gap;
                }
                button.SetBounds(x, y, size, size);
                x += size + gap;
            }
            // The height is the last row's bottom plus 10, but never below the design height. At
            // scale 1, one row ends at 128, so the card stays at 136; two rows give 158.
            bottom = Math.Max(bottom, y + size + S(10));
        }

        // Setting Height calls OnSizeChanged, which lays out again; the second pass finds the
        // height equal and stops.
        if (Height != bottom) Height = bottom;
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // A change of width can change where the episode rows wrap.
        LayoutButtons();
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        SeriesSelected?.Invoke(_structure);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        Rectangle r = ClientRectangle;
        if (r.Width <= 0 || r.Height <= 0) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The gradient starts at grey level 24, or 34 on alternate rows, plus 14 while hovered,
        // and fades to 6 at the right edge.
        int top = _isAlternateRow ? 34 : 24;
        int lift = _hover ? 14 : 0;
        using (var back = new LinearGradientBrush(r, Color.FromArgb(top + lift, top + lift, top + lift), Color.FromArgb(6, 6, 6), LinearGradientMode.Horizontal))
            g.FillRectangle(back, r);
        // A 1 px line along the bottom separates stacked cards.
        using (var line = new Pen(Color.FromArgb(40, 40, 40)))
            g.DrawLine(line, 0, r.Height - 1, r.Width, r.Height - 1);

        Rectangle poster = PosterBounds();
        if (_poster is not null)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(_poster, poster);
        }
        else
        {
            using var empty = new SolidBrush(Color.FromArgb(45, 45, 45));
            g.FillRectangle(empty, poster);
        }
        // The poster frame takes the accent color while the mouse is over the card.
        using (var frame = new Pen(_hover ? Accent : Color.FromArgb(90, 90, 90)))
            g.DrawRectangle(frame, poster);

        int textLeft = poster.Right + S(14);
        int textWidth = Math.Max(1, r.Width - textLeft - S(10));
        // Font sizes are pixels multiplied by _scale, so text follows ApplyUiScale like the
        // buttons do.
        using (var titleFont = new Font("Segoe UI Semibold", 15f * _scale, GraphicsUnit.Pixel))
            TextRenderer.DrawText(g, SeriesTitle, titleFont, new Rectangle(textLeft, S(8), textWidth, S(24)), Color.White,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

        using var infoFont = new Font("Segoe UI", 12f * _scale, GraphicsUnit.Pixel);
        TextRenderer.DrawText(g, InfoLine(), infoFont, new Rectangle(textLeft, S(32), textWidth, S(20)), Accent,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

        // A movie has no season rows; its plot fills the space instead.
        if (IsMovie && !string.IsNullOrWhiteSpace(Plot))
            TextRenderer.DrawText(g, Plot, infoFont, new Rectangle(textLeft, S(56), textWidth, Math.Max(1, r.Height - S(64))), Color.FromArgb(180, 180, 180),
                TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    private string InfoLine()
    {
        var parts = new List<string>();
        int? year = _structure.ReleaseYear;
        // The structure's release year wins; otherwise the year is taken from the metadata's first
        // air date when it parses, and a date that does not parse adds no year.
        if (year is null && DateTime.TryParse(Metadata?.FirstAirDate, out DateTime aired)) year = aired.Year;
        if (year is not null) parts.Add(year.Value.ToString());
        if (IsMovie) parts.Add(UiText.T("Movie"));
        else if (!string.IsNullOrWhiteSpace(EpisodeCountText)) parts.Add(EpisodeCountText);
        else if (_seasonButtons.Count > 0) parts.Add(UiText.Format("{0} seasons", _seasonButtons.Count));
        // Only the file name without its extension is shown.
        if (!string.IsNullOrWhiteSpace(NextEpisode)) parts.Add(UiText.T("Next") + ": " + Path.GetFileNameWithoutExtension(NextEpisode));
        return string.Join("  ·  ", parts);
    }

    private void SetPoster(Image? image)
    {
        // The field points to the new image before the old one is disposed.
        Image? old = _poster;
        _poster = image;
        old?.Dispose();
        Invalidate();
    }

    private static Image? LoadImage(string path)
    {
        try
        {
            // Any load error returns null, and the card then shows the grey empty box.
            using var source = Image.FromFile(path);
            return new Bitmap(source);
        }
        catch
        {
            return null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling makes a download that is still running drop its image instead of setting
            // it on a disposed card.
            _posterCts?.Cancel();
            _poster?.Dispose();
            _poster = null;
        }
        base.Dispose(disposing);
    }
}
