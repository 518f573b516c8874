using System.Text.RegularExpressions;

namespace SolriRen.Subtitles;

// net48 has no regex source generator: these are the implementing parts of the [GeneratedRegex]
// partial methods in SubtitleDownloadService.cs, with the same patterns and options.
public sealed partial class SubtitleDownloadService
{
    static readonly Regex InvalidNameCharsRegex = new("[<>:\"/\\\\|?*\\x00-\\x1F]", RegexOptions.Compiled);
    private static partial Regex InvalidNameChars() => InvalidNameCharsRegex;
}

public static partial class ReleaseMatcher
{
    static readonly Regex H264 = new("(?:H[. _-]?264|X264|AVC)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex H265 = new("(?:H[. _-]?265|X265|HEVC)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex WebDl = new("WEB[. _-]?(?:DL|RIP)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly Regex Split = new("[^A-Z0-9]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static partial Regex H264Regex() => H264;
    private static partial Regex H265Regex() => H265;
    private static partial Regex WebDlRegex() => WebDl;
    private static partial Regex SplitRegex() => Split;
}
