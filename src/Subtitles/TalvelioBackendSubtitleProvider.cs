using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace SolriRen.Subtitles;

/// <summary>
/// Searches and downloads subtitles through the program's backend (routes in the README,
/// "Backend routes: subtitles"). The backend returns what it knows of each subtitle; whether it
/// matches the request's hash, ids, season and episode is decided here. Refused searches come back
/// as a SubtitleProviderError; a refused download throws HttpRequestException.
/// </summary>
public sealed class TalvelioBackendSubtitleProvider : ISubtitleProvider
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly HttpClient _http;
    readonly string _backendUrl;

    public TalvelioBackendSubtitleProvider(HttpClient http, string backendUrl)
    {
        _http = http;
        _backendUrl = backendUrl.TrimEnd('/');
    }

    public SubtitleProviderId Id => SubtitleProviderId.TalvelioBackend;

    public async Task<ProviderSearchResult> SearchAsync(SubtitleSearchRequest request, bool useHash, CancellationToken cancellationToken)
    {
        var query = new List<string> { "language=" + request.Language.Iso6391 };
        void Add(string name, string? value) { if (!string.IsNullOrEmpty(value)) query.Add(name + "=" + Uri.EscapeDataString(value)); }
        if (useHash)
        {
            // Without a fingerprint there is nothing to search by hash.
            if (string.IsNullOrWhiteSpace(request.MovieHash)) return new(Array.Empty<SubtitleCandidate>());
            Add("moviehash", request.MovieHash);
            Add("filesize", request.FileSize?.ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            if (request.TmdbId is null && string.IsNullOrWhiteSpace(request.ImdbId) && string.IsNullOrWhiteSpace(request.SeriesTitle)) return new(Array.Empty<SubtitleCandidate>());
            Add("type", request.MediaType);
            Add("tmdbId", request.TmdbId?.ToString(CultureInfo.InvariantCulture));
            Add("imdbId", request.ImdbId);
            Add("title", request.SeriesTitle);
            Add("season", request.SeasonNumber?.ToString(CultureInfo.InvariantCulture));
            Add("episode", request.EpisodeNumber?.ToString(CultureInfo.InvariantCulture));
            Add("year", request.Year?.ToString(CultureInfo.InvariantCulture));
        }

        try
        {
            using var response = await _http.GetAsync(_backendUrl + "/subtitles/search?" + string.Join("&", query), cancellationToken).ConfigureAwait(false);
            var (error, retryAfter) = Refusal(response);
            if (error != SubtitleProviderError.None) return new(Array.Empty<SubtitleCandidate>(), error, retryAfter);
            var items = await response.Content.ReadFromJsonAsync<List<BackendSubtitle>>(Json, cancellationToken).ConfigureAwait(false) ?? [];
            return new(items.Select(item => ToCandidate(item, request)).ToList());
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The HttpClient timeout, not the caller, ended the request.
            return new(Array.Empty<SubtitleCandidate>(), SubtitleProviderError.TemporaryFailure);
        }
    }

    public async Task<ProviderDownload> DownloadAsync(SubtitleCandidate candidate, CancellationToken cancellationToken)
    {
        var response = await _http.GetAsync(_backendUrl + "/subtitles/download/" + Uri.EscapeDataString(candidate.DownloadReference), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        var (error, retryAfter) = Refusal(response);
        if (error != SubtitleProviderError.None)
        {
            var status = (int)response.StatusCode;
            response.Dispose();
            throw new HttpRequestException($"Subtitle backend refused the download: {error} (HTTP {status})" + (retryAfter is { } wait ? $", retry after {wait.TotalSeconds:0} s" : ""));
        }
        var disposition = response.Content.Headers.ContentDisposition;
        var fileName = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"');
        return new ProviderDownload(
            string.IsNullOrWhiteSpace(fileName) ? candidate.FileName ?? "subtitle.srt" : fileName!,
            response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream",
            await response.Content.ReadAsStreamAsync().ConfigureAwait(false));
    }

    /// <summary>
    /// 429 is a rate limit (with its Retry-After), 402 a used-up download quota, 401 and 403 a
    /// refused authorisation; any other failure status is temporary.
    /// </summary>
    static (SubtitleProviderError Error, TimeSpan? RetryAfter) Refusal(HttpResponseMessage response) => response.StatusCode switch
    {
        _ when response.IsSuccessStatusCode => (SubtitleProviderError.None, null),
        (HttpStatusCode)429 => (SubtitleProviderError.RateLimited, response.Headers.RetryAfter?.Delta ?? response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow),
        HttpStatusCode.PaymentRequired => (SubtitleProviderError.QuotaExceeded, null),
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => (SubtitleProviderError.Unauthorized, null),
        _ => (SubtitleProviderError.TemporaryFailure, null)
    };

    SubtitleCandidate ToCandidate(BackendSubtitle item, SubtitleSearchRequest request) => new()
    {
        Provider = Id,
        SourceProvider = item.SourceProvider,
        ProviderCandidateId = item.Id,
        ProviderFileId = item.FileId,
        DownloadReference = item.FileId,
        Language = SubtitleLanguage.TryParse(item.Language, out var language) ? language! : request.Language,
        FileName = item.FileName,
        ReleaseName = item.ReleaseName,
        Format = item.Format,
        DownloadCount = item.DownloadCount,
        Rating = item.Rating,
        HearingImpaired = item.HearingImpaired,
        Fps = item.Fps,
        MovieHashMatched = !string.IsNullOrWhiteSpace(request.MovieHash) && string.Equals(item.MovieHash, request.MovieHash, StringComparison.OrdinalIgnoreCase),
        TmdbMatched = request.TmdbId is not null && item.TmdbId == request.TmdbId,
        ImdbMatched = !string.IsNullOrWhiteSpace(request.ImdbId) && string.Equals(item.ImdbId, request.ImdbId, StringComparison.OrdinalIgnoreCase),
        // Null when the request or the subtitle names no season/episode: nothing was checked.
        SeasonMatched = request.SeasonNumber is null || item.Season is null ? null : item.Season == request.SeasonNumber,
        EpisodeMatched = request.EpisodeNumber is null || item.Episode is null ? null : item.Episode == request.EpisodeNumber
    };

    sealed class BackendSubtitle
    {
        public string Id { get; set; } = "";
        public string FileId { get; set; } = "";
        public string? SourceProvider { get; set; }
        public string? Language { get; set; }
        public string? FileName { get; set; }
        public string? ReleaseName { get; set; }
        public string? Format { get; set; }
        public long DownloadCount { get; set; }
        public double Rating { get; set; }
        public bool HearingImpaired { get; set; }
        public double? Fps { get; set; }
        public string? MovieHash { get; set; }
        public int? TmdbId { get; set; }
        public string? ImdbId { get; set; }
        public int? Season { get; set; }
        public int? Episode { get; set; }
    }
}
