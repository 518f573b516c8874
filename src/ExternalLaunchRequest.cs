namespace SolriRen;

/// <summary>A request from the shell (a second start, a file opened with the program) to the running window.</summary>
public sealed class ExternalLaunchRequest
{
    public ExternalLaunchMode Mode { get; set; }
    public List<string> Paths { get; set; } = new();
}
