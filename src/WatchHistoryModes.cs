/*
 * Names the three History view groupings and the two row orders.
 */
namespace SolriRen;

public enum WatchHistoryViewMode
{
    Episodes,
    Movies,
    Series
}

public enum WatchHistorySortMode
{
    DateDescending,
    TitleAscending
}
