namespace SolriRen;

/// <summary>Fixed places and shapes of the program's library data.</summary>
public sealed class ProgramConstants
{
    private static readonly ProgramConstants Instance = new();

    public static ProgramConstants Get() => Instance;

    /// <summary>The local metadata database that episode matching reads (tv_series).</summary>
    public string TmdbDbPath() => TmdbPaths.GetTmdbDbPath();

    /// <summary>
    /// Turns files that belong together (a movie and its parts or extras) into one collection: a
    /// tv-shaped structure titled with the fallback title (or the group key when that is blank),
    /// its files as episodes ordered by season and episode.
    /// </summary>
    public static SeriesStructure RebuildAsCollection(string groupKey, List<LibraryEpisode> episodes, string fallbackSeriesTitle)
    {
        var title = string.IsNullOrWhiteSpace(fallbackSeriesTitle) ? groupKey ?? "" : fallbackSeriesTitle;
        var structure = EpisodeScanner.BuildStructure(title, (episodes ?? new List<LibraryEpisode>()).Where(e => e != null));
        structure.GroupKey = string.IsNullOrWhiteSpace(groupKey) ? title : groupKey;
        return structure;
    }
}
