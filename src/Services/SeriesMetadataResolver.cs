using System.Linq;
using SolriRen.Dtos;
using SolriRen.Models;

namespace SolriRen.Services
{
    /// <summary>
    /// Translates the backend /series DTOs into the shapes the UI already
    /// consumes (ResolvedSeries / ResolvedSeason / ResolvedEpisode), so the
    /// episode picker / card grid / series bio all work the same way they did
    /// when these came from TMDB directly.
    /// </summary>
    public static class SeriesMetadataResolver
    {
        /// <summary>
        /// Never returns null; null Name, OriginalName and Overview become empty strings so screens
        /// can bind without null checks.
        /// </summary>
        public static ResolvedSeries Resolve(SeriesMetadataDto dto)
        {
            if (dto == null) throw new System.ArgumentNullException(nameof(dto));

            return new ResolvedSeries
            {
                TmdbId = dto.TmdbId,
                Title = dto.Name ?? string.Empty,
                OriginalTitle = dto.OriginalName ?? string.Empty,
                Overview = dto.Overview ?? string.Empty,
                FirstAirDate = dto.FirstAirDate,
                NumberOfSeasons = dto.NumberOfSeasons,
                NumberOfEpisodes = dto.NumberOfEpisodes,
                PosterPath = dto.PosterPath,
                BackdropPath = dto.BackdropPath,
                Genres = dto.Genres?.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList()
                         ?? new System.Collections.Generic.List<string>(),
                Cast = dto.Cast?.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList()
                       ?? new System.Collections.Generic.List<string>()
            };
        }

        public static void ApplyEpisodes(ResolvedSeries series, SeriesEpisodesResponseDto dto)
        {
            if (series == null) throw new System.ArgumentNullException(nameof(series));
            if (dto == null) throw new System.ArgumentNullException(nameof(dto));

            // Replaces any earlier Seasons wholesale; seasons and episodes are sorted by number so
            // the picker shows them in order whatever order the backend sent.
            series.Seasons = dto.Seasons
                .OrderBy(s => s.SeasonNumber)
                .Select(s => new ResolvedSeason
                {
                    SeasonNumber = s.SeasonNumber,
                    Name = s.Name ?? string.Empty,
                    EpisodeCount = s.EpisodeCount,
                    Episodes = s.Episodes
                        .OrderBy(e => e.EpisodeNumber)
                        .Select(e => new ResolvedEpisode
                        {
                            EpisodeId = e.EpisodeId,
                            SeasonNumber = e.SeasonNumber,
                            EpisodeNumber = e.EpisodeNumber,
                            Title = e.Title ?? string.Empty,
                            Overview = e.Overview ?? string.Empty,
                            Runtime = e.Runtime ?? 0,
                            StillPath = e.StillPath,

                            // These two are decided later, per-user, against their
                            // local library — never the backend.
                            FilePath = null,
                            IsAvailableLocally = false
                        })
                        .ToList()
                })
                .ToList();

            // Zero or negative counts from the backend mean unknown, so they are derived from the
            // episode payload instead.
            if (series.NumberOfSeasons <= 0) series.NumberOfSeasons = series.Seasons.Count;
            // Backend's NumberOfEpisodes is authoritative. Only fall back to summing
            // EpisodeCount when the backend's aggregate came back empty.
            if (series.NumberOfEpisodes <= 0)
                series.NumberOfEpisodes = series.Seasons.Sum(x => x.EpisodeCount > 0 ? x.EpisodeCount : x.Episodes.Count);
        }
    }
}
