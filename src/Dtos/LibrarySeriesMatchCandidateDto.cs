namespace SolriRen.Dtos;

/// <summary>
/// A title the backend offers for an unmatched library entry.
/// </summary>
public sealed class LibrarySeriesMatchCandidateDto
{
    public int TmdbId { get; set; }
    public string? Name { get; set; }
    public string? OriginalName { get; set; }
    public string? FirstAirDate { get; set; }
    public string? Overview { get; set; }
    public string PosterPath { get; set; } = "";
}
