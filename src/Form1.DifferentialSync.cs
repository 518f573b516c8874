/*
 * Runs a differential library sync and, separately, applies series preview artwork once playback
 * stops. SyncLibraryFromFolder scans on a worker thread and works out which titles are affected.
 * It builds series structures only for those titles and resolves their metadata. It then swaps
 * only the matching title cards, checking a shared serial at fixed checkpoints so that a newer
 * sync makes an older one quit. ApplyPreviewArtworkAfterStopAsync follows the same
 * newest-call-wins pattern with its own serial and cancellation source, falling back from the
 * episode backdrop to the series backdrop before switching the player surface to series preview.
 */
using LibVLCSharp.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolriRen.Dtos;
using SolriRen.Models;
using SolriRen.Services;
using SolriRen.Configuration;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Net.Http;

namespace SolriRen
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs a differential sync of the library under folder and replaces only the cards (of
        /// files under folder) of titles that changed, were deleted, were forced by the caller or
        /// still sit in an unfinished or retry lifecycle state. Each call takes a new serial; once
        /// a newer sync starts, this one stops at its next checkpoint without touching the UI again.
        /// </summary>
        private async Task SyncLibraryFromFolder(
            string folder,
            bool showProgress,
            IReadOnlyCollection<string> forcedTvTitles = null,
            IReadOnlyCollection<string> forcedMovieTitles = null)
        {
            // Returns before a serial is taken, so an invalid folder leaves any running sync, the
            // import flag and the retry counts untouched.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return;

            // Each call gets the next serial, and later checkpoints compare it with the field. For
            // example, sync A takes 5 and sync B then takes 6; A's next check sees 6 ≠ 5 and
            // returns without touching the cards.
            var myToken = Interlocked.Increment(ref _libraryLoadSerial);
            // Set unconditionally here, but the finally block clears it only if this call is still
            // the newest sync.
            _libraryImportRunning = true;
            // Retry counts start from zero on every sync, so counts from an earlier run do not
            // carry over.
            _automaticRetryCounts.Clear();

            // Resets both artwork progress counters atomically before any new artwork work is
            // queued.
            Interlocked.Exchange(ref _artworkCompleted, 0);
            Interlocked.Exchange(ref _artworkTotal, 0);

            LaunchProgressForm launchPopup = null;
            ProgressForm pf = null;

            try
            {
                if (showProgress)
                {
                    // A failure of the button animation is swallowed so it cannot stop the sync.
                    try { btnSync?.StartRotating(); } catch { }

                    launchPopup = new LaunchProgressForm();

                    try { launchPopup.PositionNearOwner(this); } catch { }

                    launchPopup.SetTitle("Launching sync process");
                    launchPopup.SetStatus("Preparing differential scan...");
                    launchPopup.Show(this);
                    launchPopup.Refresh();

                    // Yielding on the UI thread lets the message loop paint the popup before the
                    // synchronous setup below runs.
                    await Task.Yield();
                }

                // Cancelling the previous source stops work still tied to an older sync's token;
                // the new token goes to the metadata resolver and is checked in the card loop.
                _thumbLoadCts?.Cancel();
                _thumbLoadCts?.Dispose();
                _thumbLoadCts = new CancellationTokenSource();
                var ct = _thumbLoadCts.Token;

                // The old poster queue is disposed before a new one with at most four concurrent
                // jobs replaces it.
                _posterQueue?.Dispose();
                _posterQueue = new PosterQueue(maxConcurrency: 4);

                // Both cache databases are ensured before the scan, which runs on a worker thread.
                TmdbCache.EnsureDatabase();
                LibraryCache.EnsureDatabase();

                MetadataApiClient metadataApiClient = null;
                try { metadataApiClient = new Services.MetadataApiClient(new Configuration.BackendOptions()); } catch { }

                // ────────────────────────────────────────────────────────
                // PHASE 1: Differential scan
                // ────────────────────────────────────────────────────────
                pf = new ProgressForm();
                // The progress form is always created and fed status text, but it is shown only
                // with showProgress; a hidden one is disposed in the finally block.
                pf.SetPhaseTitle("Phase 1/4 Differential scan");
                pf.SetStatus("Scanning library and detecting changes...");
                pf.SetOverallProgress(0.01, "Starting sync...");

                if (showProgress)
                {
                    pf.Show(this);
                    pf.Refresh();
                    await Task.Yield();
                }

                // The launch popup is closed once the progress window is up, and any close error
                // is ignored.
                try
                {
                    if (launchPopup != null && !launchPopup.IsDisposed)
                        launchPopup.Close();
                }
                catch { }

                try { launchPopup?.Dispose(); } catch { }
                // Clearing the reference stops the finally block from closing the popup a second
                // time.
                launchPopup = null;

                var diffResult = new LibraryScanDiffResult();
                var fullScanResult = new LibraryScanResult();

                // The scan runs on the thread pool and assigns both captured results;
                // ConfigureAwait(true) resumes on the UI thread, so pf and the controls can be
                // used afterwards.
                await Task.Run(() =>
                {
                    (diffResult, fullScanResult) = new LibraryScanner(pf).ScanWithDiff(folder);
                }).ConfigureAwait(true);

                // First checkpoint: a newer sync started during the scan, so this one stops here.
                if (myToken != _libraryLoadSerial) return;

                // ────────────────────────────────────────────────────────
                // Determine affected titles
                // ────────────────────────────────────────────────────────
                var affectedSeriesTitles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                // Titles are compared ignoring culture-invariant case, so "Show" and "SHOW" count
                // as one affected title.
                var affectedMovieTitles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

                // Changed episodes and deleted series contribute TV titles; null entries and blank
                // titles are skipped.
                foreach (var ep in diffResult.ChangedEpisodes)
                    if (ep != null && !string.IsNullOrWhiteSpace(ep.SeriesTitle))
                        affectedSeriesTitles.Add(ep.SeriesTitle);

                foreach (var t in diffResult.DeletedSeriesTitles)
                    if (!string.IsNullOrWhiteSpace(t))
                        affectedSeriesTitles.Add(t);

                foreach (var mv in diffResult.ChangedMovies)
                    if (mv != null && !string.IsNullOrWhiteSpace(mv.Title))
                        affectedMovieTitles.Add(mv.Title);

                foreach (var t in diffResult.DeletedMovieTitles)
                    if (!string.IsNullOrWhiteSpace(t))
                        affectedMovieTitles.Add(t);

                // Forced titles are added even when none of their files changed, which makes their
                // cards rebuild anyway.
                if (forcedTvTitles != null)
                    foreach (var t in forcedTvTitles)
                        if (!string.IsNullOrWhiteSpace(t))
                            affectedSeriesTitles.Add(t);

                if (forcedMovieTitles != null)
                    foreach (var t in forcedMovieTitles)
                        if (!string.IsNullOrWhiteSpace(t))
                            affectedMovieTitles.Add(t);

                // The status keeps describing the library folder; an external import root takes
                // it only when no library folder is open.
                _activeLifecycleRoot = string.IsNullOrWhiteSpace(_activeLifecycleRoot) ? folder : _activeLifecycleRoot;
                // Titles whose lifecycle entry is still New, Identifying or Enriching are rebuilt
                // even when no file changed, so work interrupted by an earlier run gets finished;
                // RetryPending titles too, as their status text asks for a Sync.
                // Paths are compared ignoring case, matching how Windows treats file names.
                var pendingPaths = new LibraryLifecycleStore()
                    .Read(folder)
                    .Where(x => x.State == LibraryProcessingState.New
                        || x.State == LibraryProcessingState.Identifying
                        || x.State == LibraryProcessingState.Enriching
                        || x.State == LibraryProcessingState.RetryPending)
                    .SelectMany(x => LibraryLifecycleStore.Paths(x.Structure))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // A scanned episode is affected if any of its four paths appears among the pending
                // lifecycle paths. For example, an episode whose video path belongs to an
                // Enriching entry adds its series even when the diff found nothing.
                foreach (var ep in fullScanResult.AllEpisodes
                         .Where(x =>
                             pendingPaths.Contains(x.SourcePath)
                             || pendingPaths.Contains(x.VideoPath)
                             || pendingPaths.Contains(x.SubtitlePath)
                             || pendingPaths.Contains(x.ThumbnailPath)))
                    affectedSeriesTitles.Add(ep.SeriesTitle);

                foreach (var mv in fullScanResult.AllMovies
                         .Where(x =>
                             pendingPaths.Contains(x.SourcePath)
                             || pendingPaths.Contains(x.VideoPath)
                             || pendingPaths.Contains(x.SubtitlePath)
                             || pendingPaths.Contains(x.ThumbnailPath)))
                    affectedMovieTitles.Add(mv.Title);

                // With nothing affected the run ends here; the finally block still clears the
                // import flag and disposes a hidden progress form.
                if (affectedSeriesTitles.Count == 0 && affectedMovieTitles.Count == 0)
                {
                    pf.SetPhaseTitle("Phase 4/4 Completed");
                    pf.SetStatus("Sync completed");
                    pf.AddInfo("");
                    pf.AddInfo("──────── Sync summary ────────");
                    pf.AddInfo("No changes detected.");
                    pf.AddInfo("──────────────────────────────");
                    pf.SetOverallProgress(1.0, "No changes detected");
                    return;
                }

                // ────────────────────────────────────────────────────────
                // PHASE 2: Match affected titles
                // ────────────────────────────────────────────────────────
                pf.SetPhaseTitle("Phase 2/4 Matching changed titles");
                pf.SetStatus("Preparing affected titles for re-match...");
                // Overall progress moves through 0.01, 0.30, 0.75, 0.88, 0.90 and 1.0 across the
                // phases.
                pf.SetOverallProgress(0.30, $"Affected TV: {affectedSeriesTitles.Count}, movies: {affectedMovieTitles.Count}");

                // All episodes of an affected series are taken, not only the changed ones, so each
                // rebuilt structure covers the whole series; pending paths also pull in individual
                // items.
                var affectedEpisodes = fullScanResult.AllEpisodes
                    .Where(ep => affectedSeriesTitles.Contains(ep.SeriesTitle)
                        || pendingPaths.Contains(ep.SourcePath)
                        || pendingPaths.Contains(ep.VideoPath)
                        || pendingPaths.Contains(ep.SubtitlePath)
                        || pendingPaths.Contains(ep.ThumbnailPath))
                    .ToList();

                var affectedMovies = fullScanResult.AllMovies
                    .Where(mv => affectedMovieTitles.Contains(mv.Title)
                        || pendingPaths.Contains(mv.SourcePath)
                        || pendingPaths.Contains(mv.VideoPath)
                        || pendingPaths.Contains(mv.SubtitlePath)
                        || pendingPaths.Contains(mv.ThumbnailPath))
                    .ToList();

                var affectedStructures = new List<SeriesStructure>();
                var metadataResults = new List<ResolvedLibrarySeries>();

                MatchResponse matchResponse = null;

                if (affectedEpisodes.Count > 0 || affectedMovies.Count > 0)
                {
                    var matchItemsByGroup = new Dictionary<string, LibrarySeriesMatchItemDto>(StringComparer.Ordinal);

                    await Task.Run(() =>
                    {
                        if (affectedEpisodes.Count > 0)
                        {
                            // Episodes and movies go through BuildSeriesStructures separately,
                            // each with an empty list for the other kind, and both results feed
                            // one list.
                            var tvResult = new LibraryScanResult { AllEpisodes = affectedEpisodes, AllMovies = new List<LibraryMovie>() };
                            var tvStructures = new SeriesMatcherService().BuildSeriesStructures(tvResult);
                            foreach (var s in tvStructures) affectedStructures.Add(s);
                        }

                        if (affectedMovies.Count > 0)
                        {
                            var mvResult = new LibraryScanResult { AllEpisodes = new List<LibraryEpisode>(), AllMovies = affectedMovies };
                            var mvStructures = new SeriesMatcherService().BuildSeriesStructures(mvResult);
                            foreach (var s in mvStructures) affectedStructures.Add(s);
                        }
                    }).ConfigureAwait(true);

                    // Second checkpoint, after the structures are built on the worker thread.
                    if (myToken != _libraryLoadSerial) return;

                    // ────────────────────────────────────────────────────────
                    // PHASE 3: Resolve metadata for changed series
                    // ────────────────────────────────────────────────────────
                    if (_metadataService != null && _movieMetadataService != null && affectedStructures.Count > 0)
                    {
                        // A metadata failure is logged in the progress window and the sync
                        // continues with empty results; the affected titles then keep their cards.
                        try
                        {
                            // This phase needs both metadata services. Without them
                            // metadataResults stays empty, so in phase 4 every affected structure
                            // counts as not ready and keeps its existing card.
                            pf.SetPhaseTitle("Phase 3/4 Resolving changed metadata");
                            pf.SetStatus("Resolving metadata for affected series...");
                            pf.SetOverallProgress(0.75, "Resolving changed metadata...");

                            var resolver = new LibraryResolverService(_metadataService, _movieMetadataService);
                            metadataResults = await resolver.ResolveLibraryAsync(
                                affectedStructures,
                                onResolved: null,
                                rootFolder: folder,
                                cancellationToken: ct);

                            // The reported count includes only series whose metadata was actually
                            // resolved, not every structure sent.
                            pf.SetOverallProgress(0.88, $"Metadata resolved for {metadataResults.Count(x => x.Metadata != null)} series");
                        }
                        catch (Exception ex)
                        {
                            // A resolve failure is written to the progress window; metadataResults
                            // keeps whatever value it held before the failed call.
                            try { pf?.AddError($"Affected metadata resolve failed: {ex.Message}"); } catch { }
                        }
                    }
                }

                // Third checkpoint, placed before any card is removed, so a superseded sync leaves
                // the UI as it was.
                if (myToken != _libraryLoadSerial) return;

                // ────────────────────────────────────────────────────────
                // PHASE 4: Replace only affected title cards in the UI
                // ────────────────────────────────────────────────────────
                pf.SetPhaseTitle("Phase 4/4 Updating UI");
                pf.SetStatus("Applying sync changes to library...");
                pf.SetOverallProgress(0.90, "Updating title cards...");

                // Card replacement needs _libVLC; without it the cards stay untouched, but
                // finalizing and the status refresh below still run.
                if (_libVLC != null)
                {
                    try
                    {
                        // Results are keyed by the structure group key, ignoring case; when two
                        // results share a key, the first one wins.
                        var seriesByGroupKey = metadataResults
                            .Where(x => x.Metadata != null && !string.IsNullOrWhiteSpace(x.SeriesId))
                            .GroupBy(x => MovieLibraryStructureBuilder.Key(x.Structure), StringComparer.InvariantCultureIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First().Metadata, StringComparer.InvariantCultureIgnoreCase);

                        // Layout and redraw are suspended so many removals and additions repaint
                        // once; the finally block always restores both.
                        cardContainer.SuspendLayout();

                        if (cardContainer.IsHandleCreated) SetRedraw(cardContainer, false);

                        try
                        {
                            // TV and movie titles share one set, so a series and a movie with the
                            // same title both match the card filter below.
                            var affectedTitles = new HashSet<string>(affectedSeriesTitles, StringComparer.InvariantCultureIgnoreCase);
                            affectedTitles.UnionWith(affectedMovieTitles);
                            // A title whose metadata could not be resolved (a network error or
                            // timeout) keeps its card; its lifecycle entry lets a later sync retry it.
                            affectedTitles.ExceptWith(affectedStructures
                                .Where(s => !seriesByGroupKey.TryGetValue(MovieLibraryStructureBuilder.Key(s), out var m) || !LibraryLifecycleStore.IsReady(m, m.PosterPath))
                                .Select(s => s.SeriesTitle ?? ""));

                            // Only cards whose files lie under the synced folder give way, so an
                            // external import leaves the library's card of the same title. ToList
                            // takes a snapshot before removal, because removing from Controls while
                            // enumerating it directly would change the collection during the loop.
                            foreach (var existing in cardContainer.Controls.OfType<TitleCard>()
                                .Where(c => affectedTitles.Contains(c.SeriesTitle ?? "")
                                    && LibraryLifecycleStore.Paths(c.Structure).Any(path => TryGetFolderRelativeToRoot(folder, path, out _)))
                                .ToList())
                            {
                                // Each removed card is forgotten as published, unindexed, removed
                                // from the container and then disposed; a disposal error is
                                // ignored.
                                ForgetPublishedTitle(existing.Structure);
                                UnindexTitleCard(existing);
                                cardContainer.Controls.Remove(existing);
                                try { existing.Dispose(); } catch { }
                            }

                            // The loop stops early on cancellation or when a newer sync starts;
                            // cards already published stay.
                            foreach (var struc in affectedStructures)
                            {
                                if (ct.IsCancellationRequested || myToken != _libraryLoadSerial)
                                    break;

                                // The same key function that built the dictionary is used here; a
                                // missing key leaves meta null, which IsReady receives as is.
                                string key = MovieLibraryStructureBuilder.Key(struc);
                                ResolvedSeries meta;
                                seriesByGroupKey.TryGetValue(key, out meta);
                                // A title is published only when its metadata and poster are
                                // ready. Otherwise it keeps the card it had, if any, and its
                                // lifecycle entry decides whether a later sync retries it.
                                if (LibraryLifecycleStore.IsReady(meta, meta?.PosterPath))
                                    PublishReadyTitle(struc, meta, meta?.PosterPath);
                            }

                            // Ordering and styling are redone after all additions; an active
                            // search is re-applied so new cards follow the current filter.
                            ReorderAndRestyleTitleCards();
                            if (!string.IsNullOrWhiteSpace(_titleSearchQuery))
                                ApplyLibrarySearch(_titleSearchQuery, selectFirst: false);
                            AutoSelectTopTitleCardIfIdle();
                        }
                        finally
                        {
                            // Redraw is re-enabled only if the handle exists, mirroring how it was
                            // turned off, then layout resumes and the container repaints with its
                            // children.
                            if (cardContainer.IsHandleCreated) SetRedraw(cardContainer, true);
                            cardContainer.ResumeLayout(true);
                            cardContainer.Invalidate(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A UI update failure is logged, and the sync still goes on to finalize
                        // and write the summary.
                        try { pf?.AddError($"Sync UI update failed: {ex.Message}"); } catch { }
                    }
                }

                // Finalizing gets the structures built in phase 2, which stays empty when no
                // affected files were found in the scan.
                FinalizeUnidentified(folder, matchResponse, affectedStructures);
                RefreshLifecycleStatus();

                // ────────────────────────────────────────────────────────
                // DONE
                // ────────────────────────────────────────────────────────
                pf.SetPhaseTitle("Phase 4/4 Completed");
                pf.SetStatus("Sync completed");
                pf.AddInfo("");
                pf.AddInfo("──────── Sync summary ────────");
                pf.AddInfo($"Affected TV series: {affectedSeriesTitles.Count}");
                pf.AddInfo($"Affected movies: {affectedMovieTitles.Count}");
                // New and modified counts come straight from the diff result; the deleted count is
                // the number of deleted paths.
                pf.AddInfo($"New files: {diffResult.NewFilesCount}");
                pf.AddInfo($"Modified files: {diffResult.ModifiedFilesCount}");
                pf.AddInfo($"Deleted files: {diffResult.DeletedPaths.Count}");
                pf.AddInfo("──────────────────────────────");
                pf.SetOverallProgress(1.0, "Sync completed");
            }
            catch (Exception ex)
            {
                // Any unhandled failure is logged to the progress form. A visible sync shows the
                // full exception in a message box; a background sync writes it to startup
                // diagnostics.
                try { pf?.AddError(ex.Message); } catch { }

                if (showProgress)
                    MessageBox.Show(ex.ToString(), "SyncLibraryFromFolder ERROR");
                else
                    StartupDiagnostics.Write("Background external-library sync failed.", ex);
            }
            finally
            {
                // Only the newest sync clears the flag, so an older run that finishes late cannot
                // mark a newer running import as done.
                if (myToken == _libraryLoadSerial)
                    _libraryImportRunning = false;

                try
                {
                    if (launchPopup != null && !launchPopup.IsDisposed)
                        launchPopup.Close();
                }
                catch { }

                try { launchPopup?.Dispose(); } catch { }

                // A visible progress form is left open so its summary can be read; only the hidden
                // form is disposed here.
                if (showProgress)
                {
                    try { btnSync?.StopRotating(); } catch { }
                }
                else
                {
                    try { pf?.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Resolves a local image for the series preview and applies it only if no later call has
        /// started. It tries backdropPath first, then the series backdrop by seriesId and
        /// mediaType, all within a 30-second timeout.
        /// </summary>
        private async Task ApplyPreviewArtworkAfterStopAsync(
            string backdropPath,
            string seriesId,
            string mediaType)
        {
            CancellationTokenSource ownedCts = null;
            // Each call takes a new serial; only the call holding the latest serial may change the
            // preview state.
            int applySerial = Interlocked.Increment(ref _previewArtworkSerial);

            try
            {
                // Cancelling the previous call's source makes its pending resolve stop; that call
                // disposes its own source in its finally block.
                try { _previewArtworkCts?.Cancel(); } catch { }

                // The 30-second timeout covers both resolve steps together, not each step
                // separately.
                ownedCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                _previewArtworkCts = ownedCts;

                string localPath = null;

                if (!string.IsNullOrWhiteSpace(backdropPath))
                {
                    localPath = await ResolvePreviewImageLocalPathSafe(
                        backdropPath,
                        ownedCts.Token);
                }

                // The series backdrop is tried when the first step gave no path or a path to a
                // file that does not exist.
                if ((string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
                    && !string.IsNullOrWhiteSpace(seriesId))
                {
                    localPath = await ResolveSeriesBackdropLocalPathSafe(
                        seriesId,
                        mediaType,
                        ownedCts.Token);
                }

                // A newer call started while resolving, so this result is dropped and the newer
                // call decides the surface.
                if (applySerial != _previewArtworkSerial)
                    return;

                // Episode preview context and any pending episode preview are cleared so the
                // surface shows the series image rather than an episode.
                _selectedPreviewEpisodeContext = null;
                _selectedPreviewSeriesId = seriesId;
                _selectedPreviewImageLocalPath = localPath;
                _pendingEpisodePreviewContext = null;
                _pendingEpisodePreviewPath = null;
                _playerSurfaceMode = PlayerSurfaceMode.SeriesPreview;
                ApplyPlayerSurfaceState();
            }
            catch
            {
                // On failure the newest call still switches to series preview, with no image path;
                // an error while applying the state is ignored.
                if (applySerial != _previewArtworkSerial)
                    return;

                _selectedPreviewEpisodeContext = null;
                _selectedPreviewSeriesId = seriesId;
                _selectedPreviewImageLocalPath = null;
                _pendingEpisodePreviewContext = null;
                _pendingEpisodePreviewPath = null;
                _playerSurfaceMode = PlayerSurfaceMode.SeriesPreview;
                try { ApplyPlayerSurfaceState(); } catch { }
            }
            finally
            {
                // Only the source this call created is disposed; the field may already hold a
                // newer call's source.
                if (ownedCts != null)
                    ownedCts.Dispose();
            }
        }
    }
}
