/*
 * Appends timestamped lines to a performance log only while DiagnosticLog.Enabled is set; the lock
 * serializes writers in this process, and any exception is swallowed so logging never reaches the
 * caller.
 */
namespace SolriRen;

/// <summary>
/// Lightweight local instrumentation for diagnosing Library load performance.
/// </summary>
internal static class LibraryDiagnostics
{
    static readonly object Sync = new();
    public static string LogPath => Path.Combine(TalvelioPaths.LogsDir, "library-performance.log");

    public static void Write(string message)
    {
        try
        {
            if (!DiagnosticLog.Enabled) return;
            TalvelioPaths.EnsureDirs();
            lock (Sync) File.AppendAllText(LogPath,
                $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
