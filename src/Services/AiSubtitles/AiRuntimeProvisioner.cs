/*
 * Makes sure the AI subtitle runtime is present for a target language, and downloads and installs
 * a versioned package when files are missing. EnsureInstalledAsync checks the active runtime
 * first. If files are missing, it works under a process-wide gate: it fetches a package manifest
 * with the stored license key and checks it with ValidateManifest. It then either reactivates an
 * unpacked copy of that version, or streams the zip through DownloadAndVerifyAsync, unpacks it
 * into a per-operation staging folder with ExtractSafelyAsync, and checks it with
 * ValidatePackageLayout before moving it into the packages root and activating it. Temporary zips,
 * staging folders and replaced copies all sit under the staging root, and leftovers are swept on
 * later installs.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace SolriRen.Services.AiSubtitles;

internal static class AiRuntimeProvisioner
{
    /// <summary>
    /// Upper bound on the declared and downloaded zip size: 12 × 1024³ = 12,884,901,888 bytes.
    /// </summary>
    const long MaxPackageBytes = 12L * 1024 * 1024 * 1024;
    /// <summary>
    /// Upper bound on the summed uncompressed entry sizes during extraction: 20 × 1024³ =
    /// 21,474,836,480 bytes.
    /// </summary>
    const long MaxExtractedBytes = 20L * 1024 * 1024 * 1024;
    const int MaxArchiveEntries = 100_000;
    /// <summary>
    /// Staging entries whose last write is older than this are deleted by CleanupStaleStaging.
    /// </summary>
    static readonly TimeSpan StaleStagingAge = TimeSpan.FromHours(24);
    /// <summary>
    /// Lets only one install run at a time within this process; released in the outer finally of
    /// EnsureInstalledAsync.
    /// </summary>
    static readonly SemaphoreSlim InstallGate = new(1, 1);

    /// <summary>
    /// Returns the resolved runtime paths once nothing is missing for the language, and throws if
    /// the install can't complete. Any exception leaves the previously active runtime in place
    /// unless the final move or activation already happened.
    /// </summary>
    public static async Task<AiSubtitleRuntimePaths> EnsureInstalledAsync(
        AiSubtitleTargetLanguage targetLanguage,
        IProgress<string> progress = null,
        CancellationToken cancellationToken = default)
    {
        var current = AiSubtitleRuntimeLocator.Resolve();
        // Fast path without taking the gate, so callers with a complete runtime never wait on an
        // install in progress.
        if (current.MissingFor(targetLanguage).Count == 0)
            return current;
        // The entitlement is checked before waiting on the gate, so a caller without the feature
        // fails at once.
        if (!EntitlementService.Has(ProFeature.AiSubtitles))
            throw new InvalidOperationException("AI subtitles are not enabled for this Talvelio Pro entitlement.");

        await InstallGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-resolve after acquiring the gate: another caller may have finished installing
            // while this one waited.
            current = AiSubtitleRuntimeLocator.Resolve();
            if (current.MissingFor(targetLanguage).Count == 0)
                return current;

            var local = ProLicenseStore.Load();
            if (string.IsNullOrWhiteSpace(local.LicenseKey))
                throw new InvalidOperationException(
                    "The AI subtitle engine is not installed and no activated Talvelio Pro license is available for the first-use download.");

            progress?.Report("Preparing AI subtitle engine…");
            ProAiRuntimePackageResult package;
            using (var api = new ProApiClient())
                package = await api.GetAiRuntimePackageAsync(
                    local.LicenseKey,
                    DeviceIdentityService.Current,
                    cancellationToken).ConfigureAwait(false);
            // The manifest is checked before its version is used to build any directory name or
            // its URL is contacted.
            ValidateManifest(package);

            var packageRoot = AiRuntimeLayout.PackageRoot(package.Version);
            // A previously unpacked copy of this version that passes the layout check and has
            // every file for the language is reused instead of downloaded again; otherwise it is
            // not activated, so a fresh download can replace it.
            if (Directory.Exists(packageRoot) &&
                ValidatePackageLayout(packageRoot, out _) &&
                AiSubtitleRuntimeLocator.Resolve(packageRoot).MissingFor(targetLanguage).Count == 0)
            {
                // Activation switches the active root to this version; the re-resolve below
                // confirms it. If files are still missing, control falls through to a fresh
                // download.
                AiRuntimeLayout.Activate(package.Version);
                var available = AiSubtitleRuntimeLocator.Resolve();
                if (available.MissingFor(targetLanguage).Count == 0)
                    return available;
            }

            Directory.CreateDirectory(AiRuntimeLayout.StagingRoot);
            Directory.CreateDirectory(AiRuntimeLayout.PackagesRoot);
            // Runs before this operation's names are created, so it removes only leftovers from
            // earlier attempts.
            CleanupStaleStaging();
            // A fresh id per attempt keeps the zip and staging names unique, which the CreateNew
            // file mode in the download depends on.
            var operationId = Guid.NewGuid().ToString("N");
            var zipPath = Path.Combine(
                AiRuntimeLayout.StagingRoot,
                $"runtime-{package.Version}-{operationId}.zip");
            // The "runtime-" prefix lets CleanupStaleStaging recognise this folder if it is ever
            // left behind.
            var stagingRoot = Path.Combine(
                AiRuntimeLayout.StagingRoot,
                "runtime-" + package.Version + "-" + operationId);
            try
            {
                progress?.Report("Downloading AI subtitle engine…");
                await DownloadAndVerifyAsync(
                    package,
                    zipPath,
                    progress,
                    cancellationToken).ConfigureAwait(false);

                progress?.Report("Installing AI subtitle engine…");
                Directory.CreateDirectory(stagingRoot);
                await ExtractSafelyAsync(zipPath, stagingRoot, cancellationToken)
                    .ConfigureAwait(false);
                // The layout is checked in staging, before anything in the packages root is
                // touched.
                if (!ValidatePackageLayout(stagingRoot, out var layoutError))
                    throw new InvalidDataException(
                        layoutError ?? "The AI runtime package is incomplete.");

                string replacedRoot = null;
                // An existing folder here failed the reuse check above, so it is replaced. Paths
                // are normalised and compared case-insensitively so a trailing separator or case
                // difference doesn't hide that it is the active one.
                if (Directory.Exists(packageRoot))
                {
                    var active = Path.GetFullPath(
                        AiRuntimeLayout.ResolveActiveRoot())
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var existing = Path.GetFullPath(packageRoot)
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (string.Equals(active, existing, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException(
                            "The active AI runtime package is damaged and cannot be replaced while it is active. Restart DraviVex and try again.");
                    }
                    // The "old-" prefix keeps the set-aside copy under the staging root, where the
                    // stale sweep can find it.
                    replacedRoot = Path.Combine(
                        AiRuntimeLayout.StagingRoot,
                        "old-" + package.Version + "-" + operationId);
                    Directory.Move(packageRoot, replacedRoot);
                }
                // If the move or activation throws and the package folder is absent, the old copy
                // is moved back. If the staged folder already landed, the old copy stays under
                // staging until the stale sweep removes it.
                try
                {
                    Directory.Move(stagingRoot, packageRoot);
                    AiRuntimeLayout.Activate(package.Version);
                }
                catch
                {
                    if (!Directory.Exists(packageRoot) &&
                        !string.IsNullOrWhiteSpace(replacedRoot) &&
                        Directory.Exists(replacedRoot))
                    {
                        Directory.Move(replacedRoot, packageRoot);
                    }
                    throw;
                }
                // The old copy is only discarded after the new one is in place and activated.
                if (!string.IsNullOrWhiteSpace(replacedRoot))
                    DeleteDirectoryBestEffort(replacedRoot);

                // Checked against the active root rather than the package folder, so an activation
                // that didn't take effect is reported as incomplete.
                var resolved = AiSubtitleRuntimeLocator.Resolve();
                var missing = resolved.MissingFor(targetLanguage);
                if (missing.Count > 0)
                    throw new InvalidDataException(
                        "The installed AI runtime is incomplete: " +
                        string.Join(", ", missing));
                progress?.Report("AI subtitle engine ready.");
                return resolved;
            }
            finally
            {
                // Runs on success too. After a successful move the staging path no longer exists,
                // so only the zip is actually removed.
                DeleteFileBestEffort(zipPath);
                DeleteDirectoryBestEffort(stagingRoot);
            }
        }
        finally
        {
            InstallGate.Release();
        }
    }

    /// <summary>
    /// Throws InvalidDataException on the first failing check, in order: version, platform, HTTPS
    /// URL, size range, and hash format.
    /// </summary>
    internal static void ValidateManifest(ProAiRuntimePackageResult package)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (!AiRuntimeLayout.IsSafeVersion(package.Version))
            throw new InvalidDataException("The AI runtime manifest contains an invalid version.");
        // Only the "win-x64" platform string is accepted, compared case-insensitively.
        if (!string.Equals(package.Platform, "win-x64", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The AI runtime package is not compatible with this build.");
        if (!Uri.TryCreate(package.PackageUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("The AI runtime package URL must use HTTPS.");
        // Zero or negative sizes are rejected, which also keeps the percentage division in the
        // download from dividing by zero.
        if (package.PackageSizeBytes <= 0 || package.PackageSizeBytes > MaxPackageBytes)
            throw new InvalidDataException("The AI runtime package size is invalid.");
        // A SHA-256 digest is 32 bytes, written as 64 hex characters after trimming.
        var hash = package.PackageSha256?.Trim() ?? string.Empty;
        if (hash.Length != 64)
            throw new InvalidDataException("The AI runtime package SHA-256 is invalid.");
        // FromHexString throws FormatException on any non-hex character, so both failure paths
        // report the same invalid-hash message.
        try { if (Convert.FromHexString(hash).Length != 32) throw new FormatException(); }
        catch (FormatException) { throw new InvalidDataException("The AI runtime package SHA-256 is invalid."); }
    }

    /// <summary>
    /// Streams the package to a new file while hashing it. It throws if the final URL isn't HTTPS,
    /// if the size differs from the manifest, or if the digest doesn't match. On failure the
    /// partial file is left for the caller's finally block to delete.
    /// </summary>
    static async Task DownloadAndVerifyAsync(
        ProAiRuntimePackageResult package,
        string destination,
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        // ResponseHeadersRead returns once headers arrive, so the body is streamed rather than
        // buffered in memory; the 30-minute timeout still bounds the whole request.
        using var response = await http.GetAsync(
            package.PackageUrl,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // RequestUri reflects the last redirect the handler followed, so a redirect to plain HTTP
        // is caught here even though the manifest URL was HTTPS.
        var finalUrl = response.RequestMessage?.RequestUri;
        if (finalUrl is null || finalUrl.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException("The AI runtime download redirected to a non-HTTPS location.");
        // Content-Length is optional, so this check only applies when the server sends it; the
        // byte count in the loop covers the other case.
        if (response.Content.Headers.ContentLength is long length &&
            length != package.PackageSizeBytes)
            throw new InvalidDataException("The AI runtime download size does not match the signed manifest.");

        using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // CreateNew throws if the file already exists, so a name collision fails rather than
        // overwriting.
        using var output = new FileStream(
            destination,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        long total = 0;
        var lastPercent = -1;
        while (true)
        {
            var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read <= 0) break;
            total += read;
            // The download stops as soon as the count passes the declared size, without reading
            // the rest of the stream.
            if (total > package.PackageSizeBytes || total > MaxPackageBytes)
                throw new InvalidDataException("The AI runtime download exceeded its declared size.");
            hasher.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            // Reports progress about every 10 points. lastPercent starts at −1, so with 1 MiB
            // reads of a 100 MiB package the reports come at 9, 19, …, 99%.
            var percent = (int)Math.Min(100, total * 100 / package.PackageSizeBytes);
            if (percent >= lastPercent + 10)
            {
                lastPercent = percent;
                progress?.Report($"Downloading AI subtitle engine… {percent}%");
            }
        }
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Catches a stream that ended early, since the loop only guards against going over the
        // size.
        if (total != package.PackageSizeBytes)
            throw new InvalidDataException("The AI runtime download is incomplete.");
        progress?.Report("Verifying AI subtitle engine…");
        var actual = hasher.GetHashAndReset();
        // Parsing is safe to repeat here because ValidateManifest already checked the format.
        var expected = Convert.FromHexString(package.PackageSha256.Trim());
        // FixedTimeEquals also returns false when the lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(actual, expected))
            throw new InvalidDataException("The AI runtime package failed SHA-256 verification.");
    }

    /// <summary>
    /// Unpacks every entry into destinationRoot. Unsafe or oversized content throws
    /// InvalidDataException, and the partly filled folder is left to the caller to delete.
    /// </summary>
    static async Task ExtractSafelyAsync(
        string zipPath,
        string destinationRoot,
        CancellationToken cancellationToken)
    {
        // A trailing separator is added so the prefix check below can't match a sibling: with root
        // "C:\s\run1\", a destination of "C:\s\run10\x" fails.
        var root = Path.GetFullPath(destinationRoot).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        long extractedBytes = 0;
        using var archive = ZipFile.OpenRead(zipPath);
        if (archive.Entries.Count > MaxArchiveEntries)
            throw new InvalidDataException("The AI runtime archive contains too many entries.");

        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Zip entry names use '/', which is converted to the platform separator before the
            // path checks.
            var rawName = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(rawName))
                continue;
            // Rejects absolute names, any colon (drive-qualified or stream syntax on Windows) and
            // embedded NUL characters.
            if (Path.IsPathRooted(rawName) || rawName.Contains(':') || rawName.Contains('\0'))
                throw new InvalidDataException("The AI runtime archive contains an unsafe path.");
            // Archives written on Unix keep the file mode in the upper 16 bits of the external
            // attributes; type bits 0xA000 under mask 0xF000 mark a symbolic link.
            var attributes = (uint)entry.ExternalAttributes >> 16;
            const uint UnixSymbolicLink = 0xA000;
            if ((attributes & 0xF000) == UnixSymbolicLink)
                throw new InvalidDataException("The AI runtime archive contains a symbolic link.");
            // Resolving ".." segments first means an entry like "a/../../x" is judged by where it
            // actually lands.
            var destination = Path.GetFullPath(Path.Combine(destinationRoot, rawName));
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The AI runtime archive contains a path traversal entry.");
            // Entries ending in a separator are directories; they add no bytes to the total.
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal) ||
                entry.FullName.EndsWith("\\", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(destination);
                continue;
            }
            // entry.Length is the uncompressed size, so the limit applies before any data is
            // written. checked turns a wrapped sum into an OverflowException.
            extractedBytes = checked(extractedBytes + entry.Length);
            if (extractedBytes > MaxExtractedBytes)
                throw new InvalidDataException("The AI runtime archive expands beyond the allowed size.");
            var parent = Path.GetDirectoryName(destination);
            if (!string.IsNullOrWhiteSpace(parent))
                Directory.CreateDirectory(parent);
            using var source = entry.Open();
            // CreateNew makes an archive that repeats an entry name fail with an IOException
            // instead of silently overwriting the earlier file.
            using var target = new FileStream(
                destination,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                1024 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            await source.CopyToAsync(target, 1024 * 1024, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns false with a message naming the first missing or empty item. Required files must
    /// exist and be longer than zero bytes. The translation model folder only needs at least one
    /// non-empty file anywhere beneath it.
    /// </summary>
    internal static bool ValidatePackageLayout(string root, out string error)
    {
        foreach (var relative in new[]
        {
            "THIRD_PARTY_LICENSES.txt",
            Path.Combine("tools", "ffmpeg", "ffmpeg.exe"),
            Path.Combine("tools", "whisper", "whisper-cli.exe"),
            Path.Combine("models", "whisper", "default.bin"),
            Path.Combine("tools", "ctranslate2", "ct2-translator.exe"),
            Path.Combine("tools", "ctranslate2", "talvelio-ct2-worker.exe"),
            Path.Combine("tools", "sentencepiece", "spm_encode.exe"),
            Path.Combine("tools", "sentencepiece", "spm_decode.exe"),
            Path.Combine("models", "translation", "m2m100-418m", "sentencepiece.bpe.model"),
        })
        {
            var path = Path.Combine(root, relative);
            if (!File.Exists(path) || new FileInfo(path).Length <= 0)
            {
                error = "The AI runtime package is missing " + relative + ".";
                return false;
            }
        }
        var modelRoot = Path.Combine(root, "models", "translation", "m2m100-418m", "ct2-int8");
        if (!Directory.Exists(modelRoot) ||
            !Directory.EnumerateFiles(modelRoot, "*", SearchOption.AllDirectories).Any(path =>
                new FileInfo(path).Length > 0))
        {
            error = "The AI runtime package is missing the M2M100 CTranslate2 model.";
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// Deletes "runtime-" and "old-" files and folders under the staging root that were last
    /// written more than 24 hours ago. Every error is swallowed per item and overall, so a locked
    /// leftover never blocks an install.
    /// </summary>
    static void CleanupStaleStaging()
    {
        try
        {
            if (!Directory.Exists(AiRuntimeLayout.StagingRoot)) return;
            var cutoff = DateTime.UtcNow - StaleStagingAge;
            foreach (var item in Directory.EnumerateFileSystemEntries(AiRuntimeLayout.StagingRoot))
            {
                try
                {
                    var name = Path.GetFileName(item);
                    if (!name.StartsWith("runtime-", StringComparison.OrdinalIgnoreCase) &&
                        !name.StartsWith("old-", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var write = File.Exists(item)
                        ? File.GetLastWriteTimeUtc(item)
                        : Directory.GetLastWriteTimeUtc(item);
                    // Recent entries are kept, since they may belong to an install that is still
                    // running.
                    if (write >= cutoff) continue;
                    if (File.Exists(item)) File.Delete(item);
                    else if (Directory.Exists(item)) Directory.Delete(item, true);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Errors are swallowed so cleanup in a finally block never replaces the exception that is
    /// already propagating.
    /// </summary>
    static void DeleteFileBestEffort(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    static void DeleteDirectoryBestEffort(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch { }
    }
}
