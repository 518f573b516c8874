namespace SolriRen;

/// <summary>
/// Small helpers for names in the artwork cache.
/// </summary>
internal static class Utils
{
    /// <summary>
    /// Gives the episode tag of a baked still's name: "episode_still.S01E02" gives "S01E02", the
    /// part after the first dot. A name without a dot, or with nothing after it, is returned as it
    /// is, so the tag is never empty for a non-empty name.
    /// </summary>
    public static string ParseBakedThumbName(string nameWithoutExtension)
    {
        var name = nameWithoutExtension ?? "";
        var dot = name.IndexOf('.');
        return dot >= 0 && dot < name.Length - 1 ? name.Substring(dot + 1) : name;
    }
}
