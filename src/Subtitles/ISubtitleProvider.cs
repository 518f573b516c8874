namespace SolriRen.Subtitles;

/// <summary>
/// A source of subtitles: searches by movie hash or by metadata and downloads a chosen candidate.
/// Refusals (rate limit, quota, unauthorised, temporary failure) come back in
/// ProviderSearchResult.Error instead of being thrown.
/// </summary>
public interface ISubtitleProvider
{
    SubtitleProviderId Id { get; }
    Task<ProviderSearchResult> SearchAsync(SubtitleSearchRequest request, bool useHash, CancellationToken cancellationToken);
    Task<ProviderDownload> DownloadAsync(SubtitleCandidate candidate, CancellationToken cancellationToken);
}
