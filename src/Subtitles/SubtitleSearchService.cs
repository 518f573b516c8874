/*
 * Searches the subtitle providers for a local video and picks a best match. Concurrent requests
 * for the same file version and language share one in-flight search held in _flights. That search
 * returns an existing sidecar if one is present; otherwise it fingerprints the file, queries each
 * provider by hash and then by metadata, and scores, deduplicates and ranks all candidates. When
 * nothing usable remains, the errors the providers reported decide the final status.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

namespace SolriRen.Subtitles;

public sealed class SubtitleSearchService
{
    private readonly VideoFingerprintService _fingerprints;
    private readonly IReadOnlyList<ISubtitleProvider> _providers;
    private readonly SubtitleCandidateScorer _scorer;
    /// <summary>
    /// The Lazy wrapper means only the stored entry's factory ever starts SearchCoreAsync, even if
    /// GetOrAdd builds extra wrappers under contention. The comparer is case-insensitive, so paths
    /// differing only in case share a search.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<SubtitleOperationResult>>> _flights = new(StringComparer.OrdinalIgnoreCase);

    public SubtitleSearchService(
        VideoFingerprintService fingerprints,
        IEnumerable<ISubtitleProvider> providers,
        SubtitleCandidateScorer scorer)
    {
        _fingerprints = fingerprints;
        _providers = providers.ToList();
        _scorer = scorer;
    }

    public Task<SubtitleOperationResult> SearchAsync(SubtitleSearchRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.LocalVideoPath))
            throw new ArgumentException("A local video path is required.", nameof(request));

        var identity = MediaIdentity.Capture(request.LocalVideoPath, request.SeasonNumber, request.EpisodeNumber);
        // The key includes size and write-time ticks, so a rewritten file starts a fresh search. A
        // caller who joins an existing flight gets the first caller's result, and the search runs
        // under the first caller's token, not its own.
        var key = $"{identity.FullPath}|{identity.FileSize}|{identity.LastWriteTimeUtc.Ticks}|{request.Language.Iso6392}";
        var flight = _flights.GetOrAdd(key, _ =>
            new Lazy<Task<SubtitleOperationResult>>(() => SearchCoreAsync(request, cancellationToken)));
        return AwaitAndRemoveAsync(key, flight);
    }

    private async Task<SubtitleOperationResult> AwaitAndRemoveAsync(string key, Lazy<Task<SubtitleOperationResult>> flight)
    {
        // Every awaiter tries to remove the entry. The key/value overload removes it only while
        // the key still maps to this exact Lazy, so a newer flight stored under the same key
        // survives.
        try { return await flight.Value.ConfigureAwait(false); }
        finally { _flights.TryRemove(new KeyValuePair<string, Lazy<Task<SubtitleOperationResult>>>(key, flight)); }
    }

    private async Task<SubtitleOperationResult> SearchCoreAsync(SubtitleSearchRequest original, CancellationToken ct)
    {
        try
        {
            // A sidecar already on disk ends the search before any hashing or provider call.
            var existing = SubtitleDownloadService.FindExistingSidecar(original.LocalVideoPath, original.Language);
            if (!string.IsNullOrWhiteSpace(existing))
                return new SubtitleOperationResult(SubtitleOperationStatus.AlreadyAvailable, Array.Empty<SubtitleCandidate>(), null, existing, null);

            var fp = await _fingerprints.GetFingerprintAsync(original.LocalVideoPath, ct).ConfigureAwait(false);
            // Fingerprint data fills in name, size and hash. Caller-supplied release tokens win;
            // otherwise they are derived from the file name.
            var request = original with
            {
                FileName = Path.GetFileName(fp.FullPath),
                FileSize = fp.MovieSize,
                MovieHash = fp.MovieHash,
                ReleaseTokens = original.ReleaseTokens.Count > 0 ? original.ReleaseTokens : ReleaseMatcher.Tokenize(Path.GetFileName(fp.FullPath))
            };

            Log("SubtitleSearch", $"media={request.FileName} language={request.Language.Iso6391} fingerprintReady=True");
            var all = new List<SubtitleCandidate>();
            var errors = new List<SubtitleProviderError>();

            foreach (var provider in _providers)
            {
                // The hash pass runs across all providers in order, one at a time. Each provider's
                // error is recorded, including from successful calls.
                var result = await TimedSearch(provider, request, hash: true, ct).ConfigureAwait(false);
                errors.Add(result.Error);
                all.AddRange(result.Candidates);
            }

            // This only logs: the metadata pass below always runs, so exact hash hits are pooled
            // with fallback candidates.
            if (all.Any(x => x.MovieHashMatched && x.EpisodeMatched != false))
                Log("SubtitleSearch", "exactHashFound=True collectingFallbacks=True");

            foreach (var provider in _providers)
            {
                var result = await TimedSearch(provider, request, hash: false, ct).ConfigureAwait(false);
                errors.Add(result.Error);
                all.AddRange(result.Candidates);
            }

            var finalResult = Finalize(request, all);
            if (finalResult.Status != SubtitleOperationStatus.NoResults) return finalResult;

            // Error mapping applies only when nothing survived ranking. Precedence is RateLimited,
            // QuotaExceeded, MissingCredentials, TemporaryFailure; for example, one rate-limited
            // provider and one failing provider yield RateLimited. MissingCredentials needs every
            // recorded entry to be Unauthorized.
            return finalResult with
            {
                Status = errors.Contains(SubtitleProviderError.RateLimited) ? SubtitleOperationStatus.RateLimited :
                    errors.Contains(SubtitleProviderError.QuotaExceeded) ? SubtitleOperationStatus.QuotaExceeded :
                    errors.Count > 0 && errors.All(x => x == SubtitleProviderError.Unauthorized) ? SubtitleOperationStatus.MissingCredentials :
                    errors.Contains(SubtitleProviderError.TemporaryFailure) ? SubtitleOperationStatus.TemporaryFailure :
                    SubtitleOperationStatus.NoResults
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation from this token becomes Cancelled; other cancellations and
            // exceptions propagate to every joined caller.
            return new SubtitleOperationResult(SubtitleOperationStatus.Cancelled, Array.Empty<SubtitleCandidate>(), null, null, null);
        }
    }

    /// <summary>
    /// Only HttpRequestException is turned into an empty TemporaryFailure result; any other
    /// provider exception aborts the whole search.
    /// </summary>
    private async Task<ProviderSearchResult> TimedSearch(ISubtitleProvider provider, SubtitleSearchRequest request, bool hash, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var result = await provider.SearchAsync(request, hash, ct).ConfigureAwait(false);
            Log("SubtitleSearch", $"provider={provider.Id} strategy={(hash ? "moviehash" : "metadata_episode_release")} count={result.Candidates.Count} elapsedMs={sw.ElapsedMilliseconds}");
            return result;
        }
        catch (HttpRequestException ex)
        {
            Log("SubtitleSearch", $"provider={provider.Id} temporaryFailure={ex.GetType().Name}");
            return new ProviderSearchResult(Array.Empty<SubtitleCandidate>(), SubtitleProviderError.TemporaryFailure, null);
        }
    }

    private SubtitleOperationResult Finalize(SubtitleSearchRequest request, IEnumerable<SubtitleCandidate> candidates)
    {
        // Candidates are scored before deduplication, and a score must be strictly above
        // RejectedScore to stay. The sort is stable, so tied scores keep their order after
        // deduplication.
        var ranked = SubtitleCandidateDeduplicator.Deduplicate(candidates.Select(x => _scorer.Score(request, x)))
            .Where(x => x.Score > SubtitleCandidateScorer.RejectedScore)
            .OrderByDescending(x => x.Score)
            .ToList();

        foreach (var c in ranked)
            Log("SubtitleMatch", $"provider={c.Provider} score={c.Score:F0} match={c.MatchKind} release={Path.GetFileName(c.ReleaseName)}");

        if (ranked.Count == 0)
            return new SubtitleOperationResult(SubtitleOperationStatus.NoResults, ranked, null, null, null);

        // For episode requests a null EpisodeMatched counts as unverified, unlike the hash-hit
        // check above. A top candidate without episode or hash confirmation leaves no selection.
        if (request.EpisodeNumber is not null && ranked[0].EpisodeMatched != true && !ranked[0].MovieHashMatched)
            return new SubtitleOperationResult(SubtitleOperationStatus.Ambiguous, ranked, null, null, "The episode identity could not be verified.");

        return new SubtitleOperationResult(SubtitleOperationStatus.Found, ranked, ranked[0], null, null);
    }

    private static void Log(string area, string message)
    {
        // Messages are still built by callers even when logging is disabled.
        if (DiagnosticLog.Enabled) StartupDiagnostics.Write($"[{area}] {message}", null);
    }
}
