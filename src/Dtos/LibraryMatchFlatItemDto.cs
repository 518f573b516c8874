namespace SolriRen.Dtos;

/// <summary>
/// One file to match: MediaType is "tv" or "movie"; movies carry season and episode 0.
/// </summary>
public sealed class LibraryMatchFlatItemDto
{
    public string MediaType { get; set; } = "";
    public string SeriesTitle { get; set; } = "";
    public string FolderName { get; set; } = "";
    public int? Year { get; set; }
    public int Season { get; set; }
    public int Episode { get; set; }
    public string FileName { get; set; } = "";
}
