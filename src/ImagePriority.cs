namespace SolriRen;

/// <summary>How urgently an image download is wanted; a lower value is served first.</summary>
public enum ImagePriority
{
    Interactive,
    Prefetch,
    Background
}
