/*
 * Reads show title, season and episode from a file name, and falls back to the parent and
 * grandparent folder names. TryParse tries a fixed, ordered list of patterns; the first match with
 * a positive episode wins. Titles are normalised by turning runs of dots, dashes and underscores
 * into single spaces. TryParseWithContext prefers the file's own result, taking a season folder's
 * title when the seasons agree. Otherwise it joins a bare episode number from the file name with
 * the season and title found in folder names. Failure is (false, "", 0, 0).
 */
using System.Text.RegularExpressions;

namespace SolriRen;

public static class EpisodeFilenameParser
{
    public static (bool Ok, string Title, int Season, int Episode) TryParse(string fileName)
    {
        // Order matters: "Show.Name.S02E05.mkv" stops at the first pattern as ("Show Name", 2, 5).
        // The sixth pattern reads "Show.0105.mkv" as season 1, episode 5. The last has no season
        // group, so the season stays 0.
        var patterns = new[]
        {
            @"(?i)(?<title>.+?)[\.\-\s_]+S(?<season>\d{1,2})E(?<episode>\d{1,3})",
            @"(?i)(?<title>.+?)[\.\-\s_]+(?<season>\d{1,2})x(?<episode>\d{1,3})",
            @"(?i)(?<title>.+?)[\.\-\s_]+Se(?<season>\d{1,2})[\.\-\s_]*Ep(?<episode>\d{1,3})",
            @"(?i)(?<title>.+?)[\.\-\s_]+Se(?<season>\d{1,2})[\.\-\s_]+(?<episode>\d{1,3})",
            @"(?i)(?<title>.+?)[\.\-\s_]+Season[\.\-\s_]*(?<season>\d{1,2})[\.\-\s_]+Episode[\.\-\s_]*(?<episode>\d{1,3})",
            @"(?i)(?<title>.+?)[\.\-\s_]+(?<season>0[1-9])(?<episode>\d{2})(?=$|[\.\-\s_]+)",
            @"(?i)(?<title>.+?)[\.\-\s_]+E(?<episode>\d{1,3})\b"
        };

        foreach (var pattern in patterns)
        {
            var match = Regex.Match(fileName ?? string.Empty, pattern);
            if (!match.Success) continue;

            var title = NormalizeTitle(match.Groups["title"].Value);
            var season = 0;
            // For patterns without a season group, the group is unsuccessful and the season
            // remains 0.
            if (match.Groups["season"] is { Success: true })
            {
                int.TryParse(match.Groups["season"].Value, out season);
                // A season written as "00" becomes 1.
                if (season <= 0) season = 1;
            }

            // An episode of 0 does not return; the loop moves on to the next pattern.
            if (int.TryParse(match.Groups["episode"].Value, out var episode) && episode > 0)
            {
                return (true, title, season, episode);
            }
        }

        return (false, string.Empty, 0, 0);
    }

    public static (bool ok, string title, int season, int episode) TryParseWithContext(string fileName, string? parentFolderName)
        => TryParseWithContext(fileName, parentFolderName, null);

    public static (bool ok, string title, int season, int episode) TryParseWithContext(
        string fileName,
        string? parentFolderName,
        string? grandParentFolderName)
    {
        var fromFile = TryParse(fileName);
        if (fromFile.Ok)
        {
            // Example: "Show.E05.mkv" in "Proper Title S02" gives season 0, so the result is
            // ("Proper Title", 2, 5). If the file says S03 and the folder says S02, the file's
            // result is returned unchanged.
            if (!string.IsNullOrWhiteSpace(parentFolderName) &&
                TryParseSeasonFolder(parentFolderName, out var folderTitle, out var folderSeason))
            {
                if (fromFile.Season <= 0 || fromFile.Season == folderSeason)
                {
                    return (true, folderTitle, fromFile.Season > 0 ? fromFile.Season : folderSeason, fromFile.Episode);
                }
            }

            return fromFile;
        }

        // Matches bare names like "05.mkv" or "EP05 - x", giving episode 5.
        var hasLooseEpisode = TryParseLooseEpisodeNumber(fileName, out var looseEpisode);

        // Titolo Stagione X style folders: "Title Stagione/Season 1"
        var fromSeasonFolder = TryParseFolderContext(parentFolderName, grandParentFolderName, hasLooseEpisode, looseEpisode);
        if (fromSeasonFolder.ok)
            return fromSeasonFolder;

        // Titolo/Stagione X style folders: "Title/Season 01"
        var fromTitleFolder = TryParseFolderContext(grandParentFolderName, null, hasLooseEpisode, looseEpisode);
        if (fromTitleFolder.ok)
            return fromTitleFolder;

        // This is the failed file result, (false, "", 0, 0).
        return fromFile;
    }

    /// <summary>
    /// Example: "Show Name/Season 01/03.mkv" fails the first two steps on "Season 01", reads season
    /// 1 from it, and takes the title from the grandparent, giving ("Show Name", 1, 3). In the
    /// second call titleFolderName is null, so only the first three steps can succeed.
    /// </summary>
    private static (bool ok, string title, int season, int episode) TryParseFolderContext(
        string? folderName,
        string? titleFolderName,
        bool hasLooseEpisode,
        int looseEpisode)
    {
        if (string.IsNullOrWhiteSpace(folderName))
            return (false, string.Empty, 0, 0);

        var fromFolder = TryParse(folderName);
        if (fromFolder.Ok)
            return fromFolder;

        if (!hasLooseEpisode)
            return (false, string.Empty, 0, 0);

        if (TryParseSeasonFolder(folderName, out var folderTitle, out var folderSeason))
            return (true, folderTitle, folderSeason, looseEpisode);

        if (TryParseSeasonOnlyFolder(folderName, out var seasonOnly) && !string.IsNullOrWhiteSpace(titleFolderName))
        {
            folderTitle = NormalizeTitleFolder(titleFolderName);
            if (!string.IsNullOrWhiteSpace(folderTitle))
                return (true, folderTitle, seasonOnly, looseEpisode);
        }

        return (false, string.Empty, 0, 0);
    }

    private static bool TryParseSeasonFolder(string folderName, out string title, out int season)
    {
        title = string.Empty;
        season = 0;
        var patterns = new[]
        {
            @"(?i)^(?<title>.+?)[\.\-\s_]+S(?<season>\d{1,2})(?=$|[\.\-\s_]+)",
            @"(?i)^(?<title>.+?)[\.\-\s_]+Season[\.\-\s_]*(?<season>\d{1,2})(?=$|[\.\-\s_]+)"
        };

        foreach (var pattern in patterns)
        {
            var match = Regex.Match(folderName ?? string.Empty, pattern);
            if (!match.Success) continue;
            // A failed parse or season 0 ("S00") rejects this pattern and moves on to the next.
            if (!int.TryParse(match.Groups["season"].Value, out season) || season <= 0) continue;

            title = NormalizeTitle(match.Groups["title"].Value);
            // A title that normalises to nothing, such as ".", does not count.
            if (!string.IsNullOrWhiteSpace(title))
                return true;
        }

        title = string.Empty;
        season = 0;
        return false;
    }

    private static bool TryParseSeasonOnlyFolder(string folderName, out int season)
    {
        season = 0;
        // Accepts folder names that begin with the season marker, such as "S2" or "Season_03".
        var match = Regex.Match(
            folderName ?? string.Empty,
            @"(?i)^(?:S|Season[\.\-\s_]*)(?<season>\d{1,2})(?=$|[\.\-\s_]+)");
        return match.Success &&
               int.TryParse(match.Groups["season"].Value, out season) &&
               season > 0;
    }

    private static bool TryParseLooseEpisodeNumber(string fileName, out int episode)
    {
        episode = 0;
        var match = Regex.Match(
            fileName ?? string.Empty,
            @"(?i)^(?:E|EP)?(?<episode>\d{1,3})(?=$|[\.\-\s_]+)");
        return match.Success &&
               int.TryParse(match.Groups["episode"].Value, out episode) &&
               episode > 0;
    }

    private static string NormalizeTitleFolder(string value)
    {
        value = NormalizeTitle(value);
        // Cuts everything from the first pack, complete or collection word, so "Show Name Complete
        // Pack" becomes "Show Name".
        value = Regex.Replace(value, @"(?i)\s+(?:pack|complete|collection)\b.*$", string.Empty);
        return value.Trim();
    }

    private static string NormalizeTitle(string value)
    {
        // "Show.Name-_x" becomes "Show Name x"; the result is whitespace-collapsed and trimmed.
        value = Regex.Replace(value ?? string.Empty, @"[\.\-_]+", " ");
        value = Regex.Replace(value, @"\s+", " ").Trim();
        return value;
    }
}
