/*
 * Shows a borderless modal dialog in which the user picks one title from a two-column grid of
 * cards, or rejects all of them. The constructor builds a fixed header, a scrolling card area and
 * a footer. It turns library candidates and then plain search options into de-duplicated cards and
 * selects the first card. When the form is shown, the grid is laid out and poster loads start; at
 * most three run at once, and all are cancelled when the form closes. Accepting a card copies its
 * id, title and year into the public properties and closes with OK; "None of the above" closes
 * with No, and the close button or Escape closes with Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using SolriRen.Configuration;
using SolriRen.Dtos;
using SolriRen.Services;

namespace SolriRen
{
    public class TitleSelectionForm : Form
    {
        /// <summary>
        /// These result properties are set only by AcceptSelected, so after a No or Cancel close
        /// they keep their empty defaults.
        /// </summary>
        public string SelectedSeriesID { get; private set; } = "";
        public string SelectedSeriesTitle { get; private set; } = "";
        public bool NoneOfTheAboveSelected { get; private set; } = false;

        /// <summary>
        /// Closes with DialogResult.No rather than Cancel, so the caller can tell an explicit
        /// rejection of every suggestion apart from dismissing the dialog.
        /// </summary>
        internal void RejectSuggestedMatches()
        {
            NoneOfTheAboveSelected = true;
            DialogResult = DialogResult.No;
            Close();
        }
        /// <summary>
        /// Holds 0 when the accepted card has no known year, or when no card was accepted.
        /// </summary>
        public int SelectedStartYear { get; private set; } = 0;

        /// <summary>
        /// Hosts the scrollable card area and moves _contentPanel by changing its Top, instead of
        /// using built-in autoscroll.
        /// </summary>
        private readonly SmoothScrollPanel _scrollHost;
        /// <summary>
        /// Parent of every card; RebuildCardGrid sets its size and the scroll host sets its
        /// position.
        /// </summary>
        private readonly DoubleBufferedPanel _contentPanel;

        /// <summary>
        /// List order is both the grid order (index i goes to column i % 2, row i / 2) and the
        /// order used by arrow-key navigation.
        /// </summary>
        private readonly List<OptionCard> _cards = new List<OptionCard>();
        private readonly Label _lblTitle;
        private readonly Label _lblSubtitle;
        private readonly Label _lblQuery;
        private readonly Label _btnClose;
        /// <summary>
        /// Holds only "movie" or "tv"; it decides which metadata call fetches posters and whether
        /// the series cache is consulted.
        /// </summary>
        private readonly string _mediaType;
        private OptionCard _selectedCard;
        /// <summary>
        /// Its token is passed to every poster load; FormClosed cancels it and then disposes it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Limits poster work to three cards at a time, and each card holds a slot for both its
        /// metadata call and its download.
        /// </summary>
        private readonly SemaphoreSlim _posterGate = new SemaphoreSlim(3, 3);

        /// <summary>
        /// Window-drag state shared by the three WindowDrag handlers; it is set on left press and
        /// cleared on any release.
        /// </summary>
        private bool _dragging;
        private Point _dragStartScreen;
        private Point _dragStartForm;

        /// <summary>
        /// Shorthand for a series search with no library candidates.
        /// </summary>
        public TitleSelectionForm(
            string originalTitle,
            List<(string id, string title, int year)> options)
            : this(originalTitle, options, null, "tv")
        {
        }

        public TitleSelectionForm(
            string originalTitle,
            List<(string id, string title, int year)> options,
            IReadOnlyCollection<LibrarySeriesMatchCandidateDto> candidates)
            : this(originalTitle, options, candidates, "tv")
        {
        }

        /// <summary>
        /// All other constructors end here. Any mediaType other than a case-insensitive "movie",
        /// including null, is treated as "tv".
        /// </summary>
        public TitleSelectionForm(
            string originalTitle,
            List<(string id, string title, int year)> options,
            IReadOnlyCollection<LibrarySeriesMatchCandidateDto>? candidates,
            string mediaType)
        {
            _mediaType = string.Equals(mediaType, "movie", StringComparison.OrdinalIgnoreCase) ? "movie" : "tv";

            Text = UiText.Format("Matches: {0}", originalTitle);
            StartPosition = FormStartPosition.CenterParent;
            // With no system title bar, the form is moved through the header drag hooks, and its
            // edge comes from OnPaintBackground.
            FormBorderStyle = FormBorderStyle.None;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            // KeyPreview lets the form's KeyDown see arrows, Enter and Escape even while a card or
            // button has focus.
            KeyPreview = true;
            BackColor = Color.FromArgb(10, 10, 10);
            MinimumSize = new Size(980, 620);
            Size = new Size(1180, 760);
            // The 1-pixel padding keeps the docked root panel off the form edge, so the border
            // drawn in OnPaintBackground stays visible.
            Padding = new Padding(1);

            // Any failure while changing the paint styles is ignored, and the form then paints
            // with its default styles.
            try
            {
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
                UpdateStyles();
            }
            catch
            {
            }

            var root = new DoubleBufferedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(18, 18, 18),
                Padding = new Padding(18, 14, 18, 14)
            };
            Controls.Add(root);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Color.Transparent
            };
            // The header row is fixed at 118 pixels and the footer at 54; the middle row, which
            // holds the scroll host, takes whatever height remains.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 118f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
            root.Controls.Add(layout);

            // The header stays fixed
            var header = new DoubleBufferedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };
            layout.Controls.Add(header, 0, 0);

            // The close control is a Label so that its colors can be set freely; the hover
            // handlers below turn it red while the cursor is over it.
            _btnClose = new Label
            {
                AutoSize = false,
                Width = 42,
                Height = 42,
                Text = "✕",
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(225, 225, 225),
                BackColor = Color.FromArgb(32, 32, 32),
                Font = new Font("Segoe UI Symbol", 14f, FontStyle.Regular),
                Cursor = Cursors.Hand
            };
            // Cancel is the result for a plain dismissal, which differs from the No that
            // RejectSuggestedMatches returns.
            _btnClose.Click += (_, __) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            _btnClose.MouseEnter += (_, __) => _btnClose.BackColor = Color.FromArgb(160, 40, 40);
            _btnClose.MouseLeave += (_, __) => _btnClose.BackColor = Color.FromArgb(32, 32, 32);
            header.Controls.Add(_btnClose);

            _lblTitle = new Label
            {
                AutoSize = true,
                Text = UiText.T("MULTIPLE POSSIBLE MATCHES"),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                Left = 0,
                Top = 2
            };
            header.Controls.Add(_lblTitle);

            _lblSubtitle = new Label
            {
                AutoSize = true,
                Text = UiText.T("CHOOSE THE CORRECT ONE FOR:"),
                ForeColor = Color.FromArgb(210, 210, 210),
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                Left = 2,
                Top = 44
            };
            header.Controls.Add(_lblSubtitle);

            // Shows the query upper-cased and in quotes; a null title yields a pair of empty
            // quotes.
            _lblQuery = new Label
            {
                AutoSize = false,
                Width = 900,
                Height = 42,
                Text = $"\"{(originalTitle ?? "").ToUpperInvariant()}\"",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                Left = 0,
                Top = 66
            };
            header.Controls.Add(_lblQuery);

            // Pins the close button to the header's right edge and keeps the query label at least
            // 280 pixels wide, 70 pixels narrower than the header.
            header.Resize += (_, __) =>
            {
                _btnClose.Left = header.Width - _btnClose.Width;
                _btnClose.Top = 2;

                _lblQuery.Width = Math.Max(280, header.Width - 70);
            };

            // ScrollHost fills ONLY the scrollable part
            _scrollHost = new SmoothScrollPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };
            layout.Controls.Add(_scrollHost, 0, 1);

            // Not docked: it keeps a fixed position at the host's origin until scrolling moves its
            // Top.
            _contentPanel = new DoubleBufferedPanel
            {
                BackColor = Color.Transparent,
                Left = 0,
                Top = 0
            };
            _scrollHost.SetContent(_contentPanel);

            // Footer
            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 8, 0, 0)
            };

            var btnNone = new Button
            {
                Text = UiText.T("None of the above"),
                Width = 200,
                Height = 38,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(35, 45, 58),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11f, FontStyle.Regular),
                Cursor = Cursors.Hand
            };
            btnNone.Click += (_, _) =>
            {
                RejectSuggestedMatches();
            };

            // The footer flows right to left, so the first control added, the None button, sits at
            // the far right with the hint label to its left.
            footer.Controls.Add(btnNone);
            footer.Controls.Add(new Label
            {
                Text = UiText.T("Keep this title in Unidentified Media Files."),
                AutoSize = true,
                ForeColor = Color.Silver,
                Margin = new Padding(8, 11, 16, 0)
            });

            layout.Controls.Add(footer, 0, 2);

            // Cards must exist before the first one is selected. Preselecting it lets Enter accept
            // the top match at once.
            BuildCards(options, candidates);

            if (_cards.Count > 0)
            {
                SelectCard(_cards[0]);
            }

            // Column width follows the viewport, so any resize of the scroll host lays the grid
            // out again.
            _scrollHost.Resize += (_, __) =>
            {
                RebuildCardGrid();
            };

            // Layout is repeated here because the final viewport size is known only once the form
            // is shown. Poster loads start only after every card exists, and
            // StartPosterLoadingAsync returns without waiting for them.
            Shown += async (_, __) =>
            {
                RebuildCardGrid();
                await StartPosterLoadingAsync();
            };

            KeyDown += TitleSelectionForm_KeyDown;
            FormClosed += TitleSelectionForm_FormClosed;

            // Only the header and its three labels start a window drag; the close button does not.
            HookWindowDrag(header);
            HookWindowDrag(_lblTitle);
            HookWindowDrag(_lblSubtitle);
            HookWindowDrag(_lblQuery);
        }

        /// <summary>
        /// Fills _cards from two sources. A card is dropped when its trimmed id was already added,
        /// or when its normalized title and year match an earlier card. For example, ("1", "The
        /// Office", 2005) followed by ("2", "the office!", 2005) keeps only the first, because both
        /// give the key "the office|2005".
        /// </summary>
        private void BuildCards(
            List<(string id, string title, int year)> options,
            IReadOnlyCollection<LibrarySeriesMatchCandidateDto>? candidates)
        {
            var addedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var addedTitleYears = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Both checks run before anything is recorded, so a rejected item leaves no keys
            // behind. A blank id or blank normalized title is never recorded, so blank values
            // cannot block later items.
            bool TryAdd(OptionItem item)
            {
                var id = item.Id?.Trim() ?? string.Empty;
                var titleKey = NormalizeSelectionTitle(item.Title);
                var titleYearKey = $"{titleKey}|{item.Year}";

                if (!string.IsNullOrWhiteSpace(id) && addedIds.Contains(id))
                {
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(titleKey) && addedTitleYears.Contains(titleYearKey))
                {
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(id))
                {
                    addedIds.Add(id);
                }

                if (!string.IsNullOrWhiteSpace(titleKey))
                {
                    addedTitleYears.Add(titleYearKey);
                }

                AddCard(item);
                return true;
            }

            // Added first on purpose: confirmed Local Library / Edit Catalog matches
            // must be visible before generic search suggestions.
            if (candidates != null)
            {
                // Because candidates are tried first, a candidate and an option that share an id
                // or a title and year keep the candidate's fuller data. The bool result of TryAdd
                // is ignored.
                foreach (var candidate in candidates)
                {
                    TryAdd(BuildCandidateItem(candidate));
                }
            }

            foreach (var (id, title, year) in options)
            {
                TryAdd(BuildOptionItem(id, title, year));
            }
        }

        /// <summary>
        /// Lower-cases the title and turns each run of characters that are neither letters nor
        /// decimal digits into one space, so punctuation and spacing differences compare equal. For
        /// example, "  Doctor Who (2005) " becomes "doctor who 2005". Null or whitespace input
        /// gives an empty string.
        /// </summary>
        private static string NormalizeSelectionTitle(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var normalized = value.Trim().ToLowerInvariant();
            normalized = Regex.Replace(normalized, @"[^\p{L}\p{Nd}]+", " ");
            normalized = Regex.Replace(normalized, @"\s+", " ");
            return normalized.Trim();
        }

        /// <summary>
        /// Both events select the card and accept it at once, so a single click on a card or its
        /// CHOOSE button closes the dialog. The card's child controls already exist at this point,
        /// so the wheel hook reaches all of them.
        /// </summary>
        private void AddCard(OptionItem item)
        {
            var card = new OptionCard(item);
            card.CardClicked += c =>
            {
                SelectCard(c);
                AcceptSelected();
            };
            card.ChooseClicked += c =>
            {
                SelectCard(c);
                AcceptSelected();
            };

            _cards.Add(card);
            _contentPanel.Controls.Add(card);
            HookWheelForward(card);
        }

        /// <summary>
        /// The year comes from the first four characters of FirstAirDate: "2011-04-17" gives 2011.
        /// A shorter or non-numeric date leaves 0, because int.TryParse writes 0 when it fails.
        /// </summary>
        private static OptionItem BuildCandidateItem(LibrarySeriesMatchCandidateDto candidate)
        {
            var year = 0;
            if (candidate.FirstAirDate?.Length >= 4)
            {
                int.TryParse(candidate.FirstAirDate.Substring(0, 4), out year);
            }

            var item = new OptionItem
            {
                Id = candidate.TmdbId.ToString(),
                Title = candidate.Name ?? "",
                Year = year,
                OriginalTitle = candidate.OriginalName ?? "",
                Overview = candidate.Overview ?? "",
                PosterPath = candidate.PosterPath
            };

            // A card with no separate original name uses its main title, so OptionCard sees them
            // as equal and hides the "Original title" line.
            if (string.IsNullOrWhiteSpace(item.OriginalTitle))
            {
                item.OriginalTitle = item.Title;
            }

            return item;
        }

        /// <summary>
        /// Options hold only an id, title and year. When the dialog lists series and the id is a
        /// positive integer, cached series data fills in the names, overview and poster. A year the
        /// caller gave is kept, and the cached date is used only when the year is 0 or below.
        /// </summary>
        private OptionItem BuildOptionItem(string id, string title, int year)
        {
            var item = new OptionItem
            {
                Id = id ?? "",
                Title = title ?? "",
                Year = year
            };

            // Any exception from the cache lookup is swallowed, and the item keeps the values the
            // caller passed in.
            try
            {
                // The cache holds series only; a movie id of the same number names another title.
                if (_mediaType == "tv" && int.TryParse(id, out var tvid) && tvid > 0)
                {
                    var meta = TmdbCache.GetTvSeries(tvid);
                    if (meta != null)
                    {
                        // A non-blank cached name replaces the title the caller gave, unlike the
                        // year, which the caller's value wins.
                        if (!string.IsNullOrWhiteSpace(meta.Name)) item.Title = meta.Name;
                        if (!string.IsNullOrWhiteSpace(meta.OriginalName)) item.OriginalTitle = meta.OriginalName;

                        if (item.Year <= 0 &&
                            !string.IsNullOrWhiteSpace(meta.FirstAirDate) &&
                            meta.FirstAirDate.Length >= 4 &&
                            int.TryParse(meta.FirstAirDate.Substring(0, 4), out var actualYear))
                        {
                            item.Year = actualYear;
                        }

                        if (!string.IsNullOrWhiteSpace(meta.Overview))
                            item.Overview = meta.Overview;

                        if (!string.IsNullOrWhiteSpace(meta.PosterPath))
                            item.PosterPath = meta.PosterPath;
                    }
                }
            }
            catch
            {
            }

            // Applies the same fallback as BuildCandidateItem, so a card with no original name
            // shows no original-title line.
            if (string.IsNullOrWhiteSpace(item.OriginalTitle))
            {
                item.OriginalTitle = item.Title;
            }

            return item;
        }

        /// <summary>
        /// Starts one load per card and discards the tasks. Each load handles its own exceptions,
        /// and the semaphore decides how many of them run at the same time.
        /// </summary>
        private async Task StartPosterLoadingAsync()
        {
            foreach (var card in _cards)
            {
                _ = LoadPosterForCardAsync(card, _cts.Token);
            }

            // Completes at once; it only gives the method an await so it can stay async.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Resolves a poster reference for the card, asks MediaImageCache for a local file, and
        /// shows either that file or a fallback message. Cancellation from closing the form ends
        /// the load silently, while any other failure shows "Poster unavailable".
        /// </summary>
        private async Task LoadPosterForCardAsync(OptionCard card, CancellationToken ct)
        {
            if (card == null || card.Item == null)
            {
                return;
            }

            // The version is taken before waiting on the gate. SetPosterPath and
            // SetPosterUnavailable ignore results tagged with an older version, so if a card is
            // loaded twice, only the newest load can change its poster.
            var loadVersion = card.BeginPosterLoad();

            try
            {
                // Throws OperationCanceledException if the form closes while this load waits.
                // ConfigureAwait(false) lets the rest of the method run off the UI thread, which
                // is why the card methods marshal back through RunOnUiThread.
                await _posterGate.WaitAsync(ct).ConfigureAwait(false);

                try
                {
                    // Starts from the poster path already on the item; a successful metadata call
                    // below replaces it.
                    var mediaReference = card.Item.PosterPath;
                    var tmdbId = 0;

                    // A non-numeric or non-positive id skips the metadata call, and tmdbId stays 0
                    // for the cache request.
                    if (int.TryParse(card.Item.Id, out tmdbId) && tmdbId > 0)
                    {
                        try
                        {
                            // Each load creates its own client from default BackendOptions.
                            var api = new MetadataApiClient(new BackendOptions());
                            if (_mediaType == "movie")
                            {
                                var movie = await api.GetMovieAsync(tmdbId, ct).ConfigureAwait(false);
                                if (!string.IsNullOrWhiteSpace(movie?.PosterPath))
                                {
                                    mediaReference = movie!.PosterPath;
                                }
                            }
                            else
                            {
                                var meta = await api.GetSeriesAsync(tmdbId, ct).ConfigureAwait(false);
                                if (!string.IsNullOrWhiteSpace(meta?.PosterPath))
                                {
                                    mediaReference = meta.PosterPath;
                                }
                            }
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            // Rethrown only when this form's token was cancelled, so the outer
                            // handler ends the load quietly. Any other failure, including a
                            // cancellation from some other source, falls through and keeps the
                            // item's own poster reference.
                            throw;
                        }
                        catch
                        {
                            // keep card's poster reference or show fallback below
                        }
                    }

                    // With no reference from either the item or the metadata call, nothing is
                    // downloaded.
                    if (string.IsNullOrWhiteSpace(mediaReference))
                    {
                        card.SetPosterUnavailable("No poster", loadVersion);
                        return;
                    }

                    var cachedTarget = await MediaImageCache.EnsurePosterDownloadedAsync(
                        tmdbId,
                        mediaReference,
                        342,
                        ct).ConfigureAwait(false);

                    // Once the form is closing, the result is dropped without touching the card.
                    if (ct.IsCancellationRequested)
                        return;

                    // The cache result counts only when it names a file that exists on disk.
                    if (!string.IsNullOrWhiteSpace(cachedTarget) && File.Exists(cachedTarget))
                    {
                        card.SetPosterPath(cachedTarget, loadVersion);
                        return;
                    }

                    card.SetPosterUnavailable("Poster unavailable", loadVersion);
                }
                finally
                {
                    // The release is wrapped because FormClosed disposes the semaphore, and a load
                    // that finishes after that would otherwise throw here.
                    try { _posterGate.Release(); } catch { }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // form closing
            }
            catch
            {
                // Every failure other than closing the form ends in the fallback message, tagged
                // with this load's version.
                card.SetPosterUnavailable("Poster unavailable", loadVersion);
            }
        }

        /// <summary>
        /// Places the cards in two equal columns of fixed height, then sizes the content panel to
        /// fit them. For example, with a viewport of 1000, each card is 495 wide, and card 3
        /// (column 1, row 1) sits at x 505, y 160. Five cards make three rows, so the content
        /// bottom is 4 + 3 × 156 − 10 = 462.
        /// </summary>
        private void RebuildCardGrid()
        {
            try
            {
                // ViewportWidth is the host's client width minus the strip kept for the custom
                // scrollbar; layout never uses less than 760.
                var viewportWidth = Math.Max(760, _scrollHost.ViewportWidth);

                const int cardGap = 10;
                const int rowGap = 10;
                int outerLeft = 0;
                const int initialTop = 4;

                int cardWidth = Math.Max(360, (viewportWidth - cardGap) / 2);
                const int cardHeight = 146;

                for (int i = 0; i < _cards.Count; i++)
                {
                    int col = i % 2;
                    int row = i / 2;

                    int x = outerLeft + col * (cardWidth + cardGap);
                    int y = initialTop + row * (cardHeight + rowGap);

                    var c = _cards[i];
                    c.SuspendLayout();
                    c.SetBounds(x, y, cardWidth, cardHeight);
                    c.ResumeLayout();
                }

                // Rounds up, so an odd card count still counts its last half-filled row.
                int rows = (_cards.Count + 1) / 2;
                int contentBottom = initialTop + (rows * (cardHeight + rowGap));
                // Only gaps between rows count, so the gap added after the last row is taken off
                // again.
                if (rows > 0)
                {
                    contentBottom -= rowGap;
                }

                _contentPanel.Width = viewportWidth;
                // The panel is never shorter than the visible area, so GetMaxScroll returns 0
                // whenever all cards fit and no scrollbar is drawn.
                _contentPanel.Height = Math.Max(_scrollHost.ClientSize.Height, contentBottom + 6);
                // Clamps the scroll position to the new content height, so that shrinking the
                // content cannot leave the view past its end.
                _scrollHost.UpdateScrollInfo();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null card is ignored. Otherwise exactly this card is marked selected, and the host
        /// scrolls, with easing, until the card is visible.
        /// </summary>
        private void SelectCard(OptionCard? card)
        {
            if (card == null) return;

            foreach (var c in _cards)
            {
                c.IsSelected = ReferenceEquals(c, card);
            }

            _selectedCard = card;
            _scrollHost.ScrollControlIntoView(card);
        }

        /// <summary>
        /// With no selected card, or a card with no item, nothing happens and the dialog stays
        /// open.
        /// </summary>
        private void AcceptSelected()
        {
            if (_selectedCard == null)
                return;

            var item = _selectedCard.Item;
            if (item == null)
                return;

            SelectedSeriesID = item.Id;
            SelectedSeriesTitle = item.Title;
            SelectedStartYear = item.Year;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Arrow keys move through the two-column grid: Left and Right change the index by 1, and
        /// Up and Down change it by 2, which is one row. Each result is clamped to the list, so
        /// from index 3 of 5 cards Down goes to 4, and from index 1 Right wraps to index 2 at the
        /// start of the next row.
        /// </summary>
        private void TitleSelectionForm_KeyDown(object? sender, KeyEventArgs e)
        {
            if (_cards.Count == 0)
                return;

            // With no selection, or a selected card that is not in the list, movement is counted
            // from the first card.
            int current = _selectedCard == null ? -1 : _cards.IndexOf(_selectedCard);
            if (current < 0) current = 0;

            if (e.KeyCode == Keys.Right)
            {
                int next = Math.Min(_cards.Count - 1, current + 1);
                SelectCard(_cards[next]);
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            if (e.KeyCode == Keys.Left)
            {
                int next = Math.Max(0, current - 1);
                SelectCard(_cards[next]);
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            if (e.KeyCode == Keys.Down)
            {
                int next = Math.Min(_cards.Count - 1, current + 2);
                SelectCard(_cards[next]);
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            if (e.KeyCode == Keys.Up)
            {
                int next = Math.Max(0, current - 2);
                SelectCard(_cards[next]);
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            if (e.KeyCode == Keys.Enter)
            {
                AcceptSelected();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }

            // Escape gives the same Cancel result as the close button.
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Cancelling first makes pending gate waits and API calls stop before the objects behind
        /// them are disposed. Each step has its own try so that one failure does not skip the
        /// others.
        /// </summary>
        private void TitleSelectionForm_FormClosed(object? sender, FormClosedEventArgs e)
        {
            try { _cts.Cancel(); } catch { }
            try { _cts.Dispose(); } catch { }
            try { _posterGate.Dispose(); } catch { }
        }

        /// <summary>
        /// Paints a vertical dark gradient and a 1-pixel grey frame. Because the root panel fills
        /// everything inside the 1-pixel padding, only this frame stays visible.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            var rect = ClientRectangle;

            using (var bg = new LinearGradientBrush(
                rect,
                Color.FromArgb(28, 28, 28),
                Color.FromArgb(10, 10, 10),
                LinearGradientMode.Vertical))
            {
                e.Graphics.FillRectangle(bg, rect);

                using (var border = new Pen(Color.FromArgb(70, 70, 70), 1f))
                {
                    e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
                }
            }
        }

        /// <summary>
        /// Attaches the three drag handlers, which together move the borderless form.
        /// </summary>
        private void HookWindowDrag(Control c)
        {
            c.MouseDown += WindowDrag_MouseDown;
            c.MouseMove += WindowDrag_MouseMove;
            c.MouseUp += WindowDrag_MouseUp;
        }

        /// <summary>
        /// Screen coordinates from Cursor.Position are used instead of e.Location, because the form
        /// moves under the pointer and control-relative positions would drift.
        /// </summary>
        private void WindowDrag_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            _dragging = true;
            _dragStartScreen = Cursor.Position;
            _dragStartForm = Location;
        }

        /// <summary>
        /// The form moves by the cursor's total offset from the drag start. For example, a drag
        /// that starts at cursor (500, 300) with the form at (200, 100) places the form at (230,
        /// 90) once the cursor reaches (530, 290).
        /// </summary>
        private void WindowDrag_MouseMove(object? sender, MouseEventArgs e)
        {
            if (!_dragging)
                return;

            var p = Cursor.Position;
            int dx = p.X - _dragStartScreen.X;
            int dy = p.Y - _dragStartScreen.Y;

            Location = new Point(_dragStartForm.X + dx, _dragStartForm.Y + dy);
        }

        /// <summary>
        /// Releasing any mouse button ends the drag.
        /// </summary>
        private void WindowDrag_MouseUp(object? sender, MouseEventArgs e)
        {
            _dragging = false;
        }

        /// <summary>
        /// Sends wheel input over a card, or over any of its children, to the scroll host. The hook
        /// walks the control tree only once, so controls added later are not covered.
        /// </summary>
        private void HookWheelForward(Control control)
        {
            control.MouseWheel += (_, e) =>
            {
                _scrollHost.ScrollByWheel(e.Delta);
                // Handled keeps the wheel message from going on to the parent, which would scroll
                // again.
                if (e is HandledMouseEventArgs handled)
                    handled.Handled = true;
            };

            foreach (Control child in control.Controls)
            {
                HookWheelForward(child);
            }
        }

        /// <summary>
        /// Holds the display data for one card; an Id of "" or a Year of 0 means the value is
        /// unknown.
        /// </summary>
        private sealed class OptionItem
        {
            public string Id { get; set; } = "";
            public string Title { get; set; } = "";
            public string OriginalTitle { get; set; } = "";
            public string Overview { get; set; } = "";
            public int Year { get; set; } = 0;
            public string? PosterPath { get; set; }

            public string DisplayYear => Year <= 0 ? "UNKNOWN YEAR" : Year.ToString();
        }

        /// <summary>
        /// A selectable card that paints its own gradient and border around a poster, several text
        /// labels, an arrow and a CHOOSE button. Clicks anywhere except the button raise
        /// CardClicked, and the button raises ChooseClicked.
        /// </summary>
        private sealed class OptionCard : Panel
        {
            public OptionItem Item { get; }

            public event Action<OptionCard>? CardClicked;
            public event Action<OptionCard>? ChooseClicked;

            private readonly PosterThumb _poster;
            private readonly Label _lblTitle;
            private readonly Label _lblOriginal;
            private readonly Label _lblMeta;
            private readonly Label _lblOverview;
            private readonly Label _lblArrow;
            private readonly Button _btnChoose;
            /// <summary>
            /// Counts poster loads for this card; results carrying any other version are ignored.
            /// </summary>
            private int _posterLoadVersion;
            private bool _isSelected;
            /// <summary>
            /// Setting the property also recolors the CHOOSE button and repaints, so OnPaint picks
            /// up the selected border.
            /// </summary>
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    _isSelected = value;
                    _btnChoose.BackColor = _isSelected
                        ? Color.FromArgb(54, 180, 94)
                        : Color.FromArgb(38, 150, 78);
                    Invalidate();
                }
            }

            public OptionCard(OptionItem item)
            {
                Item = item;

                // These starting bounds are replaced by RebuildCardGrid; the 146-pixel height
                // matches the grid's card height.
                Height = 146;
                Width = 540;
                Margin = new Padding(0);
                Padding = new Padding(10);
                BackColor = Color.Transparent;
                Cursor = Cursors.Hand;

                try
                {
                    SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
                    UpdateStyles();
                }
                catch
                {
                }

                _poster = new PosterThumb
                {
                    Left = 12,
                    Top = 12,
                    Width = 82,
                    Height = 120
                };
                Controls.Add(_poster);
                _lblTitle = new Label
                {
                    AutoSize = false,
                    Left = 110,
                    Top = 12,
                    Width = 280,
                    Height = 28,
                    ForeColor = Color.White,
                    BackColor = Color.Transparent,
                    Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
                    Text = string.IsNullOrWhiteSpace(item.Title)
                        ? UiText.T("(NO TITLE)")
                        : item.Title.ToUpperInvariant()
                };
                Controls.Add(_lblTitle);

                // The original title is shown only when it differs from the title, ignoring case.
                // The label is still created when it stays empty, so the rows below it keep fixed
                // positions.
                var originalText = "";
                if (!string.IsNullOrWhiteSpace(item.OriginalTitle) &&
                    !string.Equals(item.OriginalTitle, item.Title, StringComparison.InvariantCultureIgnoreCase))
                {
                    originalText = item.OriginalTitle;
                }

                _lblOriginal = new Label
                    {
                        AutoSize = false,
                        Left = 110,
                        Top = 41,
                        Width = 300,
                        Height = 20,
                        ForeColor = Color.FromArgb(180, 180, 180),
                        BackColor = Color.Transparent,
                        Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                        Text = string.IsNullOrWhiteSpace(originalText)
                        ? ""
                        : UiText.Format("Original title: {0}", originalText)
                    };
                    Controls.Add(_lblOriginal);

                    _lblMeta = new Label
                    {
                        AutoSize = false,
                        Left = 110,
                        Top = 64,
                        Width = 320,
                        Height = 20,
                        ForeColor = Color.FromArgb(83, 177, 238),
                        BackColor = Color.Transparent,
                        Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                        Text = UiText.Format("Year: {0}", item.DisplayYear)
                    };
                    Controls.Add(_lblMeta);

                // Long overviews are shortened to fit the two-line label.
                var overview = string.IsNullOrWhiteSpace(item.Overview)
                    ? "No short description."
                    : TrimOverview(item.Overview, 135);

                _lblOverview = new Label
                {
                    AutoSize = false,
                    Left = 110,
                    Top = 90,
                    Width = 330,
                    Height = 36,
                    ForeColor = Color.FromArgb(205, 205, 205),
                    BackColor = Color.Transparent,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                    Text = overview
                };
                Controls.Add(_lblOverview);

                _lblArrow = new Label
                {
                    AutoSize = false,
                    Width = 30,
                    Height = 30,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI Symbol", 13f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(83, 177, 238),
                    BackColor = Color.Transparent,
                    Text = "▶"
                };
                Controls.Add(_lblArrow);

                _btnChoose = new Button
                {
                    Text = UiText.T("CHOOSE"),
                    Width = 108,
                    Height = 38,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(38, 150, 78),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                _btnChoose.FlatAppearance.BorderSize = 0;
                _btnChoose.FlatAppearance.MouseOverBackColor = Color.FromArgb(46, 170, 90);
                _btnChoose.FlatAppearance.MouseDownBackColor = Color.FromArgb(32, 132, 68);
                _btnChoose.Click += (_, __) => ChooseClicked?.Invoke(this);
                Controls.Add(_btnChoose);

                // Keeps the button in the bottom-right corner and the arrow in the top-right, and
                // widens the text labels with the card. For example, at width 495 the labels are
                // 255 wide and the button sits at (375, 94).
                Resize += (_, __) =>
                {
                    _btnChoose.Left = Width - _btnChoose.Width - 12;
                    _btnChoose.Top = Height - _btnChoose.Height - 14;

                    _lblArrow.Left = Width - _lblArrow.Width - 14;
                    _lblArrow.Top = 12;

                    int textWidth = Math.Max(180, Width - 240);
                    _lblTitle.Width = textWidth;
                    _lblOriginal.Width = textWidth;
                    _lblMeta.Width = textWidth;
                    _lblOverview.Width = textWidth;
                };

                // Runs only after every child has been added, so that clicks on each label and on
                // the poster are hooked.
                HookClicks(this);
            }

            /// <summary>
            /// Starts a new load and returns its version. Interlocked keeps the counter correct
            /// even when it is called from a thread-pool thread.
            /// </summary>
            public int BeginPosterLoad()
            {
                return Interlocked.Increment(ref _posterLoadVersion);
            }

            /// <summary>
            /// Called from background threads, so the update runs on the UI thread; it is dropped
            /// if a newer load has started or the card has been disposed.
            /// </summary>
            public void SetPosterPath(string path, int loadVersion)
            {
                RunOnUiThread(() =>
                {
                    if (loadVersion != _posterLoadVersion || IsDisposed)
                        return;

                    _poster.SetImagePath(path);
                });
            }

            /// <summary>
            /// Passing no version skips the staleness check, so the message is always applied
            /// unless the card has been disposed.
            /// </summary>
            public void SetPosterUnavailable(string message, int? loadVersion = null)
            {
                RunOnUiThread(() =>
                {
                    if (loadVersion.HasValue && loadVersion.Value != _posterLoadVersion)
                        return;

                    if (IsDisposed)
                        return;

                    _poster.SetFallback(message);
                });
            }

            /// <summary>
            /// Off the UI thread, the action is queued with BeginInvoke and this method does not
            /// wait for it; that is why the queued actions check IsDisposed again. An
            /// InvalidOperationException, as thrown when no window handle is available, is ignored.
            /// </summary>
            private void RunOnUiThread(Action action)
            {
                if (IsDisposed || Disposing)
                    return;

                try
                {
                    if (InvokeRequired)
                        BeginInvoke(action);
                    else
                        action();
                }
                catch (InvalidOperationException)
                {
                    // handle disposed / shutting down
                }
            }

            /// <summary>
            /// A selected card gets a lighter horizontal gradient and a 2-pixel blue frame; other
            /// cards get a darker gradient and a 1-pixel grey frame.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                var r = new Rectangle(0, 0, Width - 1, Height - 1);

                var top = IsSelected ? Color.FromArgb(58, 58, 58) : Color.FromArgb(42, 42, 42);
                var bottom = IsSelected ? Color.FromArgb(22, 22, 22) : Color.FromArgb(18, 18, 18);

                using (var bg = new LinearGradientBrush(r, top, bottom, LinearGradientMode.Horizontal))
                {
                    e.Graphics.FillRectangle(bg, r);
                }

                using (var pen = new Pen(IsSelected ? Color.FromArgb(83, 177, 238) : Color.FromArgb(62, 62, 62), IsSelected ? 2f : 1f))
                {
                    e.Graphics.DrawRectangle(pen, r);
                }
            }

            /// <summary>
            /// Recursively hooks Click on the card and all its descendants except _btnChoose, so a
            /// button press raises only ChooseClicked and not both events.
            /// </summary>
            private void HookClicks(Control parent)
            {
                if (!ReferenceEquals(parent, _btnChoose))
                {
                    parent.Click += (_, __) => CardClicked?.Invoke(this);
                }

                foreach (Control child in parent.Controls)
                {
                    if (ReferenceEquals(child, _btnChoose))
                        continue;

                    HookClicks(child);
                }
            }

            /// <summary>
            /// Turns line breaks into spaces and collapses repeated spaces, then cuts the text at
            /// maxLen, trims trailing spaces and appends "...". With maxLen 135, the result is
            /// therefore at most 138 characters long.
            /// </summary>
            private static string TrimOverview(string s, int maxLen)
            {
                if (string.IsNullOrWhiteSpace(s))
                    return "";

                s = s.Replace("\r", " ").Replace("\n", " ").Trim();
                while (s.Contains("  "))
                    s = s.Replace("  ", " ");

                if (s.Length <= maxLen)
                    return s;

                return s.Substring(0, maxLen).TrimEnd() + "...";
            }
        }

        /// <summary>
        /// Draws the loaded poster stretched to its bounds, or, when there is no image, a grey
        /// gradient with centered fallback text.
        /// </summary>
        private sealed class PosterThumb : Control
        {
            private Image? _img;
            private bool _hasImage = false;
            private string _fallbackText = UiText.T("Poster unavailable");

            public PosterThumb()
            {
                try
                {
                    SetStyle(
                        ControlStyles.OptimizedDoubleBuffer |
                        ControlStyles.AllPaintingInWmPaint |
                        ControlStyles.UserPaint |
                        ControlStyles.ResizeRedraw, true);
                    UpdateStyles();
                }
                catch
                {
                }
            }

            /// <summary>
            /// A blank path or a file that does not exist leaves the current image unchanged. Off
            /// the UI thread, the call re-queues itself on the UI thread. If the file cannot be
            /// read, the fallback look is painted.
            /// </summary>
            public void SetImagePath(string? path)
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return;

                try
                {
                    if (InvokeRequired)
                    {
                        BeginInvoke(new Action(() => SetImagePath(path)));
                        return;
                    }

                    // The temporary bitmap is disposed when the using block ends, after its pixels
                    // have been copied into _img.
                    using (var temp = new Bitmap(path))
                    {
                        // Releases the previous image before it is replaced.
                        try { _img?.Dispose(); } catch { }

                        // Safe copy: no lock on the file
                        _img = new Bitmap(temp);
                        _hasImage = true;
                        _fallbackText = "";
                        Invalidate();
                    }
                }
                catch
                {
                    _hasImage = false;
                    Invalidate();
                }
            }

            /// <summary>
            /// The message passes through UiText.T, so callers hand in the untranslated text, as
            /// the poster loader does.
            /// </summary>
            public void SetFallback(string message)
            {
                try { _img?.Dispose(); } catch { }
                _img = null;
                _hasImage = false;
                _fallbackText = string.IsNullOrWhiteSpace(message) ? UiText.T("Poster unavailable") : UiText.T(message);
                Invalidate();
            }

            /// <summary>
            /// The control owns its copied image and releases it together with the control.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    try { _img?.Dispose(); } catch { }
                }

                base.Dispose(disposing);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var r = new Rectangle(0, 0, Width - 1, Height - 1);

                if (_hasImage && _img != null)
                {
                    // DrawImage with a rectangle scales the poster to fill the thumbnail, whatever
                    // the image's own aspect ratio.
                    e.Graphics.DrawImage(_img, r);

                    using (var border = new Pen(Color.FromArgb(70, 70, 70), 1f))
                    {
                        e.Graphics.DrawRectangle(border, r);
                    }
                }
                else
                {
                    using (var grad = new LinearGradientBrush(
                        r,
                        Color.FromArgb(50, 50, 50),
                        Color.FromArgb(28, 28, 28),
                        LinearGradientMode.Vertical))
                    {
                        e.Graphics.FillRectangle(grad, r);
                    }

                    using (var border = new Pen(Color.FromArgb(75, 75, 75), 1f))
                    {
                        e.Graphics.DrawRectangle(border, r);
                    }

                    using (var sf = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    })
                    using (var brush = new SolidBrush(Color.FromArgb(190, 190, 190)))
                    using (var font = new Font("Segoe UI", 8.5f, FontStyle.Regular))
                    {
                        e.Graphics.DrawString(_fallbackText, font, brush, r, sf);
                    }
                }
            }
        }

        /// <summary>
        /// A panel with one content child that it scrolls vertically by setting the child's Top to
        /// −_currentScrollY. _targetScrollY is where the view is heading, and a 15 ms timer eases
        /// _currentScrollY toward it. The scrollbar is painted by hand inside the right-hand strip
        /// that ViewportWidth leaves out. Both scroll positions are kept within 0 to GetMaxScroll.
        /// </summary>
        private sealed class SmoothScrollPanel : Panel
        {
            /// <summary>
            /// Leaves 14 pixels on the right for the 10-pixel bar and its 2-pixel margin.
            /// </summary>
            public int ViewportWidth => Math.Max(0, ClientSize.Width - 14);
            private Panel? _content;

            /// <summary>
            /// _currentScrollY is the offset applied to the content, and _targetScrollY is where
            /// the animation stops; thumb drags set both to the same value at once.
            /// </summary>
            private int _currentScrollY = 0;
            private int _targetScrollY = 0;

            private bool _dragThumb = false;
            private int _dragStartY = 0;
            private int _dragStartTarget = 0;

            private readonly System.Windows.Forms.Timer _animTimer;

            private const int BarWidth = 10;
            private const int BarMargin = 2;
            /// <summary>
            /// One wheel event moves the target by this many pixels, however large the event's
            /// delta is.
            /// </summary>
            private const int WheelStep = 120;

            public SmoothScrollPanel()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
                BackColor = Color.Transparent;

                _animTimer = new System.Windows.Forms.Timer();
                _animTimer.Interval = 15;
                _animTimer.Tick += AnimTimer_Tick;
            }

            /// <summary>
            /// Removes every existing child, so the panel only ever holds the one content panel.
            /// </summary>
            public void SetContent(Panel content)
            {
                _content = content;
                Controls.Clear();
                Controls.Add(content);

                content.Left = 0;
                content.Top = 0;
                UpdateScrollInfo();
            }

            /// <summary>
            /// Clamps both positions to the current content height. If the two positions still
            /// differ, the content is placed at the current position again, and the scrollbar is
            /// repainted.
            /// </summary>
            public void UpdateScrollInfo()
            {
                ClampScroll();
                ApplyScrollImmediateIfNeeded();
                Invalidate();
            }

            /// <summary>
            /// Only the sign of the delta is used. A positive delta (wheel up) lowers the target by
            /// 120; for example, a target of 300 and a delta of −240 give 420, clamped to the
            /// maximum.
            /// </summary>
            public void ScrollByWheel(int delta)
            {
                int steps = Math.Sign(delta);
                SetTargetScroll(_targetScrollY - (steps * WheelStep));
            }

            /// <summary>
            /// Hides Panel.ScrollControlIntoView. The control's Top and Bottom are read in content
            /// coordinates and compared with the target view, not the current one. A control above
            /// the view is aligned 8 pixels below the top edge, and one below it is aligned 8
            /// pixels above the bottom edge. For example, with a height of 500, a target of 0 and a
            /// card bottom of 616, the new target is 124.
            /// </summary>
            public new void ScrollControlIntoView(Control c)
            {
                if (_content == null || c == null)
                    return;

                int top = c.Top;
                int bottom = c.Bottom;

                int viewTop = _targetScrollY;
                int viewBottom = _targetScrollY + ClientSize.Height;

                if (top < viewTop)
                {
                    SetTargetScroll(top - 8);
                    return;
                }

                if (bottom > viewBottom)
                {
                    SetTargetScroll(bottom - ClientSize.Height + 8);
                }
            }

            protected override void OnResize(EventArgs eventargs)
            {
                base.OnResize(eventargs);

                // Keeps the content exactly as wide as the viewport, so the cards never slide
                // under the scrollbar.
                if (_content != null)
                    _content.Width = ViewportWidth;

                UpdateScrollInfo();
            }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                base.OnMouseWheel(e);
                ScrollByWheel(e.Delta);
            }

            /// <summary>
            /// A press on the thumb starts a drag from the current target. A press on the track
            /// above or below the thumb pages by the client height minus 40 pixels.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);

                var thumb = GetThumbRect();
                if (thumb.Contains(e.Location))
                {
                    _dragThumb = true;
                    _dragStartY = e.Y;
                    _dragStartTarget = _targetScrollY;
                    return;
                }

                var track = GetTrackRect();
                if (track.Contains(e.Location))
                {
                    if (e.Y < thumb.Top)
                        SetTargetScroll(_targetScrollY - (ClientSize.Height - 40));
                    else if (e.Y > thumb.Bottom)
                        SetTargetScroll(_targetScrollY + (ClientSize.Height - 40));
                }
            }

            /// <summary>
            /// Turns thumb movement into content movement in the ratio of the maximum scroll to the
            /// thumb's travel. For example, with a maximum of 600, a track of 496 and a thumb of
            /// 200, a 74-pixel drag moves the view by round(74 × 600 / 296) = 150. The move is
            /// applied without easing, so the content follows the pointer.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);

                if (!_dragThumb)
                    return;

                int max = GetMaxScroll();
                if (max <= 0)
                    return;

                var track = GetTrackRect();
                int thumbHeight = GetThumbHeight();
                int maxThumbTravel = Math.Max(1, track.Height - thumbHeight);

                int delta = e.Y - _dragStartY;
                int targetDelta = (int)Math.Round(delta * ((double)max / maxThumbTravel));

                SetTargetScroll(_dragStartTarget + targetDelta, true);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                _dragThumb = false;
            }

            /// <summary>
            /// The track and thumb are drawn only when the content is taller than the viewport.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);

                if (_content == null)
                    return;

                var max = GetMaxScroll();
                if (max <= 0)
                    return;

                var track = GetTrackRect();
                using (var trackBrush = new SolidBrush(Color.FromArgb(32, 32, 32)))
                {
                    e.Graphics.FillRectangle(trackBrush, track);
                }

                var thumb = GetThumbRect();
                using (var thumbBrush = new SolidBrush(Color.FromArgb(83, 177, 238)))
                {
                    e.Graphics.FillRectangle(thumbBrush, thumb);
                }
            }

            /// <summary>
            /// Clamps the value to the scroll range. With immediate set, the view jumps there;
            /// otherwise the timer is started so that AnimTimer_Tick eases toward it.
            /// </summary>
            private void SetTargetScroll(int value, bool immediate = false)
            {
                int max = GetMaxScroll();
                _targetScrollY = Math.Max(0, Math.Min(max, value));

                if (immediate)
                {
                    _currentScrollY = _targetScrollY;
                    ApplyScroll();
                    Invalidate();
                    return;
                }

                if (!_animTimer.Enabled)
                    _animTimer.Start();
            }

            private void ClampScroll()
            {
                int max = GetMaxScroll();
                _targetScrollY = Math.Max(0, Math.Min(max, _targetScrollY));
                _currentScrollY = Math.Max(0, Math.Min(max, _currentScrollY));
            }

            /// <summary>
            /// Moves the content only while the two positions differ, and then to the current
            /// position rather than the target.
            /// </summary>
            private void ApplyScrollImmediateIfNeeded()
            {
                if (_content == null)
                    return;

                if (Math.Abs(_targetScrollY - _currentScrollY) > 0)
                    ApplyScroll();
            }

            private void ApplyScroll()
            {
                if (_content == null)
                    return;

                _content.Left = 0;
                _content.Top = -_currentScrollY;
                _content.Width = ViewportWidth;
            }

            /// <summary>
            /// Each tick covers 28% of the remaining distance, rounded up and at least 1 pixel,
            /// without passing the target. For example, from 0 toward 100 the steps go to 28, then
            /// 49, and so on; the timer stops on the first tick that finds no distance left.
            /// </summary>
            private void AnimTimer_Tick(object? sender, EventArgs e)
            {
                int diff = _targetScrollY - _currentScrollY;

                if (diff == 0)
                {
                    _animTimer.Stop();
                    return;
                }

                int step = Math.Max(1, (int)Math.Ceiling(Math.Abs(diff) * 0.28));

                if (diff > 0)
                    _currentScrollY = Math.Min(_currentScrollY + step, _targetScrollY);
                else
                    _currentScrollY = Math.Max(_currentScrollY - step, _targetScrollY);

                ApplyScroll();
                Invalidate();
            }

            /// <summary>
            /// The content can scroll by as much as it is taller than the visible area; with no
            /// content or short content the maximum is 0.
            /// </summary>
            private int GetMaxScroll()
            {
                if (_content == null)
                    return 0;

                return Math.Max(0, _content.Height - ClientSize.Height);
            }

            /// <summary>
            /// The track is a 10-pixel-wide strip 2 pixels in from the right edge, inset 2 pixels
            /// at the top and bottom.
            /// </summary>
            private Rectangle GetTrackRect()
            {
                return new Rectangle(
                    ClientSize.Width - BarWidth - BarMargin,
                    2,
                    BarWidth,
                    Math.Max(0, ClientSize.Height - 4));
            }

            /// <summary>
            /// The thumb is as tall as the visible fraction of the content, kept between 40 pixels
            /// and the client height minus 8. For example, a client height of 500 over 1000 pixels
            /// of content gives 250.
            /// </summary>
            private int GetThumbHeight()
            {
                if (_content == null || _content.Height <= 0)
                    return 40;

                int h = (int)Math.Round(ClientSize.Height * ((double)ClientSize.Height / _content.Height));
                return Math.Max(40, Math.Min(ClientSize.Height - 8, h));
            }

            /// <summary>
            /// The thumb is placed by the current position rather than the target, so it moves with
            /// the animation. For example, with a maximum of 500, a current position of 250 and 246
            /// pixels of travel, its top is at 2 + 123 = 125. When there is nothing to scroll it is
            /// Rectangle.Empty, which contains no point.
            /// </summary>
            private Rectangle GetThumbRect()
            {
                var track = GetTrackRect();
                int thumbH = GetThumbHeight();
                int max = GetMaxScroll();

                if (max <= 0)
                    return Rectangle.Empty;

                int maxTravel = Math.Max(1, track.Height - thumbH);
                int top = track.Top + (int)Math.Round((double)_currentScrollY / max * maxTravel);

                return new Rectangle(track.Left, top, track.Width, thumbH);
            }

            /// <summary>
            /// The timer is stopped and disposed with the panel, so no tick fires afterwards.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    try { _animTimer.Stop(); } catch { }
                    try { _animTimer.Dispose(); } catch { }
                }

                base.Dispose(disposing);
            }
        }
    }
}
