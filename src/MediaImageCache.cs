/*
 * Resolves image references against a backend URL, limits them to permitted hosts, and keeps
 * downloaded copies in a local folder named by the SHA-256 of the absolute URI.
 * EnsureDownloadedAsync returns an existing local path or a valid cached file directly. Otherwise
 * it hands a download to a shared scheduler, with up to two attempts. DownloadCoreAsync streams
 * the response into a uniquely named temp file, then either validates it as an image or converts
 * WebP to PNG before the result takes the cache path. Most failures are logged and returned as an
 * empty string; cancellation by the caller propagates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using SolriRen.Configuration;

namespace SolriRen;

internal static class MediaImageCache
{
    /// <summary>
    /// One client serves every download. Its 20-second timeout surfaces as an
    /// OperationCanceledException, which DownloadCoreAsync reports as a timeout.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();
    private static readonly ImageDownloadScheduler Downloads = new ImageDownloadScheduler(3, null);

    /// <summary>
    /// Extensions recognised as images: poster paths are only rewritten for these, and cache files
    /// keep them.
    /// </summary>
    private static readonly HashSet<string> SafeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp"
    };

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DraviVex/1.0");
        return client;
    }

    /// <summary>
    /// CreateDirectory does nothing when the folder exists, so every caller gets a folder that is
    /// present.
    /// </summary>
    internal static string GetImageCacheFolder()
    {
        var folder = Path.Combine(TmdbPaths.GetTmdbFolder(), "images");
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static Uri ResolveMediaUri(string mediaReference, string backendBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(mediaReference))
            return null;

        if (!Uri.TryCreate(backendBaseUrl, UriKind.Absolute, out var backendUri) ||
            !IsAllowedEndpoint(backendUri))
        {
            return null;
        }

        var reference = mediaReference.Trim();
        // Mono reads a rooted path such as "/t/p/a.jpg" as an absolute file URI; like on .NET it
        // is a reference relative to the backend.
        if (Uri.TryCreate(reference, UriKind.Absolute, out var absolute) && !absolute.IsFile)
        {
            if (!IsAllowedMediaEndpoint(absolute, backendUri))
                return null;

            return absolute;
        }

        // A relative reference is combined with the backend URI, so the backend's scheme, host and
        // port carry over.
        if (!Uri.TryCreate(backendUri, reference, out var combined))
            return null;

        if (!IsAllowedMediaEndpoint(combined, backendUri))
            return null;

        return combined;
    }

    /// <summary>
    /// https is allowed for any host; plain http is allowed only for loopback hosts.
    /// </summary>
    private static bool IsAllowedEndpoint(Uri uri)
    {
        if (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return true;

        return uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
               (uri.IsLoopback ||
                uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.Equals("::1", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsAllowedMediaEndpoint(Uri uri, Uri backend)
    {
        if (!IsAllowedEndpoint(uri))
            return false;

        // Plain http media must also report IsLoopback and skips every https host allowance below.
        if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            return uri.IsLoopback;

        // https media passes for the backend's own authority, a fixed media host, the configured
        // image base, the TMDB image host, or any host ending in ".r2.dev".
        if (SameAuthority(uri, backend))
            return true;

        if (uri.Host.Equals("media.cinemahub.example", StringComparison.OrdinalIgnoreCase))
            return true;

        // BackendOptions is created on each check to read its BaseImageUrl.
        if (Uri.TryCreate(
                new BackendOptions().BaseImageUrl,
                UriKind.Absolute,
                out var tmdbImages) &&
            SameAuthority(uri, tmdbImages))
        {
            return true;
        }

        return uri.Host.Equals("image.tmdb.org", StringComparison.OrdinalIgnoreCase) ||
               uri.Host.EndsWith(".r2.dev", StringComparison.OrdinalIgnoreCase);
    }

    private static bool SameAuthority(Uri left, Uri right)
    {
        return left.Scheme.Equals(right.Scheme, StringComparison.OrdinalIgnoreCase) &&
               left.Host.Equals(right.Host, StringComparison.OrdinalIgnoreCase) &&
               left.Port == right.Port;
    }

    internal static string NormalizePosterReference(string posterReference, int width = 342)
    {
        if (string.IsNullOrWhiteSpace(posterReference))
            return null;

        var reference = posterReference.Trim();
        if (!reference.StartsWith("/", StringComparison.Ordinal))
            return reference;

        // Existing TMDB cache rows store the relative poster path.
        if (reference.IndexOf('/', 1) >= 0)
            return reference;

        // "/abc" has an empty extension, so it is returned unchanged.
        var extension = Path.GetExtension(reference);
        if (!SafeExtensions.Contains(extension))
            return reference;

        var safeWidth = Math.Clamp(width, 92, 1280);

        return $"https://image.tmdb.org/t/p/w{safeWidth}{reference}";
    }

    /// <summary>
    /// The same absolute URI always maps to the same file name, which lets cache hits survive
    /// between runs. WebP maps to ".png" because downloads of it are stored converted. Unknown
    /// extensions become ".img", and known ones are lower-cased (".JPG" becomes ".jpg").
    /// </summary>
    internal static string GetCachePath(Uri normalizedMediaUri)
    {
        var key = normalizedMediaUri.AbsoluteUri;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();

        var extension = Path.GetExtension(normalizedMediaUri.AbsolutePath);
        if (extension.Equals(".webp", StringComparison.OrdinalIgnoreCase))
            extension = ".png";
        else if (!SafeExtensions.Contains(extension))
            extension = ".img";
        else
            extension = extension.ToLowerInvariant();

        return Path.Combine(GetImageCacheFolder(), hash + extension);
    }

    /// <summary>
    /// A reference that is already an existing local file is returned as it is, with no download.
    /// </summary>
    public static async Task<string> EnsureDownloadedAsync(
        string mediaReference,
        string backendBaseUrl,
        CancellationToken ct = default,
        ImagePriority priority = ImagePriority.Background)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(mediaReference))
            return "";

        try
        {
            // Any error while checking the file system counts as "not a local file".
            if (File.Exists(mediaReference))
                return mediaReference;
        }
        catch
        {
        }

        var normalized = ResolveMediaUri(mediaReference, backendBaseUrl);
        if (normalized == null)
            return "";

        var cachePath = GetCachePath(normalized);
        // A valid cached file short-circuits before anything is queued.
        if (IsValidCachedFile(cachePath))
            return cachePath;

        return await Downloads.RequestAsync(
                normalized.AbsoluteUri,
                priority,
                async token =>
                {
                    // Two attempts are made, with a 250 ms pause after the first failure. The
                    // pause uses the scheduler's token, so cancellation also ends the wait. Each
                    // attempt starts again from the raw reference.
                    for (var attempt = 0; attempt < 2; attempt++)
                    {
                        var result = await DownloadCoreAsync(
                            mediaReference,
                            backendBaseUrl,
                            token).ConfigureAwait(false);
                        if (!string.IsNullOrWhiteSpace(result))
                            return result;

                        if (attempt == 0)
                            await Task.Delay(250, token).ConfigureAwait(false);
                    }

                    return "";
                },
                ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Repeats the resolve and cache checks because it runs later than the checks in
    /// EnsureDownloadedAsync and again on each retry.
    /// </summary>
    private static async Task<string> DownloadCoreAsync(string mediaReference, string backendBaseUrl, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(mediaReference))
            return "";

        try
        {
            if (File.Exists(mediaReference))
                return mediaReference;
        }
        catch
        {
        }

        var uri = ResolveMediaUri(mediaReference, backendBaseUrl);
        if (uri == null)
        {
            // A rejected reference is logged with both inputs so the failing host or path can be
            // seen.
            StartupDiagnostics.Write(
                $"Media resolve rejected. reference='{mediaReference}', backend='{backendBaseUrl}'.");
            return "";
        }

        var local = GetCachePath(uri);
        if (IsValidCachedFile(local))
            return local;

        try
        {
            if (IsValidCachedFile(local))
                return local;

            // ResponseHeadersRead lets the status and content type be checked before any of the
            // body is read.
            using var response = await Http
                .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || !IsImageContentType(response.Content.Headers.ContentType))
            {
                StartupDiagnostics.Write(
                    $"Media download rejected. uri='{uri}', status={(int)response.StatusCode}, contentType='{response.Content.Headers.ContentType?.MediaType ?? "n/a"}'.");
                return "";
            }

            // A GUID in the temp name keeps concurrent downloads of the same URI apart, and
            // CreateNew fails rather than reuse an existing file.
            var temp = local + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                using (var output = new FileStream(
                                 temp,
                                 FileMode.CreateNew,
                                 FileAccess.Write,
                                 FileShare.None,
                                 81920,
                                 useAsync: true))
                {
                    await input.CopyToAsync(output, ct).ConfigureAwait(false);
                }

                // TMDB delivers backdrops as WebP, while WinForms GDI+ rejects that container.
                // Normalize at the cache boundary so viewport Cover crops do not leave permanent placeholders.
                if (Path.GetExtension(uri.AbsolutePath).Equals(".webp", StringComparison.OrdinalIgnoreCase))
                {
                    // The PNG is written straight to the cache path through the converter's own
                    // temp file. The raw WebP temp is removed in the finally block.
                    if (!TryConvertWebpToPng(temp, local))
                    {
                        StartupDiagnostics.Write(
                            $"WebP conversion failed. uri='{uri}', temp='{temp}', target='{local}'.");
                        return "";
                    }

                    StartupDiagnostics.Write(
                        $"Media ready. uri='{uri}', local='{local}'.");
                    return local;
                }

                // Other formats must decode through System.Drawing before moving. A file that
                // fails is left to the finally block to delete.
                if (!IsValidImageFile(temp))
                    return "";

                // Overwrite replaces any stale or invalid file already at the cache path.
                File.Move(temp, local, overwrite: true);
                StartupDiagnostics.Write(
                    $"Media ready. uri='{uri}', local='{local}'.");
                return local;
            }
            finally
            {
                // This runs on every path. After a successful move the temp file no longer exists,
                // so nothing is deleted.
                try
                {
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
                catch
                {
                }
            }
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            StartupDiagnostics.Write($"Media request timed out. uri='{uri}'.", ex);
            return "";
        }
        catch (HttpRequestException ex)
        {
            StartupDiagnostics.Write($"Media HTTP failure. uri='{uri}'.", ex);
            return "";
        }
        catch (IOException ex)
        {
            StartupDiagnostics.Write($"Media IO failure. uri='{uri}', local='{local}'.", ex);
            // Even after an IO error, a valid file found at the cache path is still returned.
            return IsValidCachedFile(local) ? local : "";
        }
        catch (UnauthorizedAccessException ex)
        {
            StartupDiagnostics.Write(
                $"Media cache access denied. uri='{uri}', local='{local}'.",
                ex);
            return "";
        }
    }

    private static bool IsImageContentType(System.Net.Http.Headers.MediaTypeHeaderValue contentType)
    {
        // A missing header or media type gives false, and the check ignores case, so "IMAGE/PNG"
        // passes.
        return contentType?.MediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true;
    }

    internal static bool IsValidCachedFile(string path)
    {
        try
        {
            // Any exception, such as a bad path or a locked file, counts as invalid.
            return File.Exists(path) && IsValidImageFile(path);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsValidImageFile(string path)
    {
        try
        {
            // Files under 16 bytes are rejected without decoding. Anything else must load fully
            // through System.Drawing with positive dimensions.
            if (new FileInfo(path).Length < 16)
                return false;

            using var image = Image.FromFile(path);
            return image.Width > 0 && image.Height > 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryConvertWebpToPng(string sourcePath, string targetPath)
    {
        try
        {
            // SkiaSharp decodes the WebP, which the following System.Drawing check is not relied
            // on to read.
            using var bitmap = SKBitmap.Decode(sourcePath);
            if (bitmap == null || bitmap.Width <= 0 || bitmap.Height <= 0)
                return false;

            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            if (data == null || data.Size <= 0)
                return false;

            // The PNG goes to its own unique temp file first, so the cache path only ever receives
            // a complete file.
            var temp = targetPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = new FileStream(
                           temp,
                           FileMode.CreateNew,
                           FileAccess.Write,
                           FileShare.None))
                {
                    data.SaveTo(output);
                    // Flushing to disk before the move makes the renamed file hold all the encoded
                    // bytes.
                    output.Flush(flushToDisk: true);
                }

                File.Move(temp, targetPath, overwrite: true);
                // The converted result must also pass the System.Drawing check, since that is what
                // later cache lookups require.
                return IsValidCachedFile(targetPath);
            }
            finally
            {
                try
                {
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Write(
                $"WebP decode/encode failed. source='{sourcePath}', target='{targetPath}'.",
                ex);
            return false;
        }
    }

    // A poster by the path the TMDB cache stores, fetched at the given width like any other media.
    public static Task<string> EnsurePosterDownloadedAsync(int tmdbTvId, string posterPathFromDb, int width = 342, CancellationToken ct = default)
    {
        var reference = NormalizePosterReference(posterPathFromDb, width);
        // A reference already turned into a TMDB https URL is used as an absolute URI. A path left
        // relative resolves against this backend URL.
        var backendBaseUrl = new BackendOptions().BaseUrl;
        return EnsureDownloadedAsync(
            reference,
            backendBaseUrl,
            ct,
            ImagePriority.Background);
    }
}
