/*
 * Builds a LibraryMatchRequest from scanned episodes and movies. Episodes are grouped by series
 * title, and each group becomes one series request named after its first episode's folder. Movies
 * become movie requests. Entries lacking a title, path or episode number are dropped, and the
 * one-argument overload passes an empty movie list.
 */
using System.IO;

namespace SolriRen
{
    public static class LibraryRequestBuilder
    {
        public static LibraryMatchRequest Build(List<LibraryEpisode> episodes)
            => Build(episodes, new List<LibraryMovie>());

        public static LibraryMatchRequest Build(List<LibraryEpisode> episodes, List<LibraryMovie> movies)
        {
            var request = new LibraryMatchRequest();
            episodes ??= new List<LibraryEpisode>();
            movies ??= new List<LibraryMovie>();

            // Grouping uses ordinal, case-sensitive keys, so "Show" and "show" become separate
            // series; null episodes and blank titles are left out.
            foreach (var seriesGroup in episodes.Where(e => e != null && !string.IsNullOrWhiteSpace(e.SeriesTitle)).GroupBy(e => e.SeriesTitle))
            {
                var firstEp = seriesGroup.First();

                string folderName = "";
                try
                {
                    if (!string.IsNullOrWhiteSpace(firstEp.FilePath))
                    {
                        // E.g. "D:\TV\Show\S01E02.mkv" gives "Show"; any path error leaves the
                        // folder empty.
                        folderName = Path.GetFileName(Path.GetDirectoryName(firstEp.FilePath) ?? "");
                    }
                }
                catch { }

                var seriesRequest = new LibrarySeriesRequest
                {
                    SeriesTitle = seriesGroup.Key,
                    FolderName = folderName
                };

                foreach (var ep in seriesGroup)
                {
                    // Episodes numbered 0 or below are not sent; a series left with none is
                    // dropped below.
                    if (ep.EpisodeNumber > 0)
                    {
                        var epRequest = new LibraryEpisodeRequest
                        {
                            Season = ep.SeasonNumber,
                            Episode = ep.EpisodeNumber,
                            FileName = Path.GetFileName(ep.FilePath)
                        };
                        seriesRequest.Episodes.Add(epRequest);
                    }
                }

                if (seriesRequest.Episodes.Count > 0)
                {
                    request.Series.Add(seriesRequest);
                }
            }

            foreach (var movie in movies)
            {
                // Movies without a title or file path are skipped, since no request can be built
                // for them.
                if (movie == null || string.IsNullOrWhiteSpace(movie.Title) || string.IsNullOrWhiteSpace(movie.FilePath))
                {
                    continue;
                }

                string folderName = "";
                try
                {
                    folderName = Path.GetFileName(Path.GetDirectoryName(movie.FilePath) ?? "");
                }
                catch { }

                request.Movies.Add(new LibraryMovieRequest
                {
                    Title = movie.Title,
                    FolderName = folderName,
                    Year = movie.Year,
                    FileName = Path.GetFileName(movie.FilePath)
                });
            }

            return request;
        }
    }
}
