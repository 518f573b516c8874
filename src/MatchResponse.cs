using SolriRen.Dtos;

namespace SolriRen;

/// <summary>
/// The match items found for one library folder, including those matched only by file size.
/// Passes wherever the listed LibrarySeriesMatchResponseDto is expected.
/// </summary>
public class MatchResponse
{
    /// <summary>MatchSource of an item identified only because its file sizes equal an identified title's.</summary>
    public const string SizeOnlyMatchSource = "FileSize";

    public List<LibrarySeriesMatchItemDto> Items { get; set; } = new();

    /// <summary>The same items without the size-only matches.</summary>
    public MatchAwareSnapshot WithoutSizeOnlyMatches()
        => new() { Items = Items.Where(x => x != null && !string.Equals(x.MatchSource, SizeOnlyMatchSource, StringComparison.OrdinalIgnoreCase)).ToList() };

    public static implicit operator LibrarySeriesMatchResponseDto(MatchResponse response)
        => response == null
            ? null!
            : new LibrarySeriesMatchResponseDto
            {
                GeneratedAtUtc = DateTime.UtcNow,
                Series = response.Items.ToList(),
                SeriesCount = response.Items.Count,
                MatchedCount = response.Items.Count(x => x.Matched)
            };
}
