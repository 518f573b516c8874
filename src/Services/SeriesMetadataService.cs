using System.Threading;
using System.Threading.Tasks;
using SolriRen.Dtos;
using SolriRen.Models;

namespace SolriRen.Services
{
    /// <summary>
    /// Asks the backend for full series metadata and hands back a ResolvedSeries
    /// so the details page and episode picker need no changes. No local DB/cache yet.
    /// </summary>
    public sealed class SeriesMetadataService
    {
        private readonly IMetadataApiClient _api;

        public SeriesMetadataService(IMetadataApiClient api)
        {
            _api = api;
        }

        /// <summary>
        /// Returns null when the backend has no series for this id rather than throwing.
        /// </summary>
        public async Task<ResolvedSeries> LoadSeriesAsync(int tmdbId, CancellationToken cancellationToken = default)
        {
            var dto = await _api.GetSeriesAsync(tmdbId, cancellationToken);
            if (dto == null)
                return null;

            return SeriesMetadataResolver.Resolve(dto);
        }

        public async Task<SeriesEpisodesResponseDto> LoadEpisodesAsync(int tmdbId, CancellationToken cancellationToken = default)
        {
            return await _api.GetEpisodesAsync(tmdbId, cancellationToken);
        }

        public Task<EpisodeStillDto> LoadEpisodeStillAsync(int tmdbId, int seasonNumber, int episodeNumber, CancellationToken cancellationToken = default)
        {
            // Passes the task straight through without awaiting, so exceptions surface only when
            // the caller awaits.
            return _api.GetEpisodeStillAsync(tmdbId, seasonNumber, episodeNumber, cancellationToken);
        }

        /// <summary>
        /// Episodes are fetched only after the series exists, and a missing episode response leaves
        /// Seasons as Resolve left it, so callers still get the series bio.
        /// </summary>
        public async Task<ResolvedSeries> LoadSeriesWithEpisodesAsync(int tmdbId, CancellationToken cancellationToken = default)
        {
            var series = await LoadSeriesAsync(tmdbId, cancellationToken);
            if (series == null)
                return null;

            var episodesDto = await LoadEpisodesAsync(tmdbId, cancellationToken);
            if (episodesDto != null)
                SeriesMetadataResolver.ApplyEpisodes(series, episodesDto);

            return series;
        }
    }
}
