/*
 * Mutable record for one library title during processing: the requested title and folder, the
 * resolved structure and metadata, poster, fingerprint, user rejection flag and state. Strings
 * start empty and Structure starts as a new instance.
 */
namespace SolriRen;

internal sealed class LibraryTitleState
{
    public string Key { get; set; } = "";
    public string RequestedTitle { get; set; } = "";
    public string RequestedFolder { get; set; } = "";
    public string Reason { get; set; } = "";
    public SeriesStructure Structure { get; set; } = new();
    public string Poster { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public bool MatchRejectedByUser { get; set; }
    public LibraryProcessingState State { get; set; }
    public Models.ResolvedSeries? Metadata { get; set; }
}
