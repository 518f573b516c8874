/*
 * Translates an English SRT into another language by piping the cue text through a SentencePiece
 * encoder process, a persistent CTranslate2 worker and a SentencePiece decoder process, then
 * writing the result with the original index and timing lines. The constructor starts a background
 * warm-up of the worker when the translator and model directory exist. TranslateEnglishSrtAsync
 * depends on every stage emitting one line per cue, so that WriteTranslated can pair each
 * translation with its cue by position. Each stage is timed, and the durations are written to the
 * diagnostics log.
 */
using System.Diagnostics;

namespace SolriRen.Services.AiSubtitles;

internal sealed class M2M100SubtitleTranslator : IAiSubtitleTranslator
{
    /// <summary>
    /// Prefixed to every encoded line as the source-language marker; the target language goes to
    /// the worker separately as its own token.
    /// </summary>
    private const string EnglishSourceToken = "__en__";
    private readonly string _ct2TranslatorPath, _spmEncodePath, _spmDecodePath, _modelDirectory, _sentencePieceModel;
    private readonly AiTextFilterProcessRunner _textRunner;

    public M2M100SubtitleTranslator(
        string ct2TranslatorPath,
        string spmEncodePath,
        string spmDecodePath,
        string modelDirectory,
        string sentencePieceModel,
        AiTextFilterProcessRunner? textRunner = null)
    {
        _ct2TranslatorPath = ct2TranslatorPath;
        _spmEncodePath = spmEncodePath;
        _spmDecodePath = spmDecodePath;
        _modelDirectory = modelDirectory;
        _sentencePieceModel = sentencePieceModel;
        _textRunner = textRunner ?? new AiTextFilterProcessRunner();
        // The warm-up is fire-and-forget: the task is discarded and its exceptions are swallowed,
        // so construction never waits on it or fails from it. A later translation still validates
        // the tools and reports anything missing.
        if (CTranslate2PersistentWorker.IsAvailable(_ct2TranslatorPath) && Directory.Exists(_modelDirectory))
            _ = Task.Run(async () =>
            {
                try { await CTranslate2PersistentWorker.WarmAsync(_ct2TranslatorPath, _modelDirectory, CancellationToken.None).ConfigureAwait(false); }
                catch { }
            });
    }

    public async Task<string> TranslateEnglishSrtAsync(
        string sourceSrtPath,
        string destinationSrtPath,
        AiSubtitleTargetLanguage targetLanguage,
        AiProcessingProfile processingProfile,
        CancellationToken cancellationToken)
    {
        // The target is rejected before any file is read or any process is started.
        if (!AiSubtitleLanguageCatalog.RequiresMachineTranslation(targetLanguage))
            throw new ArgumentException("M2M100 translation requires a non-English translated target.", nameof(targetLanguage));

        ValidateToolchain();
        var target = AiSubtitleLanguageCatalog.Get(targetLanguage);
        var document = SrtTranslationDocument.Load(sourceSrtPath);
        // total spans the whole call; stage is restarted before the translate and decode steps, so
        // each recorded value covers exactly one stage.
        var total = Stopwatch.StartNew(); var stage = Stopwatch.StartNew();

        // The input has one line per cue, because Load has already flattened multi-line cue text
        // into a single line. The encoder runs in its own folder.
        var encode = await _textRunner.RunAsync(
            _spmEncodePath,
            ["--model=" + Path.GetFullPath(_sentencePieceModel), "--output_format=piece"],
            document.ToTranslationInput(),
            Path.GetDirectoryName(_spmEncodePath)!,
            cancellationToken).ConfigureAwait(false);
        var encodeMs = stage.ElapsedMilliseconds;
        if (!encode.Success)
            throw new InvalidOperationException(BuildFailure("M2M100 SentencePiece encoding failed", encode));

        // Cue texts are never empty, so the encoded lines keep the cue count even though
        // AddEnglishSourceMarkers drops blank lines.
        var taggedInput = AddEnglishSourceMarkers(encode.StandardOutput);
        stage.Restart();
        // A null result means the worker could not be used. This is reported as unavailable rather
        // than as a translation error.
        var translated = await CTranslate2PersistentWorker.TryTranslateAsync(
            _ct2TranslatorPath,
            _modelDirectory,
            taggedInput,
            target.M2M100LanguageToken,
            cancellationToken).ConfigureAwait(false);
        var translateMs = stage.ElapsedMilliseconds;
        if (translated is null)
            throw new InvalidOperationException("The multilingual CTranslate2 worker is unavailable. Reinstall the DraviVex AI translation runtime.");

        stage.Restart();
        var decode = await _textRunner.RunAsync(
            _spmDecodePath,
            ["--model=" + Path.GetFullPath(_sentencePieceModel), "--input_format=piece"],
            translated,
            Path.GetDirectoryName(_spmDecodePath)!,
            cancellationToken).ConfigureAwait(false);
        var decodeMs = stage.ElapsedMilliseconds;
        if (!decode.Success)
            throw new InvalidOperationException(BuildFailure("M2M100 SentencePiece decoding failed", decode));

        // A blank line is a cue translated to nothing; WriteTranslated keeps its English text.
        var translatedLines = SrtTranslationDocument.SplitTranslatedLines(decode.StandardOutput);
        // Throws if the decoded output has a different number of lines than the document has cues.
        document.WriteTranslated(destinationSrtPath, translatedLines);
        total.Stop();
        PlaybackDiagnostics.Write($"[AI subtitles perf] M2M100 target={target.Code} cues={document.Cues.Count} " +
            $"spmEncodeMs={encodeMs} ct2Ms={translateMs} spmDecodeMs={decodeMs} totalMs={total.ElapsedMilliseconds}");
        return destinationSrtPath;
    }

    /// <summary>
    /// Normalises CR and CRLF to LF, trims each line, drops blank lines and appends a final
    /// newline. For example, "a b\r\n\r\nc" becomes "__en__ a b\n__en__ c\n", and empty input
    /// yields just "\n".
    /// </summary>
    internal static string AddEnglishSourceMarkers(string encodedText)
        => string.Join('\n', encodedText
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .Select(line => EnglishSourceToken + " " + line)) + "\n";

    /// <summary>
    /// Checks every path before any process starts; the order of the checks decides which missing
    /// piece is reported first.
    /// </summary>
    private void ValidateToolchain()
    {
        RequireFile(_ct2TranslatorPath, "CTranslate2 translator");
        RequireFile(_spmEncodePath, "SentencePiece encoder");
        RequireFile(_spmDecodePath, "SentencePiece decoder");
        RequireFile(_sentencePieceModel, "M2M100 SentencePiece model");
        if (!Directory.Exists(_modelDirectory))
            throw new DirectoryNotFoundException("M2M100 CTranslate2 model was not found: " + _modelDirectory);
        if (!CTranslate2PersistentWorker.IsAvailable(_ct2TranslatorPath))
            throw new FileNotFoundException("The multilingual CTranslate2 worker was not found.");
    }

    /// <summary>
    /// A null, empty or whitespace path counts as missing, and the exception carries the path that
    /// was checked.
    /// </summary>
    private static void RequireFile(string path, string name)
    { if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException(name + " was not found.", path); }
    /// <summary>
    /// Prefers the trimmed standard error text. If that is blank, it falls back to the exit code,
    /// so a result with empty stderr and exit code 3 gives "prefix. Process exited with code 3."
    /// </summary>
    internal static string BuildFailure(string prefix, AiProcessResult result)
    {
        var details = string.IsNullOrWhiteSpace(result.StandardError) ? $"Process exited with code {result.ExitCode}." : result.StandardError.Trim();
        return prefix + ". " + details;
    }
}
