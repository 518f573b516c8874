namespace SolriRen;

/// <summary>What a second start of the program asks the running one to do.</summary>
public enum ExternalLaunchMode
{
    Activate,
    Play
}
