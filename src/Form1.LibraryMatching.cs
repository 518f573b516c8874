using System.Net.Http;
using System.Text.RegularExpressions;
using SolriRen.Dtos;
using SolriRen.Services;

namespace SolriRen
{
    /// <summary>
    /// The match steps the library rebuilds share: asking the backend for a scan's titles, keying
    /// the answer by group, checking a returned match against the catalogue, and turning movie
    /// entries into collections or series entries back into series.
    /// </summary>
    public partial class Form1
    {
        /// <summary>
        /// Asks the backend to match a scan's series and movies (rejected titles left out) and
        /// keys the answer by group. The request is handed back so the caller can find each
        /// group's request item. No backend, or an empty request, gives null and an empty map.
        /// Blocks: call it off the UI thread.
        /// </summary>
        private LibraryMatchResponse? BuildLibraryMatchResponse(
            LibraryScanResult scan,
            out Dictionary<string, LibrarySeriesMatchItemDto> matchItemsByGroup,
            out LibraryMatchRequest? matchRequest)
        {
            matchItemsByGroup = new Dictionary<string, LibrarySeriesMatchItemDto>(StringComparer.OrdinalIgnoreCase);
            scan ??= new LibraryScanResult();
            matchRequest = LibraryRequestBuilder.Build(scan.AllEpisodes, scan.AllMovies);
            if (!string.IsNullOrWhiteSpace(scan.RootFolder))
                RemoveRejectedLibraryRequests(scan.RootFolder, scan, matchRequest);

            if (matchRequest.Series.Count == 0 && matchRequest.Movies.Count == 0)
                return null;

            LibrarySeriesMatchResponseDto? response;
            try
            {
                using var client = new MetadataApiClient();
                response = client.MatchLibraryAsync(matchRequest).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                LibraryDiagnostics.Write("Library match unavailable: " + ex.Message);
                return null;
            }

            if (response == null)
                return null;

            foreach (var pair in AssociateMatchResponse(matchRequest, response))
                matchItemsByGroup[pair.Key] = pair.Value;
            return response;
        }

        /// <summary>The group a scanned episode is matched under: its series title, trimmed.</summary>
        private static string MakeSeriesGroupKey(LibraryEpisode episode)
            => (episode?.SeriesTitle ?? "").Trim();

        private static string MakeSeriesGroupKeyFromBootstrapItem(BootstrapSeriesItem item)
            => (string.IsNullOrWhiteSpace(item?.GroupKey) ? item?.Title ?? "" : item!.GroupKey).Trim();

        /// <summary>The full form of a path, or the path itself when it cannot be made full; blank gives "".</summary>
        private static string SafeFullPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return "";
            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path;
            }
        }

        private static List<string> BuildMatchedPaths(List<LibraryEpisode> episodes)
            => (episodes ?? new List<LibraryEpisode>())
                .Select(e => SafeFullPath(e?.FilePath ?? ""))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

        /// <summary>
        /// The match item of one group of files. A returned item is completed with what the group
        /// knows (requested title, folder, year, folder path); a group the answer left out gets an
        /// item built from the library cache's stored identity of its files, matched when every
        /// identified file names the same catalogue id, otherwise unmatched. No files and no title
        /// give null.
        /// </summary>
        private static LibrarySeriesMatchItemDto? BuildMovieMatchItemForGroup(
            LibrarySeriesMatchItemDto? existing,
            LibrarySeriesRequest? requestItem,
            LibraryScanSeries group,
            List<LibraryEpisode> episodes,
            List<string> matchedPaths)
        {
            episodes ??= new List<LibraryEpisode>();
            matchedPaths ??= new List<string>();
            string title = FirstNonBlank(group?.SeriesTitle, requestItem?.SeriesTitle, episodes.FirstOrDefault()?.SeriesTitle);
            string folderName = FirstNonBlank(group?.FolderName, requestItem?.FolderName);
            string firstPath = matchedPaths.FirstOrDefault() ?? "";
            string folderPath = string.IsNullOrWhiteSpace(firstPath) ? "" : Path.GetDirectoryName(firstPath) ?? "";
            bool movieGroup = episodes.Count > 0 && episodes.All(e => e.IsMovieEpisode);

            if (existing != null)
            {
                if (string.IsNullOrWhiteSpace(existing.RequestedSeriesTitle)) existing.RequestedSeriesTitle = title;
                if (string.IsNullOrWhiteSpace(existing.RequestedFolderName)) existing.RequestedFolderName = folderName;
                if (string.IsNullOrWhiteSpace(existing.FolderPath)) existing.FolderPath = folderPath;
                existing.RequestedYear ??= episodes.Select(e => e.Year).FirstOrDefault(y => y.HasValue);
                return existing;
            }

            if (string.IsNullOrWhiteSpace(title) && matchedPaths.Count == 0)
                return null;

            var item = new LibrarySeriesMatchItemDto
            {
                RequestedSeriesTitle = title,
                RequestedFolderName = folderName,
                RequestedMediaType = movieGroup ? "movie" : "tv",
                RequestedYear = episodes.Select(e => e.Year).FirstOrDefault(y => y.HasValue),
                FolderPath = folderPath,
                Matched = false,
                MatchSource = "",
                Reason = "Not in the match answer."
            };

            var identities = new List<(int Id, string Title, string Type)>();
            foreach (string path in matchedPaths)
            {
                if (LibraryCache.TryGetMediaIdentity(path, out string type, out int? id, out string mediaTitle, out _) && id > 0)
                    identities.Add((id.Value, mediaTitle, type));
            }

            if (identities.Count > 0 && identities.Select(x => x.Id).Distinct().Count() == 1)
            {
                var known = identities[0];
                item.Matched = true;
                item.TmdbId = known.Id;
                item.MatchedTitle = string.IsNullOrWhiteSpace(known.Title) ? title : known.Title;
                item.EffectiveMediaType = known.Type;
                item.MatchSource = "LocalCache";
                item.Reason = "";
            }

            return item;
        }

        /// <summary>
        /// True when a returned match names a catalogue entry that does not fit the request: the
        /// id is unknown to the catalogue, or its title (or original title) shares no name with the
        /// requested title, or for a movie the years are more than one apart. Items without a
        /// returned id, already rejected, or that cannot be checked (no answer) are kept.
        /// </summary>
        private static bool ShouldRejectMatchedCandidate(LibrarySeriesMatchItemDto item, MetadataApiClient client)
        {
            if (item?.TmdbId is not int id || id <= 0 || client == null)
                return false;
            if (string.Equals(item.MatchSource, "UserRejected", StringComparison.OrdinalIgnoreCase))
                return false;

            bool movie = string.Equals(item.EffectiveMediaType ?? item.RequestedMediaType, "movie", StringComparison.OrdinalIgnoreCase);
            string requested = item.RequestedSeriesTitle ?? item.RequestedFolderName ?? "";
            try
            {
                if (movie)
                {
                    MovieMetadataDto? found = client.GetMovieAsync(id).GetAwaiter().GetResult();
                    if (found == null)
                        return true;
                    int? year = ParseYear(found.ReleaseDate);
                    if (item.RequestedYear.HasValue && year.HasValue && Math.Abs(item.RequestedYear.Value - year.Value) > 1)
                        return true;
                    return !TitlesFit(requested, found.Title, found.OriginalTitle, item.MatchedTitle);
                }

                SeriesMetadataDto? series = client.GetSeriesAsync(id).GetAwaiter().GetResult();
                if (series == null)
                    return true;
                return !TitlesFit(requested, series.Name, series.OriginalName, item.MatchedTitle);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                LibraryDiagnostics.Write($"Returned match not checked ({requested} -> {id}): {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Records that a returned match was turned down (diagnostics log) and tells whether there
        /// was a returned match to turn down; the caller then clears the item and stores the
        /// rejection for the folder.
        /// </summary>
        private static bool RejectReturnedMediaMatch(
            LibrarySeriesMatchItemDto item,
            MetadataApiClient client,
            MediaMatchRejectionReason reason,
            string context)
        {
            if (item?.TmdbId is not int id || id <= 0)
                return false;
            LibraryDiagnostics.Write(
                $"Returned match rejected ({reason}, {context}): {item.RequestedSeriesTitle} -> {item.MatchedTitle} [{id}] via {client?.BaseUrl}");
            return true;
        }

        /// <summary>
        /// True for a movie entry whose files belong together as a collection: several movie files
        /// in the entry, files flagged as movie parts among its episodes, or a match that says the
        /// title is not a single movie.
        /// </summary>
        private static bool ShouldConvertReturnedEntryToCollection(
            SeriesStructure entry,
            LibraryMovie? movie,
            Dictionary<string, LibrarySeriesMatchItemDto>? matchItems)
        {
            if (entry == null || movie == null)
                return false;
            if ((entry.Movies?.Count ?? 0) > 1)
                return true;
            if (entry.Episodes?.Any(e => e != null && e.IsMovieEpisode) == true)
                return true;
            var item = GetMatchItemForCollectionEntry(movie, matchItems);
            return item != null
                && !string.IsNullOrWhiteSpace(item.EffectiveMediaType)
                && !string.Equals(item.EffectiveMediaType, "movie", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The match item of a movie: the one under its title as group key, else a movie item with
        /// the same requested title and year.
        /// </summary>
        private static LibrarySeriesMatchItemDto? GetMatchItemForCollectionEntry(
            LibraryMovie? movie,
            Dictionary<string, LibrarySeriesMatchItemDto>? matchItems)
        {
            if (movie == null || matchItems == null || matchItems.Count == 0)
                return null;
            string title = FirstNonBlank(movie.MovieTitle, movie.Title).Trim();
            if (title.Length > 0 && matchItems.TryGetValue(title, out var keyed) && keyed != null)
                return keyed;
            return matchItems.Values.FirstOrDefault(x =>
                x != null
                && string.Equals(x.RequestedMediaType, "movie", StringComparison.OrdinalIgnoreCase)
                && string.Equals((x.RequestedSeriesTitle ?? "").Trim(), title, StringComparison.OrdinalIgnoreCase)
                && (!x.RequestedYear.HasValue || !movie.Year.HasValue || x.RequestedYear == movie.Year));
        }

        /// <summary>
        /// The title of a collection: the catalogue's title when the match is confirmed, else the
        /// movie's own title, its file name, or the requested title.
        /// </summary>
        private static string GetMovieCollectionFallbackSeriesTitle(
            LibraryMovie? movie,
            LibrarySeriesMatchItemDto? item,
            bool converted)
        {
            if (converted && item != null)
            {
                string confirmed = FirstNonBlank(item.ProviderDisplayTitle, item.MatchedTitle);
                if (confirmed.Length > 0)
                    return confirmed;
            }

            return FirstNonBlank(
                movie?.MovieTitle,
                movie?.Title,
                string.IsNullOrWhiteSpace(movie?.FilePath) ? "" : Path.GetFileNameWithoutExtension(movie!.FilePath),
                item?.RequestedSeriesTitle);
        }

        /// <summary>
        /// A file of the movie's group: the movie's own file, or a file in the movie's folder
        /// whose title is the movie's title.
        /// </summary>
        private static bool IsSameMediaGroupEpisode(LibraryEpisode episode, LibraryMovie movie)
            => episode != null && IsSameMediaGroupFile(episode.FilePath, episode.SeriesTitle, movie);

        private static bool IsSameMediaGroupEpisode(EpisodeInfo episode, LibraryMovie movie)
            => episode != null && IsSameMediaGroupFile(episode.FilePath, episode.SeriesTitle, movie);

        private static bool IsSameMediaGroupFile(string? filePath, string? title, LibraryMovie movie)
        {
            if (movie == null || string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(movie.FilePath))
                return false;
            if (string.Equals(SafeFullPath(filePath!), SafeFullPath(movie.FilePath), StringComparison.OrdinalIgnoreCase))
                return true;
            string movieTitle = FirstNonBlank(movie.MovieTitle, movie.Title);
            return string.Equals(Path.GetDirectoryName(SafeFullPath(filePath!)), Path.GetDirectoryName(SafeFullPath(movie.FilePath)), StringComparison.OrdinalIgnoreCase)
                && NameKey(title) == NameKey(movieTitle)
                && NameKey(movieTitle).Length > 0;
        }

        /// <summary>
        /// A series entry rebuilt from its distinct episodes (ordered, with seasons and counts
        /// recomputed); an entry without an identity takes it from its group's accepted match.
        /// </summary>
        private static SeriesStructure BuildTvSeriesStructureWithFallbacks(
            SeriesStructure entry,
            List<EpisodeInfo> episodes,
            Dictionary<string, LibrarySeriesMatchItemDto>? matchItems)
        {
            entry ??= new SeriesStructure();
            var ordered = (episodes ?? new List<EpisodeInfo>())
                .Where(e => e != null)
                .OrderBy(e => e.SeasonNumber)
                .ThenBy(e => e.EpisodeNumber)
                .ThenBy(e => e.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();

            entry.MediaType = "tv";
            entry.Episodes = ordered;
            entry.Seasons = ordered.Select(e => e.SeasonNumber).Distinct().OrderBy(s => s).ToList();
            entry.EpisodesBySeason = ordered.GroupBy(e => e.SeasonNumber).ToDictionary(g => g.Key, g => g.ToList());
            entry.EpisodeCountsPerSeason = entry.EpisodesBySeason.ToDictionary(x => x.Key, x => x.Value.Count);
            if (string.IsNullOrWhiteSpace(entry.SeriesTitle))
                entry.SeriesTitle = FirstNonBlank(ordered.FirstOrDefault()?.SeriesTitle, entry.GroupKey);
            if (string.IsNullOrWhiteSpace(entry.GroupKey))
                entry.GroupKey = entry.SeriesTitle;

            bool hasIdentity = entry.TmdbId > 0 || (int.TryParse(entry.SeriesId, out int known) && known > 0);
            if (!hasIdentity && matchItems != null
                && matchItems.TryGetValue(entry.GroupKey.Trim(), out var item) && item != null
                && item.Matched && item.TmdbId > 0
                && !string.Equals(item.MatchSource, "UserRejected", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(item.RequestedMediaType, "movie", StringComparison.OrdinalIgnoreCase))
            {
                entry.SeriesId = item.TmdbId!.Value.ToString();
                entry.TmdbId = item.TmdbId;
                entry.Matched = true;
                entry.MatchSource = item.MatchSource ?? "";
                entry.StorageKind = item.StorageKind ?? "";
                entry.ProviderDisplayTitle = FirstNonBlank(item.ProviderDisplayTitle, item.MatchedTitle);
                entry.RequestedMediaType = item.RequestedMediaType ?? "tv";
                entry.EffectiveMediaType = item.EffectiveMediaType ?? "tv";
                entry.Reason = item.Reason ?? "";
                entry.RequestedSeriesTitle = item.RequestedSeriesTitle ?? entry.SeriesTitle;
                entry.RequestedYear = item.RequestedYear;
            }

            return entry;
        }

        /// <summary>
        /// The identified titles of a scan, one structure per series and per movie, carrying the
        /// identity (catalogue id and title) the library cache holds for their files. Titles with
        /// no stored identity are left out, so storing the result never clears an identity.
        /// </summary>
        private static IEnumerable<SeriesStructure> CollectMetadataFromSeriesStructures(LibraryScanResult scan)
        {
            var result = new List<SeriesStructure>();
            if (scan == null)
                return result;

            foreach (var series in scan.Series ?? new List<LibraryScanSeries>())
            {
                if (series == null || series.Episodes.Count == 0)
                    continue;
                var identity = series.Episodes
                    .Select(e => LibraryCache.TryGetMediaIdentity(e.FilePath, out _, out int? id, out string title, out _) ? (id, title) : (null, ""))
                    .FirstOrDefault(x => x.id > 0);
                if (identity.id is not int tmdbId)
                    continue;
                var structure = EpisodeScanner.BuildStructure(series.SeriesTitle, series.Episodes);
                structure.SeriesId = tmdbId.ToString();
                structure.TmdbId = tmdbId;
                structure.GroupKey = string.IsNullOrWhiteSpace(series.GroupKey) ? series.SeriesTitle : series.GroupKey;
                if (!string.IsNullOrWhiteSpace(identity.title))
                    structure.ProviderDisplayTitle = identity.title;
                result.Add(structure);
            }

            foreach (var movie in scan.AllMovies ?? new List<LibraryMovie>())
            {
                if (movie == null || !LibraryCache.TryGetMediaIdentity(movie.FilePath, out _, out int? id, out string title, out int? year) || !(id > 0))
                    continue;
                result.Add(new SeriesStructure
                {
                    MediaType = "movie",
                    SeriesId = id!.Value.ToString(),
                    TmdbId = id,
                    SeriesTitle = string.IsNullOrWhiteSpace(title) ? movie.Title : title,
                    GroupKey = movie.Title,
                    MoviePath = movie.FilePath,
                    ReleaseYear = movie.Year ?? year,
                    Movies = new List<LibraryMovie> { movie }
                });
            }

            return result;
        }

        /// <summary>The identified structures of a rebuilt library (a catalogue id), each title once.</summary>
        private static IEnumerable<SeriesStructure> CollectMetadataFromSeriesStructures(IEnumerable<SeriesStructure> structures)
            => (structures ?? Enumerable.Empty<SeriesStructure>())
                .Where(s => s != null && (s.TmdbId > 0 || (int.TryParse(s.SeriesId, out int id) && id > 0)))
                .GroupBy(MovieLibraryStructureBuilder.Key, StringComparer.InvariantCultureIgnoreCase)
                .Select(g => g.First())
                .ToList();

        private static string FirstNonBlank(params string?[] values)
            => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

        /// <summary>Letters and digits only, lower case: "The Office (US)" gives "theofficeus".</summary>
        private static string NameKey(string? text)
            => new string((text ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        /// <summary>Two titles fit when one name key holds the other.</summary>
        private static bool TitlesFit(string requested, params string?[] candidates)
        {
            string wanted = NameKey(requested);
            if (wanted.Length == 0)
                return true;
            return candidates
                .Select(NameKey)
                .Any(c => c.Length > 0 && (c.Contains(wanted) || wanted.Contains(c)));
        }

        private static int? ParseYear(string? date)
        {
            var m = Regex.Match(date ?? "", @"^\s*(\d{4})");
            return m.Success ? int.Parse(m.Groups[1].Value) : null;
        }
    }
}
