namespace SolriRen.Subtitles;

/// <summary>
/// How a candidate was matched, weakest first; the zero value Text is what an unscored candidate
/// holds.
/// </summary>
public enum SubtitleMatchKind
{
    Text,
    Filename,
    Identifier,
    IdAndRelease,
    Hash
}
