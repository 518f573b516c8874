namespace SolriRen;

/// <summary>
/// Local log of the player's decisions and failures, written like LibraryDiagnostics.
/// </summary>
internal static class PlaybackDiagnostics
{
    static readonly object Sync = new();
    public static string LogPath => Path.Combine(TalvelioPaths.LogsDir, "playback.log");

    public static void Write(string message, Exception? exception = null)
    {
        try
        {
            if (!DiagnosticLog.Enabled) return;
            TalvelioPaths.EnsureDirs();
            lock (Sync) File.AppendAllText(LogPath,
                $"{DateTimeOffset.Now:O} {message}{(exception == null ? "" : Environment.NewLine + exception)}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
