/*
 * Runs a full library import for one root folder. It shows a launch window, resets the thumbnail
 * and poster workers, prepares the cache databases, matches folders by size on a background
 * thread, scans and counts titles, resolves metadata when both metadata services exist, then
 * records unidentified files and prints a summary. A serial number taken at the start is compared
 * after each long await, so a newer import supersedes an older one, which then returns early and
 * closes its own windows. The form stays disabled while the import runs and is re-enabled by
 * whichever run is still current.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using SkiaSharp;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using SolriRen.Configuration;
using SolriRen.Dtos;
using SolriRen.Models;
using SolriRen.Services;
using SolriRen.Services.AiSubtitles;
using Timer = System.Windows.Forms.Timer;

namespace SolriRen
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Nearly every step has its own try/catch, so a failing window, cache setup or metadata
        /// call does not stop the import; only exceptions from the main body reach the outer
        /// handlers.
        /// </summary>
        private async Task LoadLibraryFromFolder(string folder)
        {
            // A missing folder ends the call silently, before any state is touched or any window
            // is shown.
            if (!Directory.Exists(folder))
                return;

            var libraryImportTimer = System.Diagnostics.Stopwatch.StartNew();
            LibraryDiagnostics.Write($"Full import started. folder={folder}");

            // Each call claims a new serial, and every later check of mySerial against
            // _libraryLoadSerial tells this run whether another import has started since; a run
            // holding 3 stops once a second call has raised the counter to 4.
            int mySerial = Interlocked.Increment(ref _libraryLoadSerial);
            _libraryImportRunning = true;
            // Retry counts and artwork counters are reset so that retry decisions and artwork
            // progress start fresh for this import.
            _automaticRetryCounts.Clear();
            Interlocked.Exchange(ref _artworkCompleted, 0);
            Interlocked.Exchange(ref _artworkTotal, 0);

            LaunchProgressForm? launchProgress = null;
            ProgressForm? pf = null;

            try
            {
                // Any failure building or showing the launch window leaves launchProgress null,
                // and the later ?. calls then skip it.
                launchProgress = new LaunchProgressForm();
                try
                {
                    launchProgress.PositionNearOwner(this);
                }
                catch
                {
                }
                launchProgress.SetTitle("Launching identification process");
                launchProgress.SetStatus("Preparing scan environment...");
                launchProgress.Show(this);
                launchProgress.Refresh();

                // Yielding returns control to the message loop so the launch window can paint
                // before the heavier setup continues.
                await Task.Yield();
                StartupDiagnostics.Write(
                    "Library import: preparation window shown; continuing initialization.");
            }
            catch
            {
                launchProgress = null;
            }

            // This check runs outside the main try/finally, so a superseded run has to close and
            // dispose the launch window itself here.
            if (mySerial != _libraryLoadSerial)
            {
                launchProgress?.Close();
                launchProgress?.Dispose();
                return;
            }

            StartupDiagnostics.Write("Library import: resetting previous workers.");
            try
            {
                // The previous run's token is cancelled so its background work stops before new
                // workers replace it; errors from an already disposed source are swallowed.
                _thumbLoadCts?.Cancel();
                _thumbLoadCts?.Dispose();
            }
            catch
            {
            }

            try { _posterQueue?.Dispose(); } catch { }

            // The new token ct is passed to the cache setup, the folder match and metadata
            // resolution, so the next import can cancel all of them through this source.
            _thumbLoadCts = new CancellationTokenSource();
            var ct = _thumbLoadCts.Token;
            // The new queue fetches at most four posters at once.
            _posterQueue = new PosterQueue(maxConcurrentPosters: 4);

            int filesFound = 0, seriesFound = 0, moviesFound = 0, episodesFound = 0, metadataResolvedCount = 0;
            var matchedSeriesStructures = new List<SeriesStructure>();
            var resolvedSeriesList = new List<ResolvedLibrarySeries>();
            MetadataApiClient? metadataApiClient = null;

            try
            {
                launchProgress?.SetStatus("Connecting metadata client...");
                // A failure creating the client is swallowed and leaves metadataApiClient null.
                metadataApiClient = new MetadataApiClient(new BackendOptions());
                StartupDiagnostics.Write("Library import: metadata client initialized.");
            }
            catch
            {
            }

            try
            {
                try
                {
                    // Clear old cards/UI first.
                    launchProgress?.SetStatus("Clearing previous UI state...");
                    DisposeLibraryCards();
                    _selectedPreviewSeriesId = null;
                    _publishedTitleKeys.Clear();
                    _enrichmentStarted.Clear();

                    _activeLifecycleRoot = folder;
                    // The form is disabled for the import; it is re-enabled after finalizing and
                    // again in the finally block for the current run.
                    Enabled = false;

                    string tmdbDbPath = TmdbPaths.GetTmdbDbPath();

                    // Initialize DB before launch UI if needed.
                    try
                    {
                        launchProgress?.SetStatus("Ensuring local cache databases...");
                        StartupDiagnostics.Write("Library import: initializing cache databases.");
                        // Both cache databases are prepared on a thread pool thread; any failure,
                        // including cancellation through ct, is swallowed and the import
                        // continues.
                        await Task.Run(() =>
                        {
                            TmdbCache.EnsureDatabase();
                            LibraryCache.EnsureDatabase();
                        }, ct);
                        StartupDiagnostics.Write("Library import: cache databases initialized.");
                    }
                    catch
                    {
                    }

                    try
                    {
                        launchProgress?.SetStatus("Opening progress window...");
                        // The progress window opens at 1% with the phase 1 title before the
                        // long-running match begins.
                        pf = new ProgressForm();
                        pf.RequireReadyContent();
                        pf.SetPhaseTitle("Phase 1/4 Scanning target folder");
                        pf.SetStatus("Scanning folders and collecting video files...");
                        pf.SetOverallProgress(0.01, "Starting scan...");
                        pf.Show(this);
                        pf.Refresh();
                        await Task.Yield();
                    }
                    finally
                    {
                        // This finally closes the launch window whether or not the progress window
                        // opened, and nulling the field stops the outer finally from disposing it
                        // a second time.
                        try
                        {
                            if (launchProgress != null && !launchProgress.IsDisposed)
                                launchProgress.Close();
                        }
                        catch
                        {
                        }

                        try
                        {
                            launchProgress?.Dispose();
                        }
                        catch
                        {
                        }

                        launchProgress = null;
                    }

                    // Match folder structures in background (won't freeze UI)
                    MatchAwareSnapshot? matchResponse = null;
                    var matchItemsByGroup =
                        new Dictionary<string, LibrarySeriesMatchItemDto>(StringComparer.Ordinal);
                    // Matching runs on a thread pool thread; ConfigureAwait(true) brings execution
                    // back to the UI thread, which the later window and form updates require.
                    await Task.Run(() =>
                    {
                        var matchService = LibraryFolderMatchService.CreateDefault();
                        // The match progress callback is a no-op, and size-only matches are
                        // removed before the results are applied to the folder with metadata
                        // fetching skipped.
                        matchResponse = matchService.MatchBySize(
                            folder,
                            _ => { },
                            ct)
                            .WithoutSizeOnlyMatches();

                        LibraryFolderService.ApplyMatchResults(
                            folder,
                            matchResponse,
                            skipMetadataFetch: true);

                        foreach (var item in matchResponse.Items)
                        {
                            // Items outside the root, or whose relative path is empty or
                            // whitespace, are left out of the lookup.
                            if (!TryGetFolderRelativeToRoot(
                                    folder,
                                    item.FolderPath,
                                    out var relativeFolder) ||
                                string.IsNullOrWhiteSpace(relativeFolder))
                            {
                                continue;
                            }

                            // Keys are normalized relative folder names compared ordinally; when
                            // two items share a key, the later one overwrites the earlier.
                            string key = NormalizeShowFolderKey(relativeFolder);
                            if (!string.IsNullOrWhiteSpace(key))
                                matchItemsByGroup[key] = item;
                        }
                    }, ct).ConfigureAwait(true);

                    // Returning here still runs the outer finally, which for a superseded run
                    // closes this run's progress window.
                    if (mySerial != _libraryLoadSerial) return;

                    pf?.SetPhaseTitle("Phase 2/4 Identifying titles");
                    pf?.SetStatus("Matching titles with the metadata service...");
                    // Structures with IsMovie false count as series and contribute their episode
                    // counts; each movie counts once.
                    matchedSeriesStructures.AddRange(await LibraryScanner.ScanLibraryAsync(folder));
                    seriesFound = matchedSeriesStructures.Count(x => !x.IsMovie);
                    moviesFound = matchedSeriesStructures.Count(x => x.IsMovie);
                    episodesFound = matchedSeriesStructures.Where(x => !x.IsMovie).Sum(x => x.Episodes.Count);
                    // The scan recorded every video file it found, matched or not.
                    filesFound = LifecycleStore.Read(folder).Sum(title => LibraryLifecycleStore.Paths(title.Structure).Count());
                    if (mySerial != _libraryLoadSerial) return;

                    // Metadata is resolved only for the titles the scan identified.
                    if (_metadataService != null &&
                        _movieMetadataService != null &&
                        matchedSeriesStructures.Count > 0)
                    {
                        // Metadata failures, including cancellation, are caught here and reported
                        // on the progress window, so the import still goes on to finalize.
                        try
                        {
                            pf?.SetPhaseTitle("Phase 4/4 Resolving metadata");
                            pf?.SetStatus("Resolving metadata from backend and rebuilding UI...");
                            pf?.SetOverallProgress(0.76, "Resolving metadata...");

                            var metadataTimer = System.Diagnostics.Stopwatch.StartNew();
                            var resolver = new LibraryResolverService(_metadataService, _movieMetadataService);

                            // PublishResolvedSeriesAsIdentified is passed to the resolver as its
                            // callback, together with the root folder and ct.
                            resolvedSeriesList = await resolver.ResolveLibraryAsync(
                                matchedSeriesStructures,
                                PublishResolvedSeriesAsIdentified,
                                folder,
                                ct);

                            LibraryDiagnostics.Write(
                                $"Metadata resolution completed. elapsedMs={metadataTimer.ElapsedMilliseconds}, series={matchedSeriesStructures.Count}, resolved={resolvedSeriesList.Count(x => x.Metadata != null)}");
                            // A title counts as resolved only when its Metadata is non-null, so 40
                            // structures with 3 null results show as 37/40.
                            metadataResolvedCount = resolvedSeriesList.Count(x => x.Metadata != null);

                            try
                            {
                                pf?.AddInfo("");
                                pf?.AddInfo("────── Metadata resolve summary ──────");
                                pf?.AddInfo($"Series to resolve: {matchedSeriesStructures.Count}");
                                pf?.AddInfo($"Metadata resolved: {metadataResolvedCount}");
                                pf?.AddInfo("──────────────────────────────────────");
                                pf?.SetOverallProgress(
                                    0.90,
                                    $"Metadata resolved: {metadataResolvedCount}/{matchedSeriesStructures.Count}");
                            }
                            catch
                            {
                            }
                        }
                        catch (Exception metaEx)
                        {
                            try
                            {
                                pf?.AddError($"Metadata resolve failed: {metaEx.Message}");
                                pf?.SetOverallProgress(0.90, "Metadata resolve failed, continuing...");
                            }
                            catch
                            {
                            }
                        }
                    }

                    if (mySerial != _libraryLoadSerial) return;

                    // Unidentified files are finalized from the size-match snapshot and the
                    // scanned structures before the form is re-enabled.
                    FinalizeUnidentified(folder, matchResponse, matchedSeriesStructures);
                    Enabled = true;
                    // The ready message depends only on whether any title key was published during
                    // this run, since the keys were cleared at the start.
                    pf?.AllowLibraryEntry(
                        _publishedTitleKeys.Count > 0
                            ? "Your library is ready. Additional artwork can continue in the background."
                            : "No titles are ready yet. Open library status for unidentified files or retryable errors.");
                    RefreshLifecycleStatus();

                    // The empty catch keeps any failure while writing the summary from failing the
                    // import.
                    try
                    {
                        pf.SetPhaseTitle("Phase 4/4 Completed");
                        pf.SetStatus("Scan completed");
                        pf.AddInfo("");
                        pf.AddInfo("──────── Scan summary ────────");
                        pf.AddInfo($"Video files found: {filesFound}");
                        pf.AddInfo($"Series matched: {seriesFound}");
                        pf.AddInfo($"Movies matched: {moviesFound}");
                        pf.AddInfo($"Episodes matched: {episodesFound}");
                        // The unmatched count is clamped at zero: 120 files with 100 episodes and
                        // 5 movies gives 15, while 10 files with 8 episodes and 4 movies would
                        // give -2 and shows 0.
                        pf.AddInfo($"Unmatched files: {Math.Max(0, filesFound - episodesFound - moviesFound)}");
                        pf.AddInfo($"Metadata resolved: {metadataResolvedCount}");
                        pf.AddInfo("──────────────────────────────");
                        pf.SetOverallProgress(1.0, "Completed");
                        LibraryDiagnostics.Write(
                            $"Full import completed. elapsedMs={libraryImportTimer.ElapsedMilliseconds}, files={filesFound}, series={seriesFound}, metadata={metadataResolvedCount}");
                    }
                    catch
                    {
                    }
                }
                catch (OperationCanceledException) when (mySerial != _libraryLoadSerial)
                {
                    // A newer import cancelled this run's token: it was superseded, not failed.
                }
                catch (Exception ex)
                {
                    try
                    {
                        pf?.AddError(ex.Message);
                    }
                    catch
                    {
                    }

                    // Any other failure in the import body shows the full exception text in a
                    // message box after logging it to the progress form.
                    MessageBox.Show(ex.ToString(), "LoadLibraryFromFolder ERROR");
                }
            }
            finally
            {
                // Only the current run clears the running flag and re-enables the form, so a
                // superseded run cannot unlock the UI while the newer import is still working.
                if (mySerial == _libraryLoadSerial)
                {
                    _libraryImportRunning = false;
                    // The next automatic retry is scheduled 15 seconds after this import ends.
                    _nextAutomaticRetry = DateTime.UtcNow.AddSeconds(15);
                    Enabled = true;
                    // On success this repeats the call made after finalizing; after a failure this
                    // is the first place library entry is allowed.
                    pf?.AllowLibraryEntry(
                        _publishedTitleKeys.Count > 0
                            ? "Your library is ready. Additional artwork can continue in the background."
                            : "No titles are ready yet. Open library status for unidentified files or retryable errors.");
                }
                else
                {
                    // A superseded run closes the progress window it opened; the newer run shows
                    // its own.
                    try
                    {
                        pf?.Close();
                        pf?.Dispose();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // The launch window is still open here only when an exception escaped before
                    // the inner finally closed it, and it is closed for both current and
                    // superseded runs.
                    if (launchProgress != null && !launchProgress.IsDisposed)
                        launchProgress.Close();
                }
                catch
                {
                }

                try
                {
                    launchProgress?.Dispose();
                }
                catch
                {
                }
            }
        }
    }
}
