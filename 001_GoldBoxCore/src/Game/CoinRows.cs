namespace GoldBox.Core.Game;

// The coin rows: what kind of coin a money row names, and the resource key of
// its label.
public static class CoinRows
	{
	// The kind of coin a row names, or -1 for anything but money: copper through
	// gems and jewelry — gold and gems told apart by the second letter
	public static int KindOf(string row)
	{
		int i = 0;
		while (i < row.Length && row[i] == ' ') i++;
		// Leading spaces are skipped, and a blank row names no coin.
		if (i >= row.Length) return -1;
		switch (row[i])
		{
			case 'C': return 0;
			case 'S': return 1;
			case 'E': return 2;
			// Only the first letter is case-sensitive. The second is upper-cased, so "Ge" and "GE"
			// are gems, while "Gold" is gold.
			case 'G': return i + 1 < row.Length && Up(row[i + 1]) == 'E' ? 5 : 3;
			case 'P': return 4;
			case 'J': return 6;
			default: return -1;
		}
	}

	// The label for a kind, as a resource key so the string table decides what
	// the reader sees.
	public static string? LabelKey(int kind) => kind switch
		{
			0 => "Msg.CoinCopper", 1 => "Msg.CoinSilver", 2 => "Msg.CoinElectrum",
			3 => "Msg.CoinGold", 4 => "Msg.CoinPlatinum", 5 => "Msg.CoinGems",
			6 => "Msg.CoinJewelry", _ => null,
		};

	private static char Up(char c) => c is >= 'a' and <= 'z' ? (char) (c - 32) : c;
}
