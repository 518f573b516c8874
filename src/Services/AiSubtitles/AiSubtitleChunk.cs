/*
 * Describes a subtitle time window with a priority. Its key rounds the start and duration to whole
 * milliseconds, so nearly identical windows match, and the checked casts throw on overflow.
 */
namespace SolriRen.Services.AiSubtitles;

internal enum AiSubtitleChunkPriority
{
    Background,
    Current,
    Resume,
    PlaybackCritical
}

internal sealed record AiSubtitleChunkKey(long StartMilliseconds, long DurationMilliseconds);

internal sealed record AiSubtitleChunk(
    TimeSpan Start,
    TimeSpan Duration,
    AiSubtitleChunkPriority Priority)
{
    public TimeSpan End => Start + Duration;
    public AiSubtitleChunkKey Key => new(
        checked((long)Math.Round(Start.TotalMilliseconds)),
        checked((long)Math.Round(Duration.TotalMilliseconds)));
}
