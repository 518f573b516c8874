namespace SolriRen;

/// <summary>One title of a rebuilt library, as saved for a quick start: its group, kind, catalogue id and files.</summary>
public sealed class BootstrapSeriesItem
{
    public string GroupKey { get; set; } = "";
    public string Title { get; set; } = "";
    public string MediaType { get; set; } = "tv";
    public int? ApiId { get; set; }
    public List<string> Paths { get; set; } = new();
}
