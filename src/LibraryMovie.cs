namespace SolriRen;

/// <summary>
/// A movie file found by the scan, with an optional release year.
/// </summary>
public sealed class LibraryMovie
{
    public string Title { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int? Year { get; set; }
}
