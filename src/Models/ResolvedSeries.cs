namespace SolriRen.Models;

/// <summary>
/// Metadata of one series or movie as the screens show it; movies use it too, with no seasons.
/// </summary>
public sealed class ResolvedSeries
{
    public int TmdbId { get; set; }
    public string? Title { get; set; }
    public string? OriginalTitle { get; set; }
    public string? Overview { get; set; }
    public string? FirstAirDate { get; set; }
    public int NumberOfSeasons { get; set; }
    public int NumberOfEpisodes { get; set; }
    public int? Runtime { get; set; }
    public string? PosterPath { get; set; }
    public string? BackdropPath { get; set; }
    public List<string> Genres { get; set; } = new();
    public List<string> Cast { get; set; } = new();
    public List<ResolvedSeason> Seasons { get; set; } = new();
}
