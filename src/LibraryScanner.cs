/*
 * Walks a root folder recursively for video files and sorts each one into an episode or a movie.
 * It checks each file against the library cache to count new, modified and unchanged files and to
 * report files that have disappeared. ScanFolderDetailed does the work; the ScanFolder overloads
 * only forward to it. For each file it reads the parent and grandparent folder names for parsing,
 * and it finds sidecar subtitles and images through one folder listing shared across the scan.
 * When the write time matches the cache, the cached classification can be reused. After the walk,
 * changed episodes and movies are written back to the cache, and entries for files that were not
 * seen are removed.
 */
namespace SolriRen
{
    public sealed partial class LibraryScanner
    {
        /// <summary>
        /// Only these extensions count as video. They are compared without case, so "A.MKV" is
        /// included.
        /// </summary>
        private static readonly HashSet<string> _videoExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".m4v"
        };

        /// <summary>
        /// A null path yields an empty extension, which is not in the set, so the result is false.
        /// </summary>
        internal static bool IsVideoFile(string? path) => _videoExtensions.Contains(Path.GetExtension(path ?? ""));

        private static readonly HashSet<string> _subtitleExtensions = new(StringComparer.OrdinalIgnoreCase) { ".srt", ".ass", ".ssa", ".vtt", ".sub" };
        private static readonly HashSet<string> _imageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".webp", ".bmp" };

        /// <summary>
        /// The first subtitle and the first image (by name) beside a video whose name is the
        /// video's name without extension followed by a dot: "a.srt", "a.hu.srt" and "a.jpg" for
        /// "a.mkv". Each folder is listed once per scan through <paramref name="folderFiles"/>.
        /// </summary>
        internal static (string? Subtitle, string? Thumbnail) FindSidecars(string videoFile, Dictionary<string, string[]> folderFiles)
        {
            var folder = Path.GetDirectoryName(videoFile) ?? "";
            if (!folderFiles.TryGetValue(folder, out var files))
            {
                // If a folder cannot be listed, an empty array is cached for it, so none of its
                // videos get sidecars. Sorting by name makes "first" deterministic: "a.en.srt"
                // comes before "a.srt".
                try { files = Directory.GetFiles(folder); } catch { files = Array.Empty<string>(); }
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                folderFiles[folder] = files;
            }
            // The trailing dot stops "a.mkv" from claiming "ab.srt". The video itself also matches
            // the prefix, but the extension checks below drop it.
            var prefix = Path.GetFileNameWithoutExtension(videoFile) + ".";
            var beside = files.Where(f => Path.GetFileName(f).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
            return (beside.FirstOrDefault(f => _subtitleExtensions.Contains(Path.GetExtension(f))),
                    beside.FirstOrDefault(f => _imageExtensions.Contains(Path.GetExtension(f))));
        }

        public static List<LibraryEpisode> ScanFolder(string rootFolder)
        {
            return ScanFolder(rootFolder, null);
        }

        /// <summary>
        /// Returns only the full episode list. Movies and the change details are discarded, but the
        /// cache is still written.
        /// </summary>
        public static List<LibraryEpisode> ScanFolder(string rootFolder, Action<string>? onEntry)
        {
            return ScanFolderDetailed(rootFolder, onEntry).AllEpisodes;
        }

        public static LibraryScanDiffResult ScanFolderDetailed(string rootFolder)
        {
            return ScanFolderDetailed(rootFolder, null, CancellationToken.None);
        }

        /// <summary>
        /// Returns an empty result, with RootFolder set, when the root is blank, missing or
        /// unreadable. Otherwise every listed list is filled and the counts record how each video
        /// compared with the cache.
        /// </summary>
        public static LibraryScanDiffResult ScanFolderDetailed(
            string rootFolder,
            Action<string>? onEntry,
            CancellationToken ct = default)
        {
            var result = new LibraryScanDiffResult
            {
                RootFolder = rootFolder ?? ""
            };

            // A null root has already been stored as an empty string above, and it stops here.
            if (string.IsNullOrWhiteSpace(rootFolder))
                return result;

            if (!Directory.Exists(rootFolder))
                return result;

            IEnumerable<string> files;
            try
            {
                // The root is reported before anything is listed. If this callback throws, the
                // catch below returns the empty result. Exceptions from the per-file callback, by
                // contrast, are ignored.
                onEntry?.Invoke(rootFolder);
                // A root that denies access fails here and returns the empty result, instead of
                // being skipped below as if every cached file under it had been deleted.
                _ = Directory.EnumerateFileSystemEntries(rootFolder).Any();
                // Enumeration is lazy, so subfolders that deny access are skipped while walking
                // them in the foreach below; hidden and system files are listed as before.
                files = Directory.EnumerateFiles(rootFolder, "*.*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 })
                    .Where(f => _videoExtensions.Contains(Path.GetExtension(f)));
            }
            catch
            {
                return result;
            }

            List<LibraryCacheEntry> cachedEntries;
            try
            {
                // Cache entries are limited to this root, so cached files elsewhere are neither
                // matched nor reported deleted. If the cache read fails, every file is treated as
                // new and nothing is reported deleted.
                cachedEntries = LibraryCache.GetAllEntries()
                    .Where(entry => IsPathUnderRoot(entry.Path, rootFolder))
                    .ToList();
            }
            catch
            {
                cachedEntries = new List<LibraryCacheEntry>();
            }

            // Entries with blank paths are dropped, and for duplicate paths (compared without
            // case) the first entry is kept, so building the dictionary cannot fail on repeated
            // keys.
            var cacheByPath = cachedEntries
                .Where(x => !string.IsNullOrWhiteSpace(x.Path))
                .GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Holds every video the walk reaches, except sample files, which are skipped before
            // they are added. The set drives both the deleted-file check and the cache cleanup.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var folderFiles = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in files)
            {
                // Checked once per file. Cancelling throws out of the walk before any cache write,
                // so the cache is left unchanged.
                ct.ThrowIfCancellationRequested();

                if (ShouldIgnoreMediaFile(file))
                    continue;

                // Errors from the progress callback are ignored, so a failing listener does not
                // end the scan.
                try { onEntry?.Invoke(file); } catch { }

                seenPaths.Add(file);

                DateTime lastWriteUtc;
                try
                {
                    lastWriteUtc = File.GetLastWriteTimeUtc(file);
                }
                catch
                {
                    // A file whose write time cannot be read is left out of every list and count.
                    // It was already marked as seen, so it is not reported deleted.
                    continue;
                }

                var existed = cacheByPath.TryGetValue(file, out var cached);
                var fileName = Path.GetFileNameWithoutExtension(file);
                var parentFolder = string.Empty;
                var grandparentFolder = string.Empty;
                // Both names feed the episode parser. For "D:\TV\Show\Season 1\e01.mkv" the parent
                // is "Season 1" and the grandparent is "Show". If reading them fails, both stay
                // empty.
                try
                {
                    var dir = Path.GetDirectoryName(file) ?? string.Empty;
                    parentFolder = Path.GetFileName(dir);
                    grandparentFolder = Path.GetFileName(Path.GetDirectoryName(dir) ?? string.Empty);
                }
                catch
                {
                }

                var (isEpisode, seriesTitle, season, episode) =
                    EpisodeFilenameParser.TryParseWithContext(fileName, parentFolder, grandparentFolder);
                var (subtitlePath, thumbnailPath) = FindSidecars(file, folderFiles);
                // The round-trip "o" format keeps full tick precision and is compared exactly with
                // the cached token. Any change to the write time therefore treats the file as
                // changed.
                var lastWriteToken = lastWriteUtc.ToString("o");

                // With a matching write time, the file counts as unchanged when one of the three
                // branches below applies. If none applies, for example a cached movie with no
                // title and a name that is not an episode, control falls through and the file is
                // handled as modified.
                if (cached != null &&
                    string.Equals(cached.LastWriteUtc, lastWriteToken, StringComparison.Ordinal))
                {
                    if (isEpisode)
                    {
                        var unchangedEpisode = new LibraryEpisode
                        {
                            SeriesTitle = seriesTitle,
                            SeasonNumber = season,
                            EpisodeNumber = episode,
                            FilePath = file,
                            SubtitlePath = subtitlePath, ThumbnailPath = thumbnailPath,
                            SeasonFolder = parentFolder, SeriesFolder = grandparentFolder
                        };

                        result.AllEpisodes.Add(unchangedEpisode);

                        // A fresh parse wins over cached episode data. When the two disagree, the
                        // episode is also added to ChangedEpisodes so the cache save rewrites it,
                        // yet the file still counts as unchanged. For example, a cached S01E02
                        // that now parses as S01E03 is changed, while a cached "show" against a
                        // parsed "Show" is not.
                        var changedAgainstCache =
                            string.Equals(cached.MediaType, "movie", StringComparison.OrdinalIgnoreCase) ||
                            string.IsNullOrWhiteSpace(cached.SeriesTitle) ||
                            cached.Episode <= 0 ||
                            cached.Season != unchangedEpisode.SeasonNumber ||
                            cached.Episode != unchangedEpisode.EpisodeNumber ||
                            !string.Equals(cached.SeriesTitle, unchangedEpisode.SeriesTitle, StringComparison.InvariantCultureIgnoreCase);

                        if (changedAgainstCache)
                            result.ChangedEpisodes.Add(unchangedEpisode);

                        result.UnchangedFilesCount++;
                        continue;
                    }
                    else if (string.Equals(cached.MediaType, "movie", StringComparison.OrdinalIgnoreCase) &&
                             !string.IsNullOrWhiteSpace(cached.MediaTitle))
                    {
                        result.AllMovies.Add(new LibraryMovie
                        {
                            Title = cached.MediaTitle,
                            Year = cached.ReleaseYear,
                            FilePath = file,
                            SubtitlePath = subtitlePath, ThumbnailPath = thumbnailPath
                        });
                        result.UnchangedFilesCount++;
                        continue;
                    }
                    else if (!string.IsNullOrWhiteSpace(cached.SeriesTitle) &&
                             cached.Episode > 0)
                    {
                        result.AllEpisodes.Add(new LibraryEpisode
                        {
                            SeriesTitle = cached.SeriesTitle,
                            SeasonNumber = cached.Season,
                            EpisodeNumber = cached.Episode,
                            FilePath = file,
                            SubtitlePath = subtitlePath, ThumbnailPath = thumbnailPath,
                            SeasonFolder = parentFolder, SeriesFolder = grandparentFolder
                        });
                        result.UnchangedFilesCount++;
                        continue;
                    }
                }

                // The file is new, or its write time differs from the cache, or its cached record
                // could not be used above. The existed flag separates modified files from new
                // ones, and only new episodes go into NewSeries.
                if (isEpisode)
                {
                    var changedEpisode = new LibraryEpisode
                    {
                        SeriesTitle = seriesTitle,
                        SeasonNumber = season,
                        EpisodeNumber = episode,
                        FilePath = file,
                        SubtitlePath = subtitlePath, ThumbnailPath = thumbnailPath,
                        SeasonFolder = parentFolder, SeriesFolder = grandparentFolder
                    };

                    result.AllEpisodes.Add(changedEpisode);
                    result.ChangedEpisodes.Add(changedEpisode);

                    if (existed)
                        result.ModifiedFilesCount++;
                    else
                    {
                        result.NewFilesCount++;
                        result.NewSeries.Add(changedEpisode);
                    }
                }
                else
                {
                    // Anything that is not an episode is treated as a movie. If no title can be
                    // parsed, the file goes into no list, but it stays in seenPaths.
                    var (title, year) = ParseMovieWithFolderContext(fileName, parentFolder);
                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        var changedMovie = new LibraryMovie
                        {
                            Title = title,
                            Year = year,
                            FilePath = file,
                            SubtitlePath = subtitlePath, ThumbnailPath = thumbnailPath
                        };

                        result.AllMovies.Add(changedMovie);
                        result.ChangedMovies.Add(changedMovie);

                        if (existed)
                            result.ModifiedFilesCount++;
                        else
                        {
                            result.NewFilesCount++;
                            result.NewMovies.Add(changedMovie);
                        }
                    }
                }
            }

            // Every cached entry under the root that the walk did not reach is reported deleted.
            // Movie entries go to the movie lists, entries with a series title go to the series
            // lists, and any other entry appears only in DeletedPaths.
            foreach (var cached in cachedEntries)
            {
                if (string.IsNullOrWhiteSpace(cached.Path))
                    continue;

                if (seenPaths.Contains(cached.Path))
                    continue;

                result.DeletedPaths.Add(cached.Path);

                if (string.Equals(cached.MediaType, "movie", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(cached.MediaTitle))
                        result.DeletedMovieTitles.Add(cached.MediaTitle);
                    result.RemovedMovies.Add(new LibraryMovie { Title = cached.MediaTitle, Year = cached.ReleaseYear, FilePath = cached.Path });
                }
                else if (!string.IsNullOrWhiteSpace(cached.SeriesTitle))
                {
                    result.DeletedSeriesTitles.Add(cached.SeriesTitle);
                    result.RemovedSeries.Add(new LibraryEpisode { SeriesTitle = cached.SeriesTitle, SeasonNumber = cached.Season, EpisodeNumber = cached.Episode, FilePath = cached.Path });
                }
            }

            // The cache is written only after a walk that completed. Write errors are ignored and
            // the result is returned anyway.
            try
            {
                LibraryCache.SaveEpisodes(result.ChangedEpisodes);
                LibraryCache.SaveMovies(result.ChangedMovies);
                LibraryCache.RemoveMissingFiles(seenPaths, rootFolder);
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// The folder name wins when it parses to a title and a year, and the file has no year or
        /// the same one. If the folder gives a title with 2010 and the file gives no year, the
        /// folder's title and year are used. If the file gives 2011, the file's own result is kept.
        /// </summary>
        internal static (string Title, int? Year) ParseMovieWithFolderContext(string fileName, string parentFolderName)
        {
            var file = MovieFilenameParser.Parse(fileName);
            if (string.IsNullOrWhiteSpace(parentFolderName))
                return file;

            var folder = MovieFilenameParser.Parse(parentFolderName);
            if (!string.IsNullOrWhiteSpace(folder.Title) &&
                folder.Year.HasValue &&
                (!file.Year.HasValue || file.Year == folder.Year))
            {
                return folder;
            }

            return file;
        }
        /// <summary>
        /// A file is ignored when any token of its name, split on dot, dash, underscore, space or
        /// tab, equals "sample" without case. So "Movie.Sample.mkv" and "movie-sample.mkv" are
        /// ignored, but "Samples.mkv" and "resample.mkv" are not. Blank or invalid paths are not
        /// ignored.
        /// </summary>
        internal static bool ShouldIgnoreMediaFile(string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return false;
            string name;
            try { name = Path.GetFileNameWithoutExtension(filePath) ?? string.Empty; }
            catch { return false; }
            if (name.Length == 0) return false;
            var tokens = name.Split(new[] { '.', '-', '_', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return tokens.Any(token => token.Equals("sample", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Compares full paths with trailing separators removed and requires a separator right
        /// after the root. With root "D:\TV", "D:\TV\a.mkv" is under it but "D:\TVX\a.mkv" is not.
        /// A path that cannot be resolved counts as outside.
        /// </summary>
        private static bool IsPathUnderRoot(string filePath, string rootPath)
        {
            try
            {
                var normalizedFile = Path.GetFullPath(filePath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                var normalizedRoot = Path.GetFullPath(rootPath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                if (string.Equals(normalizedFile, normalizedRoot, StringComparison.OrdinalIgnoreCase))
                    return true;

                return normalizedFile.StartsWith(
                    normalizedRoot + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// One video file as a listing entry. Episode and series numbers come from the scanner's parse
    /// or from the cache; the movie and artwork fields are filled elsewhere.
    /// </summary>
    public class LibraryEpisode
    {
        public string SeriesTitle { get; set; } = "";
        public int SeasonNumber { get; set; }
        public int EpisodeNumber { get; set; }
        public string FilePath { get; set; } = "";

        // Other names the sync and the player use for the video file itself.
        public string SourcePath { get => FilePath; set => FilePath = value; }
        public string VideoPath { get => FilePath; set => FilePath = value; }
        public string StreamUrl { get => FilePath; set => FilePath = value; }

        /// <summary>
        /// When set, this overrides the derived name; setting it back to null restores the name
        /// taken from FilePath.
        /// </summary>
        private string? _fileName;
        /// <summary>The file's name with its extension; unless set, the last part of FilePath.</summary>
        public string FileName { get => _fileName ?? Path.GetFileName(FilePath); set => _fileName = value; }

        /// <summary>A subtitle or image file beside the video with the same name (see LibraryScanner.FindSidecars).</summary>
        public string? SubtitlePath { get; set; }
        public string? ThumbnailPath { get; set; }

        /// <summary>The folder holding the file and the one above it, as the scanner read them.</summary>
        public string SeasonFolder { get; set; } = "";
        public string SeriesFolder { get; set; } = "";

        // Set for a movie file taken into a collection as its only episode.
        public int? Year { get; set; }
        public bool IsMovieEpisode { get; set; }
        public bool IsSeriesBased { get; set; }
        public string EpisodeTitle { get; set; } = "";

        // Artwork attached from the artwork cache: baked pixels were found (the Image stays null),
        // or the Image itself was loaded.
        public bool BakedStill { get; set; }
        public bool BakedSeriesPoster { get; set; }
        public Image? ThumbnailImage { get; set; }
        public Image? SeriesPoster { get; set; }
    }
}
