using SolriRen.Dtos;

namespace SolriRen;

public static class MovieMatchSelectionPolicy
{
    /// <summary>
    /// A movie the backend could not confirm but offered candidates for is shown to the user; a
    /// confirmed match, a series, an item without candidates or one the user already rejected is not.
    /// </summary>
    public static bool RequiresSelection(LibrarySeriesMatchItemDto item)
        => item != null
           && string.Equals(item.RequestedMediaType, "movie", StringComparison.OrdinalIgnoreCase)
           && !item.Matched
           && item.Candidates is { Count: > 0 }
           && !string.Equals(item.MatchSource, "UserRejected", StringComparison.OrdinalIgnoreCase);
}
