using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;

namespace SolriRen;

/// <summary>
/// Reads the artwork cache kept per library folder under TalvelioPaths.TvPosterCacheDir. Each
/// cached image may have a processed sidecar next to it (same name, ".txt" extension) that says the
/// image was baked, and holds the "width height" it was baked for.
/// </summary>
internal static class TmdbImageData
{
    /// <summary>
    /// A stable folder name for a path: the lower-case hex of the first 16 bytes of the SHA-256 of
    /// the full path, trimmed of trailing separators and upper-cased, so "D:\TV\" and "d:\tv" give
    /// the same name.
    /// </summary>
    public static string ComputePersistentFolderHexFromPath(string path)
    {
        var normalized = Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }

    /// <summary>The processed sidecar of a cached image: the same path with a ".txt" extension.</summary>
    public static string GetProcessedSidecarPath(string imagePath) => Path.ChangeExtension(imagePath, ".txt");

    public static bool ProcessedSidecarExists(string imagePath)
        => !string.IsNullOrWhiteSpace(imagePath) && File.Exists(GetProcessedSidecarPath(imagePath));

    /// <summary>
    /// Returns the image's pixels as 32-bit BGRA rows. With <paramref name="useSidecarSize"/> and a
    /// sidecar naming a size, the pixels are those of the image baked to that size; otherwise,
    /// with <paramref name="directFallback"/>, the image's own pixels are read directly. Gives
    /// null when the image is missing or unreadable, or when neither way applies.
    /// </summary>
    public static byte[]? ReadBakedPixelsDirectFallback(string imagePath, bool useSidecarSize, bool directFallback)
    {
        try
        {
            if (!File.Exists(imagePath))
                return null;

            Size? bakedSize = useSidecarSize ? ReadSidecarSize(imagePath) : null;
            if (bakedSize == null && !directFallback)
                return null;

            // The bytes are read first so the image file is not held open by GDI+.
            using var stream = new MemoryStream(File.ReadAllBytes(imagePath));
            using var source = Image.FromStream(stream);
            var size = bakedSize ?? source.Size;
            using var bitmap = new Bitmap(source, size);
            var data = bitmap.LockBits(new Rectangle(Point.Empty, size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var pixels = new byte[size.Width * size.Height * 4];
                for (var row = 0; row < size.Height; row++)
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * size.Width * 4, size.Width * 4);
                return pixels;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
        catch
        {
            return null;
        }
    }

    private static Size? ReadSidecarSize(string imagePath)
    {
        var sidecar = GetProcessedSidecarPath(imagePath);
        if (!File.Exists(sidecar))
            return null;

        var parts = File.ReadAllText(sidecar).Split(new[] { ' ', 'x', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 &&
               int.TryParse(parts[0], out var width) && width > 0 &&
               int.TryParse(parts[1], out var height) && height > 0
            ? new Size(width, height)
            : null;
    }
}
