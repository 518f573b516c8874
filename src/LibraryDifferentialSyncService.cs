namespace SolriRen;

/// <summary>
/// Merges the result of an incremental library sync into the series already on screen.
/// </summary>
internal sealed class LibraryDifferentialSyncService
{
    /// <summary>
    /// Keeps the previous series in their order, except those whose title is affected or was
    /// rebuilt: such a series is replaced in place by its updated structure, or dropped when there
    /// is none (its files are gone). Updated series that were not there before are appended.
    /// Titles are compared ignoring case.
    /// </summary>
    public List<SeriesStructure> BuildMergedRuntimeSeries(
        List<SeriesStructure> previousSeries,
        List<SeriesStructure> updatedSeries,
        HashSet<string> affectedSeriesTitles)
    {
        var updatedByTitle = new Dictionary<string, SeriesStructure>(StringComparer.OrdinalIgnoreCase);
        foreach (var structure in updatedSeries ?? new List<SeriesStructure>())
        {
            if (structure != null && !updatedByTitle.ContainsKey(structure.SeriesTitle ?? ""))
                updatedByTitle[structure.SeriesTitle ?? ""] = structure;
        }

        var merged = new List<SeriesStructure>();
        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var structure in previousSeries ?? new List<SeriesStructure>())
        {
            if (structure == null)
                continue;

            var title = structure.SeriesTitle ?? "";
            var replaced = updatedByTitle.TryGetValue(title, out var updated);
            if (!replaced && !affectedSeriesTitles.Contains(title))
            {
                merged.Add(structure);
                continue;
            }

            if (replaced && placed.Add(title))
                merged.Add(updated!);
        }

        foreach (var pair in updatedByTitle)
        {
            if (placed.Add(pair.Key))
                merged.Add(pair.Value);
        }

        return merged;
    }
}
