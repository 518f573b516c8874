/*
 * Turns a scanned series or movie folder into metadata and reconciles the two. ResolveAsync reads
 * a numeric id from the structure. It loads movie metadata as is, or loads series metadata with
 * episodes and then runs BindLocalFilesToResolvedMetadata and CopyEpisodeMetadataToLocalStructure.
 * Both passes match episodes by the MakeKey season and episode key, built through the two map
 * builders. Metadata episodes get their local paths, and local episodes gain still images.
 * LibraryResolverService also calls the two static passes on saved metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using SolriRen.Models;

namespace SolriRen.Services
{
    public sealed class LibrarySeriesResolver
    {
        private readonly SeriesMetadataService _metadataService;
        private readonly MovieMetadataService _movieMetadataService;

        public LibrarySeriesResolver(
            SeriesMetadataService metadataService,
            MovieMetadataService movieMetadataService)
        {
            // Both services are required; a null argument throws at construction rather than later
            // during resolution.
            _metadataService = metadataService
                ?? throw new ArgumentNullException(nameof(metadataService));

            _movieMetadataService = movieMetadataService
                ?? throw new ArgumentNullException(nameof(movieMetadataService));
        }

        public async Task<ResolvedLibrarySeries?> ResolveAsync(
            SeriesStructure structure,
            CancellationToken cancellationToken = default)
        {
            if (structure == null) return null;

            // The result always carries the structure, and Metadata stays null on every early
            // return below.
            var resolved = new ResolvedLibrarySeries
            {
                SeriesId = structure.SeriesId ?? "",
                Structure = structure,
                Metadata = null
            };

            // Ids that are not positive integers, such as "abc" or "0", skip all metadata loading.
            if (!int.TryParse(structure.SeriesId, out int tmdbId) || tmdbId <= 0)
            {
                return resolved;
            }

            // Movies use MovieMetadataService
            if (structure.IsMovie)
            {
                // Movie metadata is returned without episode binding or still copying.
                resolved.Metadata = await _movieMetadataService.LoadMovieAsync(
                    tmdbId,
                    cancellationToken);

                return resolved;
            }

            // Series use SeriesMetadataService
            var metadata = await _metadataService.LoadSeriesWithEpisodesAsync(
                tmdbId,
                cancellationToken);

            if (metadata == null) return resolved;

            // Ensure metadata episodes carry only
            // true local file paths. The backend may return absolute UNC paths
            // from other machines that look "non-null" but are not playable here.
            BindLocalFilesToResolvedMetadata(structure, metadata);

            // Also copy episode metadata (StillPath, etc.) to the local structure
            // so the UI displays correct thumbnails + content. The EpisodeScanner creates
            // Episodes with null StillPath, but metadata has real TMDB episode data.
            CopyEpisodeMetadataToLocalStructure(structure, metadata);

            resolved.Metadata = metadata;
            return resolved;
        }

        /// <summary>
        /// Maps metadata-only TMDB episodes to real local files.
        /// Missing files become placeholders (FilePath=null).
        /// </summary>
        internal static void BindLocalFilesToResolvedMetadata(
            SeriesStructure structure,
            ResolvedSeries metadata)
        {
            if (metadata.Seasons == null || metadata.Seasons.Count == 0) return;

            var localEpisodeMap = BuildLocalEpisodeMap(structure);

            foreach (var season in metadata.Seasons)
            {
                // Null seasons, episode lists and episodes are skipped and keep whatever FilePath
                // they had.
                if (season == null || season.Episodes == null) continue;

                foreach (var episode in season.Episodes)
                {
                    if (episode == null) continue;

                    // Matching uses season and episode numbers only. Metadata episodes numbered 0
                    // in either part never match, because BuildLocalEpisodeMap leaves out
                    // non-positive numbers.
                    string key = MakeKey(
                        episode.SeasonNumber,
                        episode.EpisodeNumber);

                    if (localEpisodeMap.TryGetValue(key, out EpisodeInfo? localEpisode)
                        && localEpisode != null)
                    {
                        // The local path is assigned even when the file is gone;
                        // IsAvailableLocally then reports false while the path is still recorded.
                        string path = localEpisode.Path ?? "";
                        bool exists = !string.IsNullOrWhiteSpace(path)
                                      && File.Exists(path);

                        // Metadata now describes a local item, not a backend-owned remote item.
                        episode.FilePath = path;
                        episode.IsAvailableLocally = exists;
                    }
                    else
                    {
                        // Unknown remote UNC paths (other machines) are not playable here.
                        episode.FilePath = null;
                        // This also clears any path the metadata carried, so an unmatched episode
                        // ends with a null path.
                        episode.IsAvailableLocally = false;
                    }
                }
            }
        }

        /// <summary>
        /// Copies episode still images from ResolvedSeries to SeriesStructure.Episodes.
        /// This ensures the UI displays TMDB still images instead of null.
        /// </summary>
        internal static void CopyEpisodeMetadataToLocalStructure(
            SeriesStructure structure,
            ResolvedSeries metadata)
        {
            // Either guard returns early and leaves the local stills unchanged.
            if (structure.Episodes == null || structure.Episodes.Count == 0) return;
            if (metadata.Seasons == null || metadata.Seasons.Count == 0) return;

            // Build a map of resolved episodes by SeasonNumber:EpisodeNumber
            var resolvedEpisodeMap = BuildResolvedEpisodeMap(metadata);

            // Update existing Episodes in the flat list
            foreach (var localEpisode in structure.Episodes)
            {
                if (localEpisode == null) continue;

                // Local episodes with non-positive numbers never match, since
                // BuildResolvedEpisodeMap skips them.
                string key = MakeKey(localEpisode.SeasonNumber, localEpisode.EpisodeNumber);

                if (resolvedEpisodeMap.TryGetValue(key, out ResolvedEpisode? resolvedEpisode)
                    && resolvedEpisode != null)
                {
                    // Copy the still image only.
                    // Note: FilePath / IsAvailableLocally remain from scan phase.
                    // We only enhance metadata here.
                    if (!string.IsNullOrWhiteSpace(resolvedEpisode.StillPath))
                    {
                        localEpisode.StillPath = resolvedEpisode.StillPath;
                    }
                }
            }

            // Also update EpisodesBySeason for consistency
            if (structure.EpisodesBySeason != null && structure.EpisodesBySeason.Count > 0)
            {
                // The same key lookup is applied to the per-season lists, so that view of the
                // structure gets the stills too.
                foreach (var kvp in structure.EpisodesBySeason)
                {
                    if (kvp.Value == null) continue;
                    foreach (var episode in kvp.Value)
                    {
                        if (episode == null) continue;
                        string key = MakeKey(episode.SeasonNumber, episode.EpisodeNumber);
                        if (resolvedEpisodeMap.TryGetValue(key, out ResolvedEpisode? resolved)
                            && resolved != null
                            && !string.IsNullOrWhiteSpace(resolved.StillPath))
                        {
                            episode.StillPath = resolved.StillPath;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The map is built once per bind call, so each metadata episode becomes one dictionary
        /// lookup instead of a scan of all local episodes.
        /// </summary>
        private static Dictionary<string, EpisodeInfo> BuildLocalEpisodeMap(SeriesStructure structure)
        {
            var map = new Dictionary<string, EpisodeInfo>(StringComparer.InvariantCultureIgnoreCase);
            if (structure.Episodes == null || structure.Episodes.Count == 0) return map;

            foreach (var episode in structure.Episodes)
            {
                if (episode == null) continue;

                int season = episode.SeasonNumber;
                int number = episode.EpisodeNumber;

                // Non-positive numbers are left out, so such episodes are never bound.
                if (season <= 0 || number <= 0) continue;

                string exactKey = MakeKey(season, number);

                // For duplicate keys, the first entry is kept unless it has no file on disk and
                // the later one does. Example: S01E002 seen first for a missing file and then for
                // an existing file keeps the second; if both files exist, the first stays.
                if (!map.TryGetValue(exactKey, out EpisodeInfo? existing))
                {
                    map[exactKey] = episode;
                    continue;
                }

                // Prefer file that exists on disk
                bool existingExists = !string.IsNullOrWhiteSpace(existing.Path)
                                      && File.Exists(existing.Path);
                bool candidateExists = !string.IsNullOrWhiteSpace(episode.Path)
                                       && File.Exists(episode.Path);

                if (!existingExists && candidateExists)
                {
                    map[exactKey] = episode;
                }
            }

            return map;
        }

        private static Dictionary<string, ResolvedEpisode> BuildResolvedEpisodeMap(ResolvedSeries metadata)
        {
            var map = new Dictionary<string, ResolvedEpisode>(StringComparer.InvariantCultureIgnoreCase);
            if (metadata.Seasons == null || metadata.Seasons.Count == 0) return map;

            foreach (var season in metadata.Seasons)
            {
                if (season == null || season.Episodes == null) continue;

                foreach (var episode in season.Episodes)
                {
                    if (episode == null) continue;

                    int seasonNumber = episode.SeasonNumber;
                    int episodeNumber = episode.EpisodeNumber;

                    if (seasonNumber <= 0 || episodeNumber <= 0) continue;

                    // TryAdd keeps the first episode for a duplicate key, so a later season
                    // listing the same numbers cannot replace it.
                    map.TryAdd(MakeKey(seasonNumber, episodeNumber), episode);
                }
            }

            return map;
        }

        private static string MakeKey(int seasonNumber, int episodeNumber)
        {
            // The season is padded to two digits and the episode to three. Season 1 episode 5
            // gives "S01E005" and season 12 episode 130 gives "S12E130"; larger numbers simply
            // widen the field.
            return $"S{seasonNumber:00}E{episodeNumber:000}";
        }
    }
}
