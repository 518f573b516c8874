namespace SolriRen.Dtos;

/// <summary>
/// Body of GET /metadata/series/{tmdbId}/episodes: every season with its episodes.
/// </summary>
public sealed class SeriesEpisodesResponseDto
{
    public List<SeriesSeasonDto> Seasons { get; set; } = new();
}
