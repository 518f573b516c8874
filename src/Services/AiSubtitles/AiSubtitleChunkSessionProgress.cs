namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// One progress report of a streaming AI subtitle session. Chunk is the chunk the stage is about;
/// ProcessingElapsed is set when a chunk has finished.
/// </summary>
internal sealed class AiSubtitleChunkSessionProgress
{
    public AiSubtitleChunkSessionStage Stage { get; init; }
    public AiSubtitleChunk? Chunk { get; init; }
    public string? Message { get; init; }
    public TimeSpan? ProcessingElapsed { get; init; }
    public AiProcessingProfile? ProcessingProfile { get; init; }
}
