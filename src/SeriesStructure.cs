using System.Text.RegularExpressions;

namespace SolriRen
{
    public class SeriesStructure
    {
        public string MediaType { get; set; } = "tv";
        public string SeriesId { get; set; } = "";
        public string SeriesTitle { get; set; } = "";
        public string MoviePath { get; set; } = "";
        public int? ReleaseYear { get; set; }

        public List<int> Seasons { get; set; } = new List<int>();
        public List<EpisodeInfo> Episodes { get; set; } = new List<EpisodeInfo>();
        public Dictionary<int, int> EpisodeCountsPerSeason { get; set; } = new Dictionary<int, int>();
        
        public Dictionary<int, List<EpisodeInfo>> EpisodesBySeason { get; set; } = new Dictionary<int, List<EpisodeInfo>>();

        public List<LibraryMovie> Movies { get; set; } = new List<LibraryMovie>();
        public string GroupKey { get; set; } = "";
        public string? Plot { get; set; }
        public string ArtworkPath { get; set; } = "";
        public string? NextEpisodeRelativePath { get; set; }

        // The backend match this title was stored with.
        public bool Matched { get; set; }
        public int? TmdbId { get; set; }
        public string MatchSource { get; set; } = "";
        public string ProviderDisplayTitle { get; set; } = "";
        public string Reason { get; set; } = "";
        public string StorageKind { get; set; } = "";
        public string EffectiveMediaType { get; set; } = "";
        public string RequestedSeriesTitle { get; set; } = "";
        public string RequestedMediaType { get; set; } = "";
        public int? RequestedYear { get; set; }

        public bool IsMovie => string.Equals(MediaType, "movie", StringComparison.OrdinalIgnoreCase);

        internal bool ManualMatchSelected { get; set; }

        public static SeriesStructure BuildFromFolder(string seriesFolderPath)
        {
            if (string.IsNullOrWhiteSpace(seriesFolderPath) || !Directory.Exists(seriesFolderPath))
            {
                // A missing or blank folder still returns an object, titled after the last path
                // part, or empty for a null path.
                return new SeriesStructure { SeriesTitle = Path.GetFileName(seriesFolderPath ?? "") };
            }

            string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elemek", "series_data.sqlite");
            // Only the first scanned series is used; if the scan gives nothing, a result with only
            // the title set is returned.
            var series = EpisodeScanner.Scan(seriesFolderPath, dbPath, null, null, null, null, null);
            
            if (series != null && series.Count > 0)
            {
                return series[0];
            }

            return new SeriesStructure { SeriesTitle = Path.GetFileName(seriesFolderPath) };
        }
    }

    public class EpisodeInfo
    {
        public string Path { get; set; } = "";
        public string Title { get; set; } = "";
        public int SeasonNumber { get; set; }
        public int EpisodeNumber { get; set; }
        
        public int EpisodeId { get; set; }
        public int Status { get; set; }
        public string StillPath { get; set; }

        public string? FilePath { get => Path; set => Path = value ?? ""; }
        public string? SeriesTitle { get; set; }
        public bool IsMovieEpisode { get; set; }
        public Image? SeriesPoster { get; set; }
        public Image? SeriesPoster1 { get; set; }
        public Image? ThumbnailImage { get; set; }
    }

    public static class MovieFilenameParser
    {
        private static readonly Regex YearRegex = new(
            @"(?<!\d)(?<year>19\d{2}|20\d{2})(?!\d)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex ReleaseTailRegex = new(
            @"(?ix)
        (?:^|[\s._-])
        (?:
            2160p|1080p|720p|576p|480p|
            uhd|bluray|blu[-_. ]?ray|bdrip|brrip|web[-_. ]?dl|webrip|hdrip|dvdrip|
            remux|x264|x265|h264|h265|hevc|av1|hdr10|hdr|dv|dolby[\s._-]?vision|
            aac|dts|ddp?\d(?:\.\d)?|atmos|
            proper|repack|extended|unrated|limited|
            multi|dual|dubbed
        )
        (?:[\s._-].*)?$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static (string Title, int? Year) Parse(string? fileNameWithoutExtension)
        {
            string source = (fileNameWithoutExtension ?? string.Empty).Trim();
            if (source.Length == 0)
            {
                return (string.Empty, null);
            }

            int? releaseYear = null;

            MatchCollection yearMatches = YearRegex.Matches(source);
            // The last year-like token is used, so in "Blade Runner 2049 2017" the release year is
            // 2017 and the title keeps 2049.
            Match? yearMatch = yearMatches.Count > 0 ? yearMatches[^1] : null;
            if (yearMatch != null
                && yearMatch.Success
                && int.TryParse(yearMatch.Groups["year"].Value, out int parsedYear)
                && IsPlausibleReleaseYear(yearMatch, yearMatches.Count, parsedYear, source.Length))
            {
                releaseYear = parsedYear;
                // Everything from the year on is dropped, including any release tags after it.
                source = source[..yearMatch.Index];
            }

            Match releaseTailMatch = ReleaseTailRegex.Match(source);
            // An index of 0 means the whole name is a tag word such as "Remux"; it is not cut, so
            // the title never becomes empty because of it.
            if (releaseTailMatch.Success && releaseTailMatch.Index > 0)
            {
                source = source[..releaseTailMatch.Index];
            }

            // Dots and underscores become spaces, so "The.Matrix.1999" gives title "The Matrix"
            // and year 1999.
            source = Regex.Replace(source, @"[._]+", " ");
            source = Regex.Replace(source, @"\s*-\s*$", "");
            source = Regex.Replace(source, @"\s+", " ").Trim(' ', '-', '_', '.');

            return (source, releaseYear);
        }

        private static bool IsPlausibleReleaseYear(Match match, int matchCount, int year, int sourceLength)
        {
            if (matchCount > 1)
            {
                // A last year-like token is the release year; the previous one is usually
                // part of the actual title, e.g. "2063 Season 1".
                return true;
            }

            // A single token more than two years past the current UTC year is taken to be part of
            // the title, not a release year.
            if (year > DateTime.UtcNow.Year + 2)
            {
                return false;
            }

            // A single year token at the very start of a filename is usually part of a
            // title rather than the release year.
            if (match.Index == 0)
            {
                return false;
            }

            return true;
        }
    }


}
