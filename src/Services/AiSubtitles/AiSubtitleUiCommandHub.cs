namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// Carries the AI subtitle requests of the subtitle popup and of the quick download to whoever
/// subscribes (the main window), and remembers which target is selected so menus can show it.
/// </summary>
internal static class AiSubtitleUiCommandHub
{
    private static readonly object Sync = new();
    private static AiSubtitleTargetLanguage? _activeTarget;

    public static event Action<AiSubtitleTargetLanguage>? ActivateRequested;
    public static event Action? DeactivateRequested;

    public static AiSubtitleTargetLanguage? ActiveTarget
    {
        get { lock (Sync) return _activeTarget; }
    }

    public static bool IsActive(AiSubtitleTargetLanguage target) => ActiveTarget == target;

    /// <summary>
    /// Selects the target and asks the subscriber to start AI subtitles in it.
    /// </summary>
    public static void Request(AiSubtitleTargetLanguage target)
    {
        lock (Sync) _activeTarget = target;
        ActivateRequested?.Invoke(target);
    }

    /// <summary>
    /// Clears the selection and asks the subscriber to stop AI subtitles.
    /// </summary>
    public static void Deactivate()
    {
        lock (Sync) _activeTarget = null;
        DeactivateRequested?.Invoke();
    }

    /// <summary>
    /// Clears the selection only, for a start that failed: nothing is running to stop.
    /// </summary>
    public static void ClearSelection()
    {
        lock (Sync) _activeTarget = null;
    }
}
