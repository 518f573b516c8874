namespace SolriRen;

/// <summary>
/// Heights of the main window's bands. The header bands keep their design heights (logo and
/// menu row 54, browse/sync/search 90, title and sort row 56, category strip 32, separators 2
/// each); the banner takes its reserved height only while the content keeps at least
/// <see cref="MinimumContentHeight"/>.
/// </summary>
internal static class MainWindowLayoutPolicy
{
    internal const int TopMenuHeight = 54;
    internal const int MiddleRegionHeight = 90;
    internal const int TitleSortHeight = 56;
    internal const int CategoryStripHeight = 32;
    internal const int SeparatorHeight = 2;
    internal const int MinimumContentHeight = 240;

    public static MainWindowLayoutGeometry Calculate(Size clientSize, int reservedBannerHeight)
    {
        int menuHeight = TopMenuHeight + SeparatorHeight + MiddleRegionHeight + SeparatorHeight + TitleSortHeight + CategoryStripHeight;
        int height = Math.Max(0, clientSize.Height);
        int available = Math.Max(0, height - menuHeight);
        // E.g. a 720 px window keeps a 90 px banner (484 - 90 = 394 left); a 500 px one drops it.
        int banner = reservedBannerHeight > 0 && available - reservedBannerHeight >= MinimumContentHeight
            ? reservedBannerHeight
            : 0;

        return new MainWindowLayoutGeometry
        {
            TopMenuHeight = TopMenuHeight,
            MiddleRegionHeight = MiddleRegionHeight,
            TitleSortHeight = TitleSortHeight,
            CategoryStripHeight = CategoryStripHeight,
            MenuHeight = menuHeight,
            BannerHeight = banner,
            ContentHeight = available - banner
        };
    }
}
