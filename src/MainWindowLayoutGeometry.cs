namespace SolriRen;

/// <summary>
/// Vertical split of the main window: the header bands stacked in the menu panel, the content
/// below them and the advert banner at the bottom.
/// </summary>
internal sealed class MainWindowLayoutGeometry
{
    public int TopMenuHeight { get; init; }
    public int MiddleRegionHeight { get; init; }
    public int TitleSortHeight { get; init; }
    public int CategoryStripHeight { get; init; }

    /// <summary>
    /// All header bands plus the two 2 px separators between them.
    /// </summary>
    public int MenuHeight { get; init; }

    /// <summary>
    /// Height of the advert banner; 0 when none is shown.
    /// </summary>
    public int BannerHeight { get; init; }

    /// <summary>
    /// What is left between the menu and the banner for the left column and the cards.
    /// </summary>
    public int ContentHeight { get; init; }
}
