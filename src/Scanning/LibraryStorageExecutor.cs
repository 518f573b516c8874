using SolriRen.Services;

namespace SolriRen.Scanning;

/// <summary>
/// Identifies the titles of a scan and stores them: series through the local database, then, when
/// allowed, what is left through the backend match; the identities go to the library cache and,
/// for a run that writes lifecycle state, the titles waiting for identification move on to
/// Processing with their id.
/// </summary>
public static class LibraryStorageExecutor
{
    public static LibraryStorageResult Execute(
        LibraryScanResult scan,
        string? dbPath,
        Action<int>? onDbTotal = null,
        Action<int, int>? onDbProgress = null,
        Action<SeriesStructure>? onMatchedSeries = null,
        AmbiguousTitleResolver? resolveAmbiguousTitle = null,
        bool allowNetworkFallbackDuringMatch = true,
        LibraryArtworkProcessingContext? processingContext = null)
    {
        scan ??= new LibraryScanResult();
        processingContext ??= LibraryArtworkProcessingContext.Background;
        var structures = EpisodeScanner.ScanEpisodes(
            scan.AllEpisodes,
            dbPath,
            resolveAmbiguousTitle: resolveAmbiguousTitle,
            onDbTotal: onDbTotal,
            onDbProgress: onDbProgress,
            onMatchedSeries: onMatchedSeries);

        if (allowNetworkFallbackDuringMatch)
        {
            var localTitles = new HashSet<string>(structures.Select(s => s.SeriesTitle), StringComparer.InvariantCultureIgnoreCase);
            var rest = scan.AllEpisodes.Where(e => !localTitles.Contains(e.SeriesTitle.Trim())).ToList();
            var request = LibraryRequestBuilder.Build(rest, scan.AllMovies);
            if (request.Series.Count > 0 || request.Movies.Count > 0)
            {
                LibraryMatchResponse? response = null;
                using var client = new MetadataApiClient();
                try
                {
                    response = client.MatchLibraryAsync(request).GetAwaiter().GetResult();
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    LibraryDiagnostics.Write("Storage: backend match unavailable, local matches only. " + ex.Message);
                }
                var fallbacks = MovieLibraryStructureBuilder.BuildBackendTvFallbacks(scan.Series, response, structures);
                foreach (var fallback in fallbacks)
                    onMatchedSeries?.Invoke(fallback);
                structures.AddRange(fallbacks);
                structures.AddRange(MovieLibraryStructureBuilder.Build(scan.AllMovies, response));
            }
        }

        var unwritten = DeferredStoragePersistence.TakeUnpersisted(structures);
        if (unwritten.Count > 0)
            LibraryCache.UpdateResolvedIdentity(unwritten);

        if (!string.IsNullOrWhiteSpace(scan.RootFolder))
        {
            var store = new LibraryLifecycleStore();
            foreach (var structure in structures)
            {
                var state = store.Find(scan.RootFolder, structure);
                if (state == null)
                    continue;
                if (state.State == LibraryProcessingState.Ready && LibraryLifecycleStore.IsReady(state.Metadata, state.Poster))
                    processingContext.ReadyTitlesPublished = true;
                if (!processingContext.WritesLifecycleState || state.MatchRejectedByUser ||
                    state.State is not (LibraryProcessingState.New or LibraryProcessingState.Identifying))
                    continue;
                state.Structure.SeriesId = structure.SeriesId;
                state.State = LibraryProcessingState.Processing;
                state.Reason = "";
                store.Save(scan.RootFolder, state);
            }
        }

        return new LibraryStorageResult { Structures = structures };
    }
}
