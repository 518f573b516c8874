namespace SolriRen;

/// <summary>
/// Splits the content area between the left column and the title cards, and scales the cards up
/// when the window is maximized relative to its last normal size.
/// </summary>
internal static class MainContentResponsivePolicy
{
    internal const float LeftColumnShare = 0.42f;
    internal const int MinimumLeftColumnWidth = 320;
    internal const int MinimumCardAreaWidth = 380;
    internal const float MaximumTitleCardScale = 1.5f;

    /// <param name="clientSize">Current client size of the main window.</param>
    /// <param name="referenceClientSize">Last client size of the window in its normal state.</param>
    /// <param name="pseudoMaximized">The borderless window is stretched over the work area.</param>
    /// <param name="reservedBannerHeight">Height kept free for the advert banner.</param>
    public static MainContentResponsiveLayout Calculate(Size clientSize, Size referenceClientSize, bool pseudoMaximized, int reservedBannerHeight = 0)
    {
        int width = Math.Max(0, clientSize.Width);
        MainWindowLayoutGeometry geometry = MainWindowLayoutPolicy.Calculate(clientSize, reservedBannerHeight);

        // 42 % of the width, at least 320 px, yet leaving 380 px for the cards while the window
        // is wide enough for both; e.g. 936 gives 393, 720 gives 340, 1920 gives 806.
        int left = (int)Math.Round(width * LeftColumnShare);
        left = Math.Max(MinimumLeftColumnWidth, Math.Min(left, width - MinimumCardAreaWidth));
        left = Math.Max(0, Math.Min(left, width - 1));

        return new MainContentResponsiveLayout
        {
            LeftColumnWidth = left,
            // The column's frame is 1 px on every side.
            LeftStageClientSize = new Size(Math.Max(0, left - 2), Math.Max(0, geometry.ContentHeight - 2)),
            TitleCardScale = TitleCardScale(clientSize, referenceClientSize, pseudoMaximized)
        };
    }

    /// <summary>
    /// A normal window is its own reference, so its cards keep their design size. Maximized, they
    /// grow with the smaller of the two size ratios, up to 1.5; e.g. 936x936 to 1920x1040 gives
    /// 1.11.
    /// </summary>
    private static float TitleCardScale(Size client, Size reference, bool pseudoMaximized)
    {
        if (!pseudoMaximized || reference.Width <= 0 || reference.Height <= 0 || client.Width <= 0 || client.Height <= 0)
            return 1f;
        float ratio = Math.Min((float)client.Width / reference.Width, (float)client.Height / reference.Height);
        return Math.Max(1f, Math.Min(MaximumTitleCardScale, ratio));
    }
}
