namespace SolriRen.Services;

/// <summary>The features that a Pro edition unlocks.</summary>
public enum ProFeature
{
    AdFree,
    AiSubtitles,
    WatchHistory
}
