using System.Collections.Generic;

namespace GoldBox.Data.Module.Cotab;

/// <summary>
/// The area names of Curse's area scripts.
/// </summary>
public static class CotabAreaNames
{
	/// <summary>Area id to name.</summary>
	public static readonly IReadOnlyDictionary<int, string> Scripts =
		new Dictionary<int, string>
		{
			[1] = "TILVERTON", [2] = "TILVERTON", [3] = "TILVERTON SEWERS",
			[4] = "FIRE KNIVES HIDEOUT", [16] = "YULASH", [17] = "PIT OF MOANDER",
			[32] = "ZHENTIL KEEP", [34] = "BEHOLDER CAVE", [49] = "HAP",
			[51] = "WIZARD'S TOWER", [64] = "MYTH DRANNOR",
			[67] = "GRAND RUINED TEMPLE", [80] = "WILDERNESS", [81] = "WILDERNESS",
		};

	/// <summary>The area name for <paramref name="script"/>, null when unknown.</summary>
	public static string Area(int script) => Scripts.GetValueOrDefault(script);
}
