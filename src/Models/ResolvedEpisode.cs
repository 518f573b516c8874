namespace SolriRen.Models;

/// <summary>
/// One episode of the metadata; FilePath and IsAvailableLocally are set against the user's own
/// library, never by the backend.
/// </summary>
public sealed class ResolvedEpisode
{
    public int EpisodeId { get; set; }
    public int SeasonNumber { get; set; }
    public int EpisodeNumber { get; set; }
    public string? Title { get; set; }
    public string? Overview { get; set; }
    public int? Runtime { get; set; }
    public string StillPath { get; set; } = "";
    public string? FilePath { get; set; }
    public bool IsAvailableLocally { get; set; }
}
