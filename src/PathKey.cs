namespace SolriRen;

/// <summary>
/// One key for a media file path, so the same file reached by another spelling of its path
/// (separators, "..", trailing separators, case) lands on the same dictionary entry.
/// </summary>
internal static class PathKey
{
    public static StringComparer Comparer => StringComparer.OrdinalIgnoreCase;

    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        try
        {
            path = Path.GetFullPath(path.Trim());
        }
        catch
        {
            path = path.Trim();
        }
        return path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .TrimEnd(Path.DirectorySeparatorChar);
    }
}
