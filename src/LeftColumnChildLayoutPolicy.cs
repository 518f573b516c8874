namespace SolriRen;

/// <summary>
/// Stacks the title info panel over the player in the left column. The player is as wide as the
/// column at 16:9; the info panel takes the height above it, but never less than
/// <see cref="MinimumInfoHeight"/>, the player giving way when the column is short.
/// </summary>
internal static class LeftColumnChildLayoutPolicy
{
    internal const int MinimumInfoHeight = 160;

    public static LeftColumnStageLayout CalculateStage(Size stage)
    {
        if (stage.Width <= 0 || stage.Height <= 0)
            return new LeftColumnStageLayout { InfoBounds = Rectangle.Empty, PlayerBounds = Rectangle.Empty };

        // E.g. 392x600 gives a 392x221 player under a 392x379 info panel.
        int playerHeight = (int)Math.Round(stage.Width * 9 / 16.0);
        playerHeight = Math.Max(0, Math.Min(playerHeight, stage.Height - MinimumInfoHeight));
        int infoHeight = stage.Height - playerHeight;

        return new LeftColumnStageLayout
        {
            InfoBounds = new Rectangle(0, 0, stage.Width, infoHeight),
            PlayerBounds = playerHeight > 0 ? new Rectangle(0, infoHeight, stage.Width, playerHeight) : Rectangle.Empty
        };
    }
}
