namespace SolriRen.Models;

public sealed class ResolvedSeason
{
    public int SeasonNumber { get; set; }
    public string? Name { get; set; }
    public int EpisodeCount { get; set; }
    public List<ResolvedEpisode> Episodes { get; set; } = new();
}
