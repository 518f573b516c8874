using System.Text;
using SolriRen.Services;

namespace SolriRen
{
    /// <summary>
    /// The members the incremental sync (RunIncrementalSyncAsync) works with: the runtime series
    /// it merges into, its sync-run bookkeeping, artwork and tagline downloads, applying the merged
    /// library to the cards and categories, and its diagnostics.
    /// </summary>
    public partial class Form1
    {
        // The progress fraction a sync starts at, the bottom of its progress range.
        private const double SyncStartProgress = 0.01;

        // The series of the runtime library as the last sync left them. Both are replaced together
        // under lock(dataCache), so readers never see them out of step.
        private List<SeriesStructure> dataCache = new();
        private List<SeriesStructure>? _runtimeSeries;

        // The library's own metadata client: without one a sync matches locally only.
        private MetadataApiClient? metadataApiClient => _metadataApiClient;

        // A category refresh that a library change asked for and no sync has consumed yet.
        private string? _pendingDurableRefreshSource;

        private int BeginLibrarySyncRun(string reason) => HydrationStabilizationService.BeginSyncRun(reason);

        /// <summary>
        /// While a sync rewrites the library, the automatic retry of pending titles (which
        /// publishes cards) is held back, so the cards are only touched by the sync itself.
        /// </summary>
        private void SuppressUiAfterHydration()
        {
            _nextAutomaticRetry = DateTime.UtcNow.AddSeconds(15);
            _nextIdleStatusRefresh = DateTime.UtcNow.AddSeconds(3);
        }

        private static void DebugLog(string message) => LibraryDiagnostics.Write("Sync debug: " + message);

        /// <summary>
        /// With verbose diagnostics on, appends the lifecycle state of every title of the folder
        /// and which of them have a card, under the given label, to find titles that go missing.
        /// </summary>
        private void ExportCurrentLibrarySnapshotForMissingDebug(string label, string folder)
        {
            if (!DiagnosticLog.Verbose || string.IsNullOrWhiteSpace(folder))
                return;
            try
            {
                var text = new StringBuilder().AppendLine($"== {DateTimeOffset.Now:O} {label} ({folder})");
                var shown = new HashSet<string>(
                    cardContainer?.Controls.OfType<TitleCard>().Select(c => PublishedKey(c.Structure)) ?? Enumerable.Empty<string>(),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var state in LifecycleStore.Read(folder).OrderBy(x => x.Structure.SeriesTitle, StringComparer.OrdinalIgnoreCase))
                {
                    text.AppendLine(
                        $"{state.State}\t{(shown.Contains(PublishedKey(state.Structure)) ? "card" : "-")}\t{state.Structure.MediaType}\t{state.Structure.SeriesTitle}\t{state.Reason}");
                }
                TalvelioPaths.EnsureDirs();
                File.AppendAllText(Path.Combine(TalvelioPaths.LogsDir, "library-snapshot-missing.log"), text.ToString());
            }
            catch (Exception ex)
            {
                LibraryDiagnostics.Write("Library snapshot not written: " + ex.Message);
            }
        }

        /// <summary>With verbose diagnostics on, logs a rebuilt structure that holds files.</summary>
        private static void ExportAffectedScanOutputIfUseful(SeriesStructure structure)
        {
            if (!DiagnosticLog.Verbose || structure == null)
                return;
            int files = LibraryLifecycleStore.Paths(structure).Count();
            if (files == 0)
                return;
            LibraryDiagnostics.Write(
                $"Sync output: {structure.MediaType} '{structure.SeriesTitle}' id={structure.SeriesId} matched={structure.Matched} source={structure.MatchSource} files={files}");
        }

        /// <summary>Lists what the differential scan found new, changed and removed in the progress log.</summary>
        private static void WriteDiffChangesToLog(ProgressForm pf, LibraryScanDiffResult diff)
        {
            if (pf == null || diff == null)
                return;
            try
            {
                pf.AddInfo("");
                pf.AddInfo("──────── Changes ────────");
                pf.AddInfo($"New files: {diff.NewFilesCount}, modified: {diff.ModifiedFilesCount}, deleted: {diff.DeletedPaths.Count}");
                foreach (string title in diff.NewSeries.Select(x => x.SeriesTitle).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase))
                    pf.AddOk("New series: " + title);
                foreach (string title in diff.NewMovies.Select(x => x.Title).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase))
                    pf.AddOk("New movie: " + title);
                foreach (string title in diff.RemovedSeries.Select(x => x.SeriesTitle).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase))
                    pf.AddWarning("Removed series: " + title);
                foreach (string title in diff.RemovedMovies.Select(x => x.Title).Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase))
                    pf.AddWarning("Removed movie: " + title);
                foreach (string path in diff.DeletedPaths)
                    pf.AddInfo("Deleted: " + path);
                pf.AddInfo("─────────────────────────");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fetches the backdrop of every identified movie into the image cache (background
        /// priority); a title that fails is skipped.
        /// </summary>
        private async Task DownloadMovieBackdropsAsync(List<SeriesStructure> series)
        {
            if (_movieMetadataService is null || _metadataApiClient is null)
                return;
            CancellationToken ct = _thumbLoadCts?.Token ?? CancellationToken.None;
            foreach (int id in IdentifiedMovieIds(series))
            {
                try
                {
                    var movie = await _movieMetadataService.LoadMovieAsync(id, ct);
                    if (!string.IsNullOrWhiteSpace(movie?.BackdropPath))
                        await MediaImageCache.EnsureDownloadedAsync(movie!.BackdropPath!, _metadataApiClient.BaseUrl, ct, ImagePriority.Background);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    LibraryDiagnostics.Write($"Movie backdrop {id} not downloaded: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Gives every identified movie without a plot its catalogue overview, the line its card
        /// shows under the title.
        /// </summary>
        private async Task DownloadMovieTaglinesAsync(List<SeriesStructure> series)
        {
            if (_movieMetadataService is null)
                return;
            CancellationToken ct = _thumbLoadCts?.Token ?? CancellationToken.None;
            foreach (var structure in (series ?? new List<SeriesStructure>()).Where(s => s != null && s.IsMovie && string.IsNullOrWhiteSpace(s.Plot)))
            {
                int id = StructureId(structure);
                if (id <= 0)
                    continue;
                try
                {
                    var movie = await _movieMetadataService.LoadMovieAsync(id, ct);
                    if (!string.IsNullOrWhiteSpace(movie?.Overview))
                        structure.Plot = movie!.Overview;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    LibraryDiagnostics.Write($"Movie tagline {id} not loaded: {ex.Message}");
                }
            }
        }

        private static int StructureId(SeriesStructure s)
            => s.TmdbId > 0 ? s.TmdbId.Value : int.TryParse(s.SeriesId, out int id) && id > 0 ? id : 0;

        private static IEnumerable<int> IdentifiedMovieIds(List<SeriesStructure> series)
            => (series ?? new List<SeriesStructure>()).Where(s => s != null && s.IsMovie).Select(StructureId).Where(id => id > 0).Distinct().ToList();

        /// <summary>Copies plots of the synced series onto the cards that show the same title.</summary>
        private void ApplyEnrichedMetadataByTitle(List<SeriesStructure> series)
        {
            if (cardContainer == null || cardContainer.IsDisposed)
                return;
            var byTitle = (series ?? new List<SeriesStructure>())
                .Where(s => s != null && !string.IsNullOrWhiteSpace(s.SeriesTitle) && !string.IsNullOrWhiteSpace(s.Plot))
                .GroupBy(s => s.SeriesTitle, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var card in cardContainer.Controls.OfType<TitleCard>())
            {
                if (card.Structure != null && byTitle.TryGetValue(card.Structure.SeriesTitle ?? "", out var synced)
                    && string.IsNullOrWhiteSpace(card.Plot))
                {
                    card.Structure.Plot = synced.Plot;
                    card.Plot = synced.Plot ?? "";
                    card.Invalidate();
                }
            }
        }

        /// <summary>
        /// Puts the merged library on screen for the affected titles: their cards are taken down,
        /// the merged structures are stored and published again (saved Ready state is reused), and
        /// cards of titles that are no longer in the library stay down.
        /// </summary>
        private void ApplyMergedStructuresToRuntime(List<SeriesStructure> merged, HashSet<string> affectedTitles)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => ApplyMergedStructuresToRuntime(merged, affectedTitles)));
                return;
            }

            var affected = affectedTitles ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            RemoveTitleCards(card => affected.Contains(card.SeriesTitle ?? "") || affected.Contains(card.Structure?.SeriesTitle ?? ""));
            if (string.IsNullOrWhiteSpace(_activeLifecycleRoot))
                _activeLifecycleRoot = _lastSelectedPath ?? "";
            LoadEpisodesFromStructures(merged ?? new List<SeriesStructure>());
        }

        /// <summary>Takes down the cards of removed series and movies and refreshes the category buttons.</summary>
        private void ApplyPlaylistCategoryChanges(HashSet<string> removedSeriesTitles, HashSet<string> removedMovieTitles)
        {
            var series = removedSeriesTitles ?? new HashSet<string>();
            var movies = removedMovieTitles ?? new HashSet<string>();
            if (series.Count == 0 && movies.Count == 0)
                return;
            RemoveTitleCards(card => (card.IsMovie ? movies : series).Contains(card.Structure?.SeriesTitle ?? card.SeriesTitle ?? ""));
            MarkDurableRefreshPending("removed titles");
        }

        private void RemoveTitleCards(Func<TitleCard, bool> predicate)
        {
            if (cardContainer == null || cardContainer.IsDisposed)
                return;
            cardContainer.SuspendLayout();
            try
            {
                foreach (var card in cardContainer.Controls.OfType<TitleCard>().Where(predicate).ToList())
                {
                    ForgetPublishedTitle(card.Structure);
                    UnindexTitleCard(card);
                    cardContainer.Controls.Remove(card);
                    try { card.Dispose(); } catch { }
                }
            }
            finally
            {
                cardContainer.ResumeLayout(true);
            }
            ReorderAndRestyleTitleCards();
            UpdateLibraryCategoryButtons();
        }

        private void MarkDurableRefreshPending(string source) => _pendingDurableRefreshSource = source;

        /// <summary>
        /// True when the category sidebar must be refreshed for good: the sync changed categories
        /// (the source names them) or a library change asked for it earlier. Consumes that request.
        /// </summary>
        private bool TryConsumeDurableRefreshFromApplyResult(HashSet<LibraryCategory> changedCategories, out string source)
        {
            string? pending = Interlocked.Exchange(ref _pendingDurableRefreshSource, null);
            if (changedCategories != null && changedCategories.Count > 0)
            {
                source = "changed categories: " + string.Join(", ", changedCategories.OrderBy(c => c));
                return true;
            }

            source = pending ?? "";
            return pending != null;
        }

        /// <summary>Drops a pending category refresh request without reporting it.</summary>
        private void TryConsumeDurableRefreshSilently() => Interlocked.Exchange(ref _pendingDurableRefreshSource, null);

        /// <summary>
        /// Refreshes the category buttons and the cards shown for the current category and search
        /// after a sync, reports what was refreshed, and saves the library cache unless the caller
        /// already did.
        /// </summary>
        private async Task FinalizeCategorySidebarRefreshAsync(
            ProgressForm pf,
            string source,
            HashSet<LibraryCategory> changedCategories,
            bool skipSave)
        {
            UpdateLibraryCategoryButtons();
            ApplyLibrarySearch(_titleSearchQuery, false);
            ReorderAndRestyleTitleCards();
            try
            {
                string categories = changedCategories != null && changedCategories.Count > 0
                    ? string.Join(", ", changedCategories.OrderBy(c => c))
                    : "none";
                pf?.AddInfo($"Categories refreshed ({source}): {categories}");
            }
            catch
            {
            }

            if (!skipSave)
                await LibraryCache.SaveAsync(CancellationToken.None);
        }

        /// <summary>
        /// Writes the synced structures into the lifecycle store: each title that has a saved
        /// record gets the new structure (files and identity), its metadata and state stay.
        /// </summary>
        private void UpdateCachedLifecycleMetadata(List<SeriesStructure> series)
        {
            string root = !string.IsNullOrWhiteSpace(_activeLifecycleRoot) ? _activeLifecycleRoot : AppSettingsStore.Current.LibraryFolder ?? "";
            if (string.IsNullOrWhiteSpace(root))
                return;
            try
            {
                foreach (var structure in series ?? new List<SeriesStructure>())
                {
                    if (structure == null)
                        continue;
                    var saved = LifecycleStore.Find(root, structure);
                    if (saved == null)
                        continue;
                    saved.Structure = structure;
                    LifecycleStore.Save(root, saved);
                }
            }
            catch (Exception ex)
            {
                LibraryDiagnostics.Write("Lifecycle metadata not updated: " + ex.Message);
            }
        }

        /// <summary>Closes the progress window after the given time, unless it is already gone.</summary>
        private void CloseProgressLater(ProgressForm pf, int delayMs)
        {
            if (pf == null || pf.IsDisposed)
                return;
            var timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, delayMs) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                timer.Dispose();
                try
                {
                    if (!pf.IsDisposed)
                        pf.Close();
                }
                catch
                {
                }
            };
            timer.Start();
        }
    }
}
