using SolriRen.Dtos;

namespace SolriRen.Services;

/// <summary>
/// The metadata backend as the metadata services see it; <see cref="MetadataApiClient"/> talks to
/// it over HTTP. The Get methods give null when the backend has no such title.
/// </summary>
public interface IMetadataApiClient
{
    string BaseUrl { get; }
    string BaseImageUrl { get; }
    Task<SeriesMetadataDto?> GetSeriesAsync(int tmdbId, CancellationToken cancellationToken = default);
    Task<MovieMetadataDto?> GetMovieAsync(int tmdbId, CancellationToken cancellationToken = default);
    Task<SeriesEpisodesResponseDto?> GetEpisodesAsync(int tmdbId, CancellationToken cancellationToken = default);
    Task<EpisodeStillDto?> GetEpisodeStillAsync(int tmdbId, int seasonNumber, int episodeNumber, CancellationToken cancellationToken = default);
    Task<LibrarySeriesMatchResponseDto?> MatchLibraryAsync(LibraryMatchRequest request, CancellationToken cancellationToken = default);
}
