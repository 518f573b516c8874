/*
 * Refreshes the library after change detection reports changed media paths. The UI thread shows a
 * progress dialog, a worker task rebuilds what the change touches and returns a tuple, and a
 * continuation on the UI thread either publishes that result or only records the debounce state.
 * The worker splits cached series and movie structures into reused and changed ones and re-checks
 * metadata matches for groups holding changed episodes. It then runs a sidecar-hydration pass and
 * a database storage pass in parallel, both appending to one locked list. The merged list is
 * reduced by EachTitleOnce, reshaped into collections or TV structures, and its metadata is saved
 * under _libraryLock, while _libraryLoadSerial, _librarySyncActive and RunPendingLibraryAction tie
 * the refresh to other library loads.
 */
using SolriRen.Scanning;
using SolriRen.Dtos;
using SolriRen.Services;

namespace SolriRen
{
    public partial class Form1
    {
        /// <summary>
        /// Returns quickly whatever happens: the dialog, the rebuild and the publish are only
        /// posted to the form's message loop, so the caller never sees their outcome.
        /// </summary>
        private void RunLibraryChangeDetectionRefresh(UnifiedChangeDetectionService.UnifiedChangeResult changeResult, string folder)
        {
            // BeginInvoke on a disposed form throws, so a form that is closing or closed takes no
            // refresh at all.
            if (this.IsDisposed || this.Disposing)
                return;

            // A null result or an empty AffectedMediaPaths set leaves the library untouched, and
            // no library operation is started for it.
            if (changeResult == null || changeResult.AffectedMediaPaths == null || changeResult.AffectedMediaPaths.Count == 0)
                return;

            // From here on a library operation is running; once the worker finishes, the
            // continuation ends it by clearing _librarySyncActive and calling
            // RunPendingLibraryAction.
            if (!TryBeginLibraryOperation())
                return;

            // Claims the next load number, so a load started later moves _libraryLoadSerial past
            // it; PublishPreparedLibrary gets this number. Example: with the serial at 7, this
            // refresh takes 8 and a later load 9.
            var serial = _libraryLoadSerial + 1;
            _libraryLoadSerial = serial;

            // Dialog, worker and continuation are all created inside this posted action, so this
            // method has already returned when any of them starts.
            this.BeginInvoke(new Action(() =>
            {
                // The dialog is disposed when the ShowDialog call at the end of this block
                // returns.
                using (var pf = new ProgressForm(false))
                {
                    pf.SetTitle("Library rescan");

                    // A failure to position the dialog is ignored; the dialog is still shown.
                    try
                    {
                        ApplyModalPosition(pf);
                    }
                    catch
                    {
                    }

                    pf.Show(this);

                    // The dialog's token is carried back to the continuation as the last item of
                    // the worker's tuple.
                    var ct = pf.Token;

                    // The worker returns (entries, pendingPaths, debounceState, ct); null entries
                    // tell PublishPreparedLibrary that no rebuilt structures came out of this run.
                    Task.Run(() =>
                    {
                        try
                        {
                            // Diagnostics are written best-effort, so a logging failure cannot
                            // stop the refresh.
                            LibraryDiagnostics.Write(
                                $"Startup diagnostics: fsDebounce change detected. libraryPath={folder}, fsPaths={changeResult.FsEventPaths?.Count ?? 0}");
                        }
                        catch
                        {
                        }

                        // Both title sets compare with CurrentCultureIgnoreCase and only feed the
                        // scope counts written to the dialog and the RemoveAll test in the cache
                        // loop; they do not limit which files are rebuilt.
                        var affectedSeriesTitles = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                        var affectedMovieTitles = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                        // The client is disposed on the early exits below, or by the background
                        // logging task started after the storage passes.
                        var metadataApiClient = new MetadataApiClient();

                        try
                        {
                            pf.SetPhaseTitle("Library rescan");
                            pf.SetStatus("Filesystem change detected. Comparing library...");
                            // Progress goes 0.01 here, then 0.35 and 0.50 before the storage
                            // passes, 0.50 to 0.70 during database matching, and 0.70 when the
                            // rebuild is done.
                            pf.SetOverallProgress(0.01, "Comparing files...");

                            // A missing debounce state is replaced by an empty one, so the save on
                            // the unrecognized-files exit and the success tuple always carry a
                            // value.
                            var debounceState = changeResult.DebounceState ?? new LibraryDebounceState();

                            // Episodes, movies and cached structures are all tested against this
                            // set by FilePath lookup.
                            var pendingPaths = changeResult.AffectedMediaPaths;

                            // Identities and the change snapshot are stored before the rebuild
                            // starts, so they stay stored even when the rebuild below fails.
                            LibraryCache.UpdateResolvedIdentity(changeResult.Scan.AllSeriesMetadata);
                            LibraryCache.UpdateFsEventSnapshot(changeResult.Scan, pendingPaths);

                            try
                            {
                                pf.AddInfo($"Changed entries: {pendingPaths.Count:N0}");
                            }
                            catch { }

                            // A result without FullScanResult gives empty lists below; with no
                            // affected episodes or movies the refresh then ends at the
                            // unrecognized-files exit, provided every pending path still exists.
                            LibraryScanResult fullScanResult = changeResult.Scan.FullScanResult ?? new LibraryScanResult();

                            // A new result rooted at folder receives the full scan's episode,
                            // movie and series lists, so each later step, the storage passes
                            // included, works on the whole library rather than on the changed
                            // files alone.
                            var scanResult = new LibraryScanResult()
                            {
                                RootFolder = folder
                            };

                            scanResult.AllEpisodes.AddRange(fullScanResult.AllEpisodes ?? new List<LibraryEpisode>());
                            scanResult.AllMovies.AddRange(fullScanResult.AllMovies ?? new List<LibraryMovie>());
                            scanResult.Series.AddRange(fullScanResult.Series ?? new List<LibraryScanSeries>());

                            // Every scanned episode adds its series title, so the series scope
                            // counts the whole library; for example two scanned shows and a third
                            // known only from the cache give a count of 3.
                            foreach (var episode in scanResult.AllEpisodes)
                            {
                                if (!string.IsNullOrWhiteSpace(episode.SeriesTitle))
                                    affectedSeriesTitles.Add(episode.SeriesTitle);
                            }

                            foreach (var movie in scanResult.AllMovies)
                            {
                                // A movie whose title is blank is counted under its file name
                                // instead.
                                var movieTitle = string.IsNullOrWhiteSpace(movie.MovieTitle)
                                    ? movie.FileName
                                    : movie.MovieTitle;

                                if (!string.IsNullOrWhiteSpace(movieTitle))
                                    affectedMovieTitles.Add(movieTitle);
                            }

                            // Episodes on a pending path; their group keys decide which match
                            // results are re-checked, and their series titles pull cached
                            // structures into the changed list.
                            var affectedEpisodes = (scanResult.AllEpisodes ?? new List<LibraryEpisode>())
                                .Where(e => !string.IsNullOrWhiteSpace(e.FilePath) && pendingPaths.Contains(e.FilePath))
                                .ToList();

                            // Movies on a pending path; a cached episode sharing a path with one
                            // of them takes its structure back out of the changed list.
                            var affectedMovies = (scanResult.AllMovies ?? new List<LibraryMovie>())
                                .Where(m => !string.IsNullOrWhiteSpace(m.FilePath) && pendingPaths.Contains(m.FilePath))
                                .ToList();

                            // None of the changed paths map to a known episode or movie, for
                            // example non-media or unparsed files, and none is gone (a removed
                            // file rebuilds the cached structure holding it). The debounce state
                            // is still saved, so those events are not replayed next time.
                            if (affectedEpisodes.Count == 0 && affectedMovies.Count == 0 && pendingPaths.All(File.Exists))
                            {
                                // The bar goes to 1 and the tuple carries null entries; the
                                // original debounce state is returned, so this batch is still
                                // recorded.
                                pf.SetOverallProgress(1, "Changed files were not recognized. Nothing to update.");

                                try
                                {
                                    // The debounce state is saved on the UI thread; a failure to
                                    // post the save is ignored.
                                    BeginInvoke(() => SaveDebounceStateSafe(folder, debounceState));
                                }
                                catch { }

                                metadataApiClient.Dispose();
                                return (null, pendingPaths, debounceState, ct);
                            }

                            // Recorded as the sync records its scan, so a title added while running
                            // has a lifecycle state and is restored at the next start.
                            new LibraryLifecycleStore().BeginScan(folder, scanResult);

                            LibraryMatchRequest? fullMatchRequest = null;
                            List<SeriesStructure> existingStructures = new List<SeriesStructure>();
                            List<SeriesStructure> changedStructures = new List<SeriesStructure>();
                            LibraryStorageResult? storageResult = null;

                            try
                            {
                                // Cached structures are read under two keys for this folder, one
                                // for series and one for movies; a missing or null list is treated
                                // as empty.
                                var cache = LibraryCache.Load();

                                if (!cache.TryGetValue(LibraryCache.BuildCacheKey(folder, "series", ""), out var cachedSeries) || cachedSeries == null)
                                    cachedSeries = new List<SeriesStructure>();

                                if (!cache.TryGetValue(LibraryCache.BuildCacheKey(folder, "movies", ""), out var cachedMovies) || cachedMovies == null)
                                    cachedMovies = new List<SeriesStructure>();

                                // Series are visited before movies. An exception on one structure
                                // is swallowed and only ends the work on that structure, which
                                // stays in whichever list it had already joined.
                                foreach (var structure in cachedSeries.Concat(cachedMovies))
                                {
                                    try
                                    {
                                        // Texts are normalized before any title of the structure
                                        // is compared or counted.
                                        LibraryCache.NormalizeStructureTexts(structure);

                                        if (!string.IsNullOrWhiteSpace(structure.SeriesTitle))
                                            affectedSeriesTitles.Add(structure.SeriesTitle);

                                        // A structure with an Episodes list is handled as a series
                                        // even when it also has Movies; the continue at the end
                                        // keeps it out of the movie branch.
                                        if (structure.Episodes != null)
                                        {
                                            // The initial split is made on whether any of the
                                            // structure's episodes, or a movie's file, sits on a
                                            // pending path or belongs to the series of a changed
                                            // episode (a file added to a series is on none of its
                                            // paths, and its old structure must not be published
                                            // beside the rebuilt one).
                                            if (ContainsAnyAffectedEpisode(structure, pendingPaths) || pendingPaths.Contains(structure.MoviePath)
                                                || structure.Episodes.Any(ep => affectedEpisodes.Any(e => string.Equals(e.SeriesTitle, ep?.SeriesTitle, StringComparison.CurrentCultureIgnoreCase))))
                                                changedStructures.Add(structure);
                                            else
                                                existingStructures.Add(structure);

                                            changedStructures.RemoveAll(s =>
                                                s != null &&
                                                !string.IsNullOrWhiteSpace(s.SeriesTitle) &&
                                                affectedSeriesTitles.Contains(s.SeriesTitle) &&
                                                !changedStructures.Contains(s));

                                            // Each episode can still add the structure to the
                                            // changed list, adds its series title to the scope,
                                            // and can remove the structure again when its path
                                            // belongs to a changed movie.
                                            foreach (var ep in structure.Episodes)
                                            {
                                                if (ep == null)
                                                    continue;

                                                if (!string.IsNullOrWhiteSpace(ep.FilePath) &&
                                                    pendingPaths.Contains(ep.FilePath) && !changedStructures.Contains(structure))
                                                {
                                                    // A structure is listed once, however many of its
                                                    // episodes changed. changedStructures is only
                                                    // used for its count in the progress log.
                                                    changedStructures.Add(structure);
                                                }

                                                if (!string.IsNullOrWhiteSpace(ep.SeriesTitle))
                                                    affectedSeriesTitles.Add(ep.SeriesTitle);

                                                // An episode whose path also belongs to an affected
                                                // movie pulls the structure back out of the changed
                                                // list.
                                                if (affectedMovies.Exists(m => m.FilePath == ep.FilePath))
                                                    changedStructures.Remove(structure);
                                            }
                                            continue;
                                        }

                                        // A structure without Episodes but with Movies is split
                                        // only on whether one of its movie files is pending; the
                                        // series-title test of the branch above has no counterpart
                                        // here.
                                        if (structure.Movies != null)
                                        {
                                            if (ContainsAnyAffectedMovie(structure, pendingPaths))
                                                changedStructures.Add(structure);
                                            else
                                                existingStructures.Add(structure);

                                            // Each movie's title, or its file name when the title
                                            // is blank, feeds the movie scope count.
                                            foreach (var movie in structure.Movies)
                                            {
                                                if (movie == null)
                                                    continue;

                                                if (!string.IsNullOrWhiteSpace(movie.FilePath) &&
                                                    pendingPaths.Contains(movie.FilePath) && !changedStructures.Contains(structure))
                                                {
                                                    changedStructures.Add(structure);
                                                }

                                                var movieTitle = string.IsNullOrWhiteSpace(movie.MovieTitle)
                                                    ? movie.FileName
                                                    : movie.MovieTitle;

                                                if (!string.IsNullOrWhiteSpace(movieTitle))
                                                    affectedMovieTitles.Add(movieTitle);
                                            }

                                            continue;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }

                                // These four counts are the only report of the split; a failure to
                                // write them to the dialog is ignored.
                                try
                                {
                                    pf.AddInfo($"Cached structures reused: {existingStructures.Count}");
                                    pf.AddInfo($"Structures that need update: {changedStructures.Count}");
                                    pf.AddInfo($"Isolated series scope: {affectedSeriesTitles.Count}");
                                    pf.AddInfo($"Isolated movie scope: {affectedMovieTitles.Count}");
                                }
                                catch { }

                                fullMatchRequest = null;
                                // The response is built from the full scan; the group checks, the
                                // collection conversion and the TV fallbacks below all read it,
                                // and fullMatchRequest supplies folder names for the group checks.
                                var matchResponse = BuildLibraryMatchResponse(scanResult, out var matchItemsByGroup, out fullMatchRequest);

                                // Group keys come only from changed episodes and compare
                                // case-insensitively; changed movies add no key, so their matches
                                // are not re-checked in this loop.
                                var affectedGroupKeys = new HashSet<string>(
                                    affectedEpisodes
                                        .Select(MakeSeriesGroupKey),
                                    StringComparer.OrdinalIgnoreCase);

                                var matchResponseSeries = matchResponse?.Series;

                                foreach (var groupKey in affectedGroupKeys)
                                {
                                    var matchItem = matchResponseSeries != null &&
                                                    matchResponseSeries.TryGetValue(groupKey, out var item)
                                        ? item
                                        : null;

                                    // A group the response already marks as matched needs no
                                    // further check.
                                    if (matchItem?.Matched == true)
                                        continue;

                                    var episodesForGroup = affectedEpisodes
                                        .Where(e => string.Equals(MakeSeriesGroupKey(e), groupKey, StringComparison.OrdinalIgnoreCase))
                                        .ToList();

                                    // The request item is found by its folder name, or its series
                                    // title when the folder name is null, trimmed and compared
                                    // case-insensitively with the group key.
                                    var requestItem = fullMatchRequest?.Series
                                        ?.FirstOrDefault(x =>
                                            string.Equals((x.FolderName ?? x.SeriesTitle ?? "").Trim(), groupKey, StringComparison.OrdinalIgnoreCase));

                                    var matchedPaths = BuildMatchedPaths(episodesForGroup);

                                    // A group with no response item gets one built from its
                                    // request item and a minimal LibraryScanSeries carrying the
                                    // first changed episode's series title, the group key and the
                                    // folder name.
                                    if (matchItem == null)
                                    {
                                        matchItem = BuildMovieMatchItemForGroup(
                                            null,
                                            requestItem,
                                            new LibraryScanSeries
                                            {
                                                SeriesTitle = episodesForGroup.FirstOrDefault()?.SeriesTitle ?? "",
                                                GroupKey = groupKey,
                                                FolderName = requestItem?.FolderName ?? ""
                                            },
                                            episodesForGroup,
                                            matchedPaths.ToList());
                                    }

                                    // A candidate flagged by ShouldRejectMatchedCandidate is
                                    // cleared only when RejectReturnedMediaMatch returns true; the
                                    // item is then unmatched, loses its id, is marked
                                    // UserRejected, and a rejected tv match is recorded for this
                                    // folder with its year and folder name.
                                    if (matchItem != null &&
                                        ShouldRejectMatchedCandidate(matchItem, metadataApiClient))
                                    {
                                        if (RejectReturnedMediaMatch(matchItem, metadataApiClient, MediaMatchRejectionReason.MetadataMismatch, "after incremental match result"))
                                        {
                                            matchItem.Matched = false;
                                            matchItem.TmdbId = null;
                                            matchItem.MatchSource = "UserRejected";
                                            RejectSuggestedLibraryMatch(folder, groupKey, "tv", matchItem.RequestedYear, matchItem.RequestedFolderName);

                                            try
                                            {
                                                pf.AddInfo($"Wrong returned match rejected: {groupKey} -> {matchItem.MatchedTitle}");
                                            }
                                            catch { }
                                        }
                                    }

                                    try
                                    {
                                        // Every checked group is logged with its final matched
                                        // flag, matched or not.
                                        pf.AddInfo($"Changed group match check: {groupKey} -> {matchItem?.Matched == true}");
                                    }
                                    catch { }
                                }

                                // The reused cached structures go first and must stay at the
                                // front, because EachTitleOnce takes the first
                                // existingStructures.Count entries to be exactly these structures.
                                var entries = new List<SeriesStructure>();
                                entries.AddRange(existingStructures);

                                // The 0.35 status is replaced straight away by the 0.50 one.
                                pf.SetOverallProgress(0.35, "Structuring only changed media...");
                                pf.SetOverallProgress(0.50, "Database matching affected series...");

                                // Runs beside the storage task. It attaches cached sidecar images
                                // to scanned episodes and, unless every episode got a still, also
                                // runs a fast storage pass with the Explorer context whose
                                // structures join entries.
                                var fastHydrationTask = Task.Run(() =>
                                {
                                    var dbPath = ProgramConstants.Get().TmdbDbPath();

                                    try
                                    {
                                        var artworkBase = TalvelioPaths.TvPosterCacheDir;
                                        // The artwork folder for this library is a subfolder of
                                        // the TV poster cache named by
                                        // ComputePersistentFolderHexFromPath from the library
                                        // path.
                                        var artworkCacheRoot = Path.Combine(artworkBase, TmdbImageData.ComputePersistentFolderHexFromPath(folder));

                                        try
                                        {
                                            // Posters and stills are searched for in all
                                            // subfolders of the artwork folder.
                                            var posters = Directory.GetFiles(artworkCacheRoot, "poster.*", new EnumerationOptions()
                                            {
                                                RecurseSubdirectories = true,
                                            });
                                            // With no poster the index throws
                                            // IndexOutOfRangeException; the catch below then skips
                                            // the sidecar hydration and the task goes on to the
                                            // fast storage pass.
                                            _ = posters[0];

                                            // Still files already handed to an episode; each still
                                            // is given to at most one episode.
                                            HashSet<string> processedPaths = new HashSet<string>();
                                            var episodesData = Directory.GetFiles(artworkCacheRoot, "episode_still.*", new EnumerationOptions()
                                            {
                                                RecurseSubdirectories = true
                                            });

                                            // The query is lazy, so each episode's still is looked
                                            // up only when the loop reaches that episode, after
                                            // earlier episodes have added theirs to
                                            // processedPaths. An episode takes the first non-.txt
                                            // still whose name, passed through
                                            // ParseBakedThumbName, occurs in its file name without
                                            // extension, ignoring case.
                                            foreach (var epd in from e in (scanResult.AllEpisodes??[])
                                                                let fn = Path.GetFileNameWithoutExtension(e.FileName)
                                                                let ms = (from ed in episodesData
                                                                          where !ed.EndsWith(".txt") && !processedPaths.Contains(ed)
                                                                          let tbEd=Utils.ParseBakedThumbName(Path.GetFileNameWithoutExtension(ed))
                                                                          where fn.Contains(tbEd, StringComparison.CurrentCultureIgnoreCase)
                                                                          select ed).FirstOrDefault()
                                                                where ms != null
                                                                select (ms, e))
                                            {
                                                // Each series' poster sits beside its stills, so an
                                                // episode takes the poster of its still's folder.
                                                var seriesPoster = posters.FirstOrDefault(p => !p.EndsWith(".txt") && Path.GetDirectoryName(p) == Path.GetDirectoryName(epd.ms));
                                                // Images are attached only when the poster found
                                                // beside the still exists and both poster and still
                                                // have processed sidecars; otherwise the still stays
                                                // free and the episode keeps its images as they
                                                // were.
                                                if (File.Exists(seriesPoster) &&
                                                TmdbImageData.ProcessedSidecarExists(seriesPoster) && TmdbImageData.ProcessedSidecarExists(epd.ms))
                                                {
                                                    processedPaths.Add(epd.ms);
                                                    // A still with baked pixels sets BakedStill and
                                                    // leaves ThumbnailImage null; otherwise the still
                                                    // file itself is loaded as the thumbnail. The poster
                                                    // below follows the same rule with BakedSeriesPoster
                                                    // and SeriesPoster.
                                                    epd.e.BakedStill = TmdbImageData.ReadBakedPixelsDirectFallback(epd.ms, true, true) != null;
                                                    epd.e.ThumbnailImage = epd.e.BakedStill ? null : Image.FromFile(epd.ms);
                                                    

                                                    epd.e.BakedSeriesPoster = TmdbImageData.ReadBakedPixelsDirectFallback(seriesPoster, true, true) != null;
                                                    epd.e.SeriesPoster = epd.e.BakedSeriesPoster ? null : Image.FromFile(seriesPoster);
                                                }
                                            }

                                            // When every scanned episode has a still, the task
                                            // ends here without the fast storage pass and adds
                                            // nothing to entries. Example: 12 episodes with 12
                                            // hydrated stills stop here, 11 of 12 go on; with no
                                            // scanned episodes the test holds at once whenever a
                                            // poster exists.
                                            if (processedPaths.Count >= (scanResult.AllEpisodes??[]).Count)
                                                return;
                                        }
                                        catch(Exception e)
                                        {
                                            
                                        }

                                        // Reached when hydration left episodes without a still or
                                        // the sidecar block threw, including the no-poster case.
                                        LibraryStorageResult fastStorageResult = LibraryStorageExecutor.Execute(
                                            scanResult,
                                            dbPath,
                                            processingContext: LibraryArtworkProcessingContext.Explorer
                                        );

                                        // Both tasks append to entries, so each append takes the
                                        // list's lock.
                                        lock (entries)
                                            entries.AddRange(fastStorageResult.Structures ?? new List<SeriesStructure>());
                                    }
                                    catch (OperationCanceledException)
                                    {
                                    }
                                    catch (Exception ex)
                                    {
                                        try
                                        {
                                            // A failure of this task is only a warning and never
                                            // reaches WaitAll; cancellation is dropped silently.
                                            pf.AddWarning($"Fast visual sidecar hydration failed: {ex.Message}");
                                        }
                                        catch { }
                                    }
                                });

                                // Assigns the captured storageResult. No ambiguous-title resolver
                                // is given and network fallback is off for this pass.
                                var storageTask = Task.Run(() =>
                                {
                                    try
                                    {
                                            storageResult = LibraryStorageExecutor.Execute(
                                            scanResult,
                                            ProgramConstants.Get().TmdbDbPath(),
                                        onDbTotal: total =>
                                        {
                                            try
                                            {
                                                pf.SetOverallProgress(0.50, $"Affected DB matching... 0/{Math.Max(1, total)}");
                                            }
                                            catch { }
                                        },
                                        onDbProgress: (current, total) =>
                                        {
                                            try
                                            {
                                                // Maps database progress onto 0.50 to 0.70: 15 of 60
                                                // gives a ratio of 0.25 and a bar of 0.55; a current
                                                // above the total is capped, and a total of 0 counts
                                                // as 1.
                                                int safeTotal = Math.Max(1, total);
                                                int safeCurrent = Math.Max(0, Math.Min(current, safeTotal));
                                                double ratio = (double)safeCurrent / safeTotal;
                                                double overall = 0.50 + (0.20 * ratio);

                                                pf.SetOverallProgress(overall, $"Affected DB matching... {safeCurrent}/{safeTotal}");
                                            }
                                            catch { }
                                        },
                                        onMatchedSeries: structure =>
                                        {
                                            try
                                            {
                                                if (structure != null)
                                                    pf.AddOk("Affected series matched: " + structure.SeriesTitle);
                                            }
                                            catch { }
                                        },
                                        resolveAmbiguousTitle: null,
                                        allowNetworkFallbackDuringMatch: false,
                                        processingContext: LibraryArtworkProcessingContext.Background
                                    );

                                        // A null result adds nothing; otherwise its structures
                                        // join entries under the lock.
                                        if (storageResult != null)
                                            lock (entries)
                                                entries.AddRange(storageResult.Structures ?? new List<SeriesStructure>());
                                    }
                                    finally
                                    {
                                        try
                                        {
                                            // The 0.70 mark is set even when Execute throws; that
                                            // exception is not caught in this task.
                                            pf.SetOverallProgress(0.70, "Affected DB matching completed.");
                                        }
                                        catch { }
                                    }
                                });

                                // Waits for both passes before entries is read. An exception from
                                // the storage task surfaces here as an AggregateException and ends
                                // in the rebuild catch below, which returns no entries.
                                Task.WaitAll(fastHydrationTask, storageTask);

                                DeferredStoragePersistence.Clear();

                                // Bootstrap items are built from the scan and from entries as they
                                // stand here, before the TV fallbacks are added and before
                                // EachTitleOnce.
                                var bootstrapItems = MovieLibraryStructureBuilder.BuildBootstrapSeriesItemsForIncrementalScan(
                                        scanResult,
                                        entries
                                    );


                                SaveBootstrapCacheSafe(folder, bootstrapItems, pf);

                                // Not awaited: it writes the match summary to the dialog and then
                                // disposes the client, which nothing after this point uses.
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        if (metadataApiClient != null && matchResponse != null)
                                        {
                                            // Counts response groups marked matched against all
                                            // groups, for example 8 of 10 gives 8/10.
                                            var matchedCount = matchResponse.Series?.Count(x => x.Value?.Matched == true) ?? 0;
                                            var seriesCount = matchResponse.Series?.Count ?? 0;

                                            pf.AddInfo($"Affected match completed: {matchedCount}/{seriesCount}");
                                            pf.SetOverallProgress(0.45, $"Affected match completed: {matchedCount}/{seriesCount}");
                                        }
                                        else
                                        {
                                            pf.SetOverallProgress(0.45, "Affected match skipped.");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        try
                                        {
                                            pf.AddWarning($"Affected match failed: {ex.Message}");
                                            pf.SetOverallProgress(0.45, "Affected match failed, continuing...");
                                        }
                                        catch { }
                                    }

                                    try
                                    {
                                        metadataApiClient?.Dispose();
                                    }
                                    catch { }
                                });

                                // TV fallbacks are built from the scanned series, the match
                                // response and the structures of the storage pass.
                                var backendTvFallbacks = MovieLibraryStructureBuilder.BuildBackendTvFallbacks(
                                    scanResult.Series,
                                    matchResponse,
                                    storageResult.Structures);

                                entries.AddRange(backendTvFallbacks);

                                // After this each file sits in one structure at most, a rebuilt
                                // one preferred over a cached one.
                                entries = EachTitleOnce(entries, existingStructures);

                                // An index loop, because an entry can be replaced in place by a
                                // collection or a rebuilt TV structure.
                                for (var k = 0; k < entries.Count; k++)
                                {
                                    var entry = entries[k];
                                    var movie = entry.Movies?.FirstOrDefault();
                                    var episode = entry.Episodes?.FirstOrDefault();

                                    // When the first movie slot is empty but the first episode is
                                    // flagged as a movie episode, the movie is looked up by that
                                    // episode's path.
                                    if (movie == null && (episode?.IsMovieEpisode ?? false))
                                        movie = entry.Movies?.FirstOrDefault(x => episode.FilePath == x.FilePath);
                                    // A cached movie has no movie list left and stays a movie.
                                    if (movie == null && entry.IsMovie)
                                        continue;
                                    // An entry with neither a movie title nor a series title is
                                    // left unchanged.
                                    if (string.IsNullOrWhiteSpace(movie?.MovieTitle) && string.IsNullOrWhiteSpace(entry.SeriesTitle))
                                    {
                                        continue;
                                    }

                                    // The movie title names the group when present, otherwise the
                                    // series title.
                                    var groupKey = movie?.MovieTitle ?? entry.SeriesTitle;

                                    // Entries chosen by ShouldConvertReturnedEntryToCollection are
                                    // rebuilt as collections; the rest fall through to the episode
                                    // clean-up below.
                                    if (ShouldConvertReturnedEntryToCollection(
                                        entry,
                                        movie,
                                        matchResponseSeries))
                                    {
                                        var collectionEpisodes = new List<LibraryEpisode>();

                                        if (movie != null)
                                        {
                                            // A collection takes every scanned episode of the
                                            // movie's media group; if there is none, one episode
                                            // is made from the movie itself as season 1, episode
                                            // 1, with its file path used as stream URL when the
                                            // movie has none.
                                            collectionEpisodes.AddRange(
                                                (scanResult.AllEpisodes ?? new List<LibraryEpisode>())
                                                    .Where(e => IsSameMediaGroupEpisode(e, movie)));

                                            if (collectionEpisodes.Count == 0)
                                            {
                                                collectionEpisodes.Add(new LibraryEpisode
                                                {
                                                    FilePath = movie.FilePath ?? "",
                                                    StreamUrl = movie.StreamUrl ?? movie.FilePath ?? "",
                                                    FileName = movie.FileName ?? Path.GetFileName(movie.FilePath ?? ""),
                                                    Year = movie.Year,
                                                    IsMovieEpisode = true,
                                                    IsSeriesBased = false,
                                                    SeriesTitle = movie.MovieTitle,
                                                    SeasonNumber = 1,
                                                    EpisodeNumber = 1,
                                                    EpisodeTitle = ""
                                                });
                                            }
                                        }

                                        // The response item for the movie, if any, is completed
                                        // from the collection's episodes and their full paths.
                                        var matchItem = GetMatchItemForCollectionEntry(
                                            movie,
                                            matchResponseSeries);

                                        matchItem = BuildMovieMatchItemForGroup(
                                            matchItem,
                                            null,
                                            new LibraryScanSeries
                                            {
                                                SeriesTitle = movie?.MovieTitle ?? entry.SeriesTitle,
                                                GroupKey = movie?.MovieTitle ?? entry.SeriesTitle,
                                                FolderName = ""
                                            },
                                            collectionEpisodes,
                                            collectionEpisodes
                                                .Select(e => SafeFullPath(e.FilePath))
                                                .Where(x => !string.IsNullOrWhiteSpace(x))
                                                .ToList());

                                        // A blank or UserRejected source is replaced by
                                        // UserSelectedTmdbMovie only to work out the storage kind;
                                        // the entry itself still receives the item's own
                                        // MatchSource.
                                        var positiveMatchSource =
                                            !string.IsNullOrWhiteSpace(matchItem?.MatchSource) &&
                                            !string.Equals(matchItem.MatchSource, "UserRejected", StringComparison.OrdinalIgnoreCase)
                                                ? matchItem.MatchSource
                                                : "UserSelectedTmdbMovie";

                                        // The item's own StorageKind wins; otherwise it is
                                        // resolved as a movie from the source, the id and the
                                        // first non-null title among matched, movie and series
                                        // titles.
                                        var storageKind = !string.IsNullOrWhiteSpace(matchItem?.StorageKind)
                                            ? matchItem.StorageKind
                                            : SourceCategory.ResolveStorageKind(
                                                "movie",
                                                positiveMatchSource,
                                                matchItem?.TmdbId,
                                                matchItem?.MatchedTitle ?? movie?.MovieTitle ?? entry.SeriesTitle);

                                        // The collection counts as matched only with a matched
                                        // item, a TMDb id and a confirmed metadata storage kind;
                                        // otherwise its TmdbId is left null.
                                        var converted = matchItem?.Matched == true &&
                                                        matchItem.TmdbId.HasValue &&
                                                        SourceCategory.IsConfirmedMetadataStorageKind(storageKind);

                                        var fallbackSeriesTitle = GetMovieCollectionFallbackSeriesTitle(
                                            movie,
                                            matchItem,
                                            converted);

                                        // A blank group key falls back to the collection's
                                        // fallback series title.
                                        var safeGroupKey = !string.IsNullOrWhiteSpace(groupKey)
                                            ? groupKey
                                            : fallbackSeriesTitle;

                                        // The rebuilt collection replaces the entry and takes over
                                        // the match fields; a missing requested title becomes the
                                        // group key.
                                        entries[k] = ProgramConstants.RebuildAsCollection(
                                            safeGroupKey,
                                            collectionEpisodes,
                                            fallbackSeriesTitle);

                                        entries[k].Matched = converted;
                                        entries[k].TmdbId = converted ? matchItem?.TmdbId : null;
                                        entries[k].MatchSource = matchItem?.MatchSource ?? "";
                                        entries[k].StorageKind = storageKind;
                                        entries[k].ProviderDisplayTitle = matchItem?.ProviderDisplayTitle ?? "";
                                        entries[k].RequestedMediaType = matchItem?.RequestedMediaType ?? "";
                                        entries[k].EffectiveMediaType = matchItem?.EffectiveMediaType ?? "";
                                        entries[k].Reason = matchItem?.Reason ?? "";
                                        entries[k].RequestedSeriesTitle = matchItem?.RequestedSeriesTitle ?? safeGroupKey;
                                        entries[k].RequestedYear = matchItem?.RequestedYear;

                                        continue;
                                    }

                                    // Episodes are cut to one per FilePath, the first winning,
                                    // with null paths grouped under an empty key. Example: paths
                                    // A, A, null, B keep the first A, the null one and B.
                                    var uniqueEpisodes =
                                        entry.Episodes?
                                            .GroupBy(ep => ep.FilePath ?? "")
                                            .Select(g => g.First())
                                            .ToList()
                                        ?? new List<EpisodeInfo>();

                                    // For a movie entry, episodes of the movie's own media group
                                    // are dropped.
                                    if (movie != null)
                                    {
                                        uniqueEpisodes = uniqueEpisodes
                                            .Where(e => !IsSameMediaGroupEpisode(e, movie))
                                            .ToList();
                                    }

                                    // uniqueEpisodes is a list of its own, so clearing the entry's
                                    // episodes leaves it intact.
                                    entry.Episodes?.Clear();

                                    // Entries without a movie are rebuilt as TV series from the
                                    // unique episodes and the match response.
                                    if (movie == null)
                                    {
                                        entries[k] = BuildTvSeriesStructureWithFallbacks(
                                            entry,
                                            uniqueEpisodes,
                                            matchResponseSeries);

                                        continue;
                                    }

                                    // A movie entry loses its Movies list and keeps only the
                                    // filtered unique episodes.
                                    entries[k].Movies.Clear();
                                    entries[k].Episodes.Clear();
                                    entries[k].Episodes.AddRange(uniqueEpisodes);
                                }

                                // The debug CSV receives the reshaped entries.
                                SaveMatchDebugCsv(folder, entries);

                                try
                                {
                                    // Exports the response items whose TmdbId equals a non-null
                                    // ApiId of a bootstrap item; the export is best-effort and any
                                    // exception from it is swallowed.
                                    var matchedIdsExport = new LibraryMatchResponse();
                                    matchedIdsExport.MatchedCount = matchResponse.Series.Count(x => x.Value.Matched == true);
                                    foreach (var item in bootstrapItems)
                                    {
                                        var matchedDto = matchResponse.Series.FirstOrDefault(x => x.Value.TmdbId == item.ApiId && item.ApiId != null);
                                        matchedIdsExport.Series.Add(matchedDto.Key, matchedDto.Value);
                                    }

                                    LibraryRequestDebug.ExportMatchedTmdbIds(matchedIdsExport);
                                }
                                catch { }

                                // Group keys of the bootstrap items, blank ones dropped, compared
                                // case-insensitively.
                                var bootstrapGroupKeys = new HashSet<string>(
                                    bootstrapItems?
                                        .Select(MakeSeriesGroupKeyFromBootstrapItem)
                                        .Where(k => !string.IsNullOrWhiteSpace(k))
                                    ?? Enumerable.Empty<string>(),
                                    StringComparer.OrdinalIgnoreCase);

                                // For series entries whose group key is among the bootstrap items,
                                // every episode's posters and thumbnail are set to null; entries
                                // with movies or without episodes are skipped.
                                foreach (var entry in entries)
                                {
                                    if (entry.Movies?.Count > 0)
                                    {
                                        continue;
                                    }

                                    if (entry.Episodes == null || entry.Episodes.Count == 0)
                                        continue;

                                    // The key is the entry's GroupKey, else its first episode's
                                    // series title, else its own series title.
                                    var groupKey = !string.IsNullOrWhiteSpace(entry.GroupKey)
                                        ? entry.GroupKey
                                        : (entry.Episodes?.FirstOrDefault()?.SeriesTitle ?? entry.SeriesTitle);

                                    if (!bootstrapGroupKeys.Contains(groupKey))
                                        continue;

                                    foreach (var ep in entry.Episodes)
                                    {
                                        if (ep == null)
                                            continue;

                                        ep.SeriesPoster = null;
                                        ep.SeriesPoster1 = null;
                                        ep.ThumbnailImage = null;
                                    }
                                }

                                try
                                {
                                    // Under the write lock, the change result's series metadata is
                                    // replaced by metadata gathered from the rebuilt entries and
                                    // the result is saved for the folder; a missing QueueState is
                                    // created first.
                                    if (changeResult != null)
                                    {
                                        if (changeResult.QueueState == null)
                                            changeResult.QueueState = new LibraryChangeQueueState();

                                        _libraryLock.EnterWriteLock();

                                        changeResult.Scan.AllSeriesMetadata.Clear();
                                        changeResult.Scan.AllSeriesMetadata.AddRange(CollectMetadataFromSeriesStructures(entries));

                                        SaveLibraryChangeDetectionResult(folder, changeResult);
                                    }
                                }
                                finally
                                {
                                    try
                                    {
                                        // The lock is released in finally whether the save
                                        // succeeded or threw.
                                        _libraryLock.ExitWriteLockIfHeld();
                                    }
                                    catch { }
                                }

                                pf.SetOverallProgress(0.70, "Affected series rebuilt.");

                                // Success returns the rebuilt entries with the debounce state
                                // taken from the change result.
                                return (entries, pendingPaths, debounceState, ct);
                            }
                            catch (Exception ex)
                            {
                                // Any rebuild failure, storage failures included, ends here: the
                                // tuple has no entries and a new empty debounce state.
                                LibraryDiagnostics.Write("Startup diagnostics: fsDebounce structure rebuild failed. " + ex);

                                try
                                {
                                    pf.AddWarning($"Structure rebuild failed, cached library will stay on screen: {ex.Message}");
                                }
                                catch
                                {
                                }

                                metadataApiClient.Dispose();
                                return (null, pendingPaths, new LibraryDebounceState(), ct);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation returns only the token; with a null debounce state
                            // nothing is marked processed.
                            LibraryDiagnostics.Write("Startup diagnostics: fsDebounce incremental refresh cancelled.");
                            return (null, null, null, ct);
                        }
                    }).ContinueWith(task =>
                    {
                        // Runs after the worker completes, whatever its outcome, and moves onto
                        // the UI thread.
                        this.BeginInvoke(new Action(() =>
                        {
                            // While the dialog is alive, PublishPreparedLibrary gets the worker
                            // task, the serial, the dialog and whether it is visible; a crash
                            // there is logged and the dialog is still dealt with.
                            if (pf != null && pf.IsDisposed == false)
                            {
                                try
                                {
                                    PublishPreparedLibrary(folder, task, serial, pf, !pf.IsHidden);
                                }
                                catch (Exception ex)
                                {
                                    LibraryDiagnostics.Write("Startup diagnostics: PublishPreparedLibrary crashed: " + ex);
                                }

                                // With a FixedSingle border the dialog stays open and offers
                                // library entry; with any other border it is closed.
                                if (this.FormBorderStyle == FormBorderStyle.FixedSingle)
                                    pf.AllowLibraryEntry("Library updated.");
                                else
                                    pf.Close();
                            }
                            else
                            {
                                try
                                {
                                    // With the dialog gone nothing is published; only the returned
                                    // debounce state is marked processed under the main library
                                    // lock, and any failure, including one rethrown by GetResult,
                                    // is ignored.
                                    var result = task.GetAwaiter().GetResult();

                                    if (result.debounceState != null)
                                        GetMainLibraryLockSafely().ExecuteWithWriteLock(() => fsDebounceRunner.MarkProcessed(result.debounceState));
                                }
                                catch { }

                                try
                                {
                                    ((IDisposable)pf)?.Dispose();
                                }
                                catch { }
                            }

                            // Both branches end the operation here and then run any library action
                            // queued meanwhile.
                            _librarySyncActive = false;
                            RunPendingLibraryAction();
                        }));
                    });

                    pf.ShowDialog();
                }
            }));

            // True when any episode of the structure has a non-blank path in the pending set; a
            // null structure or a null Episodes list gives false.
            static bool ContainsAnyAffectedEpisode(
                SeriesStructure structure,
                HashSet<string> pendingPaths)
            {
                if (structure?.Episodes == null)
                    return false;

                return structure.Episodes.Any(e =>
                    !string.IsNullOrWhiteSpace(e.FilePath) &&
                    pendingPaths.Contains(e.FilePath));
            }

            // The same test on the structure's Movies list.
            static bool ContainsAnyAffectedMovie(
                SeriesStructure structure,
                HashSet<string> pendingPaths)
            {
                if (structure?.Movies == null)
                    return false;

                return structure.Movies.Any(m =>
                    !string.IsNullOrWhiteSpace(m.FilePath) &&
                    pendingPaths.Contains(m.FilePath));
            }
        }

        /// <summary>
        /// The rebuild covers the whole scan, so each file keeps the first structure that holds it,
        /// a rebuilt one before a cached one, and each title of the folder is stored and published
        /// once; a structure holding a file that is gone is not kept.
        /// </summary>
        private static List<SeriesStructure> EachTitleOnce(List<SeriesStructure> entries, List<SeriesStructure> existingStructures)
        {
            // Paths compare ordinally and ignore case, so C:\A.mkv and c:\a.mkv count as one file.
            var heldPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var titlesOnce = new List<SeriesStructure>();
            // Rebuilt structures, everything after the first existingStructures.Count entries, are
            // tried before the cached ones. Example: cached A holds p1 and rebuilt A' holds p1 and
            // p2; A' is kept, and A is dropped because p1 is already held.
            foreach (var structure in entries.Skip(existingStructures.Count).Concat(existingStructures))
            {
                // A structure that is not a movie and has no Episodes yields no paths and is never
                // kept.
                var paths = structure.IsMovie || structure.Episodes != null
                    ? LibraryLifecycleStore.Paths(structure).ToList()
                    : new List<string>();
                // A single missing file drops the whole structure.
                if (paths.Count > 0 && paths.All(File.Exists) && !paths.Any(heldPaths.Contains))
                    titlesOnce.Add(structure);
                // Paths are marked held even for a dropped structure, so a later structure sharing
                // one of them is dropped too.
                heldPaths.UnionWith(paths);
            }
            return titlesOnce;
        }
    }
}
