/*
 * Records that describe a video for subtitle lookup: a hash fingerprint, a snapshot of a file's
 * identity, and a search request. MediaIdentity.Capture reads the file's size and last-write time
 * from disk, so a later capture can be checked with Matches to tell whether the same unchanged
 * file and episode are still meant.
 */
namespace SolriRen.Subtitles;

public sealed record VideoFingerprint(string FullPath, long MovieSize, DateTime LastWriteTimeUtc, string MovieHash);

public sealed record MediaIdentity(string FullPath, long FileSize, DateTime LastWriteTimeUtc, int? Season, int? Episode)
{
    public static MediaIdentity Capture(string path, int? season = null, int? episode = null)
    {
        var info = new FileInfo(Path.GetFullPath(path));
        // Throws for a missing file rather than recording a zero size and a default timestamp.
        if (!info.Exists) throw new FileNotFoundException("Video file was not found.", path);
        return new MediaIdentity(info.FullName, info.Length, info.LastWriteTimeUtc, season, episode);
    }

    /// <summary>
    /// Both paths are made full and compared ignoring case; a different size, a new write time, or
    /// another season or episode gives false.
    /// </summary>
    public bool Matches(MediaIdentity other) =>
        StringComparer.OrdinalIgnoreCase.Equals(Path.GetFullPath(FullPath), Path.GetFullPath(other.FullPath))
        && FileSize == other.FileSize
        && LastWriteTimeUtc == other.LastWriteTimeUtc
        && Season == other.Season
        && Episode == other.Episode;
}

public sealed record SubtitleSearchRequest
{
    public string LocalVideoPath { get; init; }
    public string? FileName { get; init; }
    public long? FileSize { get; init; }
    public string? MovieHash { get; init; }
    /// <summary>
    /// Stays "tv" unless the caller sets another value.
    /// </summary>
    public string? MediaType { get; init; } = "tv";
    public int? TmdbId { get; init; }
    public string? ImdbId { get; init; }
    public string? SeriesTitle { get; init; }
    public int? SeasonNumber { get; init; }
    public int? EpisodeNumber { get; init; }
    public int? Year { get; init; }
    public required SubtitleLanguage Language { get; init; }
    /// <summary>
    /// Defaults to an empty set, so it is never null unless set to null.
    /// </summary>
    public IReadOnlySet<string> ReleaseTokens { get; init; } = new HashSet<string>();
    public TimeSpan? Runtime { get; init; }
    public double? Fps { get; init; }
}
