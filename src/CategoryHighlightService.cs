namespace SolriRen;

/// <summary>
/// Knows which library category each title sits in, and after an incremental sync tells which
/// categories its changes touched, so those category buttons can be refreshed and highlighted.
/// </summary>
internal sealed class CategoryHighlightService
{
    public static CategoryHighlightService Instance { get; } = new();

    private readonly object _sync = new();
    private readonly Dictionary<string, LibraryCategory> _categoryByTitle = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Records the category of every title in <paramref name="series"/> (films under Movies,
    /// everything else under TvShows, as the library shows them) and returns the categories of
    /// the affected titles: the one each is in now and, when it moved or was removed, the one it
    /// was in before.
    /// </summary>
    public HashSet<LibraryCategory> ApplyIncrementalUpdate(List<SeriesStructure> series, HashSet<string> affectedTitles)
    {
        var current = new Dictionary<string, LibraryCategory>(StringComparer.OrdinalIgnoreCase);
        foreach (var structure in series ?? new List<SeriesStructure>())
        {
            if (structure != null && !string.IsNullOrWhiteSpace(structure.SeriesTitle))
                current[structure.SeriesTitle] = structure.IsMovie ? LibraryCategory.Movies : LibraryCategory.TvShows;
        }

        var changed = new HashSet<LibraryCategory>();
        lock (_sync)
        {
            foreach (var title in affectedTitles ?? new HashSet<string>())
            {
                if (_categoryByTitle.TryGetValue(title, out var before))
                    changed.Add(before);
                if (current.TryGetValue(title, out var now))
                    changed.Add(now);
            }

            _categoryByTitle.Clear();
            foreach (var pair in current)
                _categoryByTitle[pair.Key] = pair.Value;
        }

        return changed;
    }
}
