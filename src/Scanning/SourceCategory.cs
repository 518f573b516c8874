namespace SolriRen.Scanning;

/// <summary>How a title's metadata is stored: from a confirmed catalogue match, or local only.</summary>
public static class SourceCategory
{
    public const string TmdbMovie = "TmdbMovie";
    public const string TmdbSeries = "TmdbSeries";
    public const string LocalMovie = "LocalMovie";
    public const string LocalSeries = "LocalSeries";
    public const string Unidentified = "Unidentified";

    /// <summary>
    /// A positive id from a match source other than the user's rejection gives a catalogue kind;
    /// otherwise a title gives a local kind, and no title gives Unidentified.
    /// </summary>
    public static string ResolveStorageKind(string mediaType, string? matchSource, int? tmdbId, string title)
    {
        bool movie = string.Equals(mediaType, "movie", StringComparison.OrdinalIgnoreCase);
        if (tmdbId > 0 && !string.IsNullOrWhiteSpace(matchSource) &&
            !string.Equals(matchSource, "UserRejected", StringComparison.OrdinalIgnoreCase))
            return movie ? TmdbMovie : TmdbSeries;
        if (!string.IsNullOrWhiteSpace(title))
            return movie ? LocalMovie : LocalSeries;
        return Unidentified;
    }

    public static bool IsConfirmedMetadataStorageKind(string kind)
        => string.Equals(kind, TmdbMovie, StringComparison.OrdinalIgnoreCase) ||
           string.Equals(kind, TmdbSeries, StringComparison.OrdinalIgnoreCase);
}
