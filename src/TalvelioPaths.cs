namespace SolriRen;

/// <summary>
/// Where the program keeps its files: one root under the user's local application data folder,
/// with the cache, logs and databases below it.
/// </summary>
internal static class TalvelioPaths
{
    public static string AppDataDir => TmdbPaths.GetTmdbFolder();
    public static string CacheDir => Path.Combine(AppDataDir, "cache");
    public static string LogsDir => Path.Combine(AppDataDir, "logs");
    public static string StartupLogPath => Path.Combine(LogsDir, "startup.log");
    public static string TmdbDbPath => TmdbPaths.GetTmdbDbPath();
    public static string WatchHistoryDbPath => Path.Combine(AppDataDir, "watch_history.sqlite");
    public static string ProLicenseStatePath => Path.Combine(AppDataDir, "pro-license.dat");
    public static string ProDeviceSaltPath => Path.Combine(AppDataDir, "device-salt.dat");

    public static void EnsureDirs()
    {
        Directory.CreateDirectory(AppDataDir);
        Directory.CreateDirectory(CacheDir);
        Directory.CreateDirectory(LogsDir);
    }
}
