/*
 * Performs maintenance on application data: clearing the AI subtitle cache, wiping local watch
 * history, and describing how much disk a folder uses. Each Try method catches every exception,
 * returns false and passes the exception message back through error.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace SolriRen;

internal static class SettingsDataMaintenance
{
    internal static string AiSubtitleCacheDirectory => Path.Combine(TalvelioPaths.CacheDir, "ai-subtitles");
    internal static string AiRootDirectory => Path.Combine(TalvelioPaths.AppDataDir, "ai");

    /// <summary>
    /// Deletes the whole cache folder with its contents and recreates it empty, so the folder
    /// exists afterward whether or not it did before.
    /// </summary>
    internal static bool TryClearAiSubtitleCache(out string error)
    {
        error = string.Empty;
        try
        {
            if (Directory.Exists(AiSubtitleCacheDirectory))
                Directory.Delete(AiSubtitleCacheDirectory, recursive: true);
            Directory.CreateDirectory(AiSubtitleCacheDirectory);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    internal static bool TryDeleteLocalWatchHistory(out string error)
    {
        error = string.Empty;
        try
        {
            string dbPath = TalvelioPaths.WatchHistoryDbPath;
            // A missing database counts as nothing to delete, so it returns true and no file is
            // created.
            if (!File.Exists(dbPath)) return true;

            SqliteConnectionStringBuilder csb = new()
            {
                DataSource = dbPath
            };

            using SqliteConnection conn = new(csb.ToString());
            // All deletes run in one transaction. If the WatchHistory delete throws, the
            // transaction is disposed without a commit and no rows are removed.
            conn.Open();

            using SqliteTransaction tx = conn.BeginTransaction();

            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM WatchHistory;";
                cmd.ExecuteNonQuery();
            }

            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM WatchHistoryHiddenTitles;";
                try { cmd.ExecuteNonQuery(); }
                catch (SqliteException) { /* table may not exist in older DB */ }
            }

            // Removing the WatchHistory row from sqlite_sequence resets its AUTOINCREMENT counter,
            // so new rows start numbering again.
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM sqlite_sequence WHERE name='WatchHistory';";
                try { cmd.ExecuteNonQuery(); }
                catch (SqliteException) { /* ignore if table not present */ }
            }

            tx.Commit();
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// A file that vanishes or cannot be read counts as 0 bytes, and a failure while listing the
    /// folder gives unknown. A missing folder gives 0 MB; otherwise 1024-based units apply, so 512
    /// bytes shows as 0.5 KB and 1,572,864 bytes as 1.5 MB.
    /// </summary>
    internal static string DescribeDirectorySize(string path)
    {
        try
        {
            if (!Directory.Exists(path))
                return "0 MB";
            long bytes = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                .Select(file =>
                {
                    try { return new FileInfo(file).Length; }
                    catch { return 0L; }
                })
                .Sum();

            if (bytes < 1024L * 1024)
                return $"{Math.Max(0, bytes / 1024.0):0.#} KB";
            if (bytes < 1024L * 1024 * 1024)
                return $"{bytes / 1048576.0:0.#} MB";
            return $"{bytes / 1073741824.0:0.##} GB";
        }
        catch
        {
            return "unknown";
        }
    }
}
