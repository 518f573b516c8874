namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// Translates an English SRT into the target language, keeping every cue's timing; returns the
/// path of the written file.
/// </summary>
internal interface IAiSubtitleTranslator
{
    Task<string> TranslateEnglishSrtAsync(
        string sourceSrtPath,
        string destinationSrtPath,
        AiSubtitleTargetLanguage targetLanguage,
        AiProcessingProfile processingProfile,
        CancellationToken cancellationToken);
}
