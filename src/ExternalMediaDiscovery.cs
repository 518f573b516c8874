using System.Text.RegularExpressions;

namespace SolriRen;

/// <summary>Describes a video file opened from outside the library so its title can be imported and shown.</summary>
internal static class ExternalMediaDiscovery
{
    public static bool IsSupportedVideo(string path)
        => !string.IsNullOrWhiteSpace(path) && LibraryScanner.IsVideoFile(path) && !LibraryScanner.ShouldIgnoreMediaFile(path);

    /// <summary>
    /// An episode is registered under its series folder (the parent of a season folder), a movie
    /// under its own folder; null for an unsupported file or one without a usable title.
    /// </summary>
    public static ExternalImportRegistration? Describe(string path)
    {
        if (!IsSupportedVideo(path))
            return null;
        string full, folder, parent;
        try
        {
            full = Path.GetFullPath(path);
            folder = Path.GetDirectoryName(full) ?? "";
            parent = Path.GetDirectoryName(folder) ?? "";
        }
        catch
        {
            return null;
        }

        var name = Path.GetFileNameWithoutExtension(full);
        var (isEpisode, seriesTitle, _, _) = EpisodeFilenameParser.TryParseWithContext(name, Path.GetFileName(folder), Path.GetFileName(parent));
        if (isEpisode && !string.IsNullOrWhiteSpace(seriesTitle))
        {
            // "Season 1", "S01" and the like: the series folder is one up.
            var seasonFolder = Regex.IsMatch(Path.GetFileName(folder), @"^(season|s)[\s._-]*\d+$", RegexOptions.IgnoreCase);
            return new ExternalImportRegistration
            {
                MediaType = "tv",
                ParsedTitle = seriesTitle,
                RootPath = seasonFolder && parent.Length > 0 ? parent : folder,
                SeedPath = full
            };
        }

        var (title, _) = LibraryScanner.ParseMovieWithFolderContext(name, Path.GetFileName(folder));
        if (string.IsNullOrWhiteSpace(title))
            return null;
        return new ExternalImportRegistration { MediaType = "movie", ParsedTitle = title, RootPath = folder, SeedPath = full };
    }
}
