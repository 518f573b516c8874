namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// Addresses independently playable subtitle chunks by identity, offset and duration.
///
/// This is deliberately not the whole-video subtitle cache. Chunk entries retain their media timeline
/// and are stitched with neighbouring absolute windows later.
/// </summary>
internal sealed class AiSubtitleChunkCache
{
    private const string CacheVersionDirectory = "chunks-v2";
    private readonly string _cacheDirectory;
    private readonly AiSubtitleCache _identityCache;

    public AiSubtitleChunkCache(string? cacheDirectory = null)
    {
        // The version directory in the path keeps entries of other layouts from being read.
        _cacheDirectory = cacheDirectory ?? Path.Combine(TalvelioPaths.CacheDir, "ai-subtitles", CacheVersionDirectory);
        // Reuse the same identity cache-key rules as the whole-video cache.
        _identityCache = new AiSubtitleCache(null);
    }

    public string GetChunkPath(AiSubtitleRequest request, AiSubtitleChunk chunk)
    {
        var identity = _identityCache.GetCacheKey(request);
        var targetName = TargetName(request);
        // File name is start and duration zero-padded to 12 and 8 digits plus the target name,
        // e.g. start 30000, duration 18000 gives "000000030000-00018000.hu-v2.srt". EnumerateReady
        // parses this exact shape back.
        return Path.Combine(
            _cacheDirectory,
            identity,
            $"{chunk.Key.StartMilliseconds:D12}-{chunk.Key.DurationMilliseconds:D8}.{targetName}.srt");
    }

    public bool TryGet(AiSubtitleRequest request, AiSubtitleChunk chunk, out string subtitlePath)
    {
        subtitlePath = GetChunkPath(request, chunk);
        // An empty file counts as absent, so a zero-byte leftover gets regenerated.
        return File.Exists(subtitlePath) && new FileInfo(subtitlePath).Length > 0;
    }

    /// <summary>
    /// The policy argument is not used. Keys are rebuilt from file names, so duration may be
    /// clamped to the media end.
    /// </summary>
    public IReadOnlySet<AiSubtitleChunkKey> GetReadyKeys(
        AiSubtitleRequest request,
        TimeSpan mediaDuration,
        AiSubtitleChunkPolicy? policy = null)
        => EnumerateReady(request, mediaDuration)
            .Select(item => item.Chunk.Key)
            .ToHashSet();

    public IReadOnlyList<AiSubtitleStitchInput> GetReadyStitchInputs(
        AiSubtitleRequest request,
        TimeSpan mediaDuration,
        AiSubtitleChunkPolicy? policy = null)
        => EnumerateReady(request, mediaDuration)
            .OrderBy(item => item.Chunk.Start)
            .ToArray();

    public string Store(AiSubtitleRequest request, AiSubtitleChunk chunk, string generatedSubtitlePath)
    {
        if (!File.Exists(generatedSubtitlePath))
        {
            throw new FileNotFoundException("Generated AI subtitle chunk was not found.", generatedSubtitlePath);
        }

        var finalPath = GetChunkPath(request, chunk);
        var directory = Path.GetDirectoryName(finalPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Make the publish atomic: a playback or seek request may observe absence or a completed file, but not a
        // partially copied subtitle. The temporary name is under the same chunk directory to avoid cross-volume moves.
        var temporaryPath = finalPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.Copy(generatedSubtitlePath, temporaryPath, overwrite: true);
            // Move with overwrite replaces a chunk published concurrently by another worker for
            // the same key; the last writer wins.
            File.Move(temporaryPath, finalPath, overwrite: true);
        }
        finally
        {
            // Only ever remove the guid-suffixed temporary file, never the already-published chunk.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
                // A stale invisible temporary subtitle is harmless; cache publication itself must not be failed by it.
            }
        }
        return finalPath;
    }

    private IEnumerable<AiSubtitleStitchInput> EnumerateReady(AiSubtitleRequest request, TimeSpan mediaDuration)
    {
        var identity = _identityCache.GetCacheKey(request);
        var identityDirectory = Path.Combine(_cacheDirectory, identity);
        if (!Directory.Exists(identityDirectory))
        {
            yield break;
        }

        var targetName = TargetName(request);
        var suffix = "." + targetName + ".srt";
        // Rounded up so a chunk ending in the final fractional millisecond is still accepted.
        var mediaDurationMs = (long)Math.Ceiling(mediaDuration.TotalMilliseconds);
        foreach (var path in Directory.EnumerateFiles(identityDirectory, "*." + targetName + ".srt"))
        {
            var file = new FileInfo(path);
            if (file.Length <= 0)
            {
                continue;
            }
            var name = Path.GetFileName(path);
            if (!name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var stem = name[..^suffix.Length];
            var separator = stem.IndexOf('-');
            // Skips names that do not parse as "start-duration", negative or empty spans, and
            // chunks starting at or after the media end.
            if (separator <= 0 || separator >= stem.Length - 1
                || !long.TryParse(stem[..separator], out var startMs)
                || !long.TryParse(stem[(separator + 1)..], out var durationMs)
                || startMs < 0 || durationMs <= 0 || startMs >= mediaDurationMs)
            {
                continue;
            }
            // Clamp so a chunk stored for a longer media duration never reaches past this one.
            durationMs = Math.Min(durationMs, mediaDurationMs - startMs);
            var chunk = new AiSubtitleChunk(
                TimeSpan.FromMilliseconds(startMs),
                TimeSpan.FromMilliseconds(durationMs),
                AiSubtitleChunkPriority.Background);
            yield return new AiSubtitleStitchInput(chunk, path);
        }
    }

    /// <summary>
    /// Any target other than Hungarian shares the "original" name.
    /// </summary>
    private static string TargetName(AiSubtitleRequest request)
        => request.TargetLanguage == AiSubtitleTargetLanguage.Hungarian ? "hu-v2" : "original";
}
