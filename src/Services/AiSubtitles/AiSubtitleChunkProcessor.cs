/*
 * Produces one subtitle chunk and returns the path of its cached file, along with whether that
 * file came from the cache. A cache hit returns immediately. Otherwise the chunk's audio slice is
 * extracted with ffmpeg into a private temporary directory and transcribed by Whisper, which also
 * translates to English when the target needs an English pivot. Text is machine-translated when
 * required, and timestamps are moved onto the media timeline by the chunk start. The file is then
 * published to the chunk cache. Stage timings are logged on success or cancellation. The temporary
 * directory is deleted whatever the outcome.
 */
using System.Diagnostics;

namespace SolriRen.Services.AiSubtitles;

internal sealed record AiSubtitleChunkProcessResult(
    AiSubtitleChunk Chunk,
    string SubtitlePath,
    bool FromCache,
    string? DetectedLanguage = null);

/// <summary>
/// Produces one independently addressable subtitle chunk. The audio of a small slice is transcribed,
/// machine-translated when the target language requires it, and the output uses absolute media-timeline timestamps.
/// </summary>
internal sealed class AiSubtitleChunkProcessor : IAiSubtitleChunkProcessor
{
    private readonly AiSubtitleToolchain _toolchain;
    private readonly AiSubtitleChunkCache _cache;
    private readonly IAiSubtitleTranslator? _translator;

    public AiSubtitleChunkProcessor(
        AiSubtitleToolchain toolchain,
        AiSubtitleChunkCache? cache = null,
        IAiSubtitleTranslator? translator = null)
    {
        _toolchain = toolchain;
        _cache = cache ?? new AiSubtitleChunkCache();
        _translator = translator;
    }

    public async Task<AiSubtitleChunkProcessResult> ProcessAsync(
        AiSubtitleRequest request,
        AiSubtitleChunk chunk,
        CancellationToken cancellationToken)
    {
        // A cache hit carries no detected language, because that is only known from a fresh
        // transcription.
        if (_cache.TryGet(request, chunk, out var cached))
        {
            return new AiSubtitleChunkProcessResult(chunk, cached, FromCache: true);
        }

        // A new GUID-named directory per call keeps concurrent chunk jobs from sharing
        // intermediate files.
        var root = Path.Combine(TalvelioPaths.CacheDir, "ai-temp", "chunk-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var total = Stopwatch.StartNew();
        // These are declared outside the try block so the cancellation log can report the stages
        // that finished; a stage that was not reached stays at 0.
        long extractMs = 0, whisperMs = 0, translateMs = 0, finalizeMs = 0;
        try
        {
            var processRunner = new AiProcessRunner();
            var extractor = new FfmpegAudioExtractor(_toolchain.FfmpegPath, processRunner);
            var whisper = new WhisperCppRunner(_toolchain.WhisperCliPath, processRunner);
            var wav = Path.Combine(root, "audio.wav");
            var stage = Stopwatch.StartNew();
            await extractor.ExtractWhisperAudioSegmentAsync(
                request.VideoPath,
                wav,
                chunk.Start,
                chunk.Duration,
                cancellationToken).ConfigureAwait(false);
            extractMs = stage.ElapsedMilliseconds;

            var transcriptBase = Path.Combine(root, "transcript");
            stage.Restart();
            var translateToEnglish = AiSubtitleLanguageCatalog.RequiresEnglishPivot(request.TargetLanguage);
            var transcript = await whisper.TranscribeAsync(
                    wav,
                    request.WhisperModelPath,
                    transcriptBase,
                    request.SpokenLanguage,
                    request.ProcessingProfile,
                    request.PreferGpu,
                    chunk.Duration,
                    translateToEnglish,
                    cancellationToken)
                .ConfigureAwait(false);
            whisperMs = stage.ElapsedMilliseconds;
            var generatedPath = transcript.SubtitlePath;

            if (AiSubtitleLanguageCatalog.RequiresMachineTranslation(request.TargetLanguage))
            {
                // Throwing here still runs the finally block, so the extracted audio and
                // transcript are removed.
                if (_translator == null)
                {
                    var language = AiSubtitleLanguageCatalog.Get(request.TargetLanguage);
                    throw new InvalidOperationException("AI translation to " + language.EnglishName + " is not installed yet.");
                }
                var languageCode = AiSubtitleLanguageCatalog.Get(request.TargetLanguage).Code;
                // The English timestamps are preserved; only subtitle text is translated.
                var translated = Path.Combine(root, "translated." + languageCode + ".srt");
                stage.Restart();
                generatedPath = await _translator.TranslateEnglishSrtAsync(
                        transcript.SubtitlePath,
                        translated,
                        request.TargetLanguage,
                        request.ProcessingProfile,
                        cancellationToken)
                    .ConfigureAwait(false);
                translateMs = stage.ElapsedMilliseconds;
            }

            stage.Restart();
            var global = Path.Combine(root, "global.srt");
            // Offsetting happens after translation, so the translator only ever sees
            // chunk-relative timing and the cached file holds absolute media time.
            SrtChunkStitcher.OffsetChunkToMediaTimeline(generatedPath, global, chunk.Start);
            // The cache copies global.srt into its own path and returns that path, since the
            // temporary copy is deleted in the finally block.
            var saved = _cache.Store(request, chunk, global);
            finalizeMs = stage.ElapsedMilliseconds;
            total.Stop();
            PlaybackDiagnostics.Write(
                $"[AI subtitles perf] startMs={(long)chunk.Start.TotalMilliseconds}" + " durationMs=" + (long)chunk.Duration.TotalMilliseconds + " target=" + AiSubtitleLanguageCatalog.CacheCode(request.TargetLanguage) + " source=" + (transcript.DetectedLanguage ?? "unknown") + " pivotEnglish=" + translateToEnglish + " audioCtx=" + WhisperAudioContext.For(chunk.Duration) + " extractMs=" + extractMs + " whisperMs=" + whisperMs + " translateMs=" + translateMs + " finalizeMs=" + finalizeMs + " totalMs=" + total.ElapsedMilliseconds);
            return new AiSubtitleChunkProcessResult(chunk, saved, FromCache: false, transcript.DetectedLanguage);
        }
        catch (OperationCanceledException)
        {
            total.Stop();
            PlaybackDiagnostics.Write(
                $"[AI subtitles perf] cancelled startMs={(long)chunk.Start.TotalMilliseconds}" + " durationMs=" + (long)chunk.Duration.TotalMilliseconds + " extractMs=" + extractMs + " whisperMs=" + whisperMs + " translateMs=" + translateMs + " elapsedMs=" + total.ElapsedMilliseconds);
            throw;
        }
        finally
        {
            try
            {
                if (Directory.Exists(root))
                {
                    Directory.Delete(root, recursive: true);
                }
            }
            catch
            {
                // Temporary originals are disposable. Cancellation/publication should not be masked by cleanup.
            }
        }
    }
}
