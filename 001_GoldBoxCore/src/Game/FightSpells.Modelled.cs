using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

public sealed partial class FightSpells
{
    /// <summary>Character-record fields the spell routines read.</summary>
    public static readonly CreatureRef MaxHp = CreatureField.HpMax, Memorised = CreatureField.SpellsMemorised, ClericLevel = CreatureField.Levels, MageLevel = CreatureField.Levels + 5, HitDice = CreatureField.LevelHighest;

    /// <summary>
    /// Whether a cast spell stays in memory marked as cast instead of being
    /// forgotten. Off by default.
    /// </summary>
    public static Func<bool> KeepCastSpells { get; set; } = () => false;

    /// <summary>The spell numbers that have a routine.</summary>
    public static readonly int[] Modelled = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59, 60, 61, 62, 63, 64, 65, 66, 67 };
}
