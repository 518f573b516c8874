namespace SolriRen;

/// <summary>A folder's match items that are safe to apply: no size-only matches.</summary>
public sealed class MatchAwareSnapshot : MatchResponse
{
}
