/*
 * Turns a SeriesStructure and the watch history in WatchHistoryDb into (status, progress) pairs
 * for single episodes and whole seasons. The structure helpers below resolve episode counts and
 * file paths, and both state methods use them. Stored positions and durations are looked up by
 * episode id if one is found; otherwise by series/season/episode, and then by file path. Every
 * database call is wrapped so that an exception counts as zero or as no id, and the lookup moves
 * on instead of failing the draw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolriRen
{
    /// <summary>
    /// Computes state and progress (0..1) for the bottom bar.
    /// Accepts SeriesStructure with seasons OR a flat episode list,
    /// since "series" and "movies" share the same structure format.
    ///
    /// Used by:
    /// - BottomBarSeasonEpisode (draws circles/rings)
    ///
    /// This class only computes STATE/PROGRESS. It does not change the UI.
    /// </summary>
    public sealed class BottomBarStateCalculator
    {
        /// <summary>
        /// Returns (status, progressPct) for the specific season+episode.
        /// status: 0=None, 1=Downloaded, 2=Played
        /// progressPct: 0..1 based on max stored position / duration
        /// </summary>
        public (int Status, float ProgressPct) ComputeEpisodeState(SeriesStructure structure, int seasonNumber, int episodeNumber)
        {
            if (structure == null) return (0, 0f);

            // 1) Resolve path for season/episode.
            string path = TryGetEpisodePath(structure, seasonNumber, episodeNumber);
            // The file check matters only when no position is stored: an episode with a stored
            // position reports Played even if its file is gone.
            bool hasFile = !string.IsNullOrWhiteSpace(path) && File.Exists(path);

            // 2) Position/duration: prefer EpisodeId keying (survives file path changes),
            //    otherwise series/season/episode, then the file path for legacy entries.
            string seriesId = TryGetSeriesId(structure);

            // An episode id can only be looked up when the structure exposes a series id, so
            // structures without one go straight to the fallback keys.
            string episodeId = null;
            if (!string.IsNullOrWhiteSpace(seriesId))
            {
                try { episodeId = WatchHistoryDb.GetEpisodeIdFromSeriesDb(seriesId, seasonNumber, episodeNumber); }
                catch { episodeId = null; }
            }

            int maxPos = 0;
            long maxDur = 0;

            // Once an id is found, only id-keyed values are used, even if they are zero; the
            // series and path keys are not tried.
            if (!string.IsNullOrWhiteSpace(episodeId))
            {
                try { maxPos = WatchHistoryDb.GetMaxPositionMsByEpisodeId(episodeId); }
                catch { maxPos = 0; }

                try { maxDur = WatchHistoryDb.GetMaxDurationMsByEpisodeId(episodeId); }
                catch { maxDur = 0; }
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(seriesId))
                {
                    try { maxPos = WatchHistoryDb.GetMaxPositionMsForEpisode(seriesId, seasonNumber, episodeNumber); }
                    catch { maxPos = 0; }

                    try { maxDur = WatchHistoryDb.GetMaxDurationMsForEpisode(seriesId, seasonNumber, episodeNumber); }
                    catch { maxDur = 0; }
                }

                // The path lookup runs only when the series-keyed lookup found no position, and it
                // replaces the duration too, so position and duration come from the same key.
                if (maxPos <= 0 && !string.IsNullOrWhiteSpace(path))
                {
                    try { maxPos = WatchHistoryDb.GetMaxPositionMs(path); }
                    catch { maxPos = 0; }

                    try { maxDur = WatchHistoryDb.GetMaxDurationMs(path); }
                    catch { maxDur = 0; }
                }
            }

            // Worked example: position 600000 ms and duration 1200000 ms give (2, 0.5). A position
            // past the duration is clamped to 1. A position with no duration gives Played with
            // progress 0, so no ring is drawn.
            if (maxPos > 0)
            {
                if (maxDur > 0)
                {
                    return (2, Math.Clamp((float)maxPos / maxDur, 0f, 1f));
                }

                return (2, 0f);
            }

            return hasFile ? (1, 0f) : (0, 0f);
        }

        /// <summary>
        /// Returns (status, progress) for a season.
        /// status:
        ///   0 = None
        ///   1 = Downloaded (any episode has a local file)
        ///   2 = Played (any episode watched/played)
        /// progress: watched time across all episodes of the season,
        /// using the maximum stored position per episode.
        /// </summary>
        public (int Status, float ProgressPct) ComputeSeasonState(SeriesStructure structure, int seasonNumber)
        {
            if (structure == null) return (0, 0f);

            // The loop below runs from 1 to this count, which may be an explicit per-season count
            // rather than the length of the episode list.
            int count = GetEpisodeCountForSeason(structure, seasonNumber);
            if (count <= 0) return (0, 0f);

            // Episode numbers in the count range that have no entry in this list get an empty
            // path, so they add nothing to the downloaded flag or the path fallback.
            var eps = GetEpisodesForSeason(structure, seasonNumber);
            string seriesId = TryGetSeriesId(structure);

            // "Downloaded" here means: at least one mapped episode in this season has an existing local file.
            bool anyDownloaded = false;
            bool anyPlayed = false;

            // Progress across episodes in season, using each episode's stored duration.
            var durations = new List<long>(Math.Min(count, 50));
            double weighted = 0;

            for (int epNo = 1; epNo <= count; epNo++)
            {
                string p = eps.FirstOrDefault(x => x.EpisodeNumber == epNo)?.Path ?? "";
                if (!string.IsNullOrWhiteSpace(p) && File.Exists(p))
                    anyDownloaded = true;

                string episodeId = null;
                if (!string.IsNullOrWhiteSpace(seriesId))
                {
                    try { episodeId = WatchHistoryDb.GetEpisodeIdFromSeriesDb(seriesId, seasonNumber, epNo); }
                    catch { episodeId = null; }
                }

                int maxPos = 0;
                long dur = 0;

                if (!string.IsNullOrWhiteSpace(episodeId))
                {
                    try { maxPos = WatchHistoryDb.GetMaxPositionMsByEpisodeId(episodeId); }
                    catch { maxPos = 0; }

                    try { dur = WatchHistoryDb.GetMaxDurationMsByEpisodeId(episodeId); }
                    catch { dur = 0; }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(seriesId))
                    {
                        try { maxPos = WatchHistoryDb.GetMaxPositionMsForEpisode(seriesId, seasonNumber, epNo); }
                        catch { maxPos = 0; }

                        try { dur = WatchHistoryDb.GetMaxDurationMsForEpisode(seriesId, seasonNumber, epNo); }
                        catch { dur = 0; }
                    }

                    if (maxPos <= 0 && !string.IsNullOrWhiteSpace(p))
                    {
                        try { maxPos = WatchHistoryDb.GetMaxPositionMs(p); }
                        catch { maxPos = 0; }

                        try { dur = WatchHistoryDb.GetMaxDurationMs(p); }
                        catch { dur = 0; }
                    }
                }

                // Any single episode with a stored position makes the whole season Played.
                if (maxPos > 0) anyPlayed = true;

                // Episodes with no known duration are left out of both the watched sum and the
                // average, and each watched time is capped at its duration.
                if (dur > 0)
                {
                    durations.Add(dur);
                    weighted += Math.Min(maxPos, dur);
                }
            }

            // Progress = watched time / (average known duration * episode count); 0 if no duration is known.
            double avg = 0;
            // Worked example: 4 episodes, known durations 1200000 and 1800000 ms, watched 1200000
            // and 900000 ms. The denominator is 1500000 × 4 = 6000000, so progress is 2100000 /
            // 6000000 = 0.35. Unknown episodes are assumed to have the average length.
            if (durations.Count > 0)
            {
                avg = durations.Average(d => (double)d) * count;
            }
            float pct = (avg > 0) ? (float)Math.Clamp(weighted / avg, 0.0, 1.0) : 0f;

            // Played outranks Downloaded, just as in the episode state.
            int status = anyPlayed ? 2 : (anyDownloaded ? 1 : 0);
            return (status, pct);
        }

        // -------------------------
        // STRUCTURE HELPERS
        // -------------------------

        public int GetEpisodeCountForSeason(SeriesStructure structure, int seasonNumber)
        {
            // Resolution order is the explicit count, then the per-season list, then a count over
            // the flat episode list.
            if (structure == null) return 0;

            // Prefer explicit counts when available
            if (structure.EpisodeCountsPerSeason != null &&
                structure.EpisodeCountsPerSeason.TryGetValue(seasonNumber, out int n))
                return n;

            // An empty per-season list falls through to the flat list instead of returning 0.
            if (structure.EpisodesBySeason != null &&
                structure.EpisodesBySeason.TryGetValue(seasonNumber, out var list) &&
                list != null && list.Count > 0)
                return list.Count;

            if (structure.Episodes != null)
                return structure.Episodes.Count(e => e.SeasonNumber == seasonNumber);

            return 0;
        }

        public string TryGetEpisodePath(SeriesStructure structure, int seasonNumber, int episodeNumber)
        {
            if (structure == null) return null;

            // If the season has a list, even an empty one, only that list is searched and the flat
            // list is not consulted.
            if (structure.EpisodesBySeason != null &&
                structure.EpisodesBySeason.TryGetValue(seasonNumber, out var list) &&
                list != null)
            {
                return list.FirstOrDefault(x => x.EpisodeNumber == episodeNumber)?.Path;
            }

            if (structure.Episodes != null)
                return structure.Episodes.FirstOrDefault(x =>
                    x.SeasonNumber == seasonNumber && x.EpisodeNumber == episodeNumber)?.Path;

            return null;
        }

        /// <summary>
        /// Mirrors TryGetEpisodePath's lookup order; the flat-list result is sorted by episode
        /// number.
        /// </summary>
        private static List<EpisodeInfo> GetEpisodesForSeason(SeriesStructure structure, int seasonNumber)
        {
            if (structure.EpisodesBySeason != null &&
                structure.EpisodesBySeason.TryGetValue(seasonNumber, out var list) &&
                list != null)
            {
                return list;
            }

            if (structure.Episodes != null)
            {
                return structure.Episodes.Where(e => e.SeasonNumber == seasonNumber).OrderBy(e => e.EpisodeNumber).ToList();
            }

            return new List<EpisodeInfo>();
        }

        private static string TryGetSeriesId(SeriesStructure structure)
        {
            try
            {
                // Member access on a dynamic value is bound at runtime, so a missing SeriesId
                // property throws and is caught, and then SeriesID is tried. A value that is not a
                // string becomes null through "as".
                dynamic d = structure;
                string sid = null;
                try { sid = d.SeriesId as string; } catch { sid = null; }
                if (!string.IsNullOrWhiteSpace(sid)) return sid;

                try { sid = d.SeriesID as string; } catch { sid = null; }
                if (!string.IsNullOrWhiteSpace(sid)) return sid;

                return null;
            }
            catch { return null; }
        }
    }
}
