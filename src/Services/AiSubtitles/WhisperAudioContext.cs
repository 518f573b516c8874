namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// Settings whisper.cpp keeps for the whole run of AI subtitles. The encoder of whisper looks at a
/// 30-second window of 1500 audio frames (50 per second); a short chunk needs only the frames it
/// fills, which makes encoding much faster.
/// </summary>
internal static class WhisperAudioContext
{
    private const int FullAudioContext = 1500;
    private const int FramesPerSecond = 50;
    private const int Step = 64;

    /// <summary>
    /// Audio context for a chunk: its frames rounded up to a multiple of 64, at most the full
    /// window. Example: 6 s gives 300 frames, rounded up to 320; 18 s gives 960.
    /// </summary>
    public static int For(TimeSpan chunkDuration)
    {
        if (chunkDuration <= TimeSpan.Zero)
            return FullAudioContext;
        var frames = (int)Math.Ceiling(Math.Min(chunkDuration.TotalSeconds, 30) * FramesPerSecond);
        var rounded = (frames + Step - 1) / Step * Step;
        return Math.Min(FullAudioContext, rounded);
    }
}
