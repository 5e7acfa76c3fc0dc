using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The remaining party commands: training, stat repair, healing, drain repair, the race
/// change, class conversion and the inventory tools.
/// </summary>
public static class PartyTools
{
    public const int ItemHidden = 53;
    public const int ItemCount = 57;
    public const int ItemType = 46;
    public const int ItemPlus = 50;
    public const int ItemReadied = 52;
    public const int Human = 7;
    public const int MaxItems = 16;

    public static readonly CreatureRef Status = CreatureField.Status;
    public static readonly CreatureRef Race = CreatureField.Race;
    public static readonly CreatureRef ClassByte = CreatureField.Class;
    public static readonly CreatureRef Levels = CreatureField.Levels;
    public static readonly CreatureRef Hp = CreatureField.Hp;
    public static readonly CreatureRef HpMax = CreatureField.HpMax;
    public static readonly CreatureRef DrainLevels = CreatureField.DrainLevels;
    public static readonly CreatureRef Npc = CreatureField.Npc;
    public static readonly CreatureRef Auto = CreatureField.AutoCombat;

    /// <summary>
    /// While training would raise the character, train them, at most 40 times. Returns the
    /// number of times trained.
    /// </summary>
    public static int LevelUp(EclCharacter c, TrainingTables t, Func<ushort, ushort> random,
        Func<IReadOnlyList<int>, int> learn)
    {
        // Training needs status 0 and a nonzero mark from Scan. Each Train can change both, so
        // they are rechecked on every pass, and 40 bounds the loop.
        int n = 0;
        while (c[Status] == 0 && n < 40)
        {
            byte mark = TrainingHall.Scan(c, false, t).Item2;
            if (mark == 0) break;
            TrainingHall.Train(c, mark, true, t, random, learn);
            n++;
        }
        return n;
    }

    /// <summary>
    /// The classes and levels training would raise the character to; empty when the
    /// character cannot be raised at all.
    /// </summary>
    public static System.Collections.Generic.List<(int Class, int Level)> CanRise(EclCharacter c, TrainingTables t)
    {
        // A character with a nonzero status can never be raised.
        if (c[Status] != 0) return [];
        byte mark = TrainingHall.Scan(c, false, t).Item2;
        return mark != 0 ? TrainingHall.Raised(c, mark, t) : [];
    }

    /// <summary>
    /// Recompute stat bonuses from the current classes, levels and race.
    /// </summary>
    public static void FixStats(EclCharacter c, LevelStatsTables t) => LevelStats.Apply(c, t);

    /// <summary>
    /// Keep healing while the character is wounded, stopping when a heal fails or heals
    /// nothing, or once 256 hit points have been healed. Returns the hit points healed.
    /// </summary>
    public static int EncampFix(EclCharacter c, Func<EclCharacter, bool> heal)
    {
        var healed = 0;
        // The loop also stops when a heal changes nothing, so a heal that keeps succeeding without
        // effect cannot spin forever.
        while (c[Hp] < c[HpMax] && healed < 256)
        {
            byte before = c[Hp];
            if (!heal(c) || c[Hp] == before) break;
            healed += c[Hp] - before;
        }
        return healed;
    }

    /// <summary>Remove drained levels one at a time.</summary>
    public static int FixDrain(EclCharacter c, FightSpells spells)
    {
        int n = 0;
        // The loop stops once no restoration class applies, or after 40 levels.
        while (c[DrainLevels] > 0 && n < 40 && spells.RestorationClass(c) is not null)
        {
            spells.RestoreLevel(c, 0x38);
            n++;
        }
        return n;
    }

    /// <summary>
    /// Set the race to human and return the old race for restoring; null when the race is
    /// not one of 1 to 6.
    /// </summary>
    public static byte? RaceHack(EclCharacter c)
    {
        byte race = c[Race];
        // Only races 1 to 6 are changed. Race 7 is the value of Human.
        if (race is < 1 or > 6) return null;
        c[Race] = 7;
        return race;
    }

    public static void RestoreRace(EclCharacter c, byte race) => c[Race] = race;

    /// <summary>
    /// Whether a character may change from one class to another: they must be single-class
    /// in the old class at level 1, meet the new class's ability minimums, and have an
    /// alignment the new class allows, both read from the data table.
    /// </summary>
    public static ConvertRefusal CanConvert(EclCharacter c, int from, int to, byte[] data)
    {
        // Offsets outside data read as 0, which sets no ability minimum and an alignment count of
        // 0.
        byte At(int o) => o >= 0 && o < data.Length ? data[o] : (byte)0;

        if (c[ClassByte] != from) return ConvertRefusal.NotSingleClass;
        // Levels are read as signed, so only a positive level in another class refuses the change.
        for (int x = 0; x < 8; x++) if (x != from && (sbyte)c[Levels + x] > 0) return ConvertRefusal.NotSingleClass;
        if (c[Levels + from] != 1) return ConvertRefusal.NotLevelOne;
        for (int a = 0; a < 6; a++)
            if (c[CreatureField.Abilities + a] < At(CreationTables.ClassMinimums + to * 6 + a)) return ConvertRefusal.Abilities;

        // Each class has a ten-byte record: a count, then up to nine allowed alignments. A count
        // of 0 allows any alignment.
        int n = At(CreationTables.AlignmentsByClass + 10 * to);
        if (n > 0)
        {
            bool ok = false;
            for (int i = 1; i <= n && i < 10; i++) ok |= At(CreationTables.AlignmentsByClass + 10 * to + i) == c[CreatureField.Alignment];
            if (!ok) return ConvertRefusal.Alignment;
        }
        return ConvertRefusal.None;
    }

    /// <summary>
    /// Move the levels of the old class to the target class, set the class byte and
    /// recompute the stats. Spell slots are not migrated.
    /// </summary>
    public static void ConvertClass(EclCharacter c, int from, int to, LevelStatsTables t)
    {
        // The levels are copied before the old ones are cleared, so from and to must differ or the
        // level ends at 0.
        c[Levels + to] = c[Levels + from];
        c[Levels + from] = 0;
        c[ClassByte] = (byte)to;
        LevelStats.Apply(c, t);
    }

    /// <summary>
    /// Whether a converted thief or bard sweeps at their class level rather than at the
    /// stored sweep level.
    /// </summary>
    public static Func<bool> ConvertedSweeps { get; set; } = () => false;

    /// <summary>
    /// The stored level is raised only when the switch is on, the class is 3 or 4, the character is
    /// not hostile and has no positive level at index 2. Stored 2 with class level 5 gives 5.
    /// </summary>
    public static byte SweepBudget(EclCharacter c)
    {
        byte stored = c[CreatureField.SweepLevel];
        if (!ConvertedSweeps()) return stored;
        int cls = c[ClassByte];
        if ((cls != 3 && cls != 4) || c[CreatureField.Hostile] != 0 || (sbyte)c[Levels + 2] > 0) return stored;
        sbyte level = (sbyte)c[Levels + cls];
        return level > stored ? (byte)level : stored;
    }

    public static int CopyInventory(EclCharacter from, EclCharacter to)
    {
        int n = 0;
        // The snapshot lets a character copy to itself without changing the list being read.
        // Copying stops at 16 items.
        foreach (byte[] item in from.Items.ToList())
        {
            if (to.Items.Count >= MaxItems) break;
            // The clone keeps the copy's bytes apart from the original's, so clearing the readied
            // byte leaves the source readied.
            byte[] copy = (byte[])item.Clone();
            copy[ItemReadied] = 0;
            to.Items.Add(copy);
            n++;
        }
        return n;
    }

    public static int IdentifyAll(EclCharacter c)
    {
        int n = 0;
        foreach (byte[] item in c.Items)
        {
            if (item[ItemHidden] != 0)
            {
                item[ItemHidden] = 0;
                n++;
            }
        }
        return n;
    }

    public static readonly byte[] AmmoTypes = [73, 28, 9];
    public static readonly (int From, int To)[] Conversions = [(2, 3), (2, 4), (6, 7)];

    public static int TopUpAmmo(EclCharacter c, int amount, int maxPlus)
    {
        int n = 0;
        // The count is one byte, hence 1 to 255. An amount of 20 raises a stack of 5 to 20. A
        // stack of 0, or one already at 20, is left alone.
        amount = Math.Clamp(amount, 1, 255);
        foreach (byte[] item in c.Items)
        {
            // The plus is compared as signed, so negative pluses always pass the maxPlus test.
            if (AmmoTypes.Contains(item[ItemType]) && item[ItemCount] >= 1 && item[ItemCount] < amount && (sbyte)item[ItemPlus] <= maxPlus)
            {
                item[ItemCount] = (byte)amount;
                n++;
            }
        }
        return n;
    }

    public static int QuickOff(IEnumerable<EclCharacter> party)
    {
        int n = 0;
        foreach (EclCharacter c in party)
            if (c[Npc] < 0x80 && c[Status] != 1 && c[Auto] != 0)
            {
                c[Auto] = 0;
                n++;
            }
        return n;
    }

    /// <summary>
    /// Sort the items: readied items before unreadied ones, then by the base item table's
    /// first byte for the item's type, by type, by plus (highest first) and by the original
    /// order. Returns whether the order changed.
    /// </summary>
    public static bool SortItems(EclCharacter c, BaseItemTable items)
    {
        // The original index as the last key keeps equal items in their order. A negative plus
        // sorts after a plus of 0.
        var sorted = c.Items
            .Select((it, i) => (it, i))
            .OrderBy(x => x.it[ItemReadied] == 0 ? 1 : 0)
            .ThenBy(x => items[x.it[ItemType], 0])
            .ThenBy(x => x.it[ItemType])
            .ThenByDescending(x => (sbyte)x.it[ItemPlus])
            .ThenBy(x => x.i)
            .Select(x => x.it)
            .ToList();

        // Items are compared by reference, so the list is rewritten only when the order actually
        // moved.
        if (sorted.SequenceEqual(c.Items)) return false;
        c.Items.Clear();
        c.Items.AddRange(sorted);
        return true;
    }

    public enum ConvertRefusal
    {
        None,
        NotSingleClass,
        NotLevelOne,
        Abilities,
        Alignment,
    }
}
