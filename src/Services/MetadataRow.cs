namespace SolriRen.Services;

/// <summary>
/// The ids and numbers of a series, season or episode. TmdbId is the series' id for a series or a
/// season (the TMDB cache keys seasons by their series) and the episode's own id for an episode.
/// </summary>
public sealed class MetadataRow
{
    public int TmdbId { get; set; }
    public int SeasonNumber { get; set; }
    public int EpisodeNumber { get; set; }

    /// <summary>For a series row: the backdrop, a local file once fetched into the image cache.</summary>
    public string? BackdropPath { get; set; }
}
