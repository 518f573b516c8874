/*
 * Keeps generated subtitle files on disk so the same video, model and language pair isn't
 * transcribed again. Each request maps to a file named by a SHA-256 digest of the video's full
 * path, size and write time, the model file's name, size and write time, the normalised spoken
 * language, and the target language. TryGet looks that file up, and Store copies a finished
 * subtitle there, overwriting any earlier one.
 */
using System.Security.Cryptography;

namespace SolriRen.Services.AiSubtitles;

internal sealed class AiSubtitleCache(string cacheDirectory = null)
{
    readonly string _cacheDirectory = cacheDirectory ?? Path.Combine(TalvelioPaths.CacheDir, "ai-subtitles");

    /// <summary>
    /// Returns 64 lowercase hex characters. The path is upper-cased so case-only differences share
    /// a key. Only the model's file name is used, not its folder. A missing model contributes
    /// zeros, while a missing video makes FileInfo.Length throw FileNotFoundException.
    /// </summary>
    internal string GetCacheKey(AiSubtitleRequest request)
    {
        var video = new FileInfo(Path.GetFullPath(request.VideoPath));
        var model = new FileInfo(Path.GetFullPath(request.WhisperModelPath));
        var identity = string.Join('|',
            video.FullName.ToUpperInvariant(),
            video.Length,
            video.LastWriteTimeUtc.Ticks,
            model.Name,
            model.Exists ? model.Length : 0,
            model.Exists ? model.LastWriteTimeUtc.Ticks : 0,
            NormalizeLanguage(request.SpokenLanguage),
            request.TargetLanguage);
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
    }

    public string GetCachePath(AiSubtitleRequest request)
    {
        var key = GetCacheKey(request);
        var target = AiSubtitleLanguageCatalog.CacheCode(request.TargetLanguage);
        // For example, "<key>.<code>.ai.srt", where the code comes from the language catalog.
        return Path.Combine(_cacheDirectory, key + "." + target + ".ai.srt");
    }

    public bool TryGet(AiSubtitleRequest request, out string subtitlePath)
    {
        subtitlePath = GetCachePath(request);
        // A zero-length file counts as a miss, so an empty write is never served as a result.
        return File.Exists(subtitlePath) && new FileInfo(subtitlePath).Length > 0;
    }

    public string Store(AiSubtitleRequest request, string generatedSubtitlePath)
    {
        if (!File.Exists(generatedSubtitlePath))
            throw new FileNotFoundException("Generated AI subtitle was not found.", generatedSubtitlePath);
        Directory.CreateDirectory(_cacheDirectory);
        var destination = GetCachePath(request);
        File.Copy(generatedSubtitlePath, destination, overwrite: true);
        return destination;
    }

    static string NormalizeLanguage(string language)
        => string.IsNullOrWhiteSpace(language) ? "auto" : language.Trim().ToLowerInvariant();
}
