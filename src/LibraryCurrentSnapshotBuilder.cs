namespace SolriRen;

/// <summary>
/// Reads the current state of a library folder from the lifecycle store.
/// </summary>
internal static class LibraryCurrentSnapshotBuilder
{
    /// <summary>
    /// The media paths of every title of the folder whose processing has not got past New,
    /// Identifying or Enriching, so work cut short by an earlier run is picked up again. Paths are
    /// compared ignoring case.
    /// </summary>
    public static HashSet<string> GetPendingPaths(string folder)
        => new LibraryLifecycleStore()
            .Read(folder)
            .Where(x => x.State is LibraryProcessingState.New
                or LibraryProcessingState.Identifying
                or LibraryProcessingState.Enriching)
            .SelectMany(x => LibraryLifecycleStore.Paths(x.Structure))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
