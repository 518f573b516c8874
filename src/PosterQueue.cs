using SolriRen.Configuration;

namespace SolriRen;

/// <summary>
/// Fetches posters into the image cache with a limit on how many download at once. Disposing
/// cancels the queued and running fetches.
/// </summary>
public sealed class PosterQueue : IDisposable
{
    private readonly SemaphoreSlim _slots;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>maxConcurrentPosters, when given, is the same limit under its other name.</summary>
    public PosterQueue(int maxConcurrency = 4, int? maxConcurrentPosters = null)
    {
        var limit = Math.Max(1, maxConcurrentPosters ?? maxConcurrency);
        _slots = new SemaphoreSlim(limit, limit);
    }

    /// <summary>The local file of the poster, or "" when it could not be fetched.</summary>
    public async Task<string> EnqueueAsync(string posterReference, CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        await _slots.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            return await MediaImageCache.EnsureDownloadedAsync(
                MediaImageCache.NormalizePosterReference(posterReference, 342),
                new BackendOptions().BaseUrl,
                linked.Token,
                ImagePriority.Prefetch).ConfigureAwait(false);
        }
        finally
        {
            _slots.Release();
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
