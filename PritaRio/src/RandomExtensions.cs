/*
 * Adds coin-flip and probability-weighted boolean draws to Random.
 */
using System;

internal static class RandomExtensions
{
	public static bool NextBool(this Random self)
		=> (self.Next() & 1) == 0;

	public static bool NextBool(this Random self, float percent)
		=> self.Next() / (float)int.MaxValue <= percent;
}
