/*
 * Defines the nested match request, made of series with their episodes plus movies, and flattens
 * it into the single item list of the flat DTO. ToFlat emits one "tv" item per episode, repeating
 * the series title and folder on each, then one "movie" item per movie.
 */
namespace SolriRen
{
    public class LibraryMatchRequest
    {
        public List<LibrarySeriesRequest> Series { get; set; } = new();
        public List<LibraryMovieRequest> Movies { get; set; } = new();
    }

    public class LibraryMovieRequest
    {
        public string Title { get; set; } = "";
        public string FolderName { get; set; } = "";
        public string FileName { get; set; } = "";
        public int? Year { get; set; }
    }

    public class LibrarySeriesRequest
    {
        public string SeriesTitle { get; set; } = "";
        public string FolderName { get; set; } = "";
        public List<LibraryEpisodeRequest> Episodes { get; set; } = new();
    }

    public class LibraryEpisodeRequest
    {
        public int Season { get; set; }
        public int Episode { get; set; }
        public string FileName { get; set; } = "";
    }


    public static class LibraryMatchRequestConverter
    {
        public static SolriRen.Dtos.LibraryMatchFlatRequestDto ToFlat(LibraryMatchRequest request)
        {
            var result = new SolriRen.Dtos.LibraryMatchFlatRequestDto();
            // A null request or Series list yields an empty DTO, and null series, episodes and
            // movies are skipped.
            if (request == null || request.Series == null)
                return result;

            foreach (var s in request.Series)
            {
                if (s == null) continue;
                // A series with no episodes adds no items, so its title never reaches the flat
                // list.
                foreach (var ep in s.Episodes)
                {
                    if (ep == null) continue;
                    result.Items.Add(new SolriRen.Dtos.LibraryMatchFlatItemDto
                    {
                        MediaType = "tv",
                        SeriesTitle = s.SeriesTitle,
                        FolderName = s.FolderName,
                        Season = ep.Season,
                        Episode = ep.Episode,
                        FileName = ep.FileName
                    });
                }
            }

            foreach (var movie in request.Movies)
            {
                if (movie == null) continue;
                // Movies carry Year and use season and episode 0; tv items leave Year at the DTO's
                // default.
                result.Items.Add(new SolriRen.Dtos.LibraryMatchFlatItemDto
                {
                    MediaType = "movie",
                    SeriesTitle = movie.Title,
                    FolderName = movie.FolderName,
                    Year = movie.Year,
                    Season = 0,
                    Episode = 0,
                    FileName = movie.FileName
                });
            }

            return result;
        }
    }
}
