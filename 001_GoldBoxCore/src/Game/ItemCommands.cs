/*
 * Ready toggles an item's readied byte in place. Unreadying is refused only for a cursed item.
 * Readying runs the hands, slot, extra-slot and class checks in that order, and each failing check
 * overwrites the refusal, so the last one to fail is reported. The result holds the refusal, the
 * equipment entry in the way for a taken slot, and whether a message is due. Drop removes the item
 * only when confirmed.
 */
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

// FXSCRN.C:163-290 — InventoryOption ReadyItem.
public readonly record struct ReadyResult(ReadyRefusal Refusal, byte[]? InTheWay, bool Message);

public static class ItemCommands
{
	public static readonly CreatureRef HandsUsed = CreatureField.HandsUsed;
	public static readonly CreatureRef ClassMask = CreatureField.ItemUsability;
	public static readonly CreatureRef AutoCombat = CreatureField.AutoCombat;
	public const int Readied = 52;
	public const int Cursed = 54;
	public const int Kind = 62;

	// SpecOption 10. Only the readied flag changes; artifacts run their handler.
	public static ReadyResult Ready(BaseItemTable items, EclCharacter c, byte[] item, byte context,
		Action<EclCharacter, byte[], bool>? handler)
	{
		// Kind above 127 (high bit set) marks an artifact. Its handler gets true on unreadying and
		// false on readying.
		var artifact = item[Kind] > 127;
		if (item[Readied] != 0)
		{
			if (item[Cursed] != 0)
				return new(ReadyRefusal.Cursed, null, true);
			item[Readied] = 0;
			if (artifact && handler != null)
				handler(c, item, true);
			return new(ReadyRefusal.None, null, false);
		}
		var equipment = FightRules.Equipment(c, items);
		var type = item[46];
		var refusal = ReadyRefusal.None;
		// Example: HandsUsed 1 plus an item needing 2 hands gives 3 > 2, so HandsFull, unless a
		// later check overrides it.
		if (c[HandsUsed] + items[type, 1] > 2)
			refusal = ReadyRefusal.HandsFull;
		// Column 0 of the base item row is the slot. Slots 0..8 index the equipment array
		// directly, while slot 9 is checked against entry 10.
		var slot = items[type, 0];
		if (slot <= 8)
		{
			if (equipment[slot] != null)
				refusal = ReadyRefusal.SlotTaken;
		}
		else if (slot == 9 && equipment[10] != null)
			refusal = ReadyRefusal.SlotTaken;
		// These two types also clash with entries 11 and 12. Moving slot there makes the result
		// report that item as the one in the way.
		if (type == 73 && equipment[11] != null)
		{
			refusal = ReadyRefusal.SlotTaken;
			slot = 11;
		}
		if (type == 28 && equipment[12] != null)
		{
			refusal = ReadyRefusal.SlotTaken;
			slot = 12;
		}
		if ((items[type, 13] & c[ClassMask]) == 0)
			refusal = ReadyRefusal.WrongClass;
		switch (refusal)
		{
			case ReadyRefusal.None:
				item[Readied] = 1;
				if (artifact && handler != null)
					handler(c, item, false);
				return new(ReadyRefusal.None, null, false);
			case ReadyRefusal.SlotTaken:
				// The length check gives null instead of throwing when slot lies past the
				// equipment array.
				return new(refusal, slot < equipment.Length ? equipment[slot] : null, true);
			case ReadyRefusal.HandsFull:
				// Only camped (AUTO=5) refusals are silent (SpellsItems).
				return new(refusal, null, context != 5 || c[AutoCombat] == 0);
			default:
				return new(refusal, null, true);
		}
	}

	// RemoveMenu. Dropping = removal, and only when confirmed.
	public static bool Drop(EclCharacter c, byte[] item, bool yes) =>
		yes && c.Items.Remove(item);
}
