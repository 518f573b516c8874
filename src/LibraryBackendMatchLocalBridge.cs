using Microsoft.Data.Sqlite;
using SolriRen.Dtos;

namespace SolriRen;

/// <summary>Carries the backend's series matches into the local library cache.</summary>
public static class LibraryBackendMatchLocalBridge
{
    /// <summary>
    /// Every matched series item with a positive id stamps that id and the matched title on the
    /// cached tv files of its requested title. A cache that cannot be written leaves the match as
    /// it is.
    /// </summary>
    public static void SeedMatchedTvIdentities(LibrarySeriesMatchResponseDto response)
    {
        var items = (response?.Series ?? new List<LibrarySeriesMatchItemDto>())
            .Where(x => x != null && x.Matched && x.TmdbId > 0 &&
                        !string.Equals(x.RequestedMediaType, "movie", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(x.RequestedSeriesTitle))
            .ToList();
        if (items.Count == 0)
            return;
        try
        {
            foreach (var item in items)
            {
                LibraryCache.SeedSeriesIdentity(
                    item.RequestedSeriesTitle!,
                    item.TmdbId!.Value,
                    string.IsNullOrWhiteSpace(item.MatchedTitle) ? item.RequestedSeriesTitle! : item.MatchedTitle);
            }
        }
        catch (SqliteException)
        {
        }
    }
}
