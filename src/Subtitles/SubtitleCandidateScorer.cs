/*
 * Scores subtitle search candidates and then collapses duplicates. Score turns match flags,
 * release-name similarity, frame rate, rating and download count into one number, and the
 * deduplicator keeps the best-scored copy per key, so it has to run after scoring.
 */
namespace SolriRen.Subtitles;
public sealed class SubtitleCandidateScorer
{
    public const double RejectedScore = -100000;
    public SubtitleCandidate Score(SubtitleSearchRequest request, SubtitleCandidate candidate)
    {
        // Only an explicit false rejects; a null season or episode flag is not penalized here.
        if (request.SeasonNumber is not null && candidate.SeasonMatched == false ||
            request.EpisodeNumber is not null && candidate.EpisodeMatched == false) return candidate with { Score = RejectedScore };
        var similarity = ReleaseMatcher.Similarity(request.ReleaseTokens, ReleaseMatcher.Tokenize(candidate.ReleaseName + " " + candidate.FileName));
        double score = candidate.MovieHashMatched ? 10000 : 0;
        score += candidate.TmdbMatched ? 1200 : 0; score += candidate.ImdbMatched ? 1000 : 0;
        score += candidate.SeasonMatched == true ? 500 : 0; score += candidate.EpisodeMatched == true ? 1000 : 0;
        // Similarity is a 0–1 overlap score, so the release name adds up to 350; for example, two
        // 5-token sets sharing 4 give 0.8 and 280 points.
        score += similarity * 350;
        // Both sides need at least three tokens, so a short name never triggers this penalty.
        if (request.ReleaseTokens.Count >= 3 && ReleaseMatcher.Tokenize(candidate.ReleaseName + " " + candidate.FileName).Count >= 3 && similarity < 0.10 && !candidate.MovieHashMatched) score -= 150;
        if (request.Fps is { } fps && candidate.Fps is { } cfps && Math.Abs(fps - cfps) < 0.02) score += 100;
        score += Math.Clamp(candidate.Rating, 0, 10) * 3;
        // Log scale: 1000 downloads adds 15, and zero or negative counts add nothing.
        score += Math.Log10(Math.Max(1, candidate.DownloadCount)) * 5;
        var kind = candidate.MovieHashMatched ? SubtitleMatchKind.Hash : (candidate.TmdbMatched || candidate.ImdbMatched) && candidate.EpisodeMatched == true && similarity >= 0.45 ? SubtitleMatchKind.IdAndRelease : (candidate.TmdbMatched || candidate.ImdbMatched) && candidate.EpisodeMatched == true ? SubtitleMatchKind.Identifier : candidate.EpisodeMatched == true ? SubtitleMatchKind.Filename : SubtitleMatchKind.Text;
        return candidate with { Score = score, ReleaseMatched = similarity >= .45, MatchKind = kind };
    }
}
public static class SubtitleCandidateDeduplicator
{
    /// <summary>
    /// Within each group the highest score wins. Normalize sorts tokens, so word order and
    /// separators do not split duplicates.
    /// </summary>
    public static IReadOnlyList<SubtitleCandidate> Deduplicate(IEnumerable<SubtitleCandidate> candidates) => candidates.GroupBy(c => $"{c.Language.Iso6392}|{Normalize(c.ReleaseName)}|{Normalize(c.FileName)}|{c.SeasonMatched}|{c.EpisodeMatched}", StringComparer.OrdinalIgnoreCase).Select(g => g.OrderByDescending(c => c.Score).First()).ToList();
    static string Normalize(string value) => string.Join('-', ReleaseMatcher.Tokenize(value).OrderBy(x => x));
}
