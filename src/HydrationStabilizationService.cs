namespace SolriRen;

/// <summary>
/// Tracks the library sync runs in progress. While any run is open the library is still being
/// rewritten, so views hydrated from it are not yet stable.
/// </summary>
internal static class HydrationStabilizationService
{
    private static readonly object Sync = new();
    private static readonly Dictionary<int, string> ActiveRuns = new();
    private static int _lastRunId;

    /// <summary>True while at least one sync run has begun and not yet ended.</summary>
    public static bool IsSyncRunActive
    {
        get
        {
            lock (Sync)
                return ActiveRuns.Count > 0;
        }
    }

    /// <summary>
    /// Opens a sync run and returns its id, which must be handed to EndSyncRun when the run
    /// finishes, whatever way it finishes.
    /// </summary>
    public static int BeginSyncRun(string reason)
    {
        lock (Sync)
        {
            var id = ++_lastRunId;
            ActiveRuns[id] = reason ?? "";
            LibraryDiagnostics.Write($"Sync run {id} began: {reason}");
            return id;
        }
    }

    /// <summary>
    /// Closes a sync run. An id that is unknown or already ended is ignored, so calling this twice
    /// for one run is harmless.
    /// </summary>
    public static void EndSyncRun(int runId)
    {
        lock (Sync)
        {
            if (ActiveRuns.TryGetValue(runId, out var reason) && ActiveRuns.Remove(runId))
                LibraryDiagnostics.Write($"Sync run {runId} ended: {reason}");
        }
    }
}
