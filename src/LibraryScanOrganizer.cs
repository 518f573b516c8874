/*
 * Turns a folder scan, or episode and movie lists passed in directly, into one sorted result:
 * episodes by series title, season, episode and path, movies by title, year and path, plus one
 * series entry per series title, compared without case. Build runs the detailed scan and passes
 * its full episode and movie lists to BuildFromMedia, which does all of the sorting and grouping.
 * BuildFromEpisodes supplies an empty movie list.
 */
namespace SolriRen
{
    public static class LibraryScanOrganizer
    {
        public static LibraryScanResult Build(string rootFolder, Action<string>? onEntry = null, CancellationToken ct = default)
        {
            // The scan also updates the library cache as a side effect. Only its full episode and
            // movie lists are used here, so its new, changed and deleted details are dropped.
            var scan = LibraryScanner.ScanFolderDetailed(rootFolder, onEntry, ct);
            return BuildFromMedia(rootFolder, scan.AllEpisodes, scan.AllMovies);
        }

        public static LibraryScanResult BuildFromEpisodes(string rootFolder, List<LibraryEpisode> episodes)
        {
            return BuildFromMedia(rootFolder, episodes, new List<LibraryMovie>());
        }

        public static LibraryScanResult BuildFromMedia(string rootFolder, List<LibraryEpisode> episodes, List<LibraryMovie> movies)
        {
            var result = new LibraryScanResult
            {
                RootFolder = rootFolder
            };

            // A null list counts as empty. The final ordering by path fixes the order of two files
            // with the same series, season and episode, such as two copies of S01E02.
            result.AllEpisodes = (episodes ?? new List<LibraryEpisode>())
                .OrderBy(x => x.SeriesTitle, StringComparer.InvariantCultureIgnoreCase)
                .ThenBy(x => x.SeasonNumber)
                .ThenBy(x => x.EpisodeNumber)
                .ThenBy(x => x.FilePath, StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            result.AllMovies = (movies ?? new List<LibraryMovie>())
                .OrderBy(x => x.Title, StringComparer.InvariantCultureIgnoreCase)
                .ThenBy(x => x.Year)
                .ThenBy(x => x.FilePath, StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            // Grouping ignores case, so "Show" and "show" form one series. Its key is the spelling
            // of the group's first episode in the sorted list. FolderName is the name of the
            // folder that holds that first episode, for example "Season 1" for "D:\TV\Show\Season
            // 1\e.mkv". It is empty when that episode's path is empty.
            result.Series = result.AllEpisodes
                .GroupBy(x => x.SeriesTitle, StringComparer.InvariantCultureIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.InvariantCultureIgnoreCase)
                .Select(g => new LibraryScanSeries
                {
                    SeriesTitle = g.Key,
                    GroupKey = g.Key,
                    FolderName = g.First().FilePath is { Length: > 0 } firstPath ? Path.GetFileName(Path.GetDirectoryName(firstPath) ?? "") : "",
                    Episodes = g
                        .OrderBy(x => x.SeasonNumber)
                        .ThenBy(x => x.EpisodeNumber)
                        .ThenBy(x => x.FilePath, StringComparer.InvariantCultureIgnoreCase)
                        .ToList()
                })
                .ToList();

            return result;
        }
    }

    /// <summary>
    /// Holds what BuildFromMedia produces. Every list starts empty rather than null, so a result
    /// built from nothing can still be iterated.
    /// </summary>
    public class LibraryScanResult
    {
        public string RootFolder { get; set; } = "";
        public List<LibraryEpisode> AllEpisodes { get; set; } = new List<LibraryEpisode>();
        public List<LibraryMovie> AllMovies { get; set; } = new List<LibraryMovie>();
        public List<LibraryScanSeries> Series { get; set; } = new List<LibraryScanSeries>();
    }

    public class LibraryScanSeries
    {
        public string SeriesTitle { get; set; } = "";
        /// <summary>The key a match response is looked up by (the series title), and the folder of its first episode.</summary>
        public string GroupKey { get; set; } = "";
        public string FolderName { get; set; } = "";
        public List<LibraryEpisode> Episodes { get; set; } = new List<LibraryEpisode>();
    }
}
