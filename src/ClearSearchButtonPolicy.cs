/*
 * Sizes the clear button at half the search button, never below 1 pixel.
 */
namespace SolriRen;

internal static class ClearSearchButtonPolicy
{
	internal static int CalculateSize(int searchButtonSize)
	{
		// For example, 75 × 0.5 = 37.5, which `Math.Round` takes to the even 38, and 1 gives 0.5,
		// which rounds to 0 and is lifted to 1.
		return Math.Max(1, (int)Math.Round(searchButtonSize * 0.5));
	}
}
