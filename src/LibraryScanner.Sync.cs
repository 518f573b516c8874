using SolriRen.Scanning;

namespace SolriRen;

public sealed partial class LibraryScanner
{
    /// <summary>
    /// Imports a folder without a window: scans it, records the scan in the lifecycle store,
    /// identifies and stores the titles, and keeps the identified structures in the library cache.
    /// </summary>
    public static Task<List<SeriesStructure>> ScanLibraryAsync(string folder)
        => Task.Run(async () =>
        {
            var scan = LibraryScanOrganizer.Build(folder);
            new LibraryLifecycleStore().BeginScan(folder, scan);
            var structures = LibraryStorageExecutor.Execute(scan, TmdbPaths.GetTmdbDbPath()).Structures ?? new List<SeriesStructure>();
            await SaveStructuresAsync(folder, structures);
            return structures;
        });

    /// <summary>
    /// Rescans a folder and rebuilds only what changed: a cached title whose files are all still
    /// there and that is neither changed nor forced is kept as it was; the other titles (and the
    /// forced ones) are identified and stored again. Returns the folder's identified titles.
    /// </summary>
    public static Task<List<SeriesStructure>> SyncLibraryAsync(
        string folder,
        IReadOnlyCollection<string>? forcedTvTitles,
        IReadOnlyCollection<string>? forcedMovieTitles,
        IProgress<double>? progress = null)
        => Task.Run(async () =>
        {
            progress?.Report(0);
            var diff = ScanFolderDetailed(folder);
            var scan = LibraryScanOrganizer.BuildFromMedia(folder, diff.AllEpisodes, diff.AllMovies);
            new LibraryLifecycleStore().BeginScan(folder, scan);
            progress?.Report(0.2);

            var changedTv = new HashSet<string>(
                diff.ChangedEpisodes.Concat(diff.RemovedSeries).Select(x => x.SeriesTitle).Concat(forcedTvTitles ?? Array.Empty<string>()),
                StringComparer.InvariantCultureIgnoreCase);
            var changedMovies = new HashSet<string>(
                diff.ChangedMovies.Concat(diff.RemovedMovies).Select(x => x.Title).Concat(forcedMovieTitles ?? Array.Empty<string>()),
                StringComparer.InvariantCultureIgnoreCase);
            var present = new HashSet<string>(
                scan.AllEpisodes.Select(x => x.FilePath).Concat(scan.AllMovies.Select(x => x.FilePath)),
                StringComparer.OrdinalIgnoreCase);
            var cache = LibraryCache.Load();
            var kept = new[] { "series", "movies" }
                .SelectMany(part => cache.TryGetValue(LibraryCache.BuildCacheKey(folder, part, ""), out var list) ? list : new List<SeriesStructure>())
                .Where(s => s != null && !(s.IsMovie ? changedMovies : changedTv).Contains(s.SeriesTitle ?? "") &&
                            LibraryLifecycleStore.Paths(s).ToList() is { Count: > 0 } paths && paths.All(present.Contains))
                .ToList();
            var keptPaths = new HashSet<string>(kept.SelectMany(LibraryLifecycleStore.Paths), StringComparer.OrdinalIgnoreCase);

            var rest = LibraryScanOrganizer.BuildFromMedia(
                folder,
                scan.AllEpisodes.Where(e => !keptPaths.Contains(e.FilePath)).ToList(),
                scan.AllMovies.Where(m => !keptPaths.Contains(m.FilePath)).ToList());
            var rebuilt = LibraryStorageExecutor.Execute(
                rest,
                TmdbPaths.GetTmdbDbPath(),
                onDbProgress: (current, total) => progress?.Report(0.2 + 0.7 * current / Math.Max(1, total))).Structures ?? new List<SeriesStructure>();

            var structures = kept.Concat(rebuilt).ToList();
            await SaveStructuresAsync(folder, structures);
            progress?.Report(1);
            return structures;
        });

    private static Task SaveStructuresAsync(string folder, List<SeriesStructure> structures)
    {
        LibraryCache.SetStructures(LibraryCache.BuildCacheKey(folder, "series", ""), structures.Where(s => !s.IsMovie).ToList());
        LibraryCache.SetStructures(LibraryCache.BuildCacheKey(folder, "movies", ""), structures.Where(s => s.IsMovie).ToList());
        return LibraryCache.SaveAsync(CancellationToken.None);
    }
}
