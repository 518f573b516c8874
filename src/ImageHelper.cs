namespace SolriRen;

/// <summary>
/// Small conversions for image references.
/// </summary>
internal static class ImageHelper
{
    /// <summary>
    /// Turns an image reference into an absolute URI: an absolute URI stays as it is, and a local
    /// or relative file path becomes a file URI of its full path, so LocalPath gives the full
    /// path on disk.
    /// </summary>
    public static Uri ToQualifiedUri(string path)
    {
        if (Uri.TryCreate(path, UriKind.Absolute, out var absolute) && !absolute.IsFile)
            return absolute;

        return new Uri(Path.GetFullPath(path));
    }
}
