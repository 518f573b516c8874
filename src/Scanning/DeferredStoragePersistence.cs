namespace SolriRen.Scanning;

/// <summary>
/// Remembers which files storage runs have written since the last Clear, so runs over the same
/// scan (a quick explorer pass next to the background pass) write each title's identity once.
/// </summary>
public static class DeferredStoragePersistence
{
    private static readonly HashSet<string> Persisted = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The structures with a file not yet written in this refresh; their files are marked written.</summary>
    internal static List<SeriesStructure> TakeUnpersisted(IEnumerable<SeriesStructure> structures)
    {
        lock (Persisted)
        {
            return structures
                .Where(s => LibraryLifecycleStore.Paths(s).Where(p => !string.IsNullOrWhiteSpace(p)).ToList() is { Count: > 0 } paths &&
                            paths.Aggregate(false, (any, p) => Persisted.Add(p) || any))
                .ToList();
        }
    }

    /// <summary>Ends the refresh: the next storage run writes everything again.</summary>
    public static void Clear()
    {
        lock (Persisted)
            Persisted.Clear();
    }
}
