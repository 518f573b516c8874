namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// Where the helpers and models of one AI runtime folder are, as AiSubtitleRuntimeLocator finds
/// them, and what of it is missing.
/// </summary>
internal sealed record AiSubtitleRuntimePaths
{
    public string Root { get; init; } = string.Empty;
    public string FfmpegPath { get; init; } = string.Empty;
    public string WhisperCliPath { get; init; } = string.Empty;
    public string WhisperModelPath { get; init; } = string.Empty;
    public string CTranslate2TranslatorPath { get; init; } = string.Empty;
    public string SentencePieceEncodePath { get; init; } = string.Empty;
    public string SentencePieceDecodePath { get; init; } = string.Empty;

    /// <summary>
    /// The multilingual (M2M100) translation model: its CTranslate2 folder and SentencePiece model.
    /// </summary>
    public AiTranslationModelPaths Translation { get; init; } = new(string.Empty, string.Empty);

    public bool TranscriptionReady => MissingTranscription().Count == 0;

    /// <summary>
    /// Everything English → Hungarian translation needs is present.
    /// </summary>
    public bool HungarianTranslationReady => MissingFor(AiSubtitleTargetLanguage.Hungarian).Count == 0;

    /// <summary>
    /// The runtime-relative names of what subtitles in the target need and the folder lacks:
    /// always the transcription parts, and the translation parts when the target is translated.
    /// </summary>
    public IReadOnlyList<string> MissingFor(AiSubtitleTargetLanguage targetLanguage)
    {
        var missing = MissingTranscription();
        if (!AiSubtitleLanguageCatalog.RequiresMachineTranslation(targetLanguage))
            return missing;

        AddIfMissing(missing, CTranslate2TranslatorPath);
        if (!CTranslate2PersistentWorker.IsAvailable(CTranslate2TranslatorPath))
            missing.Add(Relative(Path.Combine(Path.GetDirectoryName(CTranslate2TranslatorPath) ?? Root,
                "talvelio-ct2-worker" + Path.GetExtension(CTranslate2TranslatorPath))));
        AddIfMissing(missing, SentencePieceEncodePath);
        AddIfMissing(missing, SentencePieceDecodePath);
        AddIfMissing(missing, Translation.SentencePieceModelPath);
        if (!Translation.ModelReady)
            missing.Add(Relative(Translation.ModelDirectory));
        return missing;
    }

    private List<string> MissingTranscription()
    {
        var missing = new List<string>();
        AddIfMissing(missing, FfmpegPath);
        AddIfMissing(missing, WhisperCliPath);
        AddIfMissing(missing, WhisperModelPath);
        return missing;
    }

    private void AddIfMissing(List<string> missing, string path)
    {
        if (!AiTranslationModelPaths.IsFile(path))
            missing.Add(Relative(path));
    }

    private string Relative(string path)
    {
        if (string.IsNullOrWhiteSpace(Root) || string.IsNullOrWhiteSpace(path))
            return path;
        var root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full.Substring(root.Length) : full;
    }
}
