/*
 * Carries one series' catalogue metadata as the backend returns it; the two counts are plain ints,
 * so an absent value reads as 0.
 */
namespace SolriRen.Dtos;

/// <summary>
/// Body of GET /metadata/series/{tmdbId}.
/// </summary>
public sealed class SeriesMetadataDto
{
    public int TmdbId { get; set; }
    public string? Name { get; set; }
    public string? OriginalName { get; set; }
    public string? Overview { get; set; }
    public string? FirstAirDate { get; set; }
    public int NumberOfSeasons { get; set; }
    public int NumberOfEpisodes { get; set; }
    /// <summary>
    /// CachePoster falls back to this when the TMDB cache has no row or no poster path for the
    /// series.
    /// </summary>
    public string? PosterPath { get; set; }
    public string? BackdropPath { get; set; }
    public List<string>? Genres { get; set; }
    public List<string>? Cast { get; set; }
}
