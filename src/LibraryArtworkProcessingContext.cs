namespace SolriRen;

/// <summary>
/// The setting of one storage run: Explorer for the quick pass while the user looks at the
/// library (it records identities only), Background for the authoritative pass that also moves
/// the titles' lifecycle states on. Each read of Explorer or Background gives a fresh context,
/// because a run records on it whether ready titles were already published.
/// </summary>
public sealed class LibraryArtworkProcessingContext
{
    public static LibraryArtworkProcessingContext Explorer => new(writesLifecycleState: false);
    public static LibraryArtworkProcessingContext Background => new(writesLifecycleState: true);

    public LibraryArtworkProcessingContext(bool writesLifecycleState = true) => WritesLifecycleState = writesLifecycleState;

    public bool WritesLifecycleState { get; }

    /// <summary>Set by a storage run that found titles already Ready, which the library shows at once.</summary>
    public bool ReadyTitlesPublished { get; set; }

    public bool InitialProgressSuppressed { get; private set; }

    /// <summary>Ready titles are on screen, so the initial progress display is no longer wanted.</summary>
    public void SuppressInitialProgress() => InitialProgressSuppressed = true;
}
