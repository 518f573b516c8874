namespace SolriRen.Models;

/// <summary>
/// The episode or movie the player has selected: its file, its series and its place in the
/// series. Season and episode are null when they are not known.
/// </summary>
public sealed class EpisodeContext
{
    public string? FilePath { get; set; }
    public string? MediaType { get; set; }
    public string? SeriesId { get; set; }
    public string SeriesName { get; set; } = "";
    public int TmdbId { get; set; }
    public int? SeasonNumber { get; set; }
    public int? EpisodeNumber { get; set; }
    public string? EpisodeId { get; set; }
    public string? Title { get; set; }
    public int? ReleaseYear { get; set; }
    public string? StillPath { get; set; }
}
