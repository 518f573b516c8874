namespace SolriRen;

/// <summary>
/// One hand-over of queued library changes to the refresh: which paths were handed over, when,
/// and how many times changes of this folder have been handed over without all being marked
/// processed.
/// </summary>
public sealed class LibraryChangeQueueState
{
    public List<string> QueuedPaths { get; set; } = new();
    public DateTime HandedOverUtc { get; set; } = DateTime.UtcNow;
    public int Attempt { get; set; } = 1;
}
