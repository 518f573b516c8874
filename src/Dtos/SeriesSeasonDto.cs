namespace SolriRen.Dtos;

/// <summary>
/// One season in <see cref="SeriesEpisodesResponseDto"/>.
/// </summary>
public sealed class SeriesSeasonDto
{
    public int SeasonNumber { get; set; }
    public string? Name { get; set; }
    public int EpisodeCount { get; set; }
    public List<SeriesEpisodeDto> Episodes { get; set; } = new();
}
