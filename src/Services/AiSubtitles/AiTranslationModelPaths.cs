namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// A CTranslate2 translation model folder and the SentencePiece model that cuts text into its
/// pieces.
/// </summary>
internal sealed record AiTranslationModelPaths(string ModelDirectory, string SentencePieceModelPath)
{
    /// <summary>
    /// The model folder holds at least one non-empty file.
    /// </summary>
    public bool ModelReady
        => !string.IsNullOrWhiteSpace(ModelDirectory) && Directory.Exists(ModelDirectory) &&
           Directory.EnumerateFiles(ModelDirectory, "*", SearchOption.AllDirectories).Any(path => new FileInfo(path).Length > 0);

    /// <summary>
    /// True when the model and the given helpers (translator with its worker, SentencePiece
    /// encoder and decoder) are all present, so a translation can run.
    /// </summary>
    public bool Ready(string ct2TranslatorPath, string sentencePieceEncodePath, string sentencePieceDecodePath)
        => ModelReady && IsFile(SentencePieceModelPath) &&
           IsFile(ct2TranslatorPath) && CTranslate2PersistentWorker.IsAvailable(ct2TranslatorPath) &&
           IsFile(sentencePieceEncodePath) && IsFile(sentencePieceDecodePath);

    internal static bool IsFile(string path)
        => !string.IsNullOrWhiteSpace(path) && File.Exists(path) && new FileInfo(path).Length > 0;
}
