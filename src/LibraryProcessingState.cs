namespace SolriRen;

/// <summary>Where a library title stands on its way from found on disk to shown with artwork.</summary>
public enum LibraryProcessingState
{
    New,
    Identifying,
    Processing,
    Enriching,
    Ready,
    ArtworkUnavailable,
    RetryPending,
    Unidentified
}
