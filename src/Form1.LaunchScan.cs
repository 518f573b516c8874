/*
 * Imports a library folder in full. The UI thread opens a progress dialog and pumps messages while
 * a worker task scans the folder, publishes titles the lifecycle store already holds as ready,
 * asks the metadata API to match the files and runs local database matching. The movie-choice and
 * ambiguous-title dialogs the worker needs are shown through Invoke on the UI thread, which only
 * works because the waiting loop keeps processing messages. The worker fills
 * matchedSeriesStructures with matched series, TV fallbacks and movie structures, and a final
 * posted step loads them into the form. _libraryLoadSerial guards the early publish against newer
 * loads, and _libraryLoadInProgress is cleared when the method ends.
 */
using System.Diagnostics;
using SolriRen.Dtos;
using SolriRen.Services;
using SolriRen.Scanning;

namespace SolriRen
{
    public partial class Form1 : Form
    {
        private void StartCoreLibraryScan(string folder)
        {
            // Claims the next load number; the early ready-title publish is skipped once a newer
            // load has moved _libraryLoadSerial on.
            var serial = _libraryLoadSerial + 1;
            _libraryLoadSerial = serial;

            // The dialog is disposed when this method returns; its token cancels the scan, the API
            // call and the wait loop.
            using var pf = new ProgressForm();
            pf.SetTitle("Library import");
            pf.Show(this);
            var ct = pf.Token;

            // only used for backend matching
            MetadataApiClient? metadataApiClient = null;

            try
            {
                // Created inside try so the finally disposes it on every exit.
                metadataApiClient = new MetadataApiClient();

                // Counters filled by the worker: seriesFound and episodesFound grow in the
                // matched-series callback and again for the TV fallbacks, moviesFound for the
                // movie structures.
                var filesFound = 0;
                var seriesFound = 0;
                var moviesFound = 0;
                var episodesFound = 0;
                List<SeriesStructure> matchedSeriesStructures = new List<SeriesStructure>();

                // Both are set by the worker's API step and read by the ambiguous-title resolver;
                // they stay null when the API step is skipped or fails before setting them.
                Dtos.LibrarySeriesMatchResponseDto? matchResponse = null;
                IReadOnlyDictionary<string, Dtos.LibrarySeriesMatchItemDto>? matchItemsByGroup = null;
                // May be null; it is passed to ScanEpisodes as it is.
                var tmdbDbPath = TmdbPaths.GetTmdbDbPath()?.Trim();

                var scanTask = Task.Run(() =>
                {
                    // The last database total, at least 1, that scales the matching progress.
                    int lastTotal = 0;
                    LibraryScanResult scanResult = new LibraryScanResult();

                    try
                    {
                        pf.SetPhaseTitle("Phase 1/4 Scanning target folder");
                        pf.SetStatus("Scanning folders and collecting video files...");
                        pf.SetOverallProgress(0.03, "Scanning target folder...");
                        pf.AddInfo("Target folder: " + folder);

                        var scanStopwatch = Stopwatch.StartNew();
                        // Starts at -1, so Interlocked.Increment returns 0 for the first scanned
                        // entry, 1 for the second, and so on.
                        var scanEntries = -1;

                        StartupDiagnostics.Write("Library import: filesystem scan started.", null);

                        // Build receives a callback for each scanned entry and the dialog's token.
                        scanResult = LibraryScanOrganizer.Build(
                            folder,
                            entry =>
                            {
                                try
                                {
                                    // Blank entries are neither logged nor counted.
                                    if (string.IsNullOrWhiteSpace(entry))
                                        return;

                                    pf.AddInfo(entry);

                                    // Interlocked keeps the count correct even if the callback
                                    // runs on more than one thread.
                                    var count = System.Threading.Interlocked.Increment(ref scanEntries);

                                    pf.SetOverallProgress(0.03, $"Scanning media files: {count:N0} found");
                                }
                                catch
                                {
                                }
                            },
                            ct
                        );


                        LibraryDiagnostics.Write(
                            $"Filesystem scan completed. elapsedMs={scanStopwatch.ElapsedMilliseconds}, " +
                            $"episodes={scanResult.AllEpisodes.Count}, movies={scanResult.AllMovies.Count}, series={scanResult.Series.Count}");

                        // Files found are scanned episodes plus scanned movies.
                        filesFound = scanResult.AllEpisodes.Count + scanResult.AllMovies.Count;
                        var stateStore = new LibraryLifecycleStore();

                        // Cancellation is checked before the lifecycle store records the scan.
                        ct.ThrowIfCancellationRequested();
                        stateStore.BeginScan(folder, scanResult);
                        // Invoke blocks the worker until the UI thread has published the ready
                        // titles; the message pumping of the wait loop lets this delegate run.
                        Invoke(new Action(() =>
                        {
                            // A cancelled scan, or one overtaken by a newer load, publishes
                            // nothing here.
                            if (ct.IsCancellationRequested ||
                                serial != _libraryLoadSerial)
                            {
                                return;
                            }

                            // Each title the lifecycle store holds as Ready for this folder is
                            // shown with its stored structure, metadata and poster.
                            foreach (var state in stateStore.Read(
                                folder,
                                LibraryProcessingState.Ready))
                            {
                                PublishReadyTitle(
                                    state.Structure,
                                    state.Metadata,
                                    state.Poster);
                            }

                            // The library opens early once the published titles reach the smaller
                            // of 12 and the number of scanned series plus movies, with at least
                            // one published. Example: 3 series and 2 movies need 5; 40 titles need
                            // 12.
                            if (_publishedTitleKeys.Count >=
                                Math.Min(12, scanResult.Series.Count + scanResult.AllMovies.Count) &&
                                _publishedTitleKeys.Count > 0)
                            {
                                Enabled = true;
                                pf.AllowLibraryEntry(
                                    "Your library is ready. Remaining media will continue processing.");
                            }
                        }));

                        pf.SetOverallProgress(0.15, $"Scan finished. Files found: {filesFound}");

                        pf.SetPhaseTitle("Phase 2/4 Preparing filenames for matching");
                        pf.SetStatus("Preparing parsed filenames and request payload...");
                        pf.SetOverallProgress(0.16, "Preparing filenames...");

                        // Logs each episode's parsed name and maps the loop onto 0.16 to 0.32; a
                        // failing line is skipped.
                        for (var i = 0; i < scanResult.AllEpisodes.Count; i++)
                        {
                            var ep = scanResult.AllEpisodes[i];

                            try
                            {
                                var fileName    = System.IO.Path.GetFileName(ep.FilePath);
                                var series      = ep.SeriesTitle ?? "";
                                var season      = ep.SeasonNumber;
                                var episode     = ep.EpisodeNumber;

                                // Season 3, episode 7 prints as S03E07.
                                var line = $"{fileName}  |  {series}  S{season:00}E{episode:00}";

                                pf.AddInfo(line);

                                // Example: with 50 episodes the 25th gives 0.16 + 0.16 × 0.5 =
                                // 0.24.
                                UpdateOverall(
                                    current: i + 1,
                                    total: Math.Max(1, scanResult.AllEpisodes.Count),
                                    start: 0.16,
                                    end: 0.32,
                                    status: $"Preparing filenames... {i + 1}/{Math.Max(1, scanResult.AllEpisodes.Count)}");
                            }
                            catch
                            {
                            }
                        }

                        // One request covers all scanned episodes and movies; groups rejected for
                        // this folder are taken out before the request is exported and sent.
                        var matchRequest =
                            LibraryRequestBuilder.Build(
                                scanResult.AllEpisodes,
                                scanResult.AllMovies);
                        RemoveRejectedLibraryRequests(
                            folder,
                            scanResult,
                            matchRequest);

                        LibraryRequestDebug.Export(matchRequest);

                        // An API failure only logs an error; the scan continues with whatever
                        // matchResponse and matchItemsByGroup hold, possibly null.
                        try
                        {
                            if (metadataApiClient != null)
                            {
                                pf.SetPhaseTitle("Phase 2/4 Preparing filenames for matching");
                                pf.SetBusyStage("Matching series...", null, null);
                                // Blocks this worker thread, not the UI thread, until the API
                                // answers or the token cancels.
                                matchResponse =  metadataApiClient  
                                    .MatchLibraryAsync(matchRequest, ct)
                                    .GetAwaiter()
                                    .GetResult();
                                // Ties response items to request groups, so the ambiguous-title
                                // resolver can look up API candidates by group title.
                                matchItemsByGroup =
                                    AssociateMatchResponse(
                                        matchRequest,
                                        matchResponse);

                                if (matchResponse != null)
                                {
                                    // The items needing a choice are copied to a list first; each
                                    // choice is a modal dialog run through Invoke, so the worker
                                    // waits for every answer in turn.
                                    foreach (var movieMatch in matchResponse.Series
                                                 .Where(MovieMatchSelectionPolicy.RequiresSelection)
                                                 .ToList())
                                    {
                                        Invoke(new Action(() =>
                                        {
                                            using (var sel = new TitleSelectionForm(
                                                movieMatch.RequestedSeriesTitle,
                                                new List<(string SeriesID, string SeriesTitle, int StartYear)>(),
                                                movieMatch.Candidates,
                                                "movie"))
                                            {
                                                var result = sel.ShowDialog(this);

                                                // None of the above unmatches the item, clears its
                                                // id, marks it UserRejected and records a rejected
                                                // movie match for the folder with its year and
                                                // folder name.
                                                if (sel.NoneOfTheAboveSelected)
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

                                                // Cancelling the dialog leaves the item as the API
                                                // returned it.
                                                if (result != DialogResult.OK)
                                                {
                                                    return;
                                                }

                                                // A selected id that is not a positive integer also
                                                // leaves the item unchanged.
                                                if (!int.TryParse(
                                                        sel.SelectedSeriesID,
                                                        out var selectedId) ||
                                                    selectedId <= 0)
                                                {
                                                    return;
                                                }

                                                // The chosen title becomes the match, marked as a
                                                // user selection.
                                                movieMatch.Matched = true;
                                                movieMatch.TmdbId = selectedId;
                                                movieMatch.MatchedTitle =
                                                    sel.SelectedSeriesTitle;
                                                movieMatch.MatchSource =
                                                    "UserSelectedTmdbMovie";

                                                pf?.AddOk(
                                                    $"Movie selected: " +
                                                    $"{movieMatch.RequestedSeriesTitle} → " +
                                                    $"{sel.SelectedSeriesTitle}");
                                            }
                                        }));
                                    }
                                }
                                if (matchResponse != null)
                                {
                                    // MatchedCount is recounted so it includes the user's choices.
                                    matchResponse.MatchedCount =
                                        matchResponse.Series.Count(item => item.Matched);

                                    LibraryRequestDebug.ExportMatchedTmdbIds(
                                        matchResponse);

                                    try
                                    {
                                        pf.AddInfo(
                                            $"Match completed: " +
                                            $"{matchResponse.MatchedCount}/" +
                                            $"{matchResponse.SeriesCount}");

                                        pf.SetBusyStage(
                                            "Matching series complete",
                                            matchResponse.MatchedCount,
                                            matchResponse.SeriesCount);
                                    }
                                    catch
                                    {
                                    }
                                }
                                else
                                {
                                    // With a null response the bar still moves to 0.45.
                                    pf.SetOverallProgress(0.45, "Pre-match completed.");
                                }
                            }
                            else
                            {
                                pf.SetOverallProgress(0.45, "Pre-match skipped.");
                            }
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                pf.AddError($"Match API failed: {ex.Message}");
                                pf.SetOverallProgress(0.45, "Pre-match failed, continuing...");
                            }
                            catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A scan or request failure ends the worker early; the wait loop then
                        // finishes and the final step loads an empty structure list.
                        try
                        {
                            pf.AddError($"Library scan failed: {ex.Message}");
                        }
                        catch { }

                        return;
                    }

                    // -----------------------------
                    // SLOW DATABASE MATCHING PHASE
                    // 45% -> 75%
                    // -----------------------------
                    try
                    {
                        // Database matching moves the bar from 0.46 to 0.75.
                        pf.SetPhaseTitle("Phase 3/4 Database matching progress");
                        pf.SetStatus("Matching episodes in local database...");
                        pf.SetOverallProgress(0.46, "Starting database matching...");
                    }
                    catch { }

                    // ScanEpisodes runs synchronously on this worker and returns the matched
                    // series structures; its callbacks report progress, count matched series and
                    // let the user settle ambiguous titles.
                    matchedSeriesStructures = EpisodeScanner.ScanEpisodes(
                        scanResult.AllEpisodes,
                        tmdbDbPath,

                        onDbTotal: total =>
                        {
                            try
                            {
                                lastTotal = Math.Max(1, total);

                                pf.SetPhaseTitle("Phase 3/4 Database matching progress");
                                pf.SetStatus("Matching episodes in local database...");

                                pf.SetOverallProgress(
                                    0.46,
                                    $"Database matching started: 0/{lastTotal}");
                            }
                            catch
                            {
                            }
                        },
                        onDbProgress: (current, total) =>
                        {
                            try
                            {
                                // Example: 30 of 120 gives 0.46 + 0.29 × 0.25, about 0.53; a
                                // current above the total is capped.
                                int safeTotal   = Math.Max(1, total);
                                int safeCurrent = Math.Max(0, Math.Min(current, safeTotal));

                                if (safeTotal != lastTotal)
                                    lastTotal = safeTotal;

                                UpdateOverall(
                                    current: safeCurrent,
                                    total: lastTotal,
                                    start: 0.46,
                                    end: 0.75,
                                    status: $"Database matching... {safeCurrent}/{lastTotal}");
                            }
                            catch
                            {
                            }
                        },
                        onMatchedSeries: structure =>
                        {
                            try
                            {
                                // A null structure is ignored and not counted.
                                if (structure == null)
                                    return;

                                Interlocked.Increment(ref seriesFound);
                                Interlocked.Add(ref episodesFound, structure.Episodes.Count);

                                try
                                {
                                    pf.AddOk($"Series matched: {structure.SeriesTitle} ({structure.Episodes.Count} episodes)");
                                }
                                catch { }
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    pf.AddError($"Series processing failed: {ex.Message}");
                                }
                                catch { }
                            }
                        },
                        resolveAmbiguousTitle: (rawTitle, groupTitle, options) =>
                        {
                            // Answers (accepted, series id, title, start year); a group this
                            // folder has rejected gets (false, "", "", 0) without any dialog.
                            if (IsRejectedLibraryGroup(folder, groupTitle))
                            {
                                return (false, "", "", 0);
                            }

                            try
                            {
                                SolriRen.Dtos.LibrarySeriesMatchItemDto? matchItem = null;

                                // Stays (false, "", "", 0) unless the user confirms a choice.
                                var result = (false, "", "", 0);

                                // The dialogs run on the UI thread while the worker waits inside
                                // Invoke.
                                Invoke(new Action(() =>
                                {
                                    // A small progress window is shown while the selection dialog
                                    // is built; any failure setting it up is ignored.
                                    LaunchProgressForm? pf2 = null;

                                    try
                                    {
                                        pf.SetPhaseTitle("Phase 3/4 Database matching progress");
                                        pf.SetStatus("Resolving ambiguous title selection...");
                                        pf.SetOverallProgress(0.62, $"Preparing selection for: {rawTitle}");
                                        pf.AddWarning($"Multiple title matches found, preparing selection: {rawTitle}");
                                        pf.Refresh();

                                        pf2 = new LaunchProgressForm();
                                        pf2.SetTitle("Resolving title selection");
                                        pf2.SetStatus("Preparing selection dialog...");

                                        try
                                        {
                                            pf2.PositionNearOwner(this);
                                        }
                                        catch { }

                                        pf2.Show(this);
                                        pf2.Refresh();
                                    }
                                    catch
                                    {
                                    }

                                    try
                                    {
                                        // matchItemsByGroup is null if the API match was skipped
                                        // or failed; the dialog then offers the local options only.
                                        matchItemsByGroup?.TryGetValue(
                                            groupTitle,
                                            out matchItem);

                                        // The dialog lists the local database options and, when
                                        // present, the API's candidates for the group.
                                        using var sel = new TitleSelectionForm(
                                            rawTitle,
                                            options
                                                .Select(o => (
                                                    o.SeriesID,
                                                    o.SeriesTitle,
                                                    o.StartYear))
                                                .ToList(),
                                            matchItem?.Candidates);

                                        // The helper window is closed and disposed before the
                                        // modal dialog opens, then set to null so the finally does
                                        // not repeat it.
                                        try
                                        {
                                            if (pf2 != null && !pf2.IsDisposed)
                                                pf2.Close();
                                        }
                                        catch { }

                                        try
                                        {
                                            pf2?.Dispose();
                                        }
                                        catch { }

                                        pf2 = null;

                                        var res = sel.ShowDialog(this);

                                        // None of the above unmatches any API item for the group,
                                        // marks it UserRejected and records a rejected tv match;
                                        // the answer stays negative.
                                        if (sel.NoneOfTheAboveSelected)
                                        {
                                            if (matchItem != null)
                                            {
                                                matchItem.Matched = false;
                                                matchItem.TmdbId = null;
                                                matchItem.MatchSource =
                                                    "UserRejected";
                                            }

                                            RejectSuggestedLibraryMatch(
                                                folder,
                                                groupTitle,
                                                "tv");

                                            return;
                                        }

                                        // OK answers with the selected id, title and start year;
                                        // any other result is logged as a cancelled selection and
                                        // the answer stays negative.
                                        if (res == DialogResult.OK)
                                        {
                                                result = (
                                                    true,
                                                    sel.SelectedSeriesID,
                                                    sel.SelectedSeriesTitle,
                                                    sel.SelectedStartYear);

                                            try
                                            {
                                                pf.SetPhaseTitle("Phase 3/4 Database matching progress");
                                                pf.SetStatus("Continuing database matching...");
                                                pf.SetOverallProgress(0.63, $"Selection resolved: {sel.SelectedSeriesTitle}");
                                            }
                                            catch { }
                                        }
                                        else
                                        {
                                            try
                                            {
                                                pf.AddWarning($"Selection cancelled for: {rawTitle}");

                                                pf.SetPhaseTitle("Phase 3/4 Database matching progress");
                                                pf.SetStatus("Continuing database matching...");
                                                pf.SetOverallProgress(0.63, $"Selection cancelled: {rawTitle}");
                                            }
                                            catch { }
                                        }
                                    }
                                    finally
                                    {
                                        // Closes the helper window when an exception came before
                                        // it was released above.
                                        try
                                        {
                                            if (pf2 != null && !pf2.IsDisposed)
                                                pf2.Close();
                                        }
                                        catch { }

                                        try
                                        {
                                            pf2?.Dispose();
                                        }
                                        catch { }
                                    }
                                }));

                                return result;
                            }
                            catch (Exception ex)
                            {
                                // A failing resolver logs an error and answers negatively, so
                                // matching goes on.
                                try
                                {
                                    pf.AddError($"Ambiguous title resolve failed: {ex.Message}");
                                }
                                catch { }

                                return (false, "", "", 0);
                            }
                        });

                    // API TV matches are applied to the locally matched structures only when a
                    // response exists.
                    if (matchResponse != null)
                    {
                        try
                        {
                            // Keys are trimmed, lower-cased requested titles of matched non-movie
                            // items with an id; the first item of each key supplies the id.
                            // Example: "The Show" and " the show " share the key "the show".
                            var tvCorrectMatches =
                                matchResponse.Series
                                    .Where(x =>
                                        !string.Equals(
                                            x.RequestedMediaType,
                                            "movie",
                                            StringComparison.OrdinalIgnoreCase) &&
                                        x.Matched &&
                                        x.TmdbId.HasValue)
                                    .GroupBy(
                                        x => (x.RequestedSeriesTitle ?? "")
                                                .Trim()
                                                .ToLowerInvariant(),
                                        StringComparer.InvariantCultureIgnoreCase)
                                    .ToDictionary(
                                        g => g.Key,
                                        g => g.First().TmdbId!.Value,
                                        StringComparer.InvariantCultureIgnoreCase);

                            foreach (var structure in matchedSeriesStructures)
                            {
                                // TryApplyAutomaticMatch is given every structure with the same
                                // title-to-id map.
                                LibraryMatchApplicationPolicy.TryApplyAutomaticMatch(
                                    structure,
                                    tvCorrectMatches);
                            }
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                pf.AddError(
                                    $"Match result apply failed: {ex.Message}");
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Fallback TV structures come from the scanned series, the response and the
                    // matched structures, and are counted as series.
                    var backendTvFallbacks =
                        MovieLibraryStructureBuilder.BuildBackendTvFallbacks(
                            scanResult.Series,
                            matchResponse,
                            matchedSeriesStructures);

                    matchedSeriesStructures.AddRange(backendTvFallbacks);
                    seriesFound += backendTvFallbacks.Count;

                    episodesFound += backendTvFallbacks.Sum(x => x.Episodes.Count);

                    // Movie structures are built from the scanned movies and the response, which
                    // may be null.
                    var movieStructures =
                        MovieLibraryStructureBuilder.Build(
                            scanResult.AllMovies,
                            matchResponse);

                    matchedSeriesStructures.AddRange(movieStructures);
                    moviesFound += movieStructures.Count;

                    try
                    {
                        // Rejected structures are removed before the identity cache is updated; a
                        // failure in either is only a warning.
                        RemoveRejectedLibraryStructures(
                            folder,
                            matchedSeriesStructures);

                        LibraryCache.UpdateResolvedIdentity(
                            matchedSeriesStructures);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            pf.AddWarning(
                                $"Library identity cache update failed: " +
                                $"{ex.Message}");
                        }
                        catch
                        {
                        }
                    }

                    pf?.SetOverallProgress(0.75, "Database and movie matching completed.");
                });

                // Pumps messages every 50 ms so the worker's Invoke calls can run; a cancelled
                // token makes Wait throw OperationCanceledException, handled below.
                while (!scanTask.Wait(50, ct))
                {
                    Application.DoEvents();
                    // Mono's DoEvents also takes the quit message of a window closed meanwhile:
                    // the wait ends with the window and the quit is posted again.
                    if (IsDisposed)
                    {
                        Application.ExitThread();
                        return;
                    }
                }

                // A cancellation that lands after the wait ended still stops before publishing.
                ct.ThrowIfCancellationRequested();

                // -----------------------------
                // FINAL UI PUBLISH PHASE
                // 75% -> 100%
                // -----------------------------
                BeginInvoke(new Action(() =>
                {
                    // Runs on the UI thread after this method has returned; a load failure is
                    // shown, logged and rethrown there.
                    try
                    {
                        pf.SetPhaseTitle("Phase 4/4 Loading series tiles");
                        pf.SetStatus("Preparing library UI...");
                        pf.SetOverallProgress(0.75, "Publishing library...");
                        LoadEpisodesFromStructures(matchedSeriesStructures);
                    }
                    catch (Exception ex)
                    {
                        pf.AddError(ex.ToString());
                        LibraryDiagnostics.Write("Form1.LaunchScan error: " + ex.ToString());
                        throw;
                    }

                    try
                    {
                        pf.SetPhaseTitle("Phase 4/4 Loading series tiles");
                        pf.SetStatus("Library loaded.");
                        pf.SetOverallProgress(1.0, "Library loaded.");
                        pf.MarkPublishingCompleted();
                    }
                    catch { }

                }));
            }
            catch (OperationCanceledException)
            {
                // Cancellation resets the flag and the cursor on the UI thread.
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        _libraryLoadInProgress = false;
                        Cursor = Cursors.Default;
                    }));
                }
                catch { }
            }
            finally
            {
                // The flag is cleared right away on every exit, in addition to the posted reset.
                _libraryLoadInProgress = false;

                try
                {
                    metadataApiClient?.Dispose();
                }
                catch { }
            }

            // Maps current of total linearly onto start to end, with total at least 1 and current
            // clamped to 0 through total. Example: 0 of 0 gives start, 80 of 40 gives end.
            void UpdateOverall(int current, int total, double start, double end, string status)
            {
                try
                {
                    int safeTotal = Math.Max(1, total);
                    int safeCurrent = Math.Max(0, Math.Min(current, safeTotal));
                    double ratio = (double)safeCurrent / safeTotal;

                    pf?.SetOverallProgress(start + ((end - start) * ratio), status);
                }
                catch { }
            }
        }
    }
}
