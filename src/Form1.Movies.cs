/*
 * Rescans a library from its persisted pending paths. A worker task scans the whole folder again,
 * stores fresh series metadata under _libraryLock, splits cached structures into reused and
 * affected ones, re-checks matches for groups with changed episodes and runs one database storage
 * pass. The entries are saved to the bootstrap cache, reduced with EachTitleOnce, reshaped into
 * collections or TV structures and posted to the UI thread, which loads them only while ct is not
 * cancelled and no newer load has taken _libraryLoadSerial. The dialog stays modal until the
 * posted step closes it or opens library entry, and the worker's finally clears the load flags and
 * runs RunPendingLibraryAction.
 */
using SolriRen.Dtos;
using SolriRen.Services;
using SolriRen.Scanning;

namespace SolriRen
{
    public partial class Form1 : Form
    {        private void StartCachedLibraryAffectedMediaScan(
            string folder,
            LibraryScanDiffResult diffResult,
            CancellationToken ct)
        {
            // Claims the next load number; the posted load below is skipped once a newer load has
            // moved _libraryLoadSerial on.
            var serial = _libraryLoadSerial + 1;
            _libraryLoadSerial = serial;

            // Disposed after ShowDialog returns at the end of this method.
            using var pf = new ProgressForm(false);
            pf.SetTitle("Library rescan");

            try
            {
                // A failure to position the dialog is ignored.
                ApplyModalPosition(pf);
            }
            catch
            {
            }

            pf.Show(this);

            // The worker is not awaited; ShowDialog below keeps the UI thread in a modal loop
            // while it runs.
            Task.Run(() =>
            {
                try
                {
                    // Pending paths come from the library cache for this folder.
                    var pendingPaths = LibraryCache.LoadPendingPaths(folder);

                    // A fresh debounce state; it is saved only on the unrecognized-files exit.
                    LibraryDebounceState debounceState = new ();

                    // With nothing pending the dialog is closed on the UI thread, and the finally
                    // still clears the flags and runs any pending action.
                    if (pendingPaths == null || pendingPaths.Count == 0)
                    {
                        try
                        {
                            BeginInvoke(new Action(() => pf.Close()));
                        }
                        catch
                        {
                        }

                        return;
                    }

                    try
                    {
                        pf.AddInfo($"Changed media files: {pendingPaths.Count:N0}");
                    }
                    catch { }

                    LibraryScanResult fullScanResult;

                    try
                    {
                        // The folder is scanned again in full, without a cancellation token.
                        fullScanResult = LibraryScanOrganizer.Build(folder);

                        LibraryCache.UpdateResolvedIdentity(CollectMetadataFromSeriesStructures(fullScanResult));
                        // The write lock is taken only after the scan; the finally releases it
                        // whichever step throws. An exception here leaves the worker, as only
                        // cancellation is caught further out.
                        _libraryLock.EnterWriteLock();
                        diffResult.AllSeriesMetadata.Clear();
                        diffResult.AllSeriesMetadata.AddRange(CollectMetadataFromSeriesStructures(fullScanResult));

                        SaveLibraryChangeDetectionResult(folder, diffResult);
                    }
                    finally
                    {
                        _libraryLock.ExitWriteLockIfHeld();
                    }

                    // A new result rooted at folder receives the full scan's lists, so every later
                    // step sees the whole library.
                    var scanResult = new LibraryScanResult
                    {
                        RootFolder = folder
                    };

                    scanResult.AllEpisodes.AddRange(fullScanResult.AllEpisodes ?? new List<LibraryEpisode>());
                    scanResult.AllMovies.AddRange(fullScanResult.AllMovies ?? new List<LibraryMovie>());
                    scanResult.Series.AddRange(fullScanResult.Series ?? new List<LibraryScanSeries>());

                    // Every scanned episode adds its series title, so the series scope counts the
                    // whole library.
                    var affectedSeriesTitles = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

                    foreach (var episode in scanResult.AllEpisodes)
                    {
                        if (!string.IsNullOrWhiteSpace(episode.SeriesTitle))
                            affectedSeriesTitles.Add(episode.SeriesTitle);
                    }

                    var affectedMovieTitles = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);

                    foreach (var movie in scanResult.AllMovies)
                    {
                        var movieTitle = string.IsNullOrWhiteSpace(movie.MovieTitle)
                            ? movie.FileName
                            : movie.MovieTitle;

                        if (!string.IsNullOrWhiteSpace(movieTitle))
                            affectedMovieTitles.Add(movieTitle);
                    }

                    // Episodes and movies on a pending path decide whether anything is rebuilt.
                    var affectedEpisodes = scanResult.AllEpisodes
                        .Where(e => !string.IsNullOrWhiteSpace(e.FilePath) && pendingPaths.Contains(e.FilePath))
                        .ToList();

                    var affectedMovies = scanResult.AllMovies
                        .Where(m => !string.IsNullOrWhiteSpace(m.FilePath) && pendingPaths.Contains(m.FilePath))
                        .ToList();

                    // Unlike the change-detection refresh, this test does not check whether the
                    // pending files still exist, so a batch made only of removed files also ends
                    // here.
                    if (affectedEpisodes.Count == 0 && affectedMovies.Count == 0)
                    {
                        pf.SetOverallProgress(1, "Changed files were not recognized. Nothing to update.");

                        try
                        {
                            // The empty debounce state is saved on the UI thread; a failure to
                            // post it is ignored.
                            BeginInvoke(new Action(() => SaveDebounceState(folder, debounceState)));
                        }
                        catch { }

                        return;
                    }

                    // Cached structures are read under the folder's series and movie keys; a
                    // missing or null list is treated as empty.
                    var cache = LibraryCache.Load();

                    if (!cache.TryGetValue(LibraryCache.BuildCacheKey(folder, "series", ""), out var cachedSeries) || cachedSeries == null)
                        cachedSeries = new List<SeriesStructure>();

                    if (!cache.TryGetValue(LibraryCache.BuildCacheKey(folder, "movies", ""), out var cachedMovies) || cachedMovies == null)
                        cachedMovies = new List<SeriesStructure>();

                    var existingStructures = new List<SeriesStructure>();
                    var affectedStructures = new List<SeriesStructure>();

                    // An exception on one structure is swallowed and only ends the work on that
                    // structure.
                    foreach (var structure in cachedSeries.Concat(cachedMovies))
                    {
                        try
                        {
                            LibraryCache.NormalizeStructureTexts(structure);

                            if (!string.IsNullOrWhiteSpace(structure.SeriesTitle))
                                affectedSeriesTitles.Add(structure.SeriesTitle);

                            // A series structure is affected only when one of its own episode
                            // paths is pending; a file added to a series does not mark its cached
                            // structure here.
                            if (structure.Episodes != null)
                            {
                                bool hasAffectedEpisode = structure.Episodes.Any(e =>
                                    !string.IsNullOrWhiteSpace(e.FilePath) &&
                                    pendingPaths.Contains(e.FilePath));

                                if (hasAffectedEpisode)
                                    affectedStructures.Add(structure);
                                else
                                    existingStructures.Add(structure);

                                affectedStructures.RemoveAll(s =>
                                    s != null &&
                                    !string.IsNullOrWhiteSpace(s.SeriesTitle) &&
                                    affectedSeriesTitles.Contains(s.SeriesTitle) &&
                                    !affectedStructures.Contains(s));

                                foreach (var ep in structure.Episodes)
                                {
                                    if (ep == null)
                                        continue;

                                    if (!string.IsNullOrWhiteSpace(ep.FilePath) &&
                                        pendingPaths.Contains(ep.FilePath) && !affectedStructures.Contains(structure))
                                    {
                                        affectedStructures.Add(structure);
                                    }

                                    if (!string.IsNullOrWhiteSpace(ep.SeriesTitle))
                                        affectedSeriesTitles.Add(ep.SeriesTitle);

                                    // If the path also belongs to an affected movie, the structure
                                    // is removed from the affected list.
                                    if (affectedMovies.Any(m => m.FilePath == ep.FilePath))
                                        affectedStructures.Remove(structure);
                                }
                                continue;
                            }

                            if (structure.Movies != null)
                            {
                                // A structure without Episodes is split on whether one of its
                                // movie files is pending, and its movie titles, or file names,
                                // feed the movie scope.
                                bool hasAffectedMovie = structure.Movies.Any(m =>
                                    !string.IsNullOrWhiteSpace(m.FilePath) &&
                                    pendingPaths.Contains(m.FilePath));

                                if (hasAffectedMovie)
                                    affectedStructures.Add(structure);
                                else
                                    existingStructures.Add(structure);

                                foreach (var movie in structure.Movies)
                                {
                                    if (movie == null)
                                        continue;

                                    if (!string.IsNullOrWhiteSpace(movie.FilePath) &&
                                        pendingPaths.Contains(movie.FilePath) && !affectedStructures.Contains(structure))
                                    {
                                        affectedStructures.Add(structure);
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

                    try
                    {
                        pf.AddInfo($"Cached structures reused: {existingStructures.Count}");
                        pf.AddInfo($"Structures that need update: {affectedStructures.Count}");
                        pf.AddInfo($"Isolated series scope: {affectedSeriesTitles.Count}");
                        pf.AddInfo($"Isolated movie scope: {affectedMovieTitles.Count}");
                    }
                    catch { }

                    pf.SetOverallProgress(0.35, "Structuring only changed media...");

                    try
                    {
                        // The response is built from the full scan; the client serves only the
                        // candidate checks and is disposed when this try block ends.
                        var matchResponse = BuildLibraryMatchResponse(scanResult, out var matchItemsByGroup, out var fullMatchRequest);
                        using var metadataApiClient = new MetadataApiClient();

                        // Group keys come only from changed episodes, compared case-insensitively.
                        var affectedGroupKeys = new HashSet<string>(
                            affectedEpisodes
                                .Select(MakeSeriesGroupKey),
                            StringComparer.OrdinalIgnoreCase);

                        var matchResponseSeries = matchResponse?.Series;

                        foreach (var groupKey in affectedGroupKeys)
                        {
                            var matchItem = matchResponseSeries != null && matchResponseSeries.TryGetValue(groupKey, out var item)
                                ? item
                                : null;

                            // A group the response already marks as matched needs no further
                            // check.
                            if (matchItem?.Matched == true)
                                continue;

                            var episodesForGroup = affectedEpisodes
                                .Where(e => string.Equals(MakeSeriesGroupKey(e), groupKey, StringComparison.OrdinalIgnoreCase))
                                .ToList();

                            var requestItem = fullMatchRequest?.Series
                                ?.FirstOrDefault(x =>
                                    string.Equals((x.FolderName ?? x.SeriesTitle ?? "").Trim(), groupKey, StringComparison.OrdinalIgnoreCase));

                            // Full paths of the group's changed episodes, blanks dropped.
                            var matchedPaths = episodesForGroup
                                .Select(e => SafeFullPath(e.FilePath))
                                .Where(x => !string.IsNullOrWhiteSpace(x))
                                .ToList();

                            // A group with no response item gets one built from its request item
                            // and a minimal LibraryScanSeries.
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
                                    matchedPaths);
                            }

                            // A flagged candidate is cleared only when RejectReturnedMediaMatch
                            // returns true; it is then unmatched, marked UserRejected and recorded
                            // as a rejected tv match for this folder.
                            if (matchItem != null &&
                                ShouldRejectMatchedCandidate(matchItem, metadataApiClient))
                            {
                                if (RejectReturnedMediaMatch(matchItem, metadataApiClient, MediaMatchRejectionReason.MetadataMismatch, "after incremental match result"))
                                {
                                    matchItem.Matched = false;
                                    matchItem.TmdbId = null;
                                    matchItem.MatchSource = "UserRejected";

                                    RejectSuggestedLibraryMatch(
                                        folder,
                                        groupKey,
                                        "tv",
                                        matchItem.RequestedYear,
                                        matchItem.RequestedFolderName);

                                    try
                                    {
                                        pf.AddInfo($"Wrong returned match rejected: {groupKey} -> {matchItem.MatchedTitle}");
                                    }
                                    catch { }
                                }
                            }

                            try
                            {
                                pf.AddInfo($"Changed group match check: {groupKey} -> {matchItem?.Matched == true}");
                            }
                            catch { }
                        }

                        // Reused structures go first and must stay at the front for EachTitleOnce.
                        var entries = new List<SeriesStructure>();
                        entries.AddRange(existingStructures);

                        pf.SetOverallProgress(0.50, "Database matching affected series...");

                        // The same context serves the storage pass and later tells whether ready
                        // titles were already published.
                        var processingContext = processingContextFactory();
                        var tmdbDbPath = TmdbPaths.GetTmdbDbPath()?.Trim();

                        // A single storage pass, synchronous on this worker, mapping progress onto
                        // 0.50 to 0.70: 45 of 90 gives 0.60, and a total of 0 counts as 1.
                        var storageResult = LibraryStorageExecutor.Execute(
                            scanResult,
                            tmdbDbPath,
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
                            processingContext: processingContext
                        );

                        // Its structures follow the reused ones, as EachTitleOnce requires.
                        entries.AddRange(storageResult.Structures ?? new List<SeriesStructure>());

                        DeferredStoragePersistence.Clear();

                        // Bootstrap items are built before the TV fallbacks are added and before
                        // EachTitleOnce.
                        var bootstrapItems = MovieLibraryStructureBuilder.BuildBootstrapSeriesItemsForIncrementalScan(
                                scanResult,
                                entries
                            );

                        SaveBootstrapCacheSafe(folder, bootstrapItems, pf);
                        // Preview files are committed after the bootstrap cache is saved.
                        CommitBootstrapPreviewFiles(folder, bootstrapItems);

                        // TV fallbacks come from the scanned series, the response and the storage
                        // pass's structures.
                        var backendTvFallbacks = MovieLibraryStructureBuilder.BuildBackendTvFallbacks(
                            scanResult.Series,
                            matchResponse,
                            storageResult.Structures);

                        entries.AddRange(backendTvFallbacks);

                        // After this each file sits in one structure at most, a rebuilt one
                        // preferred over a cached one.
                        entries = EachTitleOnce(entries, existingStructures);

                        // Same reshaping as in the change-detection refresh, but without its skip
                        // for IsMovie entries that have no movie, so such an entry can reach the
                        // TV rebuild here.
                        for (var k = 0; k < entries.Count; k++)
                        {
                            var entry = entries[k];
                            var movie = entry.Movies?.FirstOrDefault();
                            var episode = entry.Episodes?.FirstOrDefault();

                            // When the first movie slot is empty but the first episode is a movie
                            // episode, the movie is looked up by that episode's path.
                            if (movie == null && (episode?.IsMovieEpisode ?? false))
                                movie = entry.Movies?.FirstOrDefault(x => episode.FilePath == x.FilePath);

                            if (string.IsNullOrWhiteSpace(movie?.MovieTitle) &&
                                string.IsNullOrWhiteSpace(entry.SeriesTitle))
                            {
                                continue;
                            }

                            var groupKey = movie?.MovieTitle ?? entry.SeriesTitle;

                            // Entries chosen for conversion are rebuilt as collections; the rest
                            // fall through to the episode clean-up.
                            if (ShouldConvertReturnedEntryToCollection(entry, movie, matchResponseSeries))
                            {
                                var collectionEpisodes = new List<LibraryEpisode>();

                                if (movie != null)
                                {
                                    collectionEpisodes.AddRange(
                                        (scanResult.AllEpisodes ?? new List<LibraryEpisode>())
                                            .Where(e => IsSameMediaGroupEpisode(e, movie)));

                                    if (collectionEpisodes.Count == 0)
                                    {
                                        // A movie with no episodes of its media group becomes a
                                        // one-episode collection, season 1, episode 1.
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

                                var matchItem = GetMatchItemForCollectionEntry(movie, matchResponseSeries);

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
                                    collectionEpisodes.Select(e => SafeFullPath(e.FilePath)).Where(x => !string.IsNullOrWhiteSpace(x)).ToList());

                                // UserSelectedTmdbMovie stands in only for working out the storage
                                // kind; the entry keeps the item's own MatchSource.
                                var positiveMatchSource =
                                    !string.IsNullOrWhiteSpace(matchItem?.MatchSource) &&
                                    !string.Equals(matchItem.MatchSource, "UserRejected", StringComparison.OrdinalIgnoreCase)
                                        ? matchItem.MatchSource
                                        : "UserSelectedTmdbMovie";

                                // The item's own StorageKind wins; otherwise it is resolved as a
                                // movie.
                                var storageKind = !string.IsNullOrWhiteSpace(matchItem?.StorageKind)
                                    ? matchItem.StorageKind
                                    : SourceCategory.ResolveStorageKind(
                                        "movie",
                                        positiveMatchSource,
                                        matchItem?.TmdbId,
                                        matchItem?.MatchedTitle ?? movie?.MovieTitle ?? entry.SeriesTitle);

                                // Matched needs a matched item, a TMDb id and a confirmed metadata
                                // storage kind.
                                var converted = matchItem?.Matched == true &&
                                                matchItem.TmdbId.HasValue &&
                                                SourceCategory.IsConfirmedMetadataStorageKind(storageKind);

                                var fallbackSeriesTitle = GetMovieCollectionFallbackSeriesTitle(
                                    movie,
                                    matchItem,
                                    converted);

                                // A blank group key falls back to the fallback series title.
                                var safeGroupKey = !string.IsNullOrWhiteSpace(groupKey)
                                    ? groupKey
                                    : fallbackSeriesTitle;

                                // The rebuilt collection replaces the entry and takes over the
                                // match fields.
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

                            // One episode per FilePath, the first winning; null paths group under
                            // an empty key.
                            var uniqueEpisodes =
                                entry.Episodes?
                                    .GroupBy(ep => ep.FilePath ?? "")
                                    .Select(g => g.First())
                                    .ToList()
                                ?? new List<EpisodeInfo>();

                            // For a movie entry, episodes of the movie's own media group are
                            // dropped.
                            if (movie != null)
                            {
                                uniqueEpisodes = uniqueEpisodes
                                    .Where(e => !IsSameMediaGroupEpisode(e, movie))
                                    .ToList();
                            }

                            entry.Episodes?.Clear();

                            if (movie == null)
                            {
                                // Entries without a movie are rebuilt as TV series from the unique
                                // episodes.
                                entries[k] = BuildTvSeriesStructureWithFallbacks(
                                    entry,
                                    uniqueEpisodes,
                                    matchResponseSeries);

                                continue;
                            }

                            // A movie entry loses its Movies list and keeps only the filtered
                            // unique episodes.
                            entries[k].Movies.Clear();
                            entries[k].Episodes.Clear();
                            entries[k].Episodes.AddRange(uniqueEpisodes);
                        }

                        // The debug CSV receives the reshaped entries.
                        SaveMatchDebugCsv(folder, entries);

                        // Unlike the change-detection refresh, this export has no try of its own,
                        // so an exception in it reaches the rebuild catch below before anything is
                        // published.
                        LibraryRequestDebug.ExportMatchedTmdbIds(
                            new()
                            {
                                MatchedCount = matchResponse.Series.Count(x => x.Value.Matched == true),
                                Series = new(bootstrapItems.Select(i=> matchResponse.Series.FirstOrDefault(x=> x.Value.TmdbId==i.ApiId && i.ApiId!=null).Value)),
                            });

                        // Group keys of the bootstrap items, blank ones dropped, compared
                        // case-insensitively.
                        var bootstrapGroupKeys = new HashSet<string>(
                            bootstrapItems?
                                .Select(MakeSeriesGroupKeyFromBootstrapItem)
                                .Where(k => !string.IsNullOrWhiteSpace(k))
                            ?? Enumerable.Empty<string>(),
                            StringComparer.OrdinalIgnoreCase);

                        // For series entries whose group key is among the bootstrap items, every
                        // episode's posters and thumbnail are set to null.
                        foreach (var entry in entries)
                        {
                            if (entry.Movies?.Count > 0)
                            {
                                continue;
                            }

                            if (entry.Episodes == null || entry.Episodes.Count == 0)
                                continue;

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

                        // When ready titles were already published, the context's initial progress
                        // is suppressed before loading.
                        if (processingContext.ReadyTitlesPublished)
                            processingContext.SuppressInitialProgress();

                        // Loads entries on the UI thread only while the token is not cancelled and
                        // this is still the latest load; otherwise this step does nothing.
                        BeginInvoke(new Action(() =>
                        {
                            if (ct.IsCancellationRequested ||
                                serial != _libraryLoadSerial)
                            {
                                return;
                            }

                            LoadEpisodesFromStructures(entries);

                            // With ready titles already published the dialog offers library entry;
                            // otherwise it closes.
                            if (processingContext.ReadyTitlesPublished)
                                pf.AllowLibraryEntry("Library updated.");
                            else
                                pf.Close();
                        }));
                    }
                    catch (Exception ex)
                    {
                        // A rebuild failure is logged and shown as a warning, and nothing is
                        // loaded.
                        LibraryDiagnostics.Write("Startup diagnostics: pendingScan structure rebuild failed. " + ex);

                        try
                        {
                            pf.AddWarning($"Structure rebuild failed, cached library will stay on screen: {ex.Message}");
                        }
                        catch
                        {
                        }

                        return;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is only logged; the finally still runs.
                    LibraryDiagnostics.Write("Startup diagnostics: pendingScan incremental refresh cancelled.");
                }
                finally
                {
                    // Every exit of the worker clears both flags here.
                    _libraryLoadInProgress = false;
                    _librarySyncActive = false;

                    try
                    {
                        // The pending action is posted to the UI thread; if posting fails, it is
                        // run directly on this worker.
                        BeginInvoke(new Action(RunPendingLibraryAction));
                    }
                    catch
                    {
                        try { RunPendingLibraryAction(); } catch { }
                    }
                }
            });

            // Keeps the UI thread in a modal loop until the dialog closes; the posted load and
            // close run inside it.
            pf.ShowDialog();
        }
    }
}
