/*
 * Checks the main window's layout policies as pure functions of sizes, plus a few drawing helpers.
 * Window geometry splits the client area into menu, optional banner and content; the responsive
 * policy sizes the left column and scales the title cards; the stage policy stacks the info panel
 * above the player inside the left column. The first theory feeds one client size through all
 * three in turn, each output being the next step's input. The remaining tests cover resize
 * deferral, progress text, scroll thumb geometry, the clear-search button's painting and the
 * update badge's placement.
 */
namespace SolriRen.Tests;

public class MainWindowControlTests
{
    /// <summary>
    /// Content height is the client height less the fixed 236-pixel menu and the banner: 936 − 236
    /// − 90 = 610 and 720 − 236 − 90 = 394; at height 560 the banner falls to 0, so content is 560
    /// − 236 = 324.
    /// </summary>
    [Theory]
    // width, height, reserved banner -> banner, content height, left column, player height
    [InlineData(936, 936, 90, 90, 610, 393, 220)]
    [InlineData(720, 720, 90, 90, 394, 320, 179)]
    [InlineData(720, 560, 90, 0, 324, 320, 162)]
    [InlineData(1920, 1040, 0, 0, 804, 806, 452)]
    public void WindowSplitsIntoMenuBannerLeftColumnAndCards(int width, int height, int reserved, int banner, int content, int left, int player)
    {
        var client = new Size(width, height);
        // Joined as Form1.ResizeAllPanels joins them.
        var geometry = MainWindowLayoutPolicy.Calculate(client, reserved);
        // The client size is passed as both current and normal size, not maximized, so the title
        // cards keep scale 1.
        var responsive = MainContentResponsivePolicy.Calculate(client, client, false, reserved);
        var stage = LeftColumnChildLayoutPolicy.CalculateStage(responsive.LeftStageClientSize);

        Assert.Equal(236, geometry.MenuHeight);
        Assert.Equal(banner, geometry.BannerHeight);
        Assert.Equal(content, geometry.ContentHeight);
        Assert.Equal(left, responsive.LeftColumnWidth);
        // The stage is the left column less two pixels in each direction, and info plus player
        // must fill exactly that inner height with no gap between them.
        Assert.Equal(new Size(left - 2, content - 2), responsive.LeftStageClientSize);
        Assert.Equal(player, stage.PlayerBounds.Height);
        Assert.Equal(stage.InfoBounds.Bottom, stage.PlayerBounds.Top);
        Assert.Equal(content - 2, stage.InfoBounds.Height + stage.PlayerBounds.Height);
        Assert.True(stage.InfoBounds.Height >= LeftColumnChildLayoutPolicy.MinimumInfoHeight);
        Assert.Equal(1f, responsive.TitleCardScale);
    }

    [Fact]
    public void CardsGrowOnlyWhenMaximizedAndNeverPastTheCap()
    {
        var normal = new Size(936, 936);
        // When maximized, scale is maximized height over normal height: 1040 / 936 ≈ 1.111,
        // compared to three decimals; 2100 / 936 ≈ 2.24 is capped at 1.5.
        Assert.Equal(1040f / 936f, MainContentResponsivePolicy.Calculate(new Size(1920, 1040), normal, true).TitleCardScale, 3);
        Assert.Equal(1.5f, MainContentResponsivePolicy.Calculate(new Size(3840, 2100), normal, true).TitleCardScale);
        Assert.Equal(1f, MainContentResponsivePolicy.Calculate(new Size(1920, 1040), normal, false).TitleCardScale);
        // An empty normal size gives scale 1 instead of a division by zero.
        Assert.Equal(1f, MainContentResponsivePolicy.Calculate(new Size(1920, 1040), Size.Empty, true).TitleCardScale);
    }

    [Fact]
    public void EmptyStagePlacesNothingAndMinimizedWindowHasNoContent()
    {
        var stage = LeftColumnChildLayoutPolicy.CalculateStage(Size.Empty);
        Assert.True(stage.InfoBounds.IsEmpty && stage.PlayerBounds.IsEmpty);
        // Even with 90 pixels reserved, an empty client yields zero content and banner heights
        // rather than negative ones.
        var geometry = MainWindowLayoutPolicy.Calculate(Size.Empty, 90);
        Assert.Equal(0, geometry.ContentHeight);
        Assert.Equal(0, geometry.BannerHeight);
    }

    /// <summary>
    /// A resize is deferred while a drag is in progress or while the transition depth is above
    /// zero.
    /// </summary>
    [Theory]
    [InlineData(false, 0, false)]
    [InlineData(true, 0, true)]
    [InlineData(false, 2, true)]
    public void ResizeWaitsForDragOrRunningTransition(bool dragging, int depth, bool deferred)
        => Assert.Equal(deferred, LayoutTransitionPolicy.ShouldDeferResize(dragging, depth));

    /// <summary>
    /// The fraction is clamped to 0..1 and NaN reads as 0; an empty status leaves only the percent,
    /// with no separator.
    /// </summary>
    [Theory]
    [InlineData(0.423, "Scanning target folder...", "42%  ·  Scanning target folder...")]
    [InlineData(1.7, "", "100%")]
    [InlineData(double.NaN, "Starting", "0%  ·  Starting")]
    public void OverallProgressTextShowsClampedPercentAndStatus(double fraction, string text, string expected)
        => Assert.Equal(expected, ProgressForm.ProgressText(fraction, text));

    /// <summary>
    /// A count is appended only when current is known, and "/total" only when both are known.
    /// </summary>
    [Theory]
    [InlineData(null, null, "Matching series...")]
    [InlineData(5, 7, "Matching series... (5/7)")]
    [InlineData(3, null, "Matching series... (3)")]
    public void BusyStageTextAddsCountsWhenKnown(int? current, int? total, string expected)
        => Assert.Equal(expected, ProgressForm.BusyStageText("Matching series...", current, total));

    [Fact]
    public void ScrollThumbShowsVisibleShareAtTheOffset()
    {
        var track = new Rectangle(0, 0, 6, 400);
        // A 400-pixel track over 1600 units of content with a 400 viewport gives a 400 × 400 /
        // 1600 = 100 thumb at 600 / 1600 × 400 = 150; an offset past the end keeps the thumb
        // inside the track, and content no larger than the viewport gives no thumb.
        Assert.Equal(new Rectangle(0, 150, 6, 100), TalvelioVerticalScrollbarControl.ThumbBounds(track, 400, 1600, 600));
        Assert.Equal(400, TalvelioVerticalScrollbarControl.ThumbBounds(track, 400, 1600, 5000).Bottom);
        Assert.True(TalvelioVerticalScrollbarControl.ThumbBounds(track, 400, 400, 0).IsEmpty);
    }

    [Fact]
    public void TheClearSearchButtonDrawsItsXWithoutTheSearchGlass()
    {
        using var button = new ClearSearchButton();
        using var bitmap = new Bitmap(button.Width, button.Height);
        using (var g = Graphics.FromImage(bitmap))
            Form1RuleTests.Raise(button, "OnPaint", new PaintEventArgs(g, button.ClientRectangle));

        // The left of the glass's rim, clear of the X's strokes: the dark grey face shows there.
        Color rim = bitmap.GetPixel(25, 34);
        // Blue is compared with red rather than against an exact colour, so only a strong blue
        // tint at that pixel fails the check.
        Assert.True(rim.B - rim.R < 40, rim.ToString());
    }

    [Fact]
    public void TheUpdateBadgeSitsInTheTopRightOfABorderedControlsClientArea()
    {
        using var panel = new Panel { BorderStyle = BorderStyle.Fixed3D, Size = new Size(200, 100) };
        UpdateNotificationBadge.Attach(panel, () => { });

        // With a Fixed3D border the badge is placed in client coordinates, its right edge two
        // pixels inside the client width.
        Assert.Equal(panel.ClientSize.Width - 2, panel.Controls.OfType<UpdateNotificationBadge>().Single().Right);
    }
}
