namespace SolriRen;

public sealed partial class LibraryScanner
{
    private readonly ProgressForm? _progress;

    /// <summary>A scanner that lists each file it meets in the progress window.</summary>
    public LibraryScanner(ProgressForm? progress) => _progress = progress;

    /// <summary>
    /// The diff of the folder against the cache and the full scan built from it, recorded in the
    /// lifecycle store.
    /// </summary>
    public (LibraryScanDiffResult diff, LibraryScanResult full) ScanWithDiff(string folder)
    {
        var diff = ScanFolderDetailed(folder, entry =>
        {
            // A closed window must not end the scan.
            try
            {
                if (!string.IsNullOrWhiteSpace(entry))
                    _progress?.AddInfo(entry);
            }
            catch
            {
            }
        });
        var full = LibraryScanOrganizer.BuildFromMedia(folder, diff.AllEpisodes, diff.AllMovies);
        diff.FullScanResult = full;
        new LibraryLifecycleStore().BeginScan(folder, full);
        return (diff, full);
    }
}
