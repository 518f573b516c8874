/*
 * Loads a movie through IMetadataApiClient and maps it onto ResolvedSeries, with season and
 * episode counts set to zero and the release date stored as FirstAirDate.
 */
using SolriRen.Dtos;
using SolriRen.Models;

namespace SolriRen.Services;

public sealed class MovieMetadataService
{
    private readonly IMetadataApiClient _api;

    public MovieMetadataService(IMetadataApiClient api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    /// <summary>
    /// Returns null when the client returns null, as on a 404; request errors propagate.
    /// </summary>
    public async Task<ResolvedSeries?> LoadMovieAsync(int tmdbId, CancellationToken cancellationToken = default)
    {
        var dto = await _api.GetMovieAsync(tmdbId, cancellationToken);
        if (dto is null)
            return null;

        // Null strings become empty. Blank genre and cast entries are dropped and the rest are
        // trimmed, so [" Drama", "", null] becomes ["Drama"], and a missing list becomes an empty
        // one.
        return new ResolvedSeries
        {
            TmdbId = dto.TmdbId,
            Title = dto.Title ?? "",
            OriginalTitle = dto.OriginalTitle ?? "",
            Overview = dto.Overview ?? "",
            FirstAirDate = dto.ReleaseDate,
            NumberOfSeasons = 0,
            NumberOfEpisodes = 0,
            Runtime = dto.Runtime,
            PosterPath = dto.PosterPath,
            BackdropPath = dto.BackdropPath,
            Genres = dto.Genres?.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList() ?? new List<string>(),
            Cast = dto.Cast?.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList() ?? new List<string>()
        };
    }
}
