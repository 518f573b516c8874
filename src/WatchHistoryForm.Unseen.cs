namespace SolriRen;

/// <summary>
/// "Set as unseen" of the History window, through the same manual-state action the episode
/// buttons use: the item's events are archived and one neutral zero-position event replaces them.
/// </summary>
internal sealed partial class WatchHistoryForm
{
    partial void SupportsMarkUnseen(ref bool supported) => supported = true;

    partial void MarkUnseenCore(WatchHistoryViewRow row) =>
        WatchHistoryManualState.MarkUnseen(row.FilePath, null, row.SeriesId, row.SeasonNumber, row.EpisodeNumber);
}
