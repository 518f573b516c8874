namespace SolriRen.Dtos;

/// <summary>
/// One episode of a <see cref="SeriesSeasonDto"/>.
/// </summary>
public sealed class SeriesEpisodeDto
{
    public int EpisodeId { get; set; }
    public int SeasonNumber { get; set; }
    public int EpisodeNumber { get; set; }
    public string? Title { get; set; }
    public string? Overview { get; set; }
    public int? Runtime { get; set; }
    public string StillPath { get; set; } = "";
}
