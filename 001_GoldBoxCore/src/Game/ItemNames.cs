/*
 * Builds an item's display name from its record: an optional "* " marker, the count, then up to
 * three name words written from the third down to the first. Words that are zero or hidden are
 * skipped. At most one word takes a plural "s".
 */
using System.Globalization;
using System.Text;

namespace GoldBox.Core.Game;

// FXSCRN.C:331-420. Names are cut at 40 characters. Words without a name
// appear as #N placeholders.
public static class ItemNames
{
	private const int Type = 46;
	private const int Plus = 50;
	private const int SaveBonus = 51;
	private const int Hidden = 53;
	private const int Cursed = 54;
	private const int Count = 57;

	public static string Compose(byte[] item, Func<int, string?> word, bool detect = false)
	{
		var b = new StringBuilder();
		// The sbyte casts make bytes above 127 negative, so they don't set the marker.
		if (detect && ((sbyte)item[Plus] > 0 || (sbyte)item[SaveBonus] > 0 || item[Cursed] != 0))
			b.Append("* ");
		var count = item[Count];
		if (count > 0)
			b.Append(count.ToString(CultureInfo.InvariantCulture)).Append(' ');
		int mask = 0;
		// Word v is hidden by bit 3-v of Hidden. Example: all three words set and Hidden 1 hides
		// word 3, giving mask 3.
		for (int v = 1; v <= 3; v++)
			if (item[Type + v] != 0 && ((item[Hidden] >> 3 - v) & 1) == 0)
				mask |= 1 << (v - 1);
		bool plural = false;
		var primary = item[Type];
		for (int v = 3; v >= 1; v--)
		{
			if (((mask >> (v - 1)) & 1) == 0)
				continue;
			var code = item[Type + v];
			b.Append(word(code) ?? "#" + code.ToString(CultureInfo.InvariantCulture));
			var pluralMark = count >= 2 && !plural &&
				((1 << (v - 1)) == mask ||
				 (v == 1 && mask > 4 && primary != 86) ||
				 (v == 2 && (mask & 1) == 0) ||
				 (v == 3 && primary == 86) ||
				 ((primary == 28 || primary == 73) && item[49] != 177));
			if (pluralMark)
			{
				b.Append("s ");
				plural = true;
			}
			else
				b.Append(' ');
		}
		// The cut keeps the first 40 characters, trailing space included.
		return b.Length > 40 ? b.ToString(0, 40) : b.ToString();
	}
}
