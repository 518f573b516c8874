namespace SolriRen;

/// <summary>The library's category buttons, in their order.</summary>
public enum LibraryCategory
{
    TvShows,
    Movies,
    Unidentified
}
