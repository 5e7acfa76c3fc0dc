using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

public static class LootRules
{
	// The memorised detect spells that the treasure menu can offer.
	public const int ClericDetect = 5, MageDetect = 11;
	private const int Slots = 21;
	private static readonly CreatureRef Memorised = CreatureField.SpellsMemorised;

	public static int DetectSpell(EclCharacter? current, bool items)
	{
		// No detect is offered without items or a current character.
		if (!items || current == null) return 0;
		for (int i = 0; i < Slots; i++)
		{ var s = current[Memorised + i]; if (s == ClericDetect || s == MageDetect) return current[Memorised + i]; }
		return 0;
	}

	// Order is View, Take, Pool, Share, then Detect and Exit; words for
	// missing money or items are left out.
	public static IReadOnlyList<string> MenuWords(bool money, bool items, bool detect)
	{
		var words = new List<string>();
		// Share needs coins, and Take needs coins or items.
		if (money) words.AddRange(["View", "Take", "Pool", "Share"]);
		else if (items) words.AddRange(["View", "Take", "Pool"]);
		else words.AddRange(["View", "Pool"]);
		if (detect) words.Add("Detect");
		words.Add("Exit");
		return words;
	}

	// Direct V, T, S, and D only while Detect is on the menu line.
	public static string? ExtendedKey(byte scan, bool detectOnLine) => scan switch
	{ 86 => "View", 84 => "Take", 83 => "Share", 68 when detectOnLine => "Detect", _ => null };

	// The steps of taking treasure. The menu repeats while both coins and
	// items remain and Exit or Escape was not chosen.
	public sealed class TakeSteps
	{
		public required Func<(bool Money, bool Items)> Flags { get; init; }
		public required Func<byte> Menu { get; init; }
		public required Action Coins { get; init; }
		public required Action Items { get; init; }
		public required Action<byte> Select { get; init; }
		public required Action Redraw { get; init; }
		public required Action PartyList { get; init; }
	}

	public static void Take(TakeSteps s)
	{
		var (money, items) = s.Flags();
		// Without coins the item step runs directly, even when there are no items.
		if (!money) { s.Items(); return; }
		if (!items) { s.Coins(); s.Redraw(); return; }
		bool stop;
		do
		{
			var k = s.Menu();
			stop = false;
			switch (k)
			{
				// Keys not listed here do nothing but refresh the party list and loop.
				case 77: s.Coins(); s.Redraw(); break;
				case 73: s.Items(); break;
				case 0 or 69: stop = true; break;
				case 71 or 79: s.Select(k); break;
			}
			// Flags are read again after each choice, so the loop ends once coins or items run
			// out.
			s.PartyList();
			(money, items) = s.Flags();
		}
		while (!stop && money && items);
	}

	// Takes the chosen items until the page returns another key or the
	// treasure runs out.
	public static void TakeItems<T>(IList<T> treasure, Func<int, (byte Key, int Index)> page, Func<T, bool> give, Action redraw)
	{
		int offset = 0;
		while (true)
		{ var (key, index) = treasure.Count == 0 ? ((byte)0, -1) : page(offset);
			if ((key == 13 || key == 84) && index >= 0 && index < treasure.Count)
			{ offset = index; if (give(treasure[index])) { treasure.RemoveAt(index); if (treasure.Count == 0) break; } }
			else break;
		}
		// Runs once on every exit.
		redraw();
	}

	// Casts the detect spell in camp without a target.
	public static CampCast.Outcome Detect(CampCast cast, int spell, CampCast.Hooks? hooks = null)
	{ var desynced = false; return cast.Run(spell, false, hooks ?? new CampCast.Hooks(), ref desynced); }
}
