namespace SolriRen.Subtitles;

/// <summary>
/// The provider a candidate came from. The program's backend serves every upstream source; the
/// upstream family of a candidate is kept in SubtitleCandidate.SourceProvider.
/// </summary>
public enum SubtitleProviderId
{
    TalvelioBackend
}
