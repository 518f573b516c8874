namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// The steps of making AI subtitles, in the order AiSubtitleChunkProcessor runs them.
/// </summary>
internal enum AiSubtitleStage
{
    ExtractingAudio,
    Transcribing,
    Translating,
    Finalizing
}
