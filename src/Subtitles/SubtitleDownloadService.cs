/*
 * Downloads a chosen subtitle candidate and stores it beside the local video. DownloadAsync looks
 * up the provider by the candidate's provider id and buffers the response under a size cap. When
 * the payload is a zip, it picks the best entry, then saves the file with a language-tagged name.
 * DownloadFirstAvailableAsync walks a ranked list through DownloadAsync with a per-source attempt
 * cap. ReleaseMatcher supplies the token sets and similarity used here for archive entries and by
 * the candidate scorer.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SolriRen.Subtitles;

public sealed partial class SubtitleDownloadService
{
    /// <summary>
    /// The compressed cap bounds the downloaded payload. The uncompressed cap bounds both the sum
    /// of declared zip entry sizes and the bytes actually extracted.
    /// </summary>
    public const long MaxCompressedBytes = 20L * 1024 * 1024, MaxUncompressedBytes = 50L * 1024 * 1024;
    public const int MaxArchiveEntries = 100;
    static readonly HashSet<string> Supported = new(StringComparer.OrdinalIgnoreCase) { ".srt", ".ass", ".ssa", ".vtt", ".sub" };
    readonly IReadOnlyDictionary<SubtitleProviderId, ISubtitleProvider> _providers;
    /// <summary>
    /// ToDictionary throws if two providers report the same Id.
    /// </summary>
    public SubtitleDownloadService(IEnumerable<ISubtitleProvider> providers) => _providers = providers.ToDictionary(x => x.Id);
    /// <summary>
    /// Failures become statuses. Size-limit and archive errors are InvalidDataException and map to
    /// InvalidArchive. Cancellation maps to Cancelled only when the caller's token was signaled.
    /// Anything else, including an overflowing entry-size sum, becomes DownloadFailed.
    /// </summary>
    public async Task<SubtitleDownloadResult> DownloadAsync(SubtitleCandidate candidate, SubtitleSearchRequest request, CancellationToken cancellationToken)
    {
        if (!_providers.TryGetValue(candidate.Provider, out var provider)) return new(SubtitleOperationStatus.ProviderUnavailable);
        // The whole payload is buffered in memory so that zip detection can inspect its first
        // bytes.
        try { using var download = (await provider.DownloadAsync(candidate, cancellationToken).ConfigureAwait(false)).Content; using var bounded = new MemoryStream(); await CopyBoundedAsync(download, bounded, MaxCompressedBytes, cancellationToken).ConfigureAwait(false); var bytes = bounded.ToArray();
            var selected = IsZip(bytes, candidate.FileName) ? SelectZip(bytes, request, cancellationToken) : (Sanitize(candidate.FileName ?? "subtitle.srt"), bytes);
            // The check runs on the final name, so a non-archive download with an unlisted
            // extension is rejected too.
            if (!Supported.Contains(Path.GetExtension(selected.Item1))) return new(SubtitleOperationStatus.InvalidArchive, null, "No supported subtitle file was found.");
            return new(SubtitleOperationStatus.Downloaded, await SaveAsync(request, selected.Item1, selected.Item2, cancellationToken).ConfigureAwait(false)); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return new(SubtitleOperationStatus.Cancelled); }
        catch (InvalidDataException ex) { return new(SubtitleOperationStatus.InvalidArchive, null, ex.Message); }
        catch (Exception ex) { return new(SubtitleOperationStatus.DownloadFailed, null, ex.Message); }
    }
    public async Task<SubtitleDownloadResult> DownloadFirstAvailableAsync(IReadOnlyList<SubtitleCandidate> rankedCandidates, SubtitleSearchRequest request, CancellationToken cancellationToken, int maxAttemptsPerProvider = 2)
    {
        if (rankedCandidates.Count == 0) return new(SubtitleOperationStatus.NoResults);
        // Zero or negative caps are raised to one attempt per source.
        maxAttemptsPerProvider = Math.Max(1, maxAttemptsPerProvider);
        var sourceAttempts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var failures = new List<string>();
        foreach (var candidate in rankedCandidates)
        {
            // Between candidates cancellation is thrown. Inside DownloadAsync it comes back as a
            // Cancelled result, which is returned at once.
            cancellationToken.ThrowIfCancellationRequested();
            // Attempts are counted per trimmed, case-insensitive source name, falling back to the
            // provider id. With the default cap of 2, the list A, A, A, B tries two A entries,
            // skips the third, then tries B.
            var attemptProvider = string.IsNullOrWhiteSpace(candidate.SourceProvider) ? candidate.Provider.ToString() : candidate.SourceProvider.Trim();
            var attempts = sourceAttempts.TryGetValue(attemptProvider, out var existing) ? existing : 0;
            if (attempts >= maxAttemptsPerProvider) continue;
            sourceAttempts[attemptProvider] = attempts + 1;
            var result = await DownloadAsync(candidate, request, cancellationToken).ConfigureAwait(false);
            if (result.Status == SubtitleOperationStatus.Downloaded) return result with { Message = "Downloaded via " + attemptProvider };
            if (result.Status == SubtitleOperationStatus.Cancelled) return result;
            failures.Add($"{candidate.Provider}/{candidate.FileName ?? candidate.ProviderFileId}: {result.Status}{(string.IsNullOrWhiteSpace(result.Message) ? "" : " (" + result.Message + ")")}");
        }
        var message = failures.Count == 0
            ? "No eligible subtitle fallback candidate was available."
            : "All subtitle download candidates failed. " + string.Join(" | ", failures);
        return new(SubtitleOperationStatus.DownloadFailed, null, message);
    }
    internal static (string FileName, byte[] Bytes) SelectZip(byte[] archiveBytes, SubtitleSearchRequest request, CancellationToken ct)
    {
        using var archive = new ZipArchive(new MemoryStream(archiveBytes), ZipArchiveMode.Read);
        if (archive.Entries.Count > MaxArchiveEntries) throw new InvalidDataException("Archive contains too many files.");
        long total = 0; var candidates = new List<(ZipArchiveEntry Entry, double Score)>();
        foreach (var entry in archive.Entries)
        {
            // The running total covers every entry, unsupported ones included, and checked
            // arithmetic turns an overflowing sum into an OverflowException.
            ct.ThrowIfCancellationRequested(); checked { total += entry.Length; }
            if (total > MaxUncompressedBytes) throw new InvalidDataException("Archive expands beyond the subtitle limit.");
            // Every entry is path-checked, even ones that would be skipped, so one bad path
            // rejects the whole archive.
            if (entry.FullName.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(entry.FullName)) throw new InvalidDataException("Unsafe archive path.");
            var extension = Path.GetExtension(entry.Name);
            if (!Supported.Contains(extension)) continue;
            var tokens = ReleaseMatcher.Tokenize(entry.Name);
            // Entries earn up to 100 for similarity, 30 for a language-code token, 1000 for the
            // requested episode and 10 for .srt. For season 1 episode 2 in Hungarian,
            // "Show.S01E02.hu.srt" scores at least 1040.
            var score = ReleaseMatcher.Similarity(request.ReleaseTokens, tokens) * 100;
            if (tokens.Contains(request.Language.Iso6391) || tokens.Contains(request.Language.Iso6392)) score += 30;
            if (request.SeasonNumber is { } s && request.EpisodeNumber is { } e && EpisodeToken(s, e).IsMatch(entry.Name)) score += 1000;
            score += extension.Equals(".srt", StringComparison.OrdinalIgnoreCase) ? 10 : 0;
            candidates.Add((entry, score));
        }
        // OrderByDescending is stable, so ties go to the earliest entry. With no candidates, the
        // default tuple has a null Entry.
        var selected = candidates.OrderByDescending(x => x.Score).FirstOrDefault();
        if (selected.Entry is null) throw new InvalidDataException("Archive contains no supported subtitle.");
        // The copy enforces the uncompressed cap on the bytes actually read, independent of the
        // declared entry length.
        using var input = selected.Entry.Open(); using var output = new MemoryStream(); CopyBounded(input, output, MaxUncompressedBytes, ct);
        return (Sanitize(selected.Entry.Name), output.ToArray());
    }
    static async Task<string> SaveAsync(SubtitleSearchRequest request, string sourceName, byte[] bytes, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.LocalVideoPath)) throw new InvalidOperationException("A local video path is required for storage.");
        var videoPath = Path.GetFullPath(request.LocalVideoPath);
        var directory = Path.GetDirectoryName(videoPath)!;
        // If the video folder rejects a probe file, storage falls back to a folder named by the
        // first 16 hex characters of the SHA-256 of the full video path, so the same video always
        // maps to the same folder.
        if (!CanWrite(directory)) { directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraviVex", "Subtitles", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(videoPath)))[..16]); }
        Directory.CreateDirectory(directory);
        var extension = Path.GetExtension(sourceName).ToLowerInvariant();
        // For example, Movie.mkv with a Hungarian .srt gives Movie.hu.srt.
        var stem = Sanitize(Path.GetFileNameWithoutExtension(videoPath)); var target = Path.Combine(directory, stem + "." + request.Language.Iso6391 + extension);
        // An existing file with identical bytes is returned as is. Otherwise the name steps to
        // Movie.hu.2.srt, Movie.hu.3.srt and so on.
        for (int i = 0; File.Exists(target); i++)
        {
            var existing = await File.ReadAllBytesAsync(target, ct).ConfigureAwait(false); if (existing.AsSpan().SequenceEqual(bytes)) return target;
            target = Path.Combine(directory, $"{stem}.{request.Language.Iso6391}.{i + 2}{extension}");
        }
        await File.WriteAllBytesAsync(target, bytes, ct).ConfigureAwait(false); return target;
    }
    public static string? FindExistingSidecar(string videoPath, SubtitleLanguage language)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(videoPath))!; var stem = Path.GetFileNameWithoutExtension(videoPath);
        // For each supported extension, tries stem.iso6391.ext, then stem.iso6392.ext, then
        // stem.ext, and returns the first that exists.
        foreach (var ext in Supported) foreach (var variant in new[] { "." + language.Iso6391 + ext, "." + language.Iso6392 + ext, ext })
            if (File.Exists(Path.Combine(directory, stem + variant))) return Path.Combine(directory, stem + variant);
        return null;
    }
    /// <summary>
    /// DeleteOnClose removes the probe file, and any exception counts as not writable.
    /// </summary>
    static bool CanWrite(string directory) { try { using var stream = File.Create(Path.Combine(directory, $".talvelio-{Guid.NewGuid():N}.tmp"), 1, FileOptions.DeleteOnClose); return true; } catch { return false; } }
    /// <summary>
    /// A zip is detected by its leading "PK" signature or by a .zip name.
    /// </summary>
    static bool IsZip(byte[] b, string? name) => b.Length >= 4 && b[0] == 0x50 && b[1] == 0x4B || ".zip".Equals(Path.GetExtension(name), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Strips directories, replaces reserved and control characters and trims edge dots and spaces.
    /// "sub/ep&lt;1&gt;.srt" becomes "ep_1_.srt", and an emptied name becomes "subtitle.srt".
    /// </summary>
    static string Sanitize(string name) { name = Path.GetFileName(name); name = InvalidNameChars().Replace(name, "_").Trim('.', ' '); return string.IsNullOrWhiteSpace(name) ? "subtitle.srt" : name; }
    static async Task CopyBoundedAsync(Stream input, Stream output, long max, CancellationToken ct)
    {
        var buffer = new byte[81920]; long n = 0; int read;
        // The limit is checked before writing, so the chunk that crosses it is never written.
        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0) { n += read; if (n > max) throw new InvalidDataException("Download exceeds the subtitle size limit."); await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false); }
    }
    static void CopyBounded(Stream input, Stream output, long max, CancellationToken ct)
    {
        var buffer = new byte[81920]; long n = 0; int read;
        while ((read = input.Read(buffer)) > 0) { ct.ThrowIfCancellationRequested(); n += read; if (n > max) throw new InvalidDataException("File exceeds the subtitle size limit."); output.Write(buffer, 0, read); }
    }
    [GeneratedRegex("[<>:\"/\\\\|?*\\x00-\\x1F]")] private static partial Regex InvalidNameChars();
    /// <summary>
    /// Matches S1E2 or S01E02 but not S01E021, since no digit may follow the episode number.
    /// </summary>
    static Regex EpisodeToken(int s, int e) => new($"S0?{s}E0?{e}(?!\\d)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
public static partial class ReleaseMatcher
{
    static readonly HashSet<string> Noise = new(StringComparer.OrdinalIgnoreCase) { "mkv", "mp4", "avi", "srt", "ass", "ssa", "vtt", "ddp5", "1", "aac" };
    public static IReadOnlySet<string> Tokenize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return new HashSet<string>();
        // Codec and source spellings are unified first: "Show.S01E02.x264.WEB-DL.mkv" yields SHOW,
        // S01E02, H264 and WEBDL.
        var text = H264Regex().Replace(value.ToUpperInvariant(), "H264"); text = H265Regex().Replace(text, "H265"); text = WebDlRegex().Replace(text, "WEBDL");
        // Single-character pieces and noise words are dropped, and the set compares
        // case-insensitively.
        return SplitRegex().Split(text).Where(x => x.Length > 1 && !Noise.Contains(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
    public static double Similarity(IEnumerable<string> left, IEnumerable<string> right)
    {
        var a = left.ToHashSet(StringComparer.OrdinalIgnoreCase); var b = right.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Dice coefficient: 2 × shared / (|a| + |b|). Sets of 4 and 3 sharing 2 give 4/7 ≈ 0.57.
        if (a.Count == 0 || b.Count == 0) return 0; return 2d * a.Intersect(b, StringComparer.OrdinalIgnoreCase).Count() / (a.Count + b.Count);
    }
    [GeneratedRegex("(?:H[. _-]?264|X264|AVC)", RegexOptions.IgnoreCase)] private static partial Regex H264Regex();
    [GeneratedRegex("(?:H[. _-]?265|X265|HEVC)", RegexOptions.IgnoreCase)] private static partial Regex H265Regex();
    [GeneratedRegex("WEB[. _-]?(?:DL|RIP)", RegexOptions.IgnoreCase)] private static partial Regex WebDlRegex();
    [GeneratedRegex("[^A-Z0-9]+", RegexOptions.IgnoreCase)] private static partial Regex SplitRegex();
}
