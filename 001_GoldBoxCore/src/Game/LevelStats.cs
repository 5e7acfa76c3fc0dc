/*
 * LevelStatsTables holds one byte blob plus offsets of the tables inside it. LevelStats reads
 * those tables to recompute a character's derived fields from the class levels at offsets 0..7.
 * Apply fills Thac0, highest level, attacks, cleric and mage slots and known cleric spells per
 * class, then calls SavingThrows and, for a thief level above zero, ThiefSkillsOf. RaceLimitStops
 * is separate and tests race level caps.
 */
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

// FXSCRN.C:51-162, the button-response half. Thac0 table rows are 11 bytes,
// SavingThrows rows 45, cleric and mage slot rows 3.
public sealed class LevelStatsTables
{
	public required byte[] Data { get; init; }
	public required int Thac0 { get; init; }
	public required int ClericSlots { get; init; }
	public required int MageSlots { get; init; }
	public required int SpellTable { get; init; } // 16-byte rows; offset 0 marks entries
	public required int Saves { get; init; }
	public required int ThiefBase { get; init; }
	public required int ThiefRace { get; init; }
	public required int ThiefDex { get; init; }

	/// <summary>
	/// Offsets outside the blob read as 0 instead of throwing.
	/// </summary>
	public byte At(int offset) => offset < 0 || offset >= Data.Length ? (byte)0 : Data[offset];
}

public static class LevelStats
{
	public static readonly CreatureRef Thac0Base = CreatureField.Thac0Base;
	public static readonly CreatureRef LevelHighest = CreatureField.LevelHighest;
	public static readonly CreatureRef FighterAttacks = CreatureField.BaseAttacks;
	public static readonly CreatureRef Levels = CreatureField.Levels;
	public static readonly CreatureRef Wisdom = CreatureField.Abilities + 2;
	public static readonly CreatureRef Strength = CreatureField.Abilities;
	public static readonly CreatureRef Dexterity = CreatureField.Abilities + 3;
	public static readonly CreatureRef Race = CreatureField.Race;
	public static readonly CreatureRef SlotsBase = CreatureField.ClericSlots - 1; // 1-based [0..3]
	public static readonly CreatureRef MageSlotsBase = CreatureField.MageSlots - 1;
	public static readonly CreatureRef KnownBase = CreatureField.SpellsKnown.PastEnd; // [spell], 1-based
	public static readonly CreatureRef Saves = CreatureField.Saves;
	public static readonly CreatureRef ThiefLevel = CreatureField.Levels + 6;
	public static readonly CreatureRef ThiefSkills = CreatureField.ThiefSkills - 1;

	/// <summary>
	/// Levels are read signed, so a stored 255 becomes -1.
	/// </summary>
	private static sbyte Level(EclCharacter c, int cls) => (sbyte)c[Levels + cls];

	// SetLevelStats. Thac0 takes the highest table value over the classes.
	public static void Apply(EclCharacter c, LevelStatsTables t)
	{
		// Reset to 0 first so the loop keeps the maximum over all eight classes.
		c[Thac0Base] = 0;
		for (int cls = 0; cls <= 7; cls++)
		{
			int level = Level(c, cls);
			var thac0 = t.At(t.Thac0 + (cls * 11) + level);
			if (thac0 > c[Thac0Base])
				c[Thac0Base] = thac0;
			// LevelHighest is only ever raised here, never reset, so an earlier higher value
			// stays.
			if ((sbyte)c[LevelHighest] < level)
				c[LevelHighest] = (byte)level;
			// Class 2 always sets attacks: 3 above level 6, otherwise 2, even at level 0.
			if (cls == 2)
				c[FighterAttacks] = level > 6 ? (byte)3 : (byte)2;
			else if (cls == 0 && level > 1)
			{
				// Example: level 4 reads slot bytes ClericSlots+13, +14 and +15.
				for (int slot = 1; slot <= 3; slot++)
					c[SlotsBase + slot] = t.At(t.ClericSlots + (level * 3) + slot);
				// This runs after the table values are written, so its increments build on the
				// fresh slots.
				WisdomBonus(c);
				// Spells 1..56 each have a 16-byte row. A spell becomes known when its first byte
				// is 0 and SlotsFor gives slots for the level in byte 1. Known flags are set here
				// but never cleared.
				for (int sp = 1; sp <= 56; sp++)
				{
					int row = t.SpellTable + (16 * sp);
					if (t.At(row) == 0 && CampSpells.SlotsFor(c, 0, (sbyte)t.At(row + 1)) > 0)
						c[KnownBase + sp] = 1;
				}
			}
			else if (cls == 5 && level > 1)
			{
				for (int slot = 1; slot <= 3; slot++)
					c[MageSlotsBase + slot] = t.At(t.MageSlots + (level * 3) + slot);
			}
		}
		// These run after the loop because they read the levels, not the per-class results.
		SavingThrows(c, t);
		if ((sbyte)c[ThiefLevel] > 0)
			ThiefSkillsOf(c, t);
	}

	// 178-180 are three separate fields, each raised on its own.
	public static void WisdomBonus(EclCharacter c)
	{
		// The thresholds overlap: wisdom 15 exceeds 12, 13 and 14, raising 178 twice and 179 once.
		// A field that is 0 is never raised.
		foreach (var (wisdom, bonus) in new[] { (12, 178), (13, 178), (14, 179), (15, 179), (16, 180) })
			if (c[Wisdom] > wisdom && c[bonus] > 0)
				c[bonus]++;
	}

	// Only classes with a level above zero take part; the lowest value wins.
	public static void SavingThrows(EclCharacter c, LevelStatsTables t)
	{
		for (int v = 0; v <= 4; v++)
		{
			// Starting at 20, a class can only lower the value. With no class above level 0 it
			// stays 20.
			c[Saves + v] = 20;
			for (int cls = 0; cls <= 7; cls++)
			{
				int level = Level(c, cls);
				if (level <= 0)
					continue;
				var save = t.At(t.Saves + (45 * cls) + (5 * level) + v);
				if (c[Saves + v] > save)
					c[Saves + v] = save;
			}
		}
	}

	public static void ThiefSkillsOf(EclCharacter c, LevelStatsTables t)
	{
		// Level and race are signed, so a negative value reads a row before the table start.
		int level = (sbyte)c[ThiefLevel], race = (sbyte)c[Race];
		for (int v = 1; v <= 8; v++)
		{
			var baseValue = t.At(t.ThiefBase + (8 * level) + v);
			var mod = (sbyte)t.At(t.ThiefRace + (8 * race) + v);
			// Example: base 10 with a racial mod of -15 clamps to 0. With a mod of -10 the else
			// branch also gives 0.
			if (mod < 0 && Math.Abs((int)mod) > baseValue)
				c[ThiefSkills + v] = 0;
			else
			{
				c[ThiefSkills + v] = (byte)(baseValue + mod);
				// Only skills 1..5 get the dexterity adjustment, from rows of 5 bytes indexed by
				// the dexterity score.
				if (v < 6)
					c[ThiefSkills + v] = (byte)(c[ThiefSkills + v] + (sbyte)t.At(t.ThiefDex + (5 * c[Dexterity]) + v));
			}
		}
	}

	// CheckRaceMax, FXSCRN.C:128-162. A chosen class is only refused for the
	// excess level.
	public static bool RaceLimitStops(EclCharacter c, int cls)
	{
		// True means the level has reached the race's cap for that class. Example: race 3, class 2
		// stops at level 6, or at level 5 when strength is below 18. Races other than 1..5 never
		// stop.
		int level = Level(c, cls);
		if (level <= 0)
			return false;
		var strength = c[Strength];
		return c[Race] switch
		{
			1 => cls == 2 && (level == 8 && strength == 17 || level == 7 && strength < 17),
			2 => cls == 2 && (level == 7 || level == 6 && strength == 17 || level == 5 && strength < 17),
			3 => cls == 2 && (level == 6 || level == 5 && strength < 18),
			4 => cls == 0 && level == 5 || cls == 2 && (level == 8 || level == 7 && strength == 17 || level == 6 && strength < 17),
			5 => cls == 2 && (level == 6 || level == 5 && strength == 17 || level == 4 && strength < 17),
			_ => false,
		};
	}
}
