namespace SolriRen;

/// <summary>
/// Width split of the content area and the size the title cards are drawn at.
/// </summary>
internal sealed class MainContentResponsiveLayout
{
    /// <summary>
    /// Width of the info + player column; the cards take the rest.
    /// </summary>
    public int LeftColumnWidth { get; init; }

    /// <summary>
    /// Inside of the left column's 1 px frame, where the info and player panels are placed.
    /// </summary>
    public Size LeftStageClientSize { get; init; }

    public float TitleCardScale { get; init; }
}
