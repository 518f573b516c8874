namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// Makes the subtitles of one chunk of a video, on the media timeline.
/// </summary>
internal interface IAiSubtitleChunkProcessor
{
    Task<AiSubtitleChunkProcessResult> ProcessAsync(
        AiSubtitleRequest request,
        AiSubtitleChunk chunk,
        CancellationToken cancellationToken);
}
