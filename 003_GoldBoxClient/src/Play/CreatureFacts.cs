using System.Globalization;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

/// <summary>Effect names and colors per effect id byte. Resistance effects carry a flag of their own.</summary>
public static class EffectLabels
{
    /// <summary>
    /// Labels are not unique, and one label can sit under several ids, as PROT. EVIL does under 8
    /// and 45. Only Good entries set the resistance flag.
    /// </summary>
    private static readonly Dictionary<byte, (string Label, EffectKind Kind, bool Resistance)> Table = new()
    {
        [1] = ("BLESSED", EffectKind.Good, false),
        [2] = ("CURSED", EffectKind.Bad, false), [3] = ("+2 VS UNDEAD", EffectKind.Good, false),
        [8] = ("PROT. EVIL", EffectKind.Good, false), [9] = ("PROT. GOOD", EffectKind.Good, false),
        [10] = ("RESIST COLD", EffectKind.Good, true), [11] = ("CHARMED", EffectKind.Bad, false),
        [12] = ("ENLARGED", EffectKind.Good, false), [14] = ("FRIENDS", EffectKind.Good, false),
        [17] = ("SHIELD", EffectKind.Good, true), [20] = ("RESIST FIRE", EffectKind.Good, true),
        [21] = ("SILENCED", EffectKind.Bad, false),
        [23] = ("SPIRIT. HAMMER", EffectKind.Good, false), [25] = ("INVISIBLE", EffectKind.Good, false),
        [28] = ("MIRROR IMAGES", EffectKind.Good, false),
        [29] = ("DAMAGE -1/4", EffectKind.Good, true), [30] = ("COUGHING", EffectKind.Bad, false),
        [31] = ("HELPLESS", EffectKind.Bad, false),
        [32] = ("ANIMATED", EffectKind.Neutral, false), [33] = ("BLIND", EffectKind.Bad, false),
        [34] = ("DISEASED", EffectKind.Bad, false),
        [35] = ("SAVE, HIT +1", EffectKind.Good, false), [36] = ("BESTOWED CURSE", EffectKind.Bad, false),
        [37] = ("BLINKING", EffectKind.Good, false),
        [38] = ("STRENGTH", EffectKind.Good, false), [39] = ("HASTED", EffectKind.Good, false),
        [40] = ("STINKING CLOUD", EffectKind.Neutral, false),
        [41] = ("MISSILE DODGE", EffectKind.Good, true), [42] = ("SLOWED", EffectKind.Bad, false),
        [43] = ("STR LOSS", EffectKind.Bad, false),
        [44] = ("HP LOSS", EffectKind.Bad, false), [45] = ("PROT. EVIL", EffectKind.Good, false),
        [46] = ("PROT. GOOD", EffectKind.Good, false), [49] = ("PRAYER", EffectKind.Neutral, false),
        [50] = ("ROT, NO HEAL", EffectKind.Bad, false), [51] = ("SNAKE CHARMED", EffectKind.Bad, false),
        [52] = ("HELD", EffectKind.Bad, false), [53] = ("ASLEEP", EffectKind.Bad, false),
        [55] = ("POISONED", EffectKind.Bad, false), [56] = ("INVISIBLE", EffectKind.Good, false),
        [57] = ("ROT, CHA LOSS", EffectKind.Bad, false), [58] = ("CAN'T MOVE", EffectKind.Bad, false),
        [59] = ("REGENERATES", EffectKind.Good, false),
        [61] = ("FIRE GUARD", EffectKind.Good, true), [62] = ("HEALING", EffectKind.Good, false),
        [64] = ("POISON ATTACK", EffectKind.Neutral, false),
        [65] = ("POISON ATTACK", EffectKind.Neutral, false), [66] = ("POISON ATTACK", EffectKind.Neutral, false),
        [67] = ("PARALYZE HIT", EffectKind.Neutral, false), [68] = ("PARALYZE HIT", EffectKind.Neutral, false),
        [69] = ("PARALYZE HIT", EffectKind.Neutral, false), [70] = ("POISON ATTACK", EffectKind.Neutral, false),
        [71] = ("DISPLACED", EffectKind.Good, false), [72] = ("BLINKS", EffectKind.Good, false),
        [73] = ("RAKES", EffectKind.Neutral, false),
        [74] = ("HOLDING", EffectKind.Neutral, false), [75] = ("DRAINING BLOOD", EffectKind.Neutral, false),
        [76] = ("ATTACHES", EffectKind.Neutral, false), [77] = ("GRABS", EffectKind.Neutral, false),
        [78] = ("REVIVES", EffectKind.Good, false), [81] = ("FEAR AURA", EffectKind.Neutral, false),
        [82] = ("PARALYZE AURA", EffectKind.Neutral, false), [83] = ("STONE GAZE", EffectKind.Neutral, false),
        [84] = ("CHARM GAZE", EffectKind.Neutral, false), [85] = ("DRAIN 1 LEVEL", EffectKind.Neutral, false),
        [86] = ("DRAIN 2 LEVELS", EffectKind.Neutral, false),
        [87] = ("ROTTING TOUCH", EffectKind.Neutral, false), [88] = ("LIGHTNING BRTH", EffectKind.Neutral, false),
        [90] = ("POISON SV +CON", EffectKind.Good, true), [91] = ("NO SHOCK/M.M.", EffectKind.Good, true),
        [93] = ("FIRE HALVED", EffectKind.Good, true), [94] = ("BLUNT/STAB 1/2", EffectKind.Good, true),
        [96] = ("NEEDS +WEAPON", EffectKind.Good, true), [97] = ("MAGIC SV +CON", EffectKind.Good, true),
        [98] = ("REGENERATES", EffectKind.Good, false),
        [99] = ("REVIVES", EffectKind.Good, false), [102] = ("REVIVES", EffectKind.Good, false),
        [104] = ("MISSILE DODGE", EffectKind.Good, true), [105] = ("MAGIC RES. 50", EffectKind.Good, true),
        [106] = ("MAGIC RES. 15", EffectKind.Good, true), [107] = ("SLEEP/CHARM 90", EffectKind.Good, true),
        [108] = ("NO SLEEP/CHARM", EffectKind.Good, true), [109] = ("NO PARALYSIS", EffectKind.Good, true),
        [110] = ("NO COLD", EffectKind.Good, true), [111] = ("NO POISON/PARA", EffectKind.Good, true),
        [112] = ("NO FIRE", EffectKind.Good, true), [113] = ("FIRE -1/DIE", EffectKind.Good, true),
        [114] = ("SHOCK HALVED", EffectKind.Good, true), [115] = ("CUT/PIERCE 1/2", EffectKind.Good, true),
        [116] = ("+WEAPONS 1/2", EffectKind.Good, true), [117] = ("HURT BY HOLY W", EffectKind.Bad, false),
        [118] = ("COLD HALVED", EffectKind.Good, true), [119] = ("NEEDS +WEAPON", EffectKind.Good, true),
        [120] = ("MISSILE DODGE", EffectKind.Good, true), [121] = ("ACID BREATH", EffectKind.Neutral, false),
        [123] = ("NEEDS SILVER/+", EffectKind.Good, true), [124] = ("SLEEP/CHARM 30", EffectKind.Good, true),
        [125] = ("NO CHARM ETC.", EffectKind.Good, true),
    };

    /// <summary>
    /// An id missing from the table prints as "EFFECT n" and counts as Neutral, so Count never
    /// tallies it as good or bad.
    /// </summary>
    public static (string Label, EffectKind Kind) Of(byte id) =>
        Table.TryGetValue(id, out var v) ? (v.Label, v.Kind) : ($"EFFECT {id}", EffectKind.Neutral);

    /// <summary>Paper doll affect summary: how many good/bad effects a character carries.
    /// Resistance effects are skipped.</summary>
    public static (int Good, int Bad) Count(EclCharacter c)
    {
        int good = 0, bad = 0;
        foreach (var e in c.Effects)
        {
            // An empty entry has no id byte to read, so it is skipped before indexing. Resistance
            // entries are dropped before their kind is checked.
            if (e.Length == 0 || IsResistance(e[0])) continue;
            // Neutral effects fall through the switch and count toward neither total.
            switch (Of(e[0]).Kind)
            {
                case EffectKind.Good: good++; break;
                case EffectKind.Bad: bad++; break;
            }
        }
        return (good, bad);
    }

    /// <summary>True for resistance effects.</summary>
    public static bool IsResistance(byte id) => Table.TryGetValue(id, out var v) && v.Resistance;
}

/// <summary>The paper doll's numeric and identity line: record addresses the client needs
/// and the score parts the doll shows.</summary>
public static class CreatureFacts
{
    // Delegated to the shared rules layer (GoldBox.Core.Game.FightRules) — the same addresses
    // the turn AI reads.
    public const byte HeldEffect = 52;
    public const byte AsleepEffect = 53;

    public static readonly CreatureRef Hp = FightRules.Hp, HpMax = FightRules.HpMax;
    public static readonly CreatureRef Status = FightRules.Status, InPlay = FightRules.InPlay;
    public static readonly CreatureRef Hostile = FightRules.Hostile;
    public static readonly CreatureRef Thac0 = FightRules.Thac0;
    public static readonly CreatureRef Ac = FightRules.Ac, AcRear = FightRules.AcRear;
    public static readonly CreatureRef Movement = FightRules.Movement;
    public static readonly CreatureRef Abilities = (CreatureRef)CreatureField.Abilities;   // strength first
    public static readonly CreatureRef ExceptionalStrength = (CreatureRef)CreatureField.StrengthExceptional; // 1-100 inside an 18, else 0
    public static readonly CreatureRef Race = (CreatureRef)CreatureField.Race;
    public static readonly CreatureRef Class = (CreatureRef)CreatureField.Class;
    public static readonly CreatureRef Saves = (CreatureRef)CreatureField.Saves;       // five save targets
    public static readonly CreatureRef SaveBonus = (CreatureRef)CreatureField.SaveBonus;
    public static readonly CreatureRef HitDice = (CreatureRef)CreatureField.LevelHighest; // highest class level
    public static readonly CreatureRef DrainLevels = (CreatureRef)CreatureField.DrainLevels; // 255 = none
    public static readonly CreatureRef Npc = (CreatureRef)CreatureField.Npc;           // bit7: named character / special monster
    public static readonly CreatureRef Levels = (CreatureRef)CreatureField.Levels;       // eight class slots
    public static readonly CreatureRef Xp = (CreatureRef)CreatureField.Experience;     // u32 LE
    // Main-attack parts: base attacks, dice, sides, damage bonus.
    public static readonly CreatureRef AttacksBase = (CreatureRef)CreatureField.BaseAttacks,
        DamageDice = (CreatureRef)CreatureField.Dice, DamageSides = (CreatureRef)CreatureField.Sides,
        DamageBonus = (CreatureRef)CreatureField.DamageBonus;

    /// <summary>
    /// The byte is taken from 60 as an int, so a byte of 50 prints "10" and a byte above 60 prints
    /// a negative number.
    /// </summary>
    public static string SixtyMinus(byte b) => (60 - b).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Zero prints as "+0". -3 prints as "-3".
    /// </summary>
    public static string Signed(int v) => (v < 0 ? "-" : "+") + Math.Abs(v).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads the five save bytes that follow one another from Saves, in record order.
    /// </summary>
    public static int[] SaveTargets(EclCharacter c) => Enumerable.Range(0, 5).Select(i => (int)c[Saves + i]).ToArray();

    /// <summary>Named character or special monster (bit 7).</summary>
    public static bool IsNpc(EclCharacter c) => (c[Npc] & 0x80) != 0;

    /// <summary>Drained level count (255 = none).</summary>
    public static int Drained(EclCharacter c) => c[DrainLevels] == 255 ? 0 : c[DrainLevels];

    /// <summary>Strength as the doll prints it: "18" or "18(nn)" for exceptional 1-100.</summary>
    public static string StrengthText(EclCharacter c)
    {
        int str = c[Abilities], exceptional = c[ExceptionalStrength];
        // Only an 18 with a nonzero exceptional byte gets the suffix. A value of 100 prints as
        // "00", so 18 with 100 shows "18(00)" and 18 with 5 shows "18(05)".
        return str == 18 && exceptional > 0
            ? $"18({(exceptional == 100 ? 0 : exceptional):00})"
            : str.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Status mark column: H held, S asleep, ! helpless.</summary>
    public static char Mark(EclCharacter c) =>
        c.HasEffect(HeldEffect) ? 'H' : c.HasEffect(AsleepEffect) ? 'S' : FightRules.IsHelpless(c) ? '!' : ' ';

    /// <summary>Levels print only positive slots.</summary>
    public static string LevelsText(EclCharacter c) =>
        string.Join('/', Enumerable.Range(0, 8).Select(k => (sbyte)c[Levels + k]).Where(l => l > 0));

    /// <summary>
    /// Bytes are assembled little-endian, so 0x10, 0x27, 0, 0 gives 10000. A fourth byte of 128 or
    /// more makes the int negative.
    /// </summary>
    public static int Experience(EclCharacter c) => c[Xp] | c[Xp + 1] << 8 | c[Xp + 2] << 16 | c[Xp + 3] << 24;
}

/// <summary>The paper doll's Next line: experience still owed to the next level, the class the
/// line is about, its level, and the race's level ceiling for that class. Needed is null when no
/// class has a next threshold left.</summary>
public readonly record struct NextLevel(int? Needed, int Class, int Level, int? Limit)
{
    public static NextLevel Of(EclCharacter c, TrainingTables t)
    {
        // The smallest distance to a next-level threshold among classes the race limit does not
        // stop, the first such class winning ties. With none, the first class with a level takes
        // the line.
        int xp = CreatureFacts.Experience(c);
        int? best = null;
        // A value of -1 means no class has been chosen yet.
        int bestClass = -1, firstProgressing = -1;
        for (int k = 0; k < 8; k++)
        {
            // The sbyte cast makes slot bytes from 128 to 255 negative, so the next check skips
            // them along with zero.
            int lvl = (sbyte)c[CreatureFacts.Levels + k];
            if (lvl <= 0) continue;
            // This is set before the race-limit check, so a class that the limit stops can still
            // take the line as the fallback.
            if (firstProgressing < 0) firstProgressing = k;
            if (LevelStats.RaceLimitStops(c, k)) continue;
            int nextThreshold = t.Threshold(k, lvl + 1);
            // A threshold of zero or below means the table has no next level for this class.
            if (nextThreshold <= 0) continue;
            // The strict less-than keeps the earlier class on a tie. The distance goes negative
            // when xp is already past the threshold, and the most negative distance wins. With
            // thresholds 2500 and 2250 and 2000 xp, the second class wins with 250.
            if (best is null || nextThreshold - xp < best) { best = nextThreshold - xp; bestClass = k; }
        }
        // When the fallback class is used, Needed stays null.
        int cls = bestClass >= 0 ? bestClass : firstProgressing;
        // No slot holds a positive level, so the line has no class (-1) and level 0.
        if (cls < 0) return new NextLevel(null, -1, 0, null);
        int level = (sbyte)c[CreatureFacts.Levels + cls];
        return new NextLevel(best, cls, level, LimitOf(c, cls));
    }

    /// <summary>The race's ceiling for one of the record's classes: the first level from the
    /// current one up to 20 where LevelStats.RaceLimitStops holds, else null.</summary>
    public static int? LimitOf(EclCharacter c, int cls)
    {
        int level = (sbyte)c[CreatureFacts.Levels + cls];
        // Probing writes trial levels into the record, so it works on a cloned array and leaves
        // the caller's character untouched.
        var copy = new EclCharacter((byte[])c.Record.Clone(), c.Record.Length);
        // A zero or negative level starts the probe at 1. The current level is probed first, so a
        // class the limit already stops returns its own level.
        for (int probe = Math.Max(1, level); probe <= 20; probe++)
        {
            // The probe stays within 1 to 20, so the byte cast never wraps.
            copy[CreatureFacts.Levels + cls] = (byte)probe;
            if (LevelStats.RaceLimitStops(copy, cls)) return probe;
        }
        return null;
    }
}
