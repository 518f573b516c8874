/*
 * Cuts a slice of a video's first audio stream into a 16 kHz mono 16-bit WAV by running ffmpeg
 * through the given AiProcessRunner. It checks the inputs, creates the output folder, passes times
 * as invariant-culture seconds, and throws with text from M2M100SubtitleTranslator.BuildFailure
 * when ffmpeg fails.
 */
using System.Globalization;

namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// Cuts the audio whisper.cpp needs out of a video with ffmpeg: 16 kHz mono 16-bit PCM WAV, from a
/// start and for a duration.
/// </summary>
internal sealed class FfmpegAudioExtractor
{
    private readonly string _ffmpegPath;
    private readonly AiProcessRunner _runner;

    public FfmpegAudioExtractor(string ffmpegPath, AiProcessRunner runner)
    {
        _ffmpegPath = ffmpegPath;
        _runner = runner;
    }

    /// <summary>
    /// A negative start is clamped to zero before it reaches -ss.
    /// </summary>
    public async Task ExtractWhisperAudioSegmentAsync(
        string videoPath,
        string wavPath,
        TimeSpan start,
        TimeSpan duration,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(videoPath))
            throw new FileNotFoundException("Video file was not found.", videoPath);
        // A zero or negative duration is rejected before ffmpeg runs.
        if (duration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(duration));

        // The full path gives a folder even for a bare file name; the same folder is the runner's
        // working directory.
        var directory = Path.GetDirectoryName(Path.GetFullPath(wavPath));
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // -ss before -i seeks the input, so only the slice is decoded.
        var result = await _runner.RunAsync(
            _ffmpegPath,
            [
                "-hide_banner", "-nostdin", "-loglevel", "error", "-y",
                "-ss", Seconds(start < TimeSpan.Zero ? TimeSpan.Zero : start),
                "-i", Path.GetFullPath(videoPath),
                "-t", Seconds(duration),
                "-map", "0:a:0", "-vn", "-sn", "-dn",
                "-ac", "1", "-ar", "16000", "-c:a", "pcm_s16le",
                Path.GetFullPath(wavPath)
            ],
            directory,
            cancellationToken).ConfigureAwait(false);

        // Both a successful exit and an existing WAV are required.
        if (!result.Success || !File.Exists(wavPath))
            throw new InvalidOperationException(M2M100SubtitleTranslator.BuildFailure("ffmpeg could not extract the audio", result));
    }

    /// <summary>
    /// 90.5 s gives "90.5", 90 s gives "90", 1/3 s gives "0.333"; the invariant culture keeps a dot
    /// as the decimal sign in every locale.
    /// </summary>
    private static string Seconds(TimeSpan value)
        => value.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);
}
