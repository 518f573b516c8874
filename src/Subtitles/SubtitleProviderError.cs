namespace SolriRen.Subtitles;

public enum SubtitleProviderError
{
    None,
    RateLimited,
    QuotaExceeded,
    Unauthorized,
    TemporaryFailure
}
