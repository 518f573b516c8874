namespace SolriRen.Dtos;

/// <summary>
/// Body of GET /metadata/series/{tmdbId}/season/{season}/episode/{episode}/still.
/// </summary>
public sealed class EpisodeStillDto
{
    public string? StillPath { get; set; }
}
