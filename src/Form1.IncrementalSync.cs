/*
 * Runs an incremental library sync for one folder in four reported phases: a differential file
 * scan, matching of only the series and movies touched by changes, merging the rebuilt structures
 * over the previous runtime list, then saving and refreshing images, metadata and categories.
 * Scanning and matching run in thread-pool tasks, while the dialogs for ambiguous or
 * review-required titles are marshalled onto the form with Invoke, which blocks the worker until
 * the user answers. Data passes between phases through locals that the lambdas share: diffResult
 * and fullScanResult from phase 1, the affected title sets, matchResponse and affectedStructures
 * from phase 2. A cancellation source wired to the progress form's cancel event is checked at
 * fixed points, and a sync-run token brackets the whole run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolriRen.Dtos;
using SolriRen.Models;

namespace SolriRen
{
    public partial class Form1
    {
        /// <summary>
        /// The progress form must not be null: it is dereferenced directly when subscribing and in
        /// phases 3 and 4, although the background lambdas use pf?. Each await resumes on the
        /// caller's context, so the code after each Task.Run works with the form again.
        /// </summary>
        private async Task RunIncrementalSyncAsync(
            string folder,
            ProgressForm pf)
        {
            // The returned run token is handed back to HydrationStabilizationService.EndSyncRun in
            // the finally block, so every exit path ends the run, including a cancellation or a
            // failed phase.
            int syncRun = BeginLibrarySyncRun(
                $"RunLibraryDifferentialSyncAsync:{Path.GetFileName(folder)}");

            SuppressUiAfterHydration();
            // Writes the current library snapshot for this folder before anything is scanned or
            // changed, so the state before the sync can be inspected later.
            ExportCurrentLibrarySnapshotForMissingDebug("Before Pro/Pro-B affected sync", folder);

            using CancellationTokenSource cts = new CancellationTokenSource();
            // This one token is shared by the remote match call, the explicit checks and the cache
            // save.
            CancellationToken ct = cts.Token;

            // Cancel handler raised by the progress form. Errors are swallowed so that a failing
            // Cancel or status update cannot escape into the form's event dispatch.
            void cancelSync()
            {
                try
                {
                    cts.Cancel();
                    pf.SetStatus("Cancelling sync...");
                }
                catch
                {
                }
            }

            // Unsubscribed in the finally block. That happens before the using-scoped source is
            // disposed, so a late cancel click does not reach a disposed source.
            pf.CancelRequested += cancelSync;

            try
            {
                // Both results are assigned inside the phase 1 task. They are only read after its
                // await completes, and an exception in that task skips everything that reads them.
                LibraryScanDiffResult diffResult = null!;
                LibraryScanResult fullScanResult = null!;

                await Task.Run(() =>
                {
                    pf?.SetPhaseTitle("Phase 1/4 Differential scan");
                    pf?.SetStatus("Detecting new, modified and removed files...");
                    pf?.SetOverallProgress(SyncStartProgress, "Scanning file system...");

                    // The scan receives default instead of ct, so cancelling during the
                    // file-system walk only takes effect at the ThrowIfCancellationRequested check
                    // after the scan returns. Each non-blank log entry is forwarded to the
                    // progress form, and errors from that forwarding are ignored.
                    diffResult = LibraryScanner.ScanFolderDetailed(
                        folder,
                        entry =>
                        {
                            try
                            {
                                if (!string.IsNullOrWhiteSpace(entry))
                                    pf?.AddInfo(entry);
                            }
                            catch
                            {
                            }
                        },
                        default
                    );

                    ct.ThrowIfCancellationRequested();

                    // Builds the full organised scan from every episode and movie the diff
                    // reports, not only the changed ones. Later steps read its Series list and
                    // pass it to the rejection filter.
                    fullScanResult =
                        LibraryScanOrganizer.BuildFromMedia(
                            folder,
                            diffResult.AllEpisodes,
                            diffResult.AllMovies
                        );

                    // Opens a lifecycle scan record for the folder. It is closed with
                    // MarkCompletedAll only at the end of a successful run, so a failed or
                    // cancelled run leaves the record begun.
                    new LibraryLifecycleStore().BeginScan(folder, fullScanResult);

                    pf?.SetOverallProgress(
                        0.25,
                        $"Diff scan completed. New: {diffResult.NewFilesCount}, Modified: {diffResult.ModifiedFilesCount}, Deleted: {diffResult.DeletedPaths.Count}"
                    );
                });

                // Paths still pending for this folder. An episode or movie is counted as changed
                // when its FilePath is in this set.
                HashSet<string> pendingPaths = LibraryCurrentSnapshotBuilder.GetPendingPaths(folder);

                // A series is affected when one of its episode files is pending, or when it is
                // newly added or removed. The blank-title filter sits before the two Concat calls,
                // so it only covers titles that come from pending paths. The set ignores case, so
                // "Show A" and "show a" count as one series.
                HashSet<string> affectedSeriesTitles = diffResult.AllEpisodes
                    .Where(x => pendingPaths.Contains(x.FilePath))
                    .Select(x => x.SeriesTitle ?? "")
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Concat(diffResult.NewSeries.Select(x => x.SeriesTitle ?? ""))
                    .Concat(diffResult.RemovedSeries.Select(x => x.SeriesTitle ?? ""))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                HashSet<string> affectedMovieTitles = diffResult.AllMovies
                    .Where(x => pendingPaths.Contains(x.FilePath))
                    .Select(x => x.Title ?? "")
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Concat(diffResult.NewMovies.Select(x => x.Title ?? ""))
                    .Concat(diffResult.RemovedMovies.Select(x => x.Title ?? ""))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Diagnostic logging for one hard-coded series title. It only writes folder and
                // file details to the debug log and changes no state.
                bool found = diffResult.AllEpisodes.Any(x =>
                    string.Equals(x.SeriesTitle, "Something Is Killing the Children", StringComparison.OrdinalIgnoreCase)
                );

                if (found)
                {
                    List<LibraryEpisode> ep = diffResult.AllEpisodes.Where(x =>
                        string.Equals(x.SeriesTitle, "Something Is Killing the Children", StringComparison.OrdinalIgnoreCase)
                    ).ToList();

                    foreach (LibraryEpisode item in ep)
                    {
                        DebugLog($"title:{item.SeriesTitle} Series Folder:{item.SeriesFolder}   Season Folder:{item.SeasonFolder}   File Name:{item.FileName}");
                    }
                }

                // Takes every episode of an affected series, not only the changed files, so that
                // each affected series is matched again as a whole. Null entries are skipped, and
                // a null title is compared as an empty string.
                List<LibraryEpisode> affectedEpisodes = diffResult.AllEpisodes
                    .Where(x => x != null &&
                        affectedSeriesTitles.Contains(x.SeriesTitle ?? ""))
                    .ToList();

                List<LibraryMovie> affectedMovies = diffResult.AllMovies
                    .Where(x => x != null &&
                        affectedMovieTitles.Contains(x.Title ?? ""))
                    .ToList();

                // Both stay at their initial values when no metadata API client is set:
                // matchResponse stays null and affectedStructures stays an empty list unless the
                // local scan fills it.
                LibrarySeriesMatchResponseDto? matchResponse = null;
                List<SeriesStructure> affectedStructures = new List<SeriesStructure>();

                await Task.Run(() =>
                {
                    // Maps each request group title to its backend match item. The ambiguity
                    // callback further down uses it to offer backend candidates, and it stays null
                    // when the remote match is skipped.
                    IReadOnlyDictionary<string, LibrarySeriesMatchItemDto>? matchItemsByGroup = null;

                    try
                    {
                        pf?.SetPhaseTitle("Phase 2/4 Matching changed series");
                        pf?.SetBusyStage("Matching series...", null, null);

                        if (metadataApiClient != null)
                        {
                            LibraryMatchRequest affectedRequest =
                                LibraryRequestBuilder.Build(
                                    affectedEpisodes,
                                    affectedMovies);

                            // Removes entries the user has already rejected for this folder from
                            // the request before it is sent or exported.
                            RemoveRejectedLibraryRequests(
                                folder,
                                fullScanResult,
                                affectedRequest);

                            LibraryRequestDebug.Export(affectedRequest);

                            // The call waits synchronously, which is acceptable here because it
                            // runs on a pool thread. A cancellation through ct surfaces as an
                            // exception that the outer catch logs and rethrows, so the sync stops.
                            matchResponse =
                                metadataApiClient
                                    .MatchLibraryAsync(
                                        affectedRequest,
                                        ct)
                                    .GetAwaiter()
                                    .GetResult();

                            matchItemsByGroup =
                                AssociateMatchResponse(
                                    affectedRequest,
                                    matchResponse);

                            if (matchResponse != null)
                            {
                                // The list is built before any dialog opens, so the dialogs edit
                                // the items in place without changing the sequence being looped
                                // over.
                                var movieMatchesToReview =
                                    matchResponse.Series
                                        .Where(MovieMatchSelectionPolicy.RequiresSelection)
                                        .ToList();

                                foreach (var movieMatch in movieMatchesToReview)
                                {
                                    // Invoke runs on the UI thread and waits for the dialog to
                                    // close, so the movies are reviewed one at a time, in response
                                    // order.
                                    Invoke(new Action(() =>
                                    {
                                        // The movie dialog gets no local options and only the
                                        // backend candidates.
                                        using var dialog = new TitleSelectionForm(
                                            movieMatch.RequestedSeriesTitle,
                                            new List<(string, string, int)>(),
                                            movieMatch.Candidates,
                                            "movie");

                                        var result = dialog.ShowDialog(this);

                                        // None of the above is checked before the dialog result,
                                        // so a rejection applies whatever button closed the
                                        // dialog. It clears the match and records the rejection
                                        // with the requested title, year and folder name.
                                        if (dialog.NoneOfTheAboveSelected)
                                        {
                                            movieMatch.Matched = false;
                                            movieMatch.TmdbId = null;
                                            movieMatch.MatchSource = "UserRejected";

                                            RejectSuggestedLibraryMatch(
                                                folder,
                                                movieMatch.RequestedSeriesTitle,
                                                "movie",
                                                movieMatch.RequestedYear,
                                                movieMatch.RequestedFolderName);

                                            return;
                                        }

                                        // Cancelling the dialog keeps the match as the backend
                                        // returned it.
                                        if (result != DialogResult.OK)
                                            return;

                                        // The selected ID must parse as a positive integer. An
                                        // empty string, "0" or non-numeric text leaves the item
                                        // unchanged.
                                        if (!int.TryParse(
                                                dialog.SelectedSeriesID,
                                                out int selectedMovieId) ||
                                            selectedMovieId <= 0)
                                        {
                                            return;
                                        }

                                        movieMatch.Matched = true;
                                        movieMatch.TmdbId = selectedMovieId;
                                        movieMatch.MatchedTitle =
                                            dialog.SelectedSeriesTitle;
                                        movieMatch.MatchSource =
                                            "UserSelectedTmdbMovie";

                                        pf?.AddOk(
                                            $"Movie selected during sync: " +
                                            $"{movieMatch.RequestedSeriesTitle}" +
                                            $" → {dialog.SelectedSeriesTitle}");
                                    }));
                                }
                            }

                            if (matchResponse != null)
                            {
                                // Recounted because the review dialogs may have flipped Matched on
                                // some items after the backend computed its own count.
                                matchResponse.MatchedCount =
                                    matchResponse.Series.Count(item => item.Matched);

                                LibraryRequestDebug.ExportMatchedTmdbIds(
                                    matchResponse);

                                pf?.AddInfo(
                                    $"Affected pre-match completed: " +
                                    $"{matchResponse.MatchedCount}/" +
                                    $"{matchResponse.SeriesCount}");

                                pf?.SetBusyStage(
                                    "Matching titles complete",
                                    matchResponse.MatchedCount,
                                    matchResponse.SeriesCount);
                            }
                        }

                        pf?.SetPhaseTitle("Phase 2/4 Matching changed series");
                        pf?.SetStatus("Matching affected episodes in local database...");
                        pf?.SetOverallProgress(0.5, "Running local DB matching...");

                        int lastTotal = 0;

                        // Local database matching always runs, with or without a remote response.
                        // Its callbacks run on the worker thread and wrap their progress-form
                        // calls in try/catch so a UI error cannot abort the scan.
                        affectedStructures =
                            EpisodeScanner.ScanEpisodes(
                                input: affectedEpisodes,
                                dbPath: TmdbPaths.GetTmdbDbPath(),
                                progress: total =>
                                {
                                    try
                                    {
                                        // Clamped to at least 1 so that the start message never
                                        // shows a total of zero.
                                        lastTotal = Math.Max(1, total);
                                        pf?.SetOverallProgress(0.5, $"Affected DB matching started: 0/{lastTotal}");
                                    }
                                    catch
                                    {
                                    }
                                },
                                onSeriesProcessed: (current, total) =>
                                {
                                    try
                                    {
                                        // Maps series progress into the 0.50 to 0.70 band of the
                                        // overall bar. For example, current 3 of total 12 gives a
                                        // ratio of 0.25 and an overall value of 0.55. A current of
                                        // 15 against 12 is clamped to 12, which gives 0.70, and a
                                        // total of 0 is treated as 1.
                                        int safeTotal = Math.Max(1, total);
                                        int safeCurrent = Math.Max(0, Math.Min(current, safeTotal));

                                        double ratio = (double)safeCurrent / safeTotal;
                                        double globalBase = 0.50;
                                        double globalRange = 0.70 - 0.50;

                                        double globalRatio = globalBase + (globalRange * ratio);

                                        pf?.SetOverallProgress(
                                            globalRatio,
                                            $"Affected DB matching... {safeCurrent}/{safeTotal}"
                                        );
                                    }
                                    catch
                                    {
                                    }
                                },
                                onSeriesMatched: structure =>
                                {
                                    try
                                    {
                                        if (structure != null)
                                            pf?.AddOk($"Affected series matched: {structure.SeriesTitle}");
                                    }
                                    catch
                                    {
                                    }
                                },
                                null,
                                (rawTitle, groupTitle, options) =>
                                {
                                    // Groups the user rejected before are answered with "no
                                    // selection" at once, with no dialog.
                                    if (IsRejectedLibraryGroup(folder, groupTitle))
                                        return (false, "", "", 0);

                                    (bool, string, string, int) result = (false, "", "", 0);

                                    // Invoke is synchronous, so result has been written, or left
                                    // at its "no selection" default, by the time it is returned
                                    // below.
                                    Invoke(new Action(() =>
                                    {
                                        // A small progress window that is shown while the
                                        // selection dialog is being built. closeLaunchForm closes
                                        // and disposes it and ignores any error from either step.
                                        LaunchProgressForm? launchForm = null;

                                        void closeLaunchForm()
                                        {
                                            try
                                            {
                                                if (launchForm != null && !launchForm.IsDisposed)
                                                    launchForm.Close();
                                            }
                                            catch
                                            {
                                            }

                                            try
                                            {
                                                launchForm?.Dispose();
                                            }
                                            catch
                                            {
                                            }
                                        }

                                        try
                                        {
                                            pf?.SetPhaseTitle("Phase 2/4 Matching changed series");
                                            pf?.SetStatus("Resolving ambiguous title selection...");
                                            // Sets the bar to a fixed 0.6 whatever the series
                                            // progress is at that point.
                                            pf?.SetOverallProgress(0.6, $"Preparing selection for: {rawTitle}");
                                            pf?.AddWarning($"Multiple title matches found during sync: {rawTitle}");

                                            launchForm = new LaunchProgressForm();
                                            launchForm.SetTitle("Resolving title selection");
                                            launchForm.SetStatus("Preparing selection dialog...");
                                            launchForm.PositionNearOwner(this);
                                            launchForm.Show(this);
                                            launchForm.Refresh();
                                        }
                                        catch
                                        {
                                        }

                                        try
                                        {
                                            LibrarySeriesMatchItemDto? matchItem = null;
                                            // When no remote match ran, matchItemsByGroup is null,
                                            // matchItem stays null and the dialog gets no backend
                                            // candidates.
                                            matchItemsByGroup?.TryGetValue(groupTitle, out matchItem);

                                            using var dialog = new TitleSelectionForm(
                                                rawTitle,
                                                options.Select(o => (o.Item1, o.Item2, o.Item3)).ToList(),
                                                matchItem?.Candidates);

                                            // The placeholder is closed before the modal dialog
                                            // opens. Setting it to null makes the second call in
                                            // the finally block do nothing.
                                            closeLaunchForm();
                                            launchForm = null;

                                            var dialogResult = dialog.ShowDialog(this);

                                            // Rejection clears the backend item when there is one
                                            // and records a "tv" rejection for the group title.
                                            // The callback then returns "no selection".
                                            if (dialog.NoneOfTheAboveSelected)
                                            {
                                                if (matchItem != null)
                                                {
                                                    matchItem.Matched = false;
                                                    matchItem.TmdbId = null;
                                                    matchItem.MatchSource = "UserRejected";
                                                }

                                                RejectSuggestedLibraryMatch(
                                                    folder,
                                                    groupTitle,
                                                    "tv",
                                                    null,
                                                    null);

                                                return;
                                            }

                                            // Only OK turns the dialog's selected ID, title and
                                            // start year into a positive result for the scanner.
                                            if (dialogResult == DialogResult.OK)
                                            {
                                                result = (
                                                    true,
                                                    dialog.SelectedSeriesID,
                                                    dialog.SelectedSeriesTitle,
                                                    dialog.SelectedStartYear);
                                            }
                                        }
                                        finally
                                        {
                                            closeLaunchForm();
                                        }
                                    }));

                                    return result;
                                }
                            );

                        if (matchResponse != null)
                        {
                            try
                            {
                                // Keeps only TV items that are matched and have a TMDB ID, keyed
                                // by the trimmed, lower-cased requested title. When two items
                                // share a key, for example "  Show A " and "show a", the first
                                // one's ID is kept.
                                Dictionary<string, int> acceptedMatches = matchResponse.Series
                                    .Where(x =>
                                        !string.Equals(
                                            x.RequestedMediaType,
                                            "movie",
                                            StringComparison.OrdinalIgnoreCase) &&
                                        x.Matched &&
                                        x.TmdbId != null
                                    )
                                    .GroupBy(
                                        x => (x.RequestedSeriesTitle ?? "").Trim().ToLowerInvariant(),
                                        StringComparer.InvariantCultureIgnoreCase)
                                    .ToDictionary(
                                        g => g.Key,
                                        g => g.First().TmdbId!.Value,
                                        StringComparer.InvariantCultureIgnoreCase);

                                foreach (SeriesStructure structure in affectedStructures)
                                {
                                    // Called for each structure the local scan produced, with the
                                    // accepted backend matches as input.
                                    LibraryMatchApplicationPolicy.TryApplyAutomaticMatch(
                                        structure,
                                        acceptedMatches
                                    );
                                }
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    pf?.AddError($"Affected match apply failed: {ex.Message}");
                                }
                                catch
                                {
                                }
                            }
                        }

                        // Adds TV fallback structures for the affected series in the full scan,
                        // built from the backend response and the structures already present.
                        // matchResponse may be null at this point.
                        List<SeriesStructure> backendFallbackSeries =
                            MovieLibraryStructureBuilder.BuildBackendTvFallbacks(
                                fullScanResult.Series
                                    .Where(x => affectedSeriesTitles.Contains(x.SeriesTitle ?? string.Empty))
                                    .ToList(),
                                matchResponse,
                                affectedStructures
                            );

                        affectedStructures.AddRange(backendFallbackSeries);

                        // Movie structures come only from this builder, since the local episode
                        // scan handles episodes alone.
                        List<SeriesStructure> backendFallbackMovies =
                            MovieLibraryStructureBuilder.Build(affectedMovies, matchResponse);

                        affectedStructures.AddRange(backendFallbackMovies);

                        try
                        {
                            // Rejected structures are removed before the identity cache is
                            // updated. A failure in either step is reported as a warning and does
                            // not stop the sync.
                            RemoveRejectedLibraryStructures(folder, affectedStructures);
                            LibraryCache.UpdateResolvedIdentity(affectedStructures);
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                pf?.AddWarning($"Affected identity cache update failed: {ex.Message}");
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            pf?.AddError($"Affected series matching failed: {ex.Message}");
                        }
                        catch
                        {
                        }

                        // The sync stops here, so no empty or partial result is merged over the
                        // affected series and they keep their structures until a later sync.
                        throw;
                    }
                });

                // Back on the caller's context. Each structure from phase 2 is passed to the
                // export helper before the merge.
                foreach (SeriesStructure structure in affectedStructures)
                    ExportAffectedScanOutputIfUseful(structure);

                pf.SetPhaseTitle("Phase 3/4 Processed in the client");
                pf.SetStatus("Preparing update...");
                pf.SetOverallProgress(0.75, "Preparing metadata...");

                WriteDiffChangesToLog(pf, diffResult);

                // Combines the previous runtime series, or an empty list when none exist, with the
                // rebuilt structures, using the affected title set to mark which series the update
                // covers.
                List<SeriesStructure> preservedSeries =
                    new LibraryDifferentialSyncService().BuildMergedRuntimeSeries(
                        previousSeries: _runtimeSeries ?? new List<SeriesStructure>(),
                        updatedSeries: affectedStructures,
                        affectedSeriesTitles: affectedSeriesTitles
                    );

                // This is the last explicit cancellation check. Once the save below has succeeded,
                // the remaining steps run to the end.
                cts.Token.ThrowIfCancellationRequested();

                pf.SetPhaseTitle("Phase 4/4 Updating library...");
                pf.SetStatus("Writing changes...");
                pf.SetOverallProgress(0.9, "Updating library...");

                // Receives the same token, so a cancellation during the save also stops the run.
                await LibraryCache.SaveAsync(cts.Token);

                pf.SetPhaseTitle("Phase 4/4 Updating library...");

                // The categories this returns are later used to decide the sidebar refresh source
                // and are passed into it.
                var changedCategories = CategoryHighlightService.Instance.ApplyIncrementalUpdate(
                    preservedSeries,
                    affectedSeriesTitles
                );

                // Posters, logos, backdrops and taglines are fetched one step after another, each
                // awaited before the next starts.
                await CachePoster.ExtractAllLogosAndPostersAsync(preservedSeries, CachePoster.ImageFolder);

                await CachePoster.DownloadMissingSeasonPostersFromCacheAsync();
                await CachePoster.DownloadMissingMoviesAsync();

                await DownloadMovieBackdropsAsync(preservedSeries);
                await DownloadMovieTaglinesAsync(preservedSeries);

                ApplyEnrichedMetadataByTitle(preservedSeries);

                // dataCache and _runtimeSeries are swapped together under the lock, so readers never see
                // them out of step.
                lock (dataCache)
                {
                    dataCache = preservedSeries;
                    _runtimeSeries = preservedSeries;
                }

                // Runs after the swap, so the runtime update works from the merged list that was
                // just installed.
                ApplyMergedStructuresToRuntime(preservedSeries, affectedSeriesTitles);

                // Only removed series and movies are passed on. Here the blank titles are filtered
                // out before the set is built.
                ApplyPlaylistCategoryChanges(
                    diffResult.RemovedSeries
                        .Select(x => x.SeriesTitle ?? "")
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .ToHashSet(StringComparer.OrdinalIgnoreCase),
                    diffResult.RemovedMovies
                        .Select(x => x.Title ?? "")
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .ToHashSet(StringComparer.OrdinalIgnoreCase)
                );

                // Uses the source label of a pending durable refresh when one is found in the
                // category result. Otherwise the generic incremental label is used.
                bool durableRefresh =
                    TryConsumeDurableRefreshFromApplyResult(changedCategories, out string durableSource);

                TryConsumeDurableRefreshSilently();

                // skipSave is set because the library cache was already saved earlier in this
                // phase.
                await FinalizeCategorySidebarRefreshAsync(
                    pf,
                    durableRefresh ? durableSource : "incremental changed categories",
                    changedCategories,
                    skipSave: true
                );

                // Closes the lifecycle record opened by BeginScan in phase 1. An exception before
                // this point leaves it open.
                new LibraryLifecycleStore().MarkCompletedAll(folder);
                UpdateCachedLifecycleMetadata(preservedSeries);

                pf.SetPhaseTitle("Phase 4/4 Updating library...");
                pf.SetComplete("Library updated.");

                // The progress form closes after a delay of 5500 ms, so the completion message
                // stays visible for a while.
                CloseProgressLater(pf, 5500);
            }
            finally
            {
                pf.CancelRequested -= cancelSync;
                // Runs on every exit path and closes the sync run opened at the start.
                HydrationStabilizationService.EndSyncRun(syncRun);
            }
        }
    }
}
