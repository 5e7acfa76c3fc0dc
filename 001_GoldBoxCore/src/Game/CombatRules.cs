using System;
using System.Collections.Generic;
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The original combat program's numbers, and the experience rules it applies (p4: 008C, 019D, 01CA).
/// </summary>
public static class CombatRules
{
    /// <summary>From a creature record, beyond <see cref="CreatureField"/> — the combat program's own view of it (p4 008C, 019D).</summary>
    public static readonly CreatureRef
        Str = CreatureField.Abilities + 0, Int = CreatureField.Abilities + 1, Wis = CreatureField.Abilities + 2, Dex = CreatureField.Abilities + 3,
        Class = (CreatureRef)CreatureField.Class, LevelHighest = (CreatureRef)CreatureField.LevelHighest, Npc = (CreatureRef)CreatureField.Npc, Money = (CreatureRef)CreatureField.Money,
        Experience = (CreatureRef)CreatureField.Experience, HpRolled = (CreatureRef)CreatureField.HpRolled, XpBase = (CreatureRef)CreatureField.XpBase, XpPerRolledHp = (CreatureRef)CreatureField.XpPerRolledHp,
        Status = (CreatureRef)CreatureField.Status, InPlay = (CreatureRef)CreatureField.InPlay, Hostile = (CreatureRef)CreatureField.Hostile, AutoCombat = (CreatureRef)CreatureField.AutoCombat, HpCurrent = (CreatureRef)CreatureField.Hp;

    /// <summary>From an item record, beyond <see cref="ItemField"/>.</summary>
    public const int ItemPlus = 50, ItemEquipped = 52, ItemValue = 58;

    /// <summary>
    /// Pick the next combatant whose turn it is, the original's own way: walk the living in order, one d100 roll apiece, and keep whoever out-initiatives the best so far (or ties it with at least as good a roll) (p4: 1181E).
    /// </summary>
    public static int? NextCreature(IReadOnlyList<sbyte> initiatives, Func<int> d100)
    {
        int bestInitiative = 0, bestRoll = 0;
        int? creature = null;
        for (int i = 0; i < initiatives.Count; i++)
        {
            // The die is rolled for every entry, winner or not, so the d100 stream always advances
            // by exactly the list's count. Only the low byte of each roll is compared.
            int roll = (byte)d100();
            int initiative = initiatives[i];
            // A strictly higher initiative takes this roll as the bar, so the test below passes
            // and this creature wins whatever the earlier rolls were.
            if (initiative > bestInitiative)
                bestRoll = roll;
            // On equal initiative a later creature displaces the holder when its roll is at least
            // as high, so exact ties of both go to the later one.
            if (initiative >= bestInitiative && roll >= bestRoll)
            {
                bestRoll = roll;
                bestInitiative = (byte)initiative;
                creature = i;
            }
        }
        // Null when nobody beat zero. An empty list, or only zero or negative initiatives, picks
        // no one, even if a zero-initiative tie set creature.
        return bestInitiative != 0 ? creature : null;
    }

    /// <summary>A creature's 16-bit award, which scales with its rolled hit points (p4: 008C).</summary>
    public static int CreatureExperience(EclCharacter c) => c.Word(XpBase) + (short)(ushort)(c[HpRolled] * c[XpPerRolledHp]);

    /// <summary>A roster's point total, the original's (p4: 01CA) word for word.</summary>
    public static int PoolExperience(IReadOnlyList<uint> pool) =>
        (int)pool[0] / 200 + (int)pool[1] / 20 + (int)pool[2] / 2 + (int)pool[3] + (int)pool[4] * 5 + (int)pool[5] * 250 + (int)pool[6] * 2200;

    /// <summary>An enchanted item's award; zero unless it is positive, four hundred times the enchantment (p4: 01F8).</summary>
    public static int ItemExperience(byte[] item)
    {
        var plus = (sbyte)item[ItemPlus];
        // The product wraps to signed 16 bits: +3 gives 1200, but +82 or more (32800 and up) comes
        // out negative.
        return plus > 0 ? (short)(ushort)(plus * 400) : 0;
    }

    /// <summary>What a class is worth out of a creature's share (p4: 0155).</summary>
    public static int ExperienceFor(EclCharacter c, int share)
    {
        // Prime means 16 or over, and it adds a tenth rounded down: share 95 gives 9 + 95 = 104.
        static bool Prime(CreatureRef ability, EclCharacter c) => c[ability] > 15;
        return c[Class] switch
        {
            0 => Prime(Wis, c) ? share / 10 + share : share,
            2 => Prime(Str, c) ? share / 10 + share : share,
            5 => Prime(Int, c) ? share / 10 + share : share,
            6 => Prime(Dex, c) ? share / 10 + share : share,
            8 or (>= 10 and <= 14) or 16 => share / 2,
            9 or 15 => share / 3,
            _ => share,
        };
    }

    /// <summary>Credit a share to every ally still able to take it; in original word order, so the awards land byte for byte (p4: 012C).</summary>
    public static void AwardExperience(IEnumerable<EclCharacter> list, int share)
    {
        foreach (var c in list)
            if (c[InPlay] != 0 && c[Status] != 1)
            {
                // Four bytes, low byte first. The sum wraps modulo 2^32, and a negative share
                // subtracts.
                var accrued = (uint)(c[Experience] | c[Experience + 1] << 8 | c[Experience + 2] << 16 | c[Experience + 3] << 24);
                accrued += (uint)ExperienceFor(c, share);
                c[Experience] = (byte)accrued;
                c[Experience + 1] = (byte)(accrued >> 8);
                c[Experience + 2] = (byte)(accrued >> 16);
                c[Experience + 3] = (byte)(accrued >> 24);
            }
    }
}
