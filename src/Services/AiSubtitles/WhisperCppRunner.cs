using System.Globalization;
using System.Text.RegularExpressions;

namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// Runs whisper.cpp's command line (whisper-cli) on a 16 kHz WAV and returns the SRT it writes
/// next to the output base, with the language it detected.
/// </summary>
internal sealed class WhisperCppRunner
{
    // whisper.cpp logs "whisper_full_with_state: auto-detected language: en (p = 0.97)".
    private static readonly Regex DetectedLanguagePattern =
        new(@"auto-detected language:\s*([A-Za-z]{2,3})\b", RegexOptions.CultureInvariant);

    private readonly string _whisperCliPath;
    private readonly AiProcessRunner _runner;

    public WhisperCppRunner(string whisperCliPath, AiProcessRunner runner)
    {
        _whisperCliPath = whisperCliPath;
        _runner = runner;
    }

    public async Task<WhisperRunResult> TranscribeAsync(
        string wavPath,
        string modelPath,
        string outputBase,
        string spokenLanguage,
        AiProcessingProfile processingProfile,
        bool preferGpu,
        TimeSpan chunkDuration,
        bool translateToEnglish,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(wavPath))
            throw new FileNotFoundException("Audio for whisper was not found.", wavPath);
        if (!File.Exists(modelPath))
            throw new FileNotFoundException("Whisper model was not found.", modelPath);

        var language = string.IsNullOrWhiteSpace(spokenLanguage) ? "auto" : spokenLanguage.Trim().ToLowerInvariant();
        // Automatic keeps one core for playback.
        var threads = Math.Clamp(Environment.ProcessorCount - 1, 1, 8);
        var arguments = new List<string>
        {
            "-m", Path.GetFullPath(modelPath),
            "-f", Path.GetFullPath(wavPath),
            "-l", language,
            "-t", threads.ToString(CultureInfo.InvariantCulture),
            "-ac", WhisperAudioContext.For(chunkDuration).ToString(CultureInfo.InvariantCulture),
            "-osrt",
            "-of", Path.GetFullPath(outputBase)
        };
        if (translateToEnglish)
            arguments.Add("-tr");
        if (!preferGpu)
            arguments.Add("-ng");

        var result = await _runner.RunAsync(
            _whisperCliPath,
            arguments,
            Path.GetDirectoryName(Path.GetFullPath(outputBase)),
            cancellationToken).ConfigureAwait(false);

        var subtitlePath = Path.GetFullPath(outputBase) + ".srt";
        if (!result.Success || !File.Exists(subtitlePath))
            throw new InvalidOperationException(M2M100SubtitleTranslator.BuildFailure("whisper.cpp could not transcribe the audio", result));

        var match = DetectedLanguagePattern.Match(result.StandardError + "\n" + result.StandardOutput);
        var detected = match.Success
            ? match.Groups[1].Value.ToLowerInvariant()
            : language == "auto" ? null : language;
        return new WhisperRunResult(subtitlePath, detected, result.StandardError);
    }
}
