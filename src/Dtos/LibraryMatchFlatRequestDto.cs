namespace SolriRen.Dtos;

/// <summary>
/// Body of POST /library/match: one item per episode file, then one per movie.
/// </summary>
public sealed class LibraryMatchFlatRequestDto
{
    public List<LibraryMatchFlatItemDto> Items { get; set; } = new();
}
