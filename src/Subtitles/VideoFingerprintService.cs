/*
 * Computes and caches an OpenSubtitles-style 64-bit movie hash for a video file.
 * GetFingerprintAsync resolves the full path and rejects missing files or files smaller than two
 * chunks. It then reuses a cached fingerprint keyed by upper-cased path, length and write time, so
 * a modified file is hashed again.
 */
using System.Collections.Concurrent;
using System.IO;

namespace SolriRen.Subtitles;

public sealed class VideoFingerprintService
{
    public const int ChunkSize = 65_536;
    /// <summary>
    /// Entries are never evicted. Two concurrent misses for one key both hash the file, and the
    /// last write wins.
    /// </summary>
    private readonly ConcurrentDictionary<(string Path, long Size, DateTime Modified), VideoFingerprint> _cache = new();

    public async Task<VideoFingerprint> GetFingerprintAsync(string path, CancellationToken cancellationToken)
    {
        var info = new FileInfo(Path.GetFullPath(path));
        if (!info.Exists) throw new FileNotFoundException("Video file was not found.", path);
        // 2 × 65,536 = 131,072 bytes lets the head and tail chunks be read without overlapping.
        if (info.Length < ChunkSize * 2L) throw new InvalidDataException("OpenSubtitles hashing requires a file of at least 128 KiB.");

        var key = (info.FullName.ToUpperInvariant(), info.Length, info.LastWriteTimeUtc);
        if (_cache.TryGetValue(key, out var cached)) return cached;

        var hash = await CalculateHashAsync(info.FullName, info.Length, cancellationToken).ConfigureAwait(false);
        var fingerprint = new VideoFingerprint(info.FullName, info.Length, info.LastWriteTimeUtc, hash);
        _cache[key] = fingerprint;
        return fingerprint;
    }

    internal static async Task<string> CalculateHashAsync(string path, long size, CancellationToken cancellationToken)
    {
        var buffer = new byte[ChunkSize];
        // The hash is seeded with the file size; ulong sums wrap modulo 2^64 in the default
        // unchecked context.
        ulong hash = (ulong)size;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize,
            FileOptions.Asynchronous | FileOptions.RandomAccess);

        // Reads the first and the last 64 KiB, each summed as 8,192 little-endian 64-bit words.
        foreach (var offset in new[] { 0L, size - ChunkSize })
        {
            stream.Position = offset;
            await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
            for (var pos = 0; pos < buffer.Length; pos += sizeof(ulong))
                hash += System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(pos, sizeof(ulong)));
        }

        // Sixteen lowercase, zero-padded hex digits.
        return hash.ToString("x16");
    }
}
