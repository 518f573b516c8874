namespace SolriRen.Models;

/// <summary>
/// A scanned library title together with its metadata; Metadata is null while the lookup has not
/// succeeded.
/// </summary>
public sealed class ResolvedLibrarySeries
{
    public string SeriesId { get; set; } = "";
    public SeriesStructure Structure { get; set; } = new();
    public ResolvedSeries? Metadata { get; set; }
}
