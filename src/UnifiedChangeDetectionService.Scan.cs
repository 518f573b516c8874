namespace SolriRen;

public sealed partial class UnifiedChangeDetectionService
{
    /// <summary>
    /// Rescans the library folder against the library cache and adds the result. Files the rescan
    /// finds new, modified or deleted count as affected even when their event was lost.
    /// </summary>
    partial void AttachScan(UnifiedChangeResult result)
    {
        var scan = LibraryScanner.ScanFolderDetailed(LibraryFolder, null, CancellationToken.None);
        scan.FullScanResult = LibraryScanOrganizer.BuildFromMedia(LibraryFolder, scan.AllEpisodes, scan.AllMovies);
        result.Scan = scan;

        foreach (var path in scan.ChangedEpisodes.Select(e => e.FilePath)
                     .Concat(scan.ChangedMovies.Select(m => m.FilePath))
                     .Concat(scan.DeletedPaths))
        {
            if (!string.IsNullOrWhiteSpace(path))
                result.AffectedMediaPaths.Add(path);
        }
    }

    public sealed partial class UnifiedChangeResult
    {
        public LibraryScanDiffResult Scan { get; set; } = new();
    }
}
