using System.Threading;
using System.Threading.Tasks;
using SolriRen.Dtos;
using SolriRen.Models;

namespace SolriRen.Services
{
    /// <summary>
    /// Asks the backend for full series metadata and hands back a ResolvedSeries
    /// so the details page and episode picker need no changes. The lookups by file read the
    /// TMDB cache first.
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

        /// <summary>
        /// The series of a file, its backdrop fetched into the image cache so that
        /// Series.Row.BackdropPath is the local file (null when there is none). The series is the
        /// given TMDB id or, when that is 0, the one the library cache holds for the file; with
        /// neither there is no result.
        /// </summary>
        public async Task<MetadataResult<SeriesMetadataLookup>> GetSeriesMetadataAsync(string seriesName, int tmdbId, string filePath)
        {
            int seriesId = tmdbId > 0 ? tmdbId : MediaFileIdentityResolver.Resolve(filePath ?? "").TmdbId ?? 0;
            if (seriesId <= 0)
                return new MetadataResult<SeriesMetadataLookup>(null);

            var row = await LoadSeriesRowAsync(seriesId);
            if (!string.IsNullOrWhiteSpace(row?.BackdropPath))
            {
                var local = await MediaImageCache.EnsureDownloadedAsync(
                    MediaImageCache.NormalizePosterReference(row!.BackdropPath!, 1280), _api.BaseUrl);
                row.BackdropPath = string.IsNullOrWhiteSpace(local) ? null : local;
            }

            return new MetadataResult<SeriesMetadataLookup>(new SeriesMetadataLookup
            {
                Series = new MetadataLevel { Identified = new MetadataRow { TmdbId = seriesId }, Row = row }
            });
        }

        /// <summary>
        /// The series, season and episode of a file. Identified holds the series the library cache
        /// holds for the file, with the season and episode parsed from its name (the given numbers
        /// when the name has none); the rows come from the TMDB cache and the backend's series and
        /// episodes routes. A file without a known series gives no result.
        /// </summary>
        public async Task<MetadataResult<SeriesMetadataLookup>> GetEpisodeMetadataAsync(
            string seriesName, int seasonNumber, int episodeNumber, int? releaseYear, string? filePath)
        {
            var identity = MediaFileIdentityResolver.Resolve(filePath ?? "");
            int seriesId = identity.TmdbId ?? 0;
            if (seriesId <= 0)
                return new MetadataResult<SeriesMetadataLookup>(null);

            int season = identity.Season is > 0 ? identity.Season.Value : seasonNumber;
            int episode = identity.Episode is > 0 ? identity.Episode.Value : episodeNumber;
            var lookup = new SeriesMetadataLookup
            {
                Series = new MetadataLevel { Identified = new MetadataRow { TmdbId = seriesId }, Row = await LoadSeriesRowAsync(seriesId) },
                Season = new MetadataLevel { Identified = new MetadataRow { TmdbId = seriesId, SeasonNumber = season } },
                Episode = new MetadataLevel { Identified = new MetadataRow { SeasonNumber = season, EpisodeNumber = episode } }
            };

            var seasonDto = (await _api.GetEpisodesAsync(seriesId))?.Seasons.FirstOrDefault(x => x.SeasonNumber == season);
            if (seasonDto != null)
            {
                lookup.Season.Row = new MetadataRow { TmdbId = seriesId, SeasonNumber = seasonDto.SeasonNumber };
                var episodeDto = seasonDto.Episodes.FirstOrDefault(x => x.EpisodeNumber == episode);
                if (episodeDto != null)
                    lookup.Episode.Row = new MetadataRow { TmdbId = episodeDto.EpisodeId, SeasonNumber = episodeDto.SeasonNumber, EpisodeNumber = episodeDto.EpisodeNumber };
            }
            else if (TmdbCache.GetSeasons(seriesId).Any(x => x.SeasonNumber == season))
            {
                lookup.Season.Row = new MetadataRow { TmdbId = seriesId, SeasonNumber = season };
            }

            return new MetadataResult<SeriesMetadataLookup>(lookup);
        }

        /// <summary>The series' row in the TMDB cache, or else the backend's; null when neither has it.</summary>
        private async Task<MetadataRow?> LoadSeriesRowAsync(int seriesId)
        {
            var cached = TmdbCache.GetTvSeries(seriesId);
            if (cached != null)
                return new MetadataRow { TmdbId = cached.TmdbId, BackdropPath = cached.BackdropPath };

            var dto = await _api.GetSeriesAsync(seriesId);
            return dto == null ? null : new MetadataRow { TmdbId = dto.TmdbId > 0 ? dto.TmdbId : seriesId, BackdropPath = dto.BackdropPath };
        }
    }
}
