/*
 * Keeps the library view in step with per-title processing state stored by LibraryLifecycleStore
 * under the active root folder, and drives the menu buttons that start loads, syncs and searches.
 * Resolved titles reach PublishReadyTitle, which adds one TitleCard per PublishedKey and starts
 * background artwork downloads whose progress is counted in shared Interlocked fields.
 * FinalizeUnidentified gives every title still marked Processing after a match round a final state
 * and reason. A 750 ms WinForms timer calls RefreshLifecycleStatus, which rewrites the status link
 * from stored counts and can launch RetryPendingTitlesAsync. Background work captures
 * _libraryLoadSerial and stops updating counters or cards once a newer library load has changed
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using SolriRen.Dtos;
using SolriRen.Models;
using SolriRen.Services;

namespace SolriRen
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Removes from the match request every series or movie whose scanned files include a path
        /// the store marks as rejected by the user. A series goes when any episode with the same
        /// title, ignoring case, has a rejected path. A movie needs title, year, file name, parent
        /// folder name and a rejected path to agree, so a request for Alien, 1979, alien.mkv in
        /// folder "Alien (1979)" is dropped only if that exact file was rejected.
        /// </summary>
        private static void RemoveRejectedLibraryRequests(string root, LibraryScanResult scan, LibraryMatchRequest request)
        {
            // Path lookups ignore case, so a stored rejected path still matches a scanned path
            // that differs only in letter case.
            HashSet<string> rejectedPaths = new LibraryLifecycleStore(null)
                .Read(root)
                .Where(x => x.MatchRejectedByUser)
                .SelectMany(x => LibraryLifecycleStore.Paths(x.Structure))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            request.Series.RemoveAll(x =>
                scan.AllEpisodes.Any(e =>
                    string.Equals(e.SeriesTitle, x.SeriesTitle, StringComparison.OrdinalIgnoreCase)
                    && rejectedPaths.Contains(e.FilePath)
                )
            );
            request.Movies.RemoveAll(x => scan.AllMovies.Any(m =>
                string.Equals(m.Title, x.Title, StringComparison.OrdinalIgnoreCase)
                && m.Year == x.Year
                && string.Equals(Path.GetFileName(m.FilePath), x.FileName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetFileName(Path.GetDirectoryName(m.FilePath)), x.FolderName, StringComparison.OrdinalIgnoreCase)
                && rejectedPaths.Contains(m.FilePath)
            ));
        }

        /// <summary>
        /// Created on first use and reused afterwards. Several methods below build their own
        /// LibraryLifecycleStore(null) instead.
        /// </summary>
        private LibraryLifecycleStore LifecycleStore => _lifecycleStore ??= new LibraryLifecycleStore(null);

        /// <summary>
        /// Adds the status link to middleRegion, so middleRegion must already exist when this runs.
        /// It then starts the timer that keeps the link text current.
        /// </summary>
        private void InitializeLibraryStatus()
        {
            InitializeLibraryCategories();
            _libraryStatusLink = new LinkLabel
            {
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                LinkColor = Color.FromArgb(205, 235, 255),
                ActiveLinkColor = Color.White,
                LinkBehavior = LinkBehavior.HoverUnderline,
                BackColor = Color.FromArgb(18, 32, 48),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 4, 6, 4),
                Text = UiText.T("LIBRARY STATUS") + "\n" + UiText.T("Choose a media folder"),
            };
            middleRegion.Controls.Add(_libraryStatusLink);
            // Recomputes the link bounds whenever the middle region resizes, so the link keeps
            // ending just before the browse button.
            middleRegion.Resize += (_, _) => PositionLibraryStatus();
            PositionLibraryStatus();
            _libraryStatusLink.LinkClicked += (_, _) => ShowLibraryProcessingStatus();
            // A WinForms timer raises Tick on the UI thread, so RefreshLifecycleStatus can touch
            // controls directly. Its own throttle decides how often real work happens.
            _libraryStatusTimer = new System.Windows.Forms.Timer { Interval = 750 };
            _libraryStatusTimer.Tick += (_, _) => RefreshLifecycleStatus();
            _libraryStatusTimer.Start();
        }

        /// <summary>
        /// Returns early until all three controls exist, so it is harmless to call during
        /// construction or from an early Resize event.
        /// </summary>
        private void PositionLibraryStatus()
        {
            if (_libraryStatusLink is null || middleRegion is null || btnSelectFolder is null)
            {
                return;
            }

            // The link starts at x 12 and ends 12 px before the browse button: with the button at
            // Left 300 the width is 276. Math.Max keeps both sizes at least 1 when the region is
            // tiny.
            int width = Math.Max(1, btnSelectFolder.Left - 24);
            _libraryStatusLink.SetBounds(12, 6, width, Math.Max(1, middleRegion.ClientSize.Height - 12));
        }

        private void DisposeLibraryCards()
        {
            // ToList takes a snapshot, because removing cards while enumerating the Controls
            // collection directly would change it mid-loop.
            foreach (TitleCard card in cardContainer.Controls.OfType<TitleCard>().ToList())
            {
                // Each card is unindexed before removal and disposal, and the episode map is
                // cleared at the end so no lookup can reach a disposed card.
                UnindexTitleCard(card);
                cardContainer.Controls.Remove(card);
                card.Dispose();
            }

            _titleCardByEpisodePath.Clear();
        }

        /// <summary>
        /// Joins the structure key with its alphabetically first file path, compared without case.
        /// Two structures sharing a key but holding different files therefore get different
        /// published keys. With no paths, FirstOrDefault gives null and the key ends in "|".
        /// </summary>
        private static string PublishedKey(SeriesStructure structure)
        {
            return MovieLibraryStructureBuilder.Key(structure)
                + "|"
                + LibraryLifecycleStore.Paths(structure).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        }

        /// <summary>
        /// Removing the key from both sets lets the same title be published and enriched again
        /// later.
        /// </summary>
        private void ForgetPublishedTitle(SeriesStructure structure)
        {
            string key = PublishedKey(structure);
            _publishedTitleKeys.Remove(key);
            _enrichmentStarted.Remove(key);
        }

        private void PublishReadyTitle(
            SeriesStructure structure,
            SolriRen.Models.ResolvedSeries? metadata,
            string? poster)
        {
            // Invoke blocks until the UI thread has run the call, so a background caller resumes
            // only after the card exists or was skipped.
            if (InvokeRequired)
            {
                Invoke(() => PublishReadyTitle(structure, metadata, poster));
                return;
            }

            // Titles without ready metadata and poster, or arriving after disposal or before
            // LibVLC is set up, are silently skipped.
            if (IsDisposed || _libVLC is null || !LibraryLifecycleStore.IsReady(metadata, poster))
            {
                return;
            }

            string key = PublishedKey(structure);
            // HashSet.Add returns false for a key already published, so repeated results for one
            // title never add a second card.
            if (!_publishedTitleKeys.Add(key))
            {
                return;
            }

            var card = new TitleCard(structure, metadata, false, _durationProbe, _metadataApiClient) { Dock = DockStyle.Top };
            card.SetThumbnailPath(poster);
            // Uses the count after this card's key was added: the first card (count 1) is plain,
            // the second is alternate, and so on.
            card.IsAlternateRow = _publishedTitleKeys.Count % 2 == 0;
            // An episode's click selects its own title first; a user's click on a movie card plays
            // the movie (the automatic selection at start only shows it).
            card.EpisodeSelected += path =>
            {
                OnSeriesSelected(card.Structure);
                OnEpisodeSelected(path);
            };
            card.SeriesSelected += structure =>
            {
                OnSeriesSelected(structure);
                if (structure.IsMovie) OnEpisodeSelected(CardContext(structure, null));
            };
            cardContainer.Controls.Add(card);
            IndexTitleCard(card);

            // Only the very first published card picks the category, matching its own kind, and
            // only while the user has not chosen one.
            if (_publishedTitleKeys.Count == 1 && !_libraryCategoryChosenByUser)
            {
                _libraryCategory = structure.IsMovie ? LibraryCategory.Movies : LibraryCategory.TvShows;
            }

            UpdateLibraryCategoryButtons();
            // New cards obey the current category filter and search query at once, matching on
            // folder title, metadata titles or series id.
            card.Visible = LibraryCategoryPolicy.ShowsTitle(_libraryCategory, card.IsMovie)
                && LibrarySearchPolicy.Matches(_titleSearchQuery, card.SeriesTitle, card.Metadata?.Title, card.Metadata?.OriginalTitle, card.Structure.SeriesId);
            AutoSelectTopTitleCardIfIdle();
            // Artwork enrichment runs once per key and needs metadata. The token and serial are
            // captured now, so a later library reload can tell this task is stale.
            if (metadata is not null && _enrichmentStarted.Add(key))
            {
                CancellationToken ct = _thumbLoadCts?.Token ?? CancellationToken.None;
                int serial = _libraryLoadSerial;
                _ = Task.Run(() => EnrichTitleArtworkAsync(metadata, ct, serial));
            }
        }

        /// <summary>
        /// Collects the backdrop plus the stills of locally available episodes, without blanks or
        /// exact duplicates, and downloads each at background priority. For backdrop b and stills
        /// s1, s2, s1 the list is b, s1, s2, and the total grows by 3.
        /// </summary>
        private async Task EnrichTitleArtworkAsync(SolriRen.Models.ResolvedSeries metadata, CancellationToken ct, int serial)
        {
            // Raised before any work and lowered in finally, so the status text shows an artwork
            // line exactly while any enrichment is running.
            Interlocked.Increment(ref _artworkActive);
            try
            {
                List<string> urls = metadata.Seasons
                    .SelectMany(s => s.Episodes)
                    .Where(e => e.IsAvailableLocally)
                    .Select(e => e.StillPath)
                    .Prepend(metadata.BackdropPath)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                // If a newer library load started while the URL list was built, nothing is added
                // to the totals and nothing is downloaded.
                if (serial != _libraryLoadSerial) return;
                Interlocked.Add(ref _artworkTotal, urls.Count);
                foreach (string url in urls)
                {
                    ct.ThrowIfCancellationRequested();
                    await MediaImageCache.EnsureDownloadedAsync(
                        url,
                        _metadataApiClient.BaseUrl,
                        ct,
                        ImagePriority.Background);
                    // Completed counts only grow while the serial still matches, so downloads from
                    // a replaced load do not inflate the new progress.
                    if (serial == _libraryLoadSerial) Interlocked.Increment(ref _artworkCompleted);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                LibraryDiagnostics.Write("Artwork enrichment failed: " + ex.Message);
            }
            finally
            {
                Interlocked.Decrement(ref _artworkActive);
            }
        }

        /// <summary>
        /// Gives every title still Processing a final state and reason after a match round. Items
        /// are matched to the response by media type and title, and movies also by year. A null
        /// response leaves every match null, so all items get the generic retry reason.
        /// </summary>
        private void FinalizeUnidentified(
            string root,
            LibrarySeriesMatchResponseDto? response,
            IReadOnlyCollection<SeriesStructure> resolvedStructures)
        {
            LibraryLifecycleStore store = new(null);
            HashSet<string> resolvedPaths = resolvedStructures
                .SelectMany(LibraryLifecycleStore.Paths)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (LibraryTitleState item in store.Read(root, LibraryProcessingState.Processing))
            {
                LibrarySeriesMatchItemDto? match = response?.Series.FirstOrDefault(m =>
                    string.Equals(m.RequestedMediaType, item.Structure.MediaType, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(m.RequestedSeriesTitle, item.Structure.SeriesTitle, StringComparison.OrdinalIgnoreCase)
                    && (!item.Structure.IsMovie || m.RequestedYear == item.Structure.ReleaseYear));
                // The specific reasons appear only when the service answered for the title without
                // matching it and none of its files were resolved elsewhere. Candidates decide
                // which wording is used. Every other case asks the user to retry with Sync.
                string reason = match is not null && !match.Matched && !LibraryLifecycleStore.Paths(item.Structure).Any(resolvedPaths.Contains)
                    ? match.Candidates.Count > 0 ? "No confirmed title match." : "No reliable metadata match found."
                    : "Identification or metadata could not finish; retry with Sync.";
                item.State = LibraryLifecycleStore.ClassifyUnresolved(
                    match is not null,
                    match?.Matched == true,
                    LibraryLifecycleStore.Paths(item.Structure).Any(resolvedPaths.Contains));
                item.Reason = reason;
                // Each item is saved on its own as soon as it is classified.
                store.Save(root, item);
            }
        }

        /// <summary>
        /// Runs on each 750 ms tick. It does nothing until a status link and an active root exist.
        /// </summary>
        private void RefreshLifecycleStatus()
        {
            if (_libraryStatusLink is null || _libraryStatusLink.IsDisposed || string.IsNullOrWhiteSpace(_activeLifecycleRoot))
            {
                return;
            }

            // While no import or artwork work is running, refresh at most every 3 s.
            if (!_libraryImportRunning
                && Volatile.Read(ref _artworkActive) == 0
                && DateTime.UtcNow < _nextIdleStatusRefresh)
            {
                return;
            }

            // The next idle deadline is pushed even on busy ticks, so the 3 s spacing is counted
            // from the last refresh that actually ran.
            _nextIdleStatusRefresh = DateTime.UtcNow.AddSeconds(3);
            try
            {
                Dictionary<LibraryProcessingState, int> counts = LifecycleStore.Counts(_activeLifecycleRoot);
                // Titles whose artwork was unavailable count toward "need retry" together with
                // RetryPending ones.
                int ready = counts.GetValueOrDefault(LibraryProcessingState.Ready), processing = counts.GetValueOrDefault(LibraryProcessingState.Processing), unidentified = counts.GetValueOrDefault(LibraryProcessingState.Unidentified), retry = counts.GetValueOrDefault(LibraryProcessingState.RetryPending) + counts.GetValueOrDefault(LibraryProcessingState.ArtworkUnavailable);
                _libraryStatusLink.Text = UiText.T("LIBRARY STATUS") + "\n"
                    + UiText.Format("{0:N0} ready · {1:N0} processing", ready, processing) + "\n"
                    + UiText.Format("{0:N0} unidentified · {1:N0} need retry", unidentified, retry)
                    + (Volatile.Read(ref _artworkActive) > 0
                        ? "\n" + UiText.Format("Artwork {0:N0} / {1:N0}", Volatile.Read(ref _artworkCompleted), Volatile.Read(ref _artworkTotal))
                        : string.Empty);
                RefreshUnidentifiedLibraryView();
                // Automatic retry starts only when no import or retry is running, the 15 s spacing
                // has passed, and something needs retry.
                if (!_libraryImportRunning && !_automaticRetryRunning && DateTime.UtcNow >= _nextAutomaticRetry && retry > 0)
                {
                    // Not awaited on purpose. RetryPendingTitlesAsync sets its running flag before
                    // its first await, so the next tick already sees it, and it handles its own
                    // exceptions.
                    RetryPendingTitlesAsync();
                }
            }
            catch (Exception ex)
            {
                LibraryDiagnostics.Write("Library status unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves at most 4 retry-state titles per run, each with a positive numeric SeriesId and
        /// fewer than 3 automatic attempts in this session. An item already tried 3 times is no
        /// longer picked.
        /// </summary>
        private async Task RetryPendingTitlesAsync()
        {
            // The early return happens before the running flag is set, so ticks keep trying until
            // the services and token exist.
            if (_metadataService is null || _movieMetadataService is null || _thumbLoadCts is null)
            {
                return;
            }

            _automaticRetryRunning = true;
            _nextAutomaticRetry = DateTime.UtcNow.AddSeconds(15);
            int serial = _libraryLoadSerial;
            string root = _activeLifecycleRoot;
            CancellationToken ct = _thumbLoadCts.Token;
            try
            {
                List<LibraryTitleState> batch = LifecycleStore.Read(root)
                    .Where(x => x.State is LibraryProcessingState.RetryPending or LibraryProcessingState.ArtworkUnavailable)
                    .Where(x => int.TryParse(x.Structure.SeriesId, out int id) && id > 0)
                    .Where(x => _automaticRetryCounts.GetValueOrDefault(x.Key) < 3)
                    .Take(4)
                    .ToList();
                foreach (LibraryTitleState item in batch)
                {
                    // Attempts are counted before resolving, so a run that throws still uses up
                    // one of the three.
                    _automaticRetryCounts[item.Key] = _automaticRetryCounts.GetValueOrDefault(item.Key) + 1;
                }
                await new LibraryResolverService(_metadataService, _movieMetadataService).ResolveLibraryAsync(
                    batch.Select(x => x.Structure).ToList(),
                    resolved =>
                    {
                        // Results from an older load or after cancellation are dropped instead of
                        // being published into the current library.
                        if (serial == _libraryLoadSerial && !ct.IsCancellationRequested)
                        {
                            PublishReadyTitle(resolved.Structure, resolved.Metadata, resolved.Metadata?.PosterPath);
                        }
                        return Task.CompletedTask;
                    },
                    root,
                    ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                LibraryDiagnostics.Write("Background retry failed: " + ex.Message);
            }
            finally
            {
                _automaticRetryRunning = false;
            }
        }

        /// <summary>
        /// Shows a modal dialog with one tab for unidentified titles and one for every state other
        /// than Ready or Unidentified. It reads the store once per tab when the dialog opens.
        /// </summary>
        private void ShowLibraryProcessingStatus()
        {
            if (string.IsNullOrWhiteSpace(_activeLifecycleRoot))
            {
                return;
            }

            using var dialog = new Form
            {
                Text = UiText.T("Library status") + " / " + UiText.T("Unidentified Media Files"),
                Width = 900,
                Height = 550,
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Color.FromArgb(25, 25, 28)
            };
            TabControl tabs = new() { Dock = DockStyle.Fill };
            dialog.Controls.Add(tabs);
            LibraryLifecycleStore store = LifecycleStore;
            foreach ((string label, bool unidentifiedTab) in new[] { ("Unidentified Media Files", true), ("Processing / retry", false) })
            {
                TabPage page = new(UiText.T(label));
                tabs.TabPages.Add(page);
                ListView list = new()
                {
                    Dock = DockStyle.Fill,
                    View = View.Details,
                    FullRowSelect = true,
                    BackColor = Color.FromArgb(25, 25, 28),
                    ForeColor = Color.Gainsboro,
                };
                list.Columns.Add(UiText.T("Title"), 220);
                list.Columns.Add(UiText.T("Status"), 260);
                list.Columns.Add(UiText.T("Local file"), 360);
                page.Controls.Add(list);
                foreach (LibraryTitleState item in store
                    .Read(_activeLifecycleRoot)
                    .Where(x => unidentifiedTab
                        ? x.State == LibraryProcessingState.Unidentified
                        : x.State != LibraryProcessingState.Ready && x.State != LibraryProcessingState.Unidentified))
                {
                    // One row per file path, so a series with ten episode files fills ten rows. A
                    // blank reason shows as "Processing".
                    foreach (string path in LibraryLifecycleStore.Paths(item.Structure))
                    {
                        ListViewItem row = new(
                            [
                                item.Structure.SeriesTitle,
                                string.IsNullOrWhiteSpace(item.Reason) ? "Processing" : item.Reason,
                                path,
                            ]);
                        list.Items.Add(row);
                    }
                }
            }
            // ShowDialog blocks until closed, and the using declaration then disposes the dialog
            // with its tabs and lists.
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// Switches the player to the file only when player, LibVLC and an existing file path are
        /// all present. Otherwise it does nothing.
        /// </summary>
        private void PrepareEpisodePreview(string filePath)
        {
            if (_mediaPlayer == null)
            {
                return;
            }

            if (_libVLC == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            if (!File.Exists(filePath))
            {
                return;
            }

            SwitchMediaSafely(filePath);
        }

        /// <summary>
        /// Sends window message 0xB with 1 to enable or 0 to disable. It skips controls without a
        /// handle, because reading Handle would create one.
        /// </summary>
        private static void SetRedraw(Control control, bool enable)
        {
            if (control == null) return;
            if (!control.IsHandleCreated) return;
            SendMessage(control.Handle, 0xB, enable ? (IntPtr)1 : IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// The chosen folder is remembered and saved in settings before loading starts. A save
        /// failure is only logged, so the library still loads.
        /// </summary>
        private void BtnSelectFolder_Click(object sender, EventArgs e)
        {
            using (var folderDialog = new FolderBrowserDialog())
            {
                if (folderDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                _lastSelectedPath = folderDialog.SelectedPath;
                AppSettingsStore.Current.LibraryFolder = _lastSelectedPath;

                try
                {
                    AppSettingsStore.Save();
                }
                catch (Exception ex)
                {
                    LibraryDiagnostics.Write("Could not save library folder: " + ex.Message);
                }

                // Not awaited, so the click handler returns while the folder loads in the
                // background.
                _ = ApplyLibraryFolderAsync(_lastSelectedPath);
            }
        }

        private void BtnSync_Click(object sender, EventArgs e)
        {
            // Sync does nothing until a folder was chosen and while that folder no longer exists.
            if (string.IsNullOrWhiteSpace(_lastSelectedPath) || !Directory.Exists(_lastSelectedPath))
            {
                return;
            }

            SyncLibraryFromFolder(_lastSelectedPath);
        }

        // Safe reflection to see the class's current members without guessing exact method names
        private void TryInvokeIfExists(string methodName, params object[] args)
        {
            // Looks up an instance method by name. If none exists, nothing happens. When the
            // argument count differs, the method runs without arguments only if it takes none.
            // Every exception is swallowed, including those thrown by the invoked method or by
            // GetMethod when the name has several overloads.
            try
            {
                var t = GetType();
                var mi = t.GetMethod(
                    methodName,
                    BindingFlags.Instance
                        | BindingFlags.Public
                        | BindingFlags.NonPublic
                    );
                if (mi == null)
                    return;

                var ps = mi.GetParameters();
                if (ps.Length != args.Length)
                {
                    if (ps.Length == 0)
                        mi.Invoke(this, null);
                    return;
                }

                mi.Invoke(this, args);
            }
            catch
            {
                // ignore: this is a discovery helper
            }
        }

        private void BuildMenuPanel()
        {
            // The buttons are created and wired before the panel and its rows are built.
            btnSelectFolder = new BrowseButton
            {
                BackColor   = Color.Transparent,
                Anchor      = AnchorStyles.None
            };
            btnSelectFolder.Click += BtnSelectFolder_Click;

            btnSync = new SyncButton
            {
                BackColor = Color.Transparent,
                Anchor    = AnchorStyles.None
            };
            btnSync.Click += BtnSync_Click;

            btnSearch = new SearchButton { BackColor = Color.Transparent, Anchor = AnchorStyles.None };
            btnSearch.Click += (_, _) => ShowLibrarySearch();
            btnClearSearch = new ClearSearchButton { BackColor = Color.Transparent, Visible = false, Anchor = AnchorStyles.None };
            btnClearSearch.Click += (_, _) => ApplyLibrarySearch(string.Empty, false);

            // TOP: menus (custom double-buffered panel)
            menuPanel = new DoubleBufferedPanel
            {
                Dock      = DockStyle.Top,
                Height    = (int)(ClientSize.Height * 0.225),
                BackColor = Color.Black,
                Margin    = new Padding(0),
                Padding   = new Padding(0)
            };
            Controls.Add(menuPanel);

            BuildTopMenuRow();
            BuildTopSeparator();
            BuildMiddleRegion();
            BuildMidSeparator();
            BuildTitleSortRow();

            // Click empty canvas to close any relation dropdowns.
            menuPanel.MouseDown += (_, _) => HideDropPanels();
            // Both the panel and the form close open dropdowns on a mouse press.
            MouseDown += (_, _) => HideDropPanels();
        }

        private void UpdateSearchUiState()
        {
            // One flag drives both the search button's highlight and the clear button's
            // visibility. The buttons are then repositioned because the visible set changed.
            bool active = LibrarySearchPolicy.IsActive(_titleSearchQuery);
            if (btnSearch is not null && !btnSearch.IsDisposed) btnSearch.IsActive = active;
            if (btnClearSearch is not null && !btnClearSearch.IsDisposed)
            {
                btnClearSearch.Visible = active;
                // Brought to the front so the clear button is not hidden behind overlapping
                // controls.
                if (active) btnClearSearch.BringToFront();
            }
            if (middleRegion is not null && !middleRegion.IsDisposed) PositionMiddleButtons();
        }

        /// <summary>
        /// Applies the query only when the dialog returns OK. The no-results message appears only
        /// for a non-blank query that matched zero titles.
        /// </summary>
        private void ShowLibrarySearch()
        {
            if (cardContainer is null || cardContainer.IsDisposed) return;
            using var search = new LibrarySearchForm(_titleSearchQuery);
            if (search.ShowDialog(this) != DialogResult.OK) return;
            string query = search.Query;
            if (ApplyLibrarySearch(query, true) == 0 && !string.IsNullOrWhiteSpace(query))
                MessageBox.Show(this, UiText.Format("No series found for \"{0}\".", query), "Search library", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
