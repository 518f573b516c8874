namespace SolriRen.Dtos;

/// <summary>
/// Answer of POST /library/match: one item per requested title.
/// </summary>
public sealed class LibrarySeriesMatchResponseDto
{
    public DateTime GeneratedAtUtc { get; set; }
    public int SeriesCount { get; set; }
    public int? MatchedCount { get; set; }
    public List<LibrarySeriesMatchItemDto> Series { get; set; } = new();
}
