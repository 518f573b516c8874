namespace SolriRen;

/// <summary>
/// Determines whether a Library presentation should show a title.
/// </summary>
internal static class LibraryCategoryPolicy
{
    /// <summary>
    /// A title shows only in its own category: films under Movies, everything else under TvShows.
    /// </summary>
    internal static bool ShowsTitle(LibraryCategory category, bool isMovie)
        => category == (isMovie ? LibraryCategory.Movies : LibraryCategory.TvShows);
}
