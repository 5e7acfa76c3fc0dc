using System.Collections.Generic;
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The training hall. It holds the hall's menu, the checks made before training, and
/// the level raise with its hit points and spells. It also takes the payment from the
/// character's coins.
/// </summary>
public static class TrainingHall
{
    /// <summary>The hall's menu entries. Their strings start at 1561 and lie
    /// forty-two apart.</summary>
    public enum Entry
    {
        Create = 0, Drop, Modify, Train, View, Add, Remove, Load, Save, Start, Quit
    }

    /// <summary>
    /// Entries lie 42 apart, so Train (3) maps to 1561 + 126 = 1687 and Quit (10) to 1981.
    /// </summary>
    public static int EntryString(Entry e) => 1561 + 42 * (int)e;

    /// <summary>Which menu entries are enabled. Training needs a current character
    /// and either a non-empty hall mask or the cheat.</summary>
    public static bool[] MenuFlags(bool hasCurrent, ushort hallMask, bool cheat,
        bool[]? defaults = null)
    {
        // There is one flag per Entry, indexed by its value.
        bool[] f = new bool[11];
        if (defaults != null)
        {
            // A shorter defaults array leaves the remaining flags false. The lines below overwrite
            // most entries whatever the defaults say.
            System.Array.Copy(defaults, f, System.Math.Min(defaults.Length, f.Length));
        }
        else
        {
            f[0] = f[5] = f[10] = true;   // Create, Add and Quit
        }
        // Drop, Modify, View, Remove, Save and Start need a current character.
        f[1] = f[2] = f[4] = f[6] = f[8] = f[9] = hasCurrent;
        f[3] = hasCurrent && (hallMask > 0 || cheat);
        // Load is enabled only when there is no current character.
        f[7] = !hasCurrent;
        return f;
    }

    public static readonly CreatureRef Status = CreatureField.Status;
    public static readonly CreatureRef Levels = CreatureField.Levels;
    /// <summary>
    /// This is the level byte of class index 5, the one Train watches for a new spell.
    /// </summary>
    public static readonly CreatureRef MageLevel = CreatureField.Levels + 5;
    public static readonly CreatureRef Race = CreatureField.Race;
    public static readonly CreatureRef Strength = CreatureField.Abilities;
    public static readonly CreatureRef Con = CreatureField.Abilities + 4;
    public static readonly CreatureRef ClassByte = CreatureField.Class;
    public static readonly CreatureRef Experience = CreatureField.Experience;
    public static readonly CreatureRef DrainLevels = CreatureField.DrainLevels;
    public static readonly CreatureRef DrainHp = CreatureField.DrainHp;
    public static readonly CreatureRef MaxHp = CreatureField.HpMax;
    public static readonly CreatureRef Hp = CreatureField.Hp;
    public static readonly CreatureRef RolledHp = CreatureField.HpRolled;
    public static readonly CreatureRef Known = CreatureField.SpellsKnown.PastEnd;
    public static readonly CreatureRef Slots = CreatureField.ClericSlots - 1;

    public const int Price = 1000;

    public const ushort HallMaskCell = 0x6DA8;   // 28072

    public static TrainingOffer Check(GoldBox.Core.Ecl.EclCharacter c,
        ushort hallMask, bool cheat, TrainingTables t)
    {
        // Both refusals return before Scan runs, so a refused character's experience is left as it
        // was.
        if (c[Status] != 0 && !cheat)
        {
            return new TrainingOffer(TrainingRefusal.NotConscious, 0);
        }

        if (Money.CharacterGold(c) < Price && !cheat)
        {
            return new TrainingOffer(TrainingRefusal.NoMoney, 0);
        }

        /* The scan's experience minimum, when there is one, is written back
           as the character's experience. */
        var (distinct, eligible, minimum) = Scan(c, cheat, t);
        // The four bytes are written low byte first. The write happens even when the hall later
        // refuses the class, and also under the cheat.
        if (minimum > 0)
        {
            c[Experience] = (byte)minimum;
            c[Experience + 1] = (byte)(minimum >> 8);
            c[Experience + 2] = (byte)(minimum >> 16);
            c[Experience + 3] = (byte)(minimum >> 24);
        }

        // Only the low byte of the hall mask counts; 0x0104 admits the 0x04 classes.
        byte pass = (byte)hallMask;
        if (cheat)
        {
            // The cheat offers every eligible class, whatever the hall admits.
            return new TrainingOffer(TrainingRefusal.None, eligible);
        }

        if ((distinct & pass) == 0)
        {
            return new TrainingOffer(TrainingRefusal.WrongClass, 0);
        }

        byte intersection = (byte)(eligible & pass);
        if (intersection == 0)
        {
            /* A class the hall admits is held, but none of them has the
               experience for its next level. */
            return new TrainingOffer(TrainingRefusal.NotEnoughExperience, 0);
        }

        return new TrainingOffer(TrainingRefusal.None, intersection);
    }

    /// <summary>Eligibility and held counts. Every class held adds its bit to
    /// Distinct. A class whose next level's threshold the experience reaches adds
    /// it to Eligible and may raise the experience minimum. The minimum stays 0
    /// when nothing qualifies.</summary>
    public static (byte Distinct, byte Eligible, int Minimum) Scan(GoldBox.Core.Ecl.EclCharacter c, bool cheat, TrainingTables t)
    {
        byte distinct = 0, eligible = 0;
        int minimum = 0;
        int xp = Xp(c);
        // Eight classes are read, from level bytes Levels to Levels + 7.
        for (int cls = 0; cls <= 7; cls++)
        {
            int held = Level(c, cls);
            // Levels are read signed, so level bytes from 128 to 255 count as not held.
            if (held <= 0)
            {
                continue;
            }
            byte bit = t.At(t.ClassBits + cls);
            // The bits are added, which matches a bitwise OR only while no two held classes share
            // a bit.
            distinct += bit;
            /* Past the race limit a class counts as held, but it is never
               eligible and adds nothing to the experience minimum. */
            if (LevelStats.RaceLimitStops(c, cls))
            {
                continue;
            }
            // A threshold of zero or less means the class has no next level and is never eligible.
            int average = t.Threshold(cls, held + 1);
            if ((average <= xp || cheat) && average > 0)
            {
                eligible += bit;
            }
            if (average <= 0 || (average > xp && !cheat))
            {
                continue;
            }
            // Experience that already reaches the level after next sets the minimum one point
            // below that threshold. For example, 7000 experience against a 5000 threshold gives
            // 4999. Across classes the largest such value is kept.
            int eligibility = t.Threshold(cls, held + 2);
            if (eligibility > 0 && xp >= eligibility && eligibility > minimum)
            {
                minimum = eligibility - 1;
            }
        }

        return (distinct, eligible, minimum);
    }

    /// <summary>The classes that train raises, each with the level it raises to.
    /// A class the character does not have is never raised.</summary>
    public static List<(int Cls, int NewLevel)> Raised(GoldBox.Core.Ecl.EclCharacter c, byte train, TrainingTables t)
    {
        List<(int, int)> raised = new List<(int, int)>();
        for (int cls = 0; cls <= 7; cls++)
        {
            if (Level(c, cls) > 0 && (t.At(t.ClassBits + cls) & train) != 0)
            {
                raised.Add((cls, Level(c, cls) + 1));
            }
        }
        return raised;
    }

    static sbyte Level(GoldBox.Core.Ecl.EclCharacter c, int cls) => (sbyte)c[Levels + cls];

    /// <summary>
    /// The value is little-endian, and a top byte of 128 or more makes it negative.
    /// </summary>
    static int Xp(GoldBox.Core.Ecl.EclCharacter c)
        => c[Experience] | (c[Experience + 1] << 8) | (c[Experience + 2] << 16) | (c[Experience + 3] << 24);

    /// <param name="train">the raise mask</param>
    /// <param name="random">a draw below a bound</param>
    /// <param name="learn">picks one of the learnable spells</param>
    public static void Train(GoldBox.Core.Ecl.EclCharacter c, byte train, bool cheat, TrainingTables t,
        System.Func<ushort, ushort> random, System.Func<IReadOnlyList<int>, int> learn)
    {
        // Pay does not check the coins held; Check's money test covers that unless the cheat is
        // on.
        if (!cheat)
        {
            Pay(c, Price, t);
        }

        /* Count the classes held and raise those in the mask; each raise gives
           back a share of the drained hit points and one drained level. */
        int populated = 0;
        // The level is taken before the raise so that a new mage level can be spotted after Apply.
        sbyte levelBefore = (sbyte)c[MageLevel];
        for (int index = 0; index <= 7; index++)
        {
            if (Level(c, index) <= 0)
            {
                continue;
            }
            // All held classes are counted, not only the raised ones. At least one must be held,
            // or the division below fails.
            populated++;
            if ((t.At(t.ClassBits + index) & train) == 0)
            {
                continue;
            }
            c[Levels + index]++;
            if (c[DrainLevels] > 0)
            {
                // Each raise returns one level's share of the drained hit points. With 12 over 3
                // levels, 12 - 4 leaves 8 over 2.
                c[DrainHp] = (byte)(c[DrainHp] - c[DrainHp] / c[DrainLevels]);
                c[DrainLevels]--;
            }
        }

        // The mage-level comparison runs after Apply, so it sees whatever Apply leaves in that
        // byte.
        LevelStats.Apply(c, t.Levels);

        /* A raised mage level is offered one learnable spell as known. */
        if ((sbyte)c[MageLevel] > levelBefore)
        {
            List<int> learnable = Learnable(c, t.Levels);
            if (learnable.Count > 0)
            {
                // The value learn returns is used as the spell number itself, so it must be one of
                // the listed numbers, not a position.
                c[Known + learn(learnable)] = 1;
            }
        }

        byte roll = HitDice(c, train, t, random);
        // The roll is split across the held classes, with at least 1: a roll of 10 over three
        // classes notes 3.
        int note = roll / populated;
        if (note == 0)
        {
            note = 1;
        }
        c[RolledHp] = (byte)(c[RolledHp] + note);
        // ConBonus is summed per held class, so dividing by the same count evens it out. A roll of
        // 8 with bonus 2 over two classes gains 5. A negative bonus is floored to 1.
        int rawGain = (roll + ConBonus(c, t)) / populated;
        if (rawGain < 1)
        {
            rawGain = 1;
        }
        // Damage already taken is kept: max 20 with hp 15, gaining 5, gives 25 and 20.
        byte wounded = (byte)(c[MaxHp] - c[Hp]);   // wraps, not clamps
        c[MaxHp] = (byte)(c[MaxHp] + rawGain);
        c[Hp] = (byte)(c[MaxHp] - wounded);
    }

    /// <summary>The hit dice rolled for the classes being raised. A class at level
    /// one gets no less than two thirds of its sides.</summary>
    public static byte HitDice(GoldBox.Core.Ecl.EclCharacter c, byte train, TrainingTables t,
        System.Func<ushort, ushort> random)
    {
        byte total = 0;
        for (int index = 0; index <= 7; index++)
        {
            if (Level(c, index) <= 0 || (t.At(t.ClassBits + index) & train) == 0)
            {
                continue;
            }
            byte sides = t.At(t.HitDiceSides + index);
            byte dice = FightRules.Dice(random, t.At(t.HitDiceCount + index), sides);
            // The level byte is read as it stands when called; in Train that is after the raise.
            // For sides of 8 the floor is 8 * 2 / 3 = 5.
            if (c[Levels + index] == 1 && dice < sides * 2 / 3)
            {
                dice = (byte)(sides * 2 / 3);
            }
            total += dice;
        }
        return total;
    }

    /// <summary>The constitution bonus summed over the classes held. For class
    /// byte 2, a constitution above 16 and above 17 each add one more.</summary>
    public static sbyte ConBonus(GoldBox.Core.Ecl.EclCharacter c, TrainingTables t)
    {
        byte total = 0;
        for (int index = 0; index <= 7; index++)
        {
            if (Level(c, index) > 0)
            {
                // The table is indexed by the constitution score and added once for each held
                // class.
                total += t.At(t.ConBonus + c[Con]);
                if (c[Con] > 16 && c[ClassByte] == 2)
                {
                    total++;
                }
                if (c[Con] > 17 && c[ClassByte] == 2)
                {
                    total++;
                }
            }
        }
        // The byte total is read back as signed, so a table byte of 255 counts as minus one.
        return (sbyte)total;
    }

    /// <summary>Every spell in the levels table that the character has slots for and
    /// does not already know.</summary>
    public static List<int> Learnable(GoldBox.Core.Ecl.EclCharacter c, LevelStatsTables t)
    {
        List<int> result = new List<int>();
        for (int number = 1; number <= 56; number++)
        {
            // Rows are 16 bytes apart. Their first two bytes, read as signed, go to SlotsFor.
            int row = t.SpellTable + 16 * number;
            if (CampSpells.SlotsFor(c, (sbyte)t.At(row), (sbyte)t.At(row + 1)) > 0
                && c[Known + number] == 0)
            {
                result.Add(number);
            }
        }
        return result;
    }

    /// <summary>Takes the price from the character's coins. It works from the first
    /// denomination on, and each takes one coin more than the rest still owed. What
    /// was overpaid comes back as change, from the last denomination down.</summary>
    public static void Pay(GoldBox.Core.Ecl.EclCharacter c, int gold, TrainingTables t)
    {
        // The price is counted in units of 1/200 gold, so 1000 gold is 200,000.
        int copper = gold * 200;
        sbyte k = 0;
        // The loop stops only once the amount owed reaches zero or below. Coins that cannot cover
        // it run k on until Value or Coin throws.
        while (copper > 0)
        {
            int value = Value(t, k);
            // Taking one coin more than the quotient overshoots the debt unless the coins run
            // short. With a denomination worth 200, 200,000 owed takes 1001 coins.
            ushort unit = (ushort)(copper / value + 1);
            int where = Coin(c, k);
            ushort held = c.Word(where);
            if (held < unit)
            {
                unit = held;    /* a short denomination gives what it has */
            }
            copper -= unit * value;
            c.SetWord(where, (ushort)(held - unit));
            k++;
        }
        // An exact payment leaves no change.
        if (copper >= 0)
        {
            return;
        }

        copper = -copper;
        // Change counts down from denomination 4, each taking as many whole coins as fit the
        // overpayment.
        k = 4;
        while (copper > 0)
        {
            int value = Value(t, k);
            ushort given = (ushort)(copper / value);
            copper -= given * value;
            int where = Coin(c, k);
            c.SetWord(where, (ushort)(c.Word(where) + given));
            k--;
        }
    }

    /// <summary>The value of denomination k. A zero value halts the program.</summary>
    static int Value(TrainingTables t, sbyte k)
    {
        int value = t.Dword(t.CoinValues + 4 * k);
        if (value == 0)
        {
            throw new ProgramHaltException(200, "training payment: long division by zero (START 0xBA5D)");
        }
        return value;
    }

    static int Coin(GoldBox.Core.Ecl.EclCharacter c, sbyte k)
    {
        // Coins are 16-bit words two bytes apart. The check keeps both bytes of the word inside
        // the record.
        int where = c.OffsetOf(Money.Coins) + 2 * k;
        if (where < 0 || where + 1 >= c.Record.Length)
        {
            throw new System.InvalidOperationException($"training payment reads past the record (coin {k}) [?]");
        }
        return where;
    }
}
