namespace SolriRen.Dtos;

/// <summary>
/// The match of one requested title: what was asked (Requested*), whether and how it matched,
/// and the candidates the user can choose from when it did not.
/// </summary>
public sealed class LibrarySeriesMatchItemDto
{
    public string? RequestedSeriesTitle { get; set; }
    public string? RequestedFolderName { get; set; }
    public string? RequestedMediaType { get; set; }
    public int? RequestedYear { get; set; }
    public string FolderPath { get; set; } = "";
    public bool Matched { get; set; }
    public int? TmdbId { get; set; }
    public string MatchedTitle { get; set; } = "";
    public string? ProviderDisplayTitle { get; set; }
    public string? MatchSource { get; set; }
    public string? EffectiveMediaType { get; set; }
    public string StorageKind { get; set; } = "";
    public string? Reason { get; set; }
    public List<LibrarySeriesMatchCandidateDto> Candidates { get; set; } = new();
}
