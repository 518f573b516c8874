namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// Finds the helpers and models in the active AI runtime folder (the one AiRuntimeLayout points
/// at and AiRuntimeProvisioner installs). The folder has the same layout on every system; the
/// helpers carry ".exe" on Windows and no extension elsewhere.
/// </summary>
internal static class AiSubtitleRuntimeLocator
{
    private static readonly string ExecutableExtension =
        Environment.OSVersion.Platform == PlatformID.Win32NT ? ".exe" : string.Empty;

    public static AiSubtitleRuntimePaths Resolve() => Resolve(AiRuntimeLayout.ResolveActiveRoot());

    public static AiSubtitleRuntimePaths Resolve(string root)
    {
        var tools = Path.Combine(root, "tools");
        var translationModel = Path.Combine(root, "models", "translation", "m2m100-418m");
        return new AiSubtitleRuntimePaths
        {
            Root = root,
            FfmpegPath = Path.Combine(tools, "ffmpeg", "ffmpeg" + ExecutableExtension),
            WhisperCliPath = Path.Combine(tools, "whisper", "whisper-cli" + ExecutableExtension),
            WhisperModelPath = Path.Combine(root, "models", "whisper", "default.bin"),
            CTranslate2TranslatorPath = Path.Combine(tools, "ctranslate2", "ct2-translator" + ExecutableExtension),
            SentencePieceEncodePath = Path.Combine(tools, "sentencepiece", "spm_encode" + ExecutableExtension),
            SentencePieceDecodePath = Path.Combine(tools, "sentencepiece", "spm_decode" + ExecutableExtension),
            Translation = new AiTranslationModelPaths(
                Path.Combine(translationModel, "ct2-int8"),
                Path.Combine(translationModel, "sentencepiece.bpe.model"))
        };
    }

    /// <summary>
    /// Uses the GPU build of whisper-cli (tools/whisper-gpu) when the runtime has one; otherwise
    /// the paths are returned as they are.
    /// </summary>
    public static AiSubtitleRuntimePaths PreferGpuWhisperIfAvailable(AiSubtitleRuntimePaths paths)
    {
        var gpu = Path.Combine(paths.Root, "tools", "whisper-gpu", "whisper-cli" + ExecutableExtension);
        return AiTranslationModelPaths.IsFile(gpu) ? paths with { WhisperCliPath = gpu } : paths;
    }

    public static AiTranslationModelPaths ResolveMultilingualTranslation(AiSubtitleRuntimePaths paths)
        => paths.Translation;
}
