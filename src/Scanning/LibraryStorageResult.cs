namespace SolriRen.Scanning;

/// <summary>The identified titles one storage run built and stored.</summary>
public sealed class LibraryStorageResult
{
    public List<SeriesStructure>? Structures { get; set; } = new();
}
