namespace SolriRen;

/// <summary>One row of the files table of library_cache.sqlite: a media file as last parsed.</summary>
public sealed class LibraryCacheEntry
{
    public string Path { get; set; } = "";
    public string LastWriteUtc { get; set; } = "";
    public string MediaType { get; set; } = "tv";
    public string MediaTitle { get; set; } = "";
    public int? TmdbId { get; set; }
    public int? ReleaseYear { get; set; }
    public string SeriesTitle { get; set; } = "";
    public int Season { get; set; }
    public int Episode { get; set; }
}
