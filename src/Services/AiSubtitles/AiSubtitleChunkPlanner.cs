/*
 * Plans which subtitle chunks still need generating, starting at the playhead and reaching a
 * bounded distance ahead of it. Plan clamps the playhead and skips past any span that ready chunks
 * already cover without a gap. It may then open a short playback-critical startup chunk, and after
 * that walks forward in full-size chunks. Each chunk ends before the next ready chunk starts, so
 * generated chunks never overlap ready ones. A chunk is playback-critical if it starts before the
 * critical horizon and background otherwise. Ready keys are read from the chunk cache's file
 * names, and equal keys are dropped from the result.
 */
namespace SolriRen.Services.AiSubtitles;

internal sealed record AiSubtitleChunkPolicy(
    TimeSpan ChunkDuration,
    TimeSpan PlaybackCriticalAhead,
    TimeSpan BackgroundAhead,
    TimeSpan? StartupChunkDuration = null)
{
    /// <summary>
    /// Defaults: 18 s chunks, a 60 s critical horizon, a 2 min background horizon and a 6 s startup
    /// chunk.
    /// </summary>
    public static AiSubtitleChunkPolicy Default { get; } = new(
        TimeSpan.FromSeconds(18),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromSeconds(6));

    /// <summary>
    /// A missing, zero or negative startup duration falls back to ChunkDuration.
    /// </summary>
    public TimeSpan EffectiveStartupChunkDuration => StartupChunkDuration is { } value && value > TimeSpan.Zero
        ? value
        : ChunkDuration;
}

internal static class AiSubtitleChunkPlanner
{
    public static IReadOnlyList<AiSubtitleChunk> Plan(
        TimeSpan playhead,
        TimeSpan mediaDuration,
        IReadOnlySet<AiSubtitleChunkKey>? readyChunks = null,
        AiSubtitleChunkPolicy? policy = null)
    {
        policy ??= AiSubtitleChunkPolicy.Default;
        // Validation runs before the empty-media check, so an invalid policy throws even for
        // zero-length media.
        Validate(policy);
        if (mediaDuration <= TimeSpan.Zero)
        {
            return [];
        }

        var effectivePlayhead = playhead < TimeSpan.Zero
            ? TimeSpan.Zero
            : playhead > mediaDuration ? mediaDuration : playhead;
        if (effectivePlayhead >= mediaDuration)
        {
            return [];
        }

        // Keys with zero duration are dropped because they cover nothing. Sorting by start lets
        // MaxChunkDurationWithoutOverlap stop at the first key past its window.
        var ready = (readyChunks ?? new HashSet<AiSubtitleChunkKey>())
            .Where(key => key.DurationMilliseconds > 0)
            .OrderBy(key => key.StartMilliseconds)
            .ToArray();
        var preloadUntil = Min(mediaDuration, effectivePlayhead + policy.PlaybackCriticalAhead);
        var planningEnd = Min(mediaDuration, effectivePlayhead + policy.BackgroundAhead);
        // This cannot happen with a validated policy, since BackgroundAhead is never less than
        // PlaybackCriticalAhead.
        if (planningEnd < preloadUntil)
        {
            planningEnd = preloadUntil;
        }

        var result = new List<AiSubtitleChunk>();
        var cursor = effectivePlayhead;
        var coveredEnd = CoverageEndAt(cursor, ready);
        // With ready [0 s, 3 s) and a 6 s startup chunk, coverage ends at 3 s, which is under 6 s,
        // so a startup frontier opens at 3 s. A covered stretch of 6 s or more skips the frontier.
        var hasStartupFrontier = coveredEnd <= cursor || coveredEnd - cursor < policy.EffectiveStartupChunkDuration;
        if (coveredEnd > cursor)
        {
            cursor = coveredEnd;
        }

        // Open a short immediate frontier when the playhead is not covered, or only briefly covered, by ready chunks.
        if (hasStartupFrontier && cursor < planningEnd)
        {
            var startupDuration = MaxChunkDurationWithoutOverlap(cursor, policy.EffectiveStartupChunkDuration, mediaDuration, ready);
            if (startupDuration > TimeSpan.Zero)
            {
                var startupChunk = new AiSubtitleChunk(cursor, startupDuration, AiSubtitleChunkPriority.PlaybackCritical);
                // Even when an identical ready key exists and the chunk is left out, the cursor
                // still moves past it.
                if (!Contains(ready, startupChunk.Key))
                {
                    result.Add(startupChunk);
                }
                cursor = startupChunk.End;
            }
        }

        // The last chunk may run past planningEnd. From playhead 0 with the defaults and nothing
        // ready, the result is [0,6) critical, then 18 s chunks at 6, 24 and 42 s (critical) and
        // at 60, 78, 96 and 114 s (background).
        while (cursor < planningEnd)
        {
            var coveredTo = CoverageEndAt(cursor, ready);
            if (coveredTo > cursor)
            {
                cursor = coveredTo;
                continue;
            }

            var duration = MaxChunkDurationWithoutOverlap(cursor, policy.ChunkDuration, mediaDuration, ready);
            if (duration <= TimeSpan.Zero)
            {
                // A zero-length chunk would not move the cursor, so the loop stops instead.
                break;
            }
            var priority = cursor < preloadUntil
                ? AiSubtitleChunkPriority.PlaybackCritical
                : AiSubtitleChunkPriority.Background;
            var chunk = new AiSubtitleChunk(cursor, duration, priority);
            if (!Contains(ready, chunk.Key))
            {
                result.Add(chunk);
            }
            cursor = chunk.End;
        }

        return result;
    }

    /// <summary>
    /// Trims the requested length to the media end and to the start of the first ready chunk that
    /// begins after start. Example: start 10 s, requested 18 s, a ready key at 15000 ms gives 5 s.
    /// </summary>
    private static TimeSpan MaxChunkDurationWithoutOverlap(
        TimeSpan start,
        TimeSpan requestedDuration,
        TimeSpan mediaDuration,
        IReadOnlyList<AiSubtitleChunkKey> ready)
    {
        var available = Min(requestedDuration, mediaDuration - start);
        var startMs = (long)Math.Round(start.TotalMilliseconds);
        var candidateEndMs = (long)Math.Round((start + available).TotalMilliseconds);
        foreach (var key in ready)
        {
            // Keys starting at or before start are skipped here; callers have already moved the
            // cursor past the coverage they provide.
            if (key.StartMilliseconds <= startMs)
            {
                continue;
            }
            if (key.StartMilliseconds >= candidateEndMs)
            {
                break;
            }
            available = TimeSpan.FromMilliseconds(key.StartMilliseconds - startMs);
            break;
        }
        return available > TimeSpan.Zero ? available : TimeSpan.Zero;
    }

    // Ready chunks may "touch" at a boundary and may also be recorded as deliberate overlap. A single forward
    // scan is not enough to derive the playable prefix: a later chunk that starts at the already-merged
    // coverage end can still extend that prefix. Repeat until no ready chunk bridges the current end.
    private static TimeSpan CoverageEndAt(TimeSpan position, IReadOnlyList<AiSubtitleChunkKey> ready)
    {
        // With ready [0,6000) and [6000,24000), a position of 0 advances to 6000 and then to
        // 24000.
        var coveredMs = (long)Math.Round(position.TotalMilliseconds);
        bool advanced;
        do
        {
            advanced = false;
            foreach (var key in ready)
            {
                var keyEndMs = key.StartMilliseconds + key.DurationMilliseconds;
                if (key.StartMilliseconds <= coveredMs && keyEndMs > coveredMs)
                {
                    coveredMs = keyEndMs;
                    advanced = true;
                }
            }
        }
        while (advanced);
        return TimeSpan.FromMilliseconds(coveredMs);
    }

    private static bool Contains(IReadOnlyList<AiSubtitleChunkKey> ready, AiSubtitleChunkKey key)
        => ready.Any(candidate => candidate == key);

    private static void Validate(AiSubtitleChunkPolicy policy)
    {
        if (policy.ChunkDuration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(policy), "Chunk duration must be positive.");
        }
        if (policy.EffectiveStartupChunkDuration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(policy), "Startup chunk duration must be positive.");
        }
        if (policy.PlaybackCriticalAhead <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(policy), "Playback-critical horizon must be positive.");
        }
        if (policy.BackgroundAhead < policy.PlaybackCriticalAhead)
        {
            throw new ArgumentOutOfRangeException(nameof(policy), "Background horizon cannot be shorter than the playback-critical horizon.");
        }
    }

    private static TimeSpan Min(TimeSpan left, TimeSpan right)
        => left <= right ? left : right;
}
