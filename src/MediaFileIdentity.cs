/*
 * An immutable record of what a media file is, where CanonicalId is the TMDB id as text, or null
 * unless the id is positive.
 */
namespace SolriRen;

internal sealed record MediaFileIdentity(
    string MediaType,
    int? TmdbId,
    string Title,
    int? Year,
    int? Season,
    int? Episode,
    bool MediaTypeFromCache)
{
    internal string CanonicalId => TmdbId is > 0 ? TmdbId.Value.ToString() : null;
}
