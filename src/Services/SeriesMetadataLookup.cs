namespace SolriRen.Services;

/// <summary>
/// What <see cref="SeriesMetadataService"/> found for a file: its series, season and episode. A
/// series lookup fills only Series.
/// </summary>
public sealed class SeriesMetadataLookup
{
    public MetadataLevel Series { get; set; } = new();
    public MetadataLevel Season { get; set; } = new();
    public MetadataLevel Episode { get; set; } = new();
}
