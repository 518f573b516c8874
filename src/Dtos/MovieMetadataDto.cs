/*
 * Carries one movie's catalogue metadata as the backend returns it; every field but TmdbId may be
 * null.
 */
namespace SolriRen.Dtos;

/// <summary>
/// Body of GET /metadata/movie/{tmdbId}.
/// </summary>
public sealed class MovieMetadataDto
{
    public int TmdbId { get; set; }
    public string? Title { get; set; }
    public string? OriginalTitle { get; set; }
    public string? Overview { get; set; }
    public string? ReleaseDate { get; set; }
    public int? Runtime { get; set; }
    /// <summary>
    /// CachePoster fetches movie posters from this; null or blank leaves the title's ArtworkPath
    /// unchanged.
    /// </summary>
    public string? PosterPath { get; set; }
    public string? BackdropPath { get; set; }
    public List<string>? Genres { get; set; }
    public List<string>? Cast { get; set; }
}
