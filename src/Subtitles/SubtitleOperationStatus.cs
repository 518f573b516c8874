namespace SolriRen.Subtitles;

public enum SubtitleOperationStatus
{
    NoResults,
    Found,
    Ambiguous,
    AlreadyAvailable,
    Downloaded,
    Attached,
    Cancelled,
    StaleMedia,
    RateLimited,
    QuotaExceeded,
    Unauthorized,
    MissingCredentials,
    TemporaryFailure,
    ProviderUnavailable,
    DownloadFailed,
    InvalidArchive
}
