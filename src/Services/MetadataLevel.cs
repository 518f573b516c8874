namespace SolriRen.Services;

/// <summary>
/// One level (series, season or episode) of a lookup: the ids and numbers the file was identified
/// with, and the metadata row found for them.
/// </summary>
public sealed class MetadataLevel
{
    public MetadataRow? Identified { get; set; }
    public MetadataRow? Row { get; set; }

    /// <summary>The row found, or else what the file was identified as.</summary>
    public MetadataRow? EffectiveRow => Row ?? Identified;
}
