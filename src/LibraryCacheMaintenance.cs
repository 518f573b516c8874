/*
 * Deletes a given set of paths from the files cache table in one transaction. Input paths are
 * trimmed, made absolute where possible, stripped of blanks and deduplicated ignoring case; an
 * empty result returns before opening the database. A row is removed only when its stored path
 * equals a normalized value exactly.
 */
namespace SolriRen;

internal static class LibraryCacheMaintenance
{
    public static void RemovePaths(IEnumerable<string> paths)
    {
        var normalized = (paths ?? Array.Empty<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(NormalizePath)
            .Where(path => path.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (normalized.Count == 0) return;

        LibraryCache.EnsureDatabase();
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection(
            $"Data Source={LibraryCache.GetCachePath()};");
        connection.Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM files WHERE path=@path;";
        var path = command.Parameters.Add("@path", Microsoft.Data.Sqlite.SqliteType.Text);
        foreach (var value in normalized)
        {
            path.Value = value;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// If GetFullPath throws, the trimmed input is used as it is.
    /// </summary>
    private static string NormalizePath(string path)
    {
        try { return Path.GetFullPath(path.Trim()); }
        catch { return path.Trim(); }
    }
}
