namespace SolriRen;

/// <summary>
/// Where the info panel and the player panel sit inside the left column; empty bounds mean the
/// panel is left where it is.
/// </summary>
internal sealed class LeftColumnStageLayout
{
    public Rectangle InfoBounds { get; init; }
    public Rectangle PlayerBounds { get; init; }
}
