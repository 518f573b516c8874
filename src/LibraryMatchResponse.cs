using SolriRen.Dtos;

namespace SolriRen;

/// <summary>
/// A match answer keyed by group: each item of POST /library/match under its requested title
/// (case-insensitive). Converts both ways with the listed LibrarySeriesMatchResponseDto; the items
/// themselves are shared, so a choice made on one side shows on the other.
/// </summary>
public sealed class LibraryMatchResponse
{
    public int? MatchedCount { get; set; }
    public int SeriesCount { get; set; }
    public Dictionary<string, LibrarySeriesMatchItemDto> Series { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The requested title, or the requested folder when the title is blank, trimmed.</summary>
    public static string GroupKeyOf(LibrarySeriesMatchItemDto item)
        => (string.IsNullOrWhiteSpace(item.RequestedSeriesTitle) ? item.RequestedFolderName ?? "" : item.RequestedSeriesTitle!).Trim();

    /// <summary>The first item of a group wins, so a movie never hides a series of the same title sent before it.</summary>
    public static implicit operator LibraryMatchResponse(LibrarySeriesMatchResponseDto dto)
    {
        if (dto == null)
            return null!;
        var keyed = new LibraryMatchResponse { MatchedCount = dto.MatchedCount, SeriesCount = dto.SeriesCount };
        foreach (var item in dto.Series ?? new List<LibrarySeriesMatchItemDto>())
        {
            if (item != null && !keyed.Series.ContainsKey(GroupKeyOf(item)))
                keyed.Series[GroupKeyOf(item)] = item;
        }
        return keyed;
    }

    public static implicit operator LibrarySeriesMatchResponseDto(LibraryMatchResponse response)
        => response == null
            ? null!
            : new LibrarySeriesMatchResponseDto
            {
                GeneratedAtUtc = DateTime.UtcNow,
                MatchedCount = response.MatchedCount,
                SeriesCount = response.SeriesCount,
                Series = response.Series.Values.Where(x => x != null).ToList()
            };
}
