namespace SolriRen;

/// <summary>
/// Outcome of comparing a rescan of one root folder with what was known before.
/// </summary>
public sealed class LibraryScanDiffResult
{
    public string RootFolder { get; set; } = "";
    public List<LibraryEpisode> AllEpisodes { get; set; } = new();
    public List<LibraryEpisode> ChangedEpisodes { get; set; } = new();
    public List<LibraryMovie> AllMovies { get; set; } = new();
    public List<LibraryMovie> ChangedMovies { get; set; } = new();
    public List<string> DeletedPaths { get; set; } = new();
    /// <summary>
    /// Deleted titles are compared ignoring case, using invariant culture rules.
    /// </summary>
    public HashSet<string> DeletedSeriesTitles { get; set; } = new(StringComparer.InvariantCultureIgnoreCase);
    public HashSet<string> DeletedMovieTitles { get; set; } = new(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>Files not in the cache before this scan, and cached files no longer on disk.</summary>
    public List<LibraryEpisode> NewSeries { get; set; } = new();
    public List<LibraryMovie> NewMovies { get; set; } = new();
    public List<LibraryEpisode> RemovedSeries { get; set; } = new();
    public List<LibraryMovie> RemovedMovies { get; set; } = new();
    /// <summary>The full scan organised from this diff, when the caller built it.</summary>
    public LibraryScanResult? FullScanResult { get; set; }
    /// <summary>The structures built from this scan, filled in by the caller.</summary>
    public List<SeriesStructure> AllSeriesMetadata { get; set; } = new();
    public int NewFilesCount { get; set; }
    public int ModifiedFilesCount { get; set; }
    public int UnchangedFilesCount { get; set; }
}
