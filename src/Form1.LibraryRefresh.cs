using System.Text;
using System.Text.Json;

namespace SolriRen
{
    /// <summary>
    /// The filesystem-change side of the library: the watcher that feeds the change-detection
    /// refresh, the lock over the shared library data, and what a rebuild stores and publishes
    /// (library structures, debounce state, bootstrap items and their preview files).
    /// </summary>
    public partial class Form1
    {
        // Guards the shared series metadata while a rebuild replaces and saves it. Recursion is
        // allowed because a save under the lock may itself take it.
        private readonly ReaderWriterLockSlim _libraryLock = new(LockRecursionPolicy.SupportsRecursion);

        // The change rebuild runs its storage pass as the authoritative one, which moves the
        // titles' lifecycle states on.
        private readonly Func<LibraryArtworkProcessingContext> processingContextFactory = () => LibraryArtworkProcessingContext.Background;

        private UnifiedChangeDetectionService? fsDebounceRunner;

        private ReaderWriterLockSlim GetMainLibraryLockSafely() => _libraryLock;

        /// <summary>
        /// Watches the library folder; each debounced batch of changes goes to the
        /// change-detection refresh on the UI thread, or waits for the library slot when another
        /// library run holds it. Watching another folder stops the previous watcher.
        /// </summary>
        private void StartLibraryChangeDetection(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return;
            string full = NormalizeLibraryPath(folder);
            if (fsDebounceRunner != null && LibraryPathsEqual(fsDebounceRunner.LibraryFolder, full))
                return;

            StopLibraryChangeDetection();
            try
            {
                var runner = new UnifiedChangeDetectionService(full, result => OnLibraryChangeDetected(result, full));
                fsDebounceRunner = runner;
                runner.Start();
                if (!_libraryChangeDetectionDisposeHooked)
                {
                    _libraryChangeDetectionDisposeHooked = true;
                    Disposed += (_, _) => StopLibraryChangeDetection();
                }
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                fsDebounceRunner = null;
                LibraryDiagnostics.Write("Startup diagnostics: fsDebounce watcher not started. " + ex.Message);
            }
        }

        private bool _libraryChangeDetectionDisposeHooked;

        private void StopLibraryChangeDetection()
        {
            var runner = Interlocked.Exchange(ref fsDebounceRunner, null);
            try { runner?.Dispose(); } catch { }
        }

        /// <summary>Called on the watcher's timer thread with one debounced batch.</summary>
        private void OnLibraryChangeDetected(UnifiedChangeDetectionService.UnifiedChangeResult result, string folder)
        {
            if (IsDisposed || Disposing || !IsHandleCreated)
                return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || Disposing)
                        return;
                    if (LibraryOperationBusy)
                    {
                        // Queued, and run by RunPendingLibraryAction when the running operation
                        // releases the slot (or the status timer finds it free).
                        _pendingLibraryAction = () => OnLibraryChangeDetected(result, folder);
                        return;
                    }
                    RunLibraryChangeDetectionRefresh(result, folder);
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Publishes a change rebuild on the UI thread: cards of titles whose files changed or are
        /// gone are taken down, the rebuilt library is stored and published, the paths count as
        /// processed and the debounce events are marked processed. A cancelled or superseded
        /// rebuild, or one that rebuilt nothing, leaves the cards on screen.
        /// </summary>
        private void PublishPreparedLibrary(
            string folder,
            Task<(List<SeriesStructure>? entries, HashSet<string>? pendingPaths, LibraryDebounceState? debounceState, CancellationToken ct)> task,
            int serial,
            ProgressForm pf,
            bool visible)
        {
            if (task == null || task.IsCanceled || task.IsFaulted)
            {
                LibraryDiagnostics.Write("Startup diagnostics: fsDebounce rebuild ended without a result. " + task?.Exception?.GetBaseException().Message);
                return;
            }

            var (entries, pendingPaths, debounceState, ct) = task.Result;
            bool current = serial == _libraryLoadSerial && !ct.IsCancellationRequested;

            if (entries != null && current)
            {
                var pending = pendingPaths ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var changedKeys = new HashSet<string>(
                    entries.Where(s => LibraryLifecycleStore.Paths(s).Any(pending.Contains)).Select(MovieLibraryStructureBuilder.Key),
                    StringComparer.InvariantCultureIgnoreCase);

                cardContainer.SuspendLayout();
                try
                {
                    foreach (var card in cardContainer.Controls.OfType<TitleCard>().ToList())
                    {
                        var paths = LibraryLifecycleStore.Paths(card.Structure).ToList();
                        bool gone = paths.Count > 0 && paths.All(p => !File.Exists(p));
                        if (!gone && !changedKeys.Contains(MovieLibraryStructureBuilder.Key(card.Structure)) && !paths.Any(pending.Contains))
                            continue;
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

                _activeLifecycleRoot = string.IsNullOrWhiteSpace(_activeLifecycleRoot) ? folder : _activeLifecycleRoot;
                // Titles the rebuild did not match get a final state, as the sync gives them, so
                // they wait for a retry instead of staying New.
                LifecycleStore.MarkCompletedAll(folder);
                LoadEpisodesFromStructures(entries);
                MarkDurableRefreshPending("library rescan");

                try
                {
                    LibraryCache.UpdateFsEventSnapshot(new LibraryScanDiffResult { RootFolder = folder }, null);
                }
                catch (Exception ex)
                {
                    LibraryDiagnostics.Write("Startup diagnostics: pending paths not cleared. " + ex.Message);
                }

                if (visible)
                {
                    try
                    {
                        pf.AddOk($"Library updated: {entries.Count:N0} titles, {pending.Count:N0} changed entries.");
                        pf.SetOverallProgress(1.0, "Library updated.");
                    }
                    catch { }
                }
            }

            if (debounceState != null)
                GetMainLibraryLockSafely().ExecuteWithWriteLock(() => MarkDebounceProcessed(folder, debounceState));
        }

        /// <summary>
        /// Saves a debounce state for the folder: with a watcher on the folder its events are
        /// marked processed there (the watcher owns the saved state), otherwise the state replaces
        /// the saved one.
        /// </summary>
        private void SaveDebounceState(string folder, LibraryDebounceState state)
        {
            if (state == null || string.IsNullOrWhiteSpace(folder))
                return;
            GetMainLibraryLockSafely().ExecuteWithWriteLock(() =>
            {
                var runner = fsDebounceRunner;
                if (runner != null && LibraryPathsEqual(runner.LibraryFolder, folder))
                    runner.MarkProcessed(state);
                else
                    state.Save(NormalizeLibraryPath(folder));
            });
        }

        private void SaveDebounceStateSafe(string folder, LibraryDebounceState state)
        {
            try
            {
                SaveDebounceState(folder, state);
            }
            catch (Exception ex)
            {
                LibraryDiagnostics.Write("Startup diagnostics: fsDebounce state not saved. " + ex.Message);
            }
        }

        /// <summary>Removes the handed-over events from the watcher, or from the saved state when no watcher runs.</summary>
        private void MarkDebounceProcessed(string folder, LibraryDebounceState processed)
        {
            try
            {
                var runner = fsDebounceRunner;
                if (runner != null && LibraryPathsEqual(runner.LibraryFolder, folder))
                {
                    runner.MarkProcessed(processed);
                    return;
                }

                string full = NormalizeLibraryPath(folder);
                var saved = LibraryDebounceState.Load(full);
                saved.RemoveProcessed(processed, DateTime.UtcNow);
                saved.Save(full);
            }
            catch (Exception ex)
            {
                LibraryDiagnostics.Write("Startup diagnostics: fsDebounce events not marked processed. " + ex.Message);
            }
        }

        /// <summary>
        /// Stores the identified titles of a change scan as the folder's library (series and
        /// movies apart) and writes it to the library cache.
        /// </summary>
        private void SaveLibraryChangeDetectionResult(string folder, LibraryScanDiffResult diff)
        {
            if (diff == null || string.IsNullOrWhiteSpace(folder))
                return;
            var structures = (diff.AllSeriesMetadata ?? new List<SeriesStructure>()).Where(s => s != null).ToList();
            GetMainLibraryLockSafely().ExecuteWithWriteLock(() =>
            {
                LibraryCache.SetStructures(LibraryCache.BuildCacheKey(folder, "series", ""), structures.Where(s => !s.IsMovie).ToList());
                LibraryCache.SetStructures(LibraryCache.BuildCacheKey(folder, "movies", ""), structures.Where(s => s.IsMovie).ToList());
                LibraryCache.SaveAsync(CancellationToken.None).GetAwaiter().GetResult();
            });
        }

        private void SaveLibraryChangeDetectionResult(string folder, UnifiedChangeDetectionService.UnifiedChangeResult changeResult)
        {
            if (changeResult?.Scan == null)
                return;
            SaveLibraryChangeDetectionResult(folder, changeResult.Scan);
            if (changeResult.QueueState != null)
                LibraryDiagnostics.Write(
                    $"Startup diagnostics: fsDebounce result saved. attempt={changeResult.QueueState.Attempt}, queued={changeResult.QueueState.QueuedPaths.Count}");
        }

        private static string BootstrapDirectory(string folder)
        {
            string key;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(NormalizeLibraryPath(folder).ToUpperInvariant()))).Replace("-", "").Substring(0, 16);
            return Path.Combine(TalvelioPaths.CacheDir, "bootstrap", key);
        }

        /// <summary>
        /// Saves the rebuilt library's bootstrap items (group, kind, id, files) for the folder, for
        /// a quick start; a failure is reported in the progress window and the rebuild goes on.
        /// </summary>
        private void SaveBootstrapCacheSafe(string folder, List<BootstrapSeriesItem> items, ProgressForm pf)
        {
            try
            {
                string dir = BootstrapDirectory(folder);
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "bootstrap.json");
                string temp = path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(items ?? new List<BootstrapSeriesItem>()));
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(temp, path);
            }
            catch (Exception ex)
            {
                LibraryDiagnostics.Write("Bootstrap cache not saved: " + ex.Message);
                try { pf?.AddWarning($"Bootstrap cache not saved: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Makes the folder's preview images match its bootstrap items: each identified item gets
        /// its title's cached poster (from the lifecycle store) as preview, and previews of items
        /// no longer present are deleted.
        /// </summary>
        private void CommitBootstrapPreviewFiles(string folder, List<BootstrapSeriesItem> items)
        {
            try
            {
                string dir = Path.Combine(BootstrapDirectory(folder), "previews");
                Directory.CreateDirectory(dir);
                var posters = new Dictionary<int, string>();
                foreach (var state in LifecycleStore.Read(folder))
                {
                    if (int.TryParse(state.Structure?.SeriesId, out int id) && id > 0
                        && !string.IsNullOrWhiteSpace(state.Poster) && File.Exists(state.Poster))
                        posters[id] = state.Poster;
                }

                var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in items ?? new List<BootstrapSeriesItem>())
                {
                    if (item?.ApiId is not int id || !posters.TryGetValue(id, out string poster))
                        continue;
                    string name = $"{item.MediaType}_{id}{Path.GetExtension(poster)}";
                    File.Copy(poster, Path.Combine(dir, name), overwrite: true);
                    kept.Add(name);
                }

                foreach (string file in Directory.GetFiles(dir))
                {
                    if (!kept.Contains(Path.GetFileName(file)))
                        File.Delete(file);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LibraryDiagnostics.Write("Bootstrap previews not committed: " + ex.Message);
            }
        }

        /// <summary>
        /// With verbose diagnostics on, writes the rebuilt entries of a folder as CSV (title, kind,
        /// id, matched, source, storage kind, files) next to the library log.
        /// </summary>
        private static void SaveMatchDebugCsv(string folder, List<SeriesStructure> entries)
        {
            if (!DiagnosticLog.Verbose)
                return;
            try
            {
                var csv = new StringBuilder("folder,title,media_type,series_id,matched,match_source,storage_kind,files\n");
                foreach (var s in entries ?? new List<SeriesStructure>())
                {
                    if (s == null)
                        continue;
                    csv.AppendLine(string.Join(",", new[]
                    {
                        folder, s.SeriesTitle, s.MediaType, s.SeriesId, s.Matched ? "1" : "0", s.MatchSource, s.StorageKind,
                        LibraryLifecycleStore.Paths(s).Count().ToString()
                    }.Select(CsvField)));
                }
                TalvelioPaths.EnsureDirs();
                File.WriteAllText(Path.Combine(TalvelioPaths.LogsDir, "library-match-debug.csv"), csv.ToString());
            }
            catch (Exception ex)
            {
                LibraryDiagnostics.Write("Match debug CSV not written: " + ex.Message);
            }
        }

        private static string CsvField(string? value)
        {
            string text = value ?? "";
            return text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }
    }
}
