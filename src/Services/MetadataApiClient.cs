/*
 * Wraps the backend metadata API: typed GET calls for series, movies, episode lists and episode
 * stills, plus a library match that posts one request per series or movie. Every call goes through
 * SendWithRetryAsync. It builds a new request for each attempt, applies its own per-attempt
 * timeout and retries transient failures. A 404 becomes null, while any other non-success status
 * throws. MatchLibraryAsync runs up to four requests at once, reports progress through a static
 * event and merges their series lists.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SolriRen.Configuration;
using SolriRen.Dtos;
using SolriRen.Services;

namespace SolriRen.Services;

public sealed class MetadataApiClient : IMetadataApiClient, IDisposable
{
    /// <summary>
    /// Disposed by Dispose even when it was passed in through the internal constructor.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly BackendOptions _options;
    private readonly JsonSerializerOptions _jsonOptions;

    public string BaseImageUrl => _options.BaseImageUrl;
    public string BaseUrl => _options.BaseUrl;

    public MetadataApiClient()
        : this(new BackendOptions())
    {
    }

    internal MetadataApiClient(BackendOptions options)
        : this(options, new HttpClient())
    {
    }

    internal MetadataApiClient(BackendOptions options, HttpClient httpClient)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // Requests use relative paths such as "/metadata/movie/603". An injected client must not
        // have sent anything yet, because HttpClient rejects changes to these properties after its
        // first request.
        _httpClient.BaseAddress = new Uri(_options.BaseUrl);
        // Disabled because each attempt gets its own timeout in SendWithRetryAsync: 15 seconds by
        // default, 90 seconds for library matching.
        _httpClient.Timeout = Timeout.InfiniteTimeSpan;
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
    }

    /// <summary>
    /// Ids of zero or less throw before any request is made. After retries, a 404 gives null and
    /// any other failure status throws from EnsureSuccessStatusCode.
    /// </summary>
    public async Task<SeriesMetadataDto?> GetSeriesAsync(int tmdbId, CancellationToken cancellationToken = default)
    {
        if (tmdbId <= 0)
            throw new ArgumentOutOfRangeException(nameof(tmdbId));

        var requestUri = $"/metadata/series/{tmdbId}";

        using var response = await SendWithRetryAsync(
            () => new HttpRequestMessage(HttpMethod.Get, requestUri),
            cancellationToken);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<SeriesMetadataDto>(json, _jsonOptions);
    }

    /// <summary>
    /// Follows the same pattern as GetSeriesAsync, on the movie path.
    /// </summary>
    public async Task<MovieMetadataDto?> GetMovieAsync(int tmdbId, CancellationToken cancellationToken = default)
    {
        if (tmdbId <= 0)
            throw new ArgumentOutOfRangeException(nameof(tmdbId));

        var requestUri = $"/metadata/movie/{tmdbId}";

        using var response = await SendWithRetryAsync(
            () => new HttpRequestMessage(HttpMethod.Get, requestUri),
            cancellationToken);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<MovieMetadataDto>(json, _jsonOptions);
    }

    /// <summary>
    /// Follows the same pattern as GetSeriesAsync, on the episodes path.
    /// </summary>
    public async Task<SeriesEpisodesResponseDto?> GetEpisodesAsync(int tmdbId, CancellationToken cancellationToken = default)
    {
        if (tmdbId <= 0)
            throw new ArgumentOutOfRangeException(nameof(tmdbId));

        var requestUri = $"/metadata/series/{tmdbId}/episodes";

        using var response = await SendWithRetryAsync(
            () => new HttpRequestMessage(HttpMethod.Get, requestUri),
            cancellationToken);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<SeriesEpisodesResponseDto>(json, _jsonOptions);
    }

    public async Task<EpisodeStillDto?> GetEpisodeStillAsync(int tmdbId, int seasonNumber, int episodeNumber, CancellationToken cancellationToken = default)
    {
        if (tmdbId <= 0)
            throw new ArgumentOutOfRangeException(nameof(tmdbId));
        // Season 0 is accepted, but the episode number must be at least 1.
        if (seasonNumber < 0)
            throw new ArgumentOutOfRangeException(nameof(seasonNumber));
        if (episodeNumber <= 0)
            throw new ArgumentOutOfRangeException(nameof(episodeNumber));

        var requestUri = $"/metadata/series/{tmdbId}/season/{seasonNumber}/episode/{episodeNumber}/still";

        using var response = await SendWithRetryAsync(
            () => new HttpRequestMessage(HttpMethod.Get, requestUri),
            cancellationToken);

        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<EpisodeStillDto>(json, _jsonOptions);
    }

        /// <summary>
        /// Static, so it is shared by every instance; the arguments are (completed, total), raised
        /// on worker threads.
        /// </summary>
        public static event Action<int, int>? MatchingProgressChanged;

        public async Task<LibrarySeriesMatchResponseDto?> MatchLibraryAsync(
            LibraryMatchRequest request,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // One request per item, series first and then movies; the fixed index order lets results
        // keep that order in the merged output.
        var items = request.Series.Select(series => new LibraryMatchRequest { Series = [series] })
            .Concat(request.Movies.Select(movie => new LibraryMatchRequest { Movies = [movie] }))
            .ToList();
        var total = items.Count;
        var completed = 0;
        var progressLock = new object();
        var results = new LibrarySeriesMatchResponseDto[total];
        var combined = new LibrarySeriesMatchResponseDto { GeneratedAtUtc = DateTime.UtcNow };
        // With no items, total is 0, the loop runs nothing and the result has zero counts.
        MatchingProgressChanged?.Invoke(0, total);
        await Parallel.ForEachAsync(Enumerable.Range(0, total), new ParallelOptions
        {
            MaxDegreeOfParallelism = 4,
            CancellationToken = cancellationToken
        }, async (index, token) =>
        {
            // A null result (a 404) throws. Parallel.ForEachAsync then cancels the remaining items
            // and rethrows, so the whole match fails.
            results[index] = await MatchLibraryBatchAsync(items[index], token);
            if (results[index] is null) throw new HttpRequestException("Library matching is unavailable.");
            lock (progressLock)
            {
                // The lock ties each increment to its event call, so subscribers see counts 1, 2,
                // … total with none skipped or repeated.
                MatchingProgressChanged?.Invoke(++completed, total);
            }
        });
        // Only each response's Series list is copied into the combined result.
        foreach (var result in results)
        {
            combined.Series.AddRange(result.Series);
        }

        // The counts are recomputed from the merged list rather than taken from the separate
        // responses.
        combined.SeriesCount = combined.Series.Count;
        combined.MatchedCount = combined.Series.Count(item => item.Matched);
        LibraryBackendMatchLocalBridge.SeedMatchedTvIdentities(combined);
        return combined;
    }

    private async Task<LibrarySeriesMatchResponseDto?> MatchLibraryBatchAsync(
        LibraryMatchRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        const string requestUri = "/library/match";
        var flatDto = LibraryMatchRequestConverter.ToFlat(request);
        // Serialized once and reused, because each attempt builds a new StringContent from the
        // same string.
        var jsonBody = JsonSerializer.Serialize(flatDto, _jsonOptions);

        using var response = await SendWithRetryAsync(
            () => new HttpRequestMessage(HttpMethod.Post, requestUri)
            {
                Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
            },
            cancellationToken,
            TimeSpan.FromSeconds(90));

        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();

        var jsonResponse = await response.Content.ReadAsStringAsync(cancellationToken);
        return JsonSerializer.Deserialize<LibrarySeriesMatchResponseDto>(jsonResponse, _jsonOptions);
    }

    private async Task<HttpResponseMessage> SendWithRetryAsync(
        Func<HttpRequestMessage> createRequest,
        CancellationToken cancellationToken,
        TimeSpan? attemptTimeout = null)
    {
        // There are at most three attempts, with waits of 250 ms and then 750 ms, so a failing GET
        // takes at most about 3 × 15 s + 1 s.
        const int maxAttempts = 3;
        int attempt = 1;

        while (attempt <= maxAttempts)
        {
            HttpResponseMessage? response = null;

            // Rebuilt on every attempt because an HttpRequestMessage cannot be sent twice.
            using var request = createRequest();

            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked token ends the attempt either on caller cancellation or when the attempt
            // timeout elapses.
            attemptCts.CancelAfter(attemptTimeout ?? TimeSpan.FromSeconds(15));
            try
            {
                response = await _httpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseContentRead,
                    attemptCts.Token);

                // On the last attempt even a retryable status such as 503 is returned, and the
                // caller's EnsureSuccessStatusCode then throws. An exception on the last attempt
                // propagates unchanged.
                if (!ShouldRetry(response.StatusCode) || attempt == maxAttempts)
                    return response;

                // The discarded response is disposed before the next attempt.
                response.Dispose();
            }
            catch (HttpRequestException) when (attempt < maxAttempts)
            {
                // retry
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < maxAttempts)
            {
                // retry on attempt timeout
            }

            // The wait honours only the caller's token, so caller cancellation here throws instead
            // of retrying.
            await Task.Delay(TimeSpan.FromMilliseconds(attempt == 1 ? 250 : 750), cancellationToken);
            attempt++;
        }

        throw new HttpRequestException("Backend request failed after retries.");
    }

    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// Retries on 408, 429 and every status of 500 or above.
    /// </summary>
    private static bool ShouldRetry(HttpStatusCode statusCode) =>
        statusCode == HttpStatusCode.RequestTimeout ||
        statusCode == (HttpStatusCode)429 ||
        (int)statusCode >= 500;
}
