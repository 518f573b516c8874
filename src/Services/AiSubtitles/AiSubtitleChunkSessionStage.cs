namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// What a streaming AI subtitle session reports: a chunk being made, a finished chunk being
/// stitched into the playing file, the plan cancelled (stop or seek), or a failure.
/// </summary>
internal enum AiSubtitleChunkSessionStage
{
    Processing,
    Stitching,
    Cancelled,
    Failed
}
