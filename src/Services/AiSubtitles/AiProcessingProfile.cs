namespace SolriRen.Services.AiSubtitles;

/// <summary>
/// How hard the helpers work on a chunk. Automatic lets the whisper runner choose threads and audio
/// context from the machine and the chunk length.
/// </summary>
internal enum AiProcessingProfile
{
    Automatic
}
