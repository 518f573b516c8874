using SolriRen.Models;
using SolriRen.Scanning;
using SolriRen.Services;

namespace SolriRen
{
    /// <summary>
    /// The library state of the main window (services, load serial, running flags, artwork
    /// counters), the start of the library's background work, and the steps the imports share:
    /// publishing resolved titles, applying a library folder from the settings and the operation
    /// slot that keeps two library runs from overlapping.
    /// </summary>
    public partial class Form1
    {
        private MetadataApiClient _metadataApiClient;
        private SeriesMetadataService _metadataService;
        private MovieMetadataService _movieMetadataService;
        private LibraryLifecycleStore? _lifecycleStore;

        // Every import, sync and rescan takes the next serial; work that finds the serial changed
        // belongs to a superseded run and leaves the library alone.
        private int _libraryLoadSerial;
        private bool _libraryImportRunning;
        private bool _libraryLoadInProgress;
        private bool _librarySyncActive;
        private bool _automaticRetryRunning;
        private DateTime _nextIdleStatusRefresh = DateTime.MinValue;

        private int _artworkActive;
        private int _artworkCompleted;
        private int _artworkTotal;

        private CancellationTokenSource? _thumbLoadCts;
        private PosterQueue? _posterQueue;

        private LibraryCategory _libraryCategory = LibraryCategory.TvShows;
        private bool _libraryCategoryChosenByUser;
        private LinkLabel _libraryStatusLink;

        // A library action that arrived while another library run held the slot; it runs once the
        // slot is free again (latest wins, since it carries the newest state).
        private Action? _pendingLibraryAction;
        private bool _libraryServicesStarted;
        // Set when the library folder was imported or synced while the saved library was restored
        // at this start (syncs of external import roots do not count).
        private bool _libraryFolderScannedAtStart;

        /// <summary>
        /// Starts the library work that runs in the background of the window: the automatic retry
        /// of pending titles (driven by the status timer), the watcher that hands filesystem changes
        /// to the change-detection refresh, and, for the configured library folder, either the
        /// rescan of changes an earlier session left pending or the launch scan (when scanning on
        /// startup is on). Call once, after the saved library has been restored.
        /// </summary>
        private void StartLibraryServices()
        {
            if (_libraryServicesStarted || IsDisposed)
                return;
            _libraryServicesStarted = true;

            // The retry of pending titles runs from RefreshLifecycleStatus and needs a token
            // source; a library restored from saved state has none until an import makes one.
            _thumbLoadCts ??= new CancellationTokenSource();
            if (_libraryStatusTimer != null)
                _libraryStatusTimer.Tick += (_, _) => RunPendingLibraryAction();

            string folder = (AppSettingsStore.Current.LibraryFolder ?? "").Trim();
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return;

            if (string.IsNullOrWhiteSpace(_activeLifecycleRoot))
                _activeLifecycleRoot = folder;
            StartLibraryChangeDetection(folder);

            HashSet<string> pending;
            try
            {
                pending = LibraryCache.LoadPendingPaths(folder);
            }
            catch (Exception ex)
            {
                LibraryDiagnostics.Write("Startup diagnostics: pending paths unavailable. " + ex.Message);
                pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            if (pending.Count > 0)
            {
                if (TryBeginLibraryOperation())
                {
                    _libraryLoadInProgress = true;
                    StartCachedLibraryAffectedMediaScan(folder, new LibraryScanDiffResult { RootFolder = folder }, _thumbLoadCts.Token);
                }
                return;
            }

            // A folder imported (no saved library) or synced (saved titles changed) at this start has
            // just been scanned, and the launch scan would only repeat it.
            if (AppSettingsStore.Current.ScanLibraryOnStartup && !_libraryImportRunning && !_libraryLoadInProgress
                && !_libraryFolderScannedAtStart)
            {
                _libraryLoadInProgress = true;
                _activeLifecycleRoot = folder;
                StartCoreLibraryScan(folder);
            }
        }

        /// <summary>
        /// Applies the library folder saved in the settings: the watcher follows it, and the
        /// folder is imported again (a changed folder, or a rescan asked for in the settings). A
        /// blank folder empties the library.
        /// </summary>
        private async Task ApplyLibraryFolderAsync(string folder)
        {
            folder = NormalizeLibraryPath(folder);
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                StopLibraryChangeDetection();
                if (string.IsNullOrWhiteSpace(folder))
                {
                    Interlocked.Increment(ref _libraryLoadSerial);
                    try { _thumbLoadCts?.Cancel(); } catch { }
                    DisposeLibraryCards();
                    _publishedTitleKeys.Clear();
                    _enrichmentStarted.Clear();
                    _activeLifecycleRoot = "";
                    _lastSelectedPath = "";
                }
                return;
            }

            _lastSelectedPath = folder;
            StartLibraryChangeDetection(folder);
            await LoadLibraryFromFolder(folder);
        }

        /// <summary>
        /// Full path without a trailing separator, so the same folder typed two ways compares
        /// equal; blank stays blank, and a path that cannot be made full is only trimmed.
        /// </summary>
        private static string NormalizeLibraryPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "";
            string trimmed = path.Trim();
            try
            {
                trimmed = Path.GetFullPath(trimmed);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
            {
            }

            string root = Path.GetPathRoot(trimmed) ?? "";
            return trimmed.Length > root.Length
                ? trimmed.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : trimmed;
        }

        /// <summary>Library folders compare normalized and ignoring case, as Windows paths do.</summary>
        private static bool LibraryPathsEqual(string a, string b)
            => string.Equals(NormalizeLibraryPath(a), NormalizeLibraryPath(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Runs a library scan while the status line shows its progress (percent, 0 to 100), and
        /// puts the normal status back afterwards, whatever the scan's outcome.
        /// </summary>
        private async Task<List<SeriesStructure>> RunWithLibraryStatusProgress(
            Func<IProgress<double>, Task<List<SeriesStructure>>> work)
        {
            // Progress<T> posts to the UI thread it was made on, so the label is only touched there.
            var progress = new Progress<double>(percent =>
            {
                if (_libraryStatusLink is null || _libraryStatusLink.IsDisposed)
                    return;
                double shown = Math.Max(0, Math.Min(100, percent));
                _libraryStatusLink.Text = UiText.T("LIBRARY STATUS") + "\n"
                    + UiText.Format("Scanning library… {0:0}%", shown);
            });

            try
            {
                return await work(progress);
            }
            finally
            {
                _nextIdleStatusRefresh = DateTime.MinValue;
                RefreshLifecycleStatus();
            }
        }

        /// <summary>
        /// The resolver's per-title callback: a title that came back identified is published as a
        /// card at once (on the UI thread); titles without metadata and poster stay off screen. A
        /// card of the same title that still shows an earlier file list (restored from saved state
        /// before this scan) gives way to it, so the title is listed once, with the files it has now.
        /// </summary>
        private Task PublishResolvedSeriesAsIdentified(ResolvedLibrarySeries series)
        {
            if (series?.Structure == null || IsDisposed || Disposing)
                return Task.CompletedTask;
            if (InvokeRequired)
            {
                Invoke(new Action(() => PublishResolvedSeriesAsIdentified(series)));
                return Task.CompletedTask;
            }

            if (LibraryLifecycleStore.IsReady(series.Metadata, series.Metadata?.PosterPath) && cardContainer != null)
            {
                string key = MovieLibraryStructureBuilder.Key(series.Structure);
                var paths = new HashSet<string>(LibraryLifecycleStore.Paths(series.Structure), StringComparer.OrdinalIgnoreCase);
                var stale = cardContainer.Controls.OfType<TitleCard>()
                    .Where(card => card.Structure != null
                                   && string.Equals(MovieLibraryStructureBuilder.Key(card.Structure), key, StringComparison.InvariantCultureIgnoreCase)
                                   && LibraryLifecycleStore.Paths(card.Structure).Any(paths.Contains)
                                   && !paths.SetEquals(LibraryLifecycleStore.Paths(card.Structure)))
                    .ToList();
                if (stale.Count > 0)
                    RemoveTitleCards(stale.Contains);
            }

            PublishReadyTitle(series.Structure, series.Metadata, series.Metadata?.PosterPath);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The last phase of a library build: the structures are stored as the folder's library,
        /// their metadata is resolved (saved Ready state is reused) and each identified title is
        /// published as it resolves. Titles left unresolved get their final lifecycle state and
        /// reason. Runs in the background; a newer library run makes it stop publishing.
        /// </summary>
        private void LoadEpisodesFromStructures(List<SeriesStructure> structures)
        {
            var list = (structures ?? new List<SeriesStructure>()).Where(s => s != null).ToList();
            string root = _activeLifecycleRoot;
            int serial = _libraryLoadSerial;
            _thumbLoadCts ??= new CancellationTokenSource();
            CancellationToken ct = _thumbLoadCts.Token;

            if (!string.IsNullOrWhiteSpace(root))
            {
                try
                {
                    LibraryCache.SetStructures(LibraryCache.BuildCacheKey(root, "series", ""), list.Where(s => !s.IsMovie).ToList());
                    LibraryCache.SetStructures(LibraryCache.BuildCacheKey(root, "movies", ""), list.Where(s => s.IsMovie).ToList());
                    _ = LibraryCache.SaveAsync(CancellationToken.None).ContinueWith(
                        t => LibraryDiagnostics.Write("Library structures not saved: " + t.Exception?.GetBaseException().Message),
                        TaskContinuationOptions.OnlyOnFaulted);
                }
                catch (Exception ex)
                {
                    LibraryDiagnostics.Write("Library structures not saved: " + ex.Message);
                }
            }

            if (list.Count == 0 || _metadataService is null || _movieMetadataService is null)
            {
                RefreshLifecycleStatus();
                return;
            }

            _libraryImportRunning = true;
            _ = ResolveAndPublishAsync();

            async Task ResolveAndPublishAsync()
            {
                try
                {
                    await new LibraryResolverService(_metadataService, _movieMetadataService).ResolveLibraryAsync(
                        list,
                        resolved => serial == _libraryLoadSerial && !ct.IsCancellationRequested
                            ? PublishResolvedSeriesAsIdentified(resolved)
                            : Task.CompletedTask,
                        string.IsNullOrWhiteSpace(root) ? null : root,
                        ct).ConfigureAwait(true);

                    if (serial == _libraryLoadSerial && !string.IsNullOrWhiteSpace(root))
                        FinalizeUnidentified(root, null, list);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    LibraryDiagnostics.Write("Library publish failed: " + ex.Message);
                }
                finally
                {
                    if (serial == _libraryLoadSerial && !IsDisposed)
                    {
                        _libraryImportRunning = false;
                        _nextAutomaticRetry = DateTime.UtcNow.AddSeconds(15);
                        ReorderAndRestyleTitleCards();
                        _nextIdleStatusRefresh = DateTime.MinValue;
                        RefreshLifecycleStatus();
                    }
                }
            }
        }

        /// <summary>
        /// The path of a matched folder relative to the library root, for a folder inside the root
        /// (the root itself gives ""). False for a folder outside the root or a blank path.
        /// </summary>
        private static bool TryGetFolderRelativeToRoot(string root, string folderPath, out string relativeFolder)
        {
            relativeFolder = "";
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(folderPath))
                return false;

            string fullRoot = NormalizeLibraryPath(root);
            string fullFolder = NormalizeLibraryPath(folderPath);
            if (string.Equals(fullRoot, fullFolder, StringComparison.OrdinalIgnoreCase))
                return true;

            string prefix = fullRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? fullRoot
                : fullRoot + Path.DirectorySeparatorChar;
            if (!fullFolder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            relativeFolder = fullFolder.Substring(prefix.Length);
            return true;
        }

        /// <summary>
        /// The show a relative folder belongs to: its first folder level (a season folder below it
        /// belongs to the same show), with white space runs folded to one space and lower case, so
        /// the key compares ordinally. "Show  Name/Season 1" gives "show name".
        /// </summary>
        private static string NormalizeShowFolderKey(string relativeFolder)
        {
            if (string.IsNullOrWhiteSpace(relativeFolder))
                return "";
            string first = relativeFolder
                .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .FirstOrDefault(x => x.Length > 0) ?? "";
            return System.Text.RegularExpressions.Regex.Replace(first, @"\s+", " ").ToLowerInvariant();
        }

        /// <summary>
        /// Takes the library operation slot when no import, load or sync holds it. The caller
        /// releases it by clearing _librarySyncActive and then calls RunPendingLibraryAction.
        /// </summary>
        private bool TryBeginLibraryOperation()
        {
            if (_librarySyncActive || _libraryLoadInProgress || _libraryImportRunning)
                return false;
            _librarySyncActive = true;
            return true;
        }

        private bool LibraryOperationBusy
            => _librarySyncActive || _libraryLoadInProgress || _libraryImportRunning || HydrationStabilizationService.IsSyncRunActive;

        /// <summary>Runs the library action that was queued while the slot was taken, once it is free.</summary>
        private void RunPendingLibraryAction()
        {
            if (IsDisposed || Disposing || LibraryOperationBusy)
                return;
            Action? action = Interlocked.Exchange(ref _pendingLibraryAction, null);
            if (action == null)
                return;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                LibraryDiagnostics.Write("Queued library action failed: " + ex.Message);
            }
        }

        /// <summary>Centres a progress window over the main window, kept on the main window's screen.</summary>
        private void ApplyModalPosition(ProgressForm pf)
        {
            if (pf == null || pf.IsDisposed)
                return;
            Rectangle owner = WindowState == FormWindowState.Minimized ? RestoreBounds : Bounds;
            Rectangle area = Screen.FromRectangle(owner).WorkingArea;
            int x = owner.Left + (owner.Width - pf.Width) / 2;
            int y = owner.Top + (owner.Height - pf.Height) / 2;
            x = Math.Max(area.Left, Math.Min(x, area.Right - pf.Width));
            y = Math.Max(area.Top, Math.Min(y, area.Bottom - pf.Height));
            pf.StartPosition = FormStartPosition.Manual;
            pf.Location = new Point(x, y);
        }
    }
}
