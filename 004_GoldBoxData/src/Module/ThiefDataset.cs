/*
 * Defines immutable records for the thief base tables: skills for each race, and a dexterity table
 * whose rows each give five skill values for one dexterity score. The table's lowest and highest
 * scores are constants, so a row's position can be worked out from its score.
 */
using System.Collections.Generic;

namespace GoldBox.Data.Module {
    // Class-thief base tables.
    public sealed record ThiefRace
    {
        public required int Race { get; init; }
        public required ThiefSkills Skills { get; init; }
    }

    public sealed record ThiefDexTable
    {
        public const int FirstDexterity = 9;
        /// <summary>
        /// Both bounds are inclusive, giving 18 - 9 + 1 = 10 scores; with one ascending row per
        /// score, dexterity 12 sits at index 12 - 9 = 3.
        /// </summary>
        public const int LastDexterity = 18;

        public required int DsOffset { get; init; }
        /// <summary>Dex 9..18 ascending.</summary>
        public required List<ThiefDex> Dexterity { get; init; }
    }

    public sealed record ThiefDex
    {
        public required int Dexterity { get; init; }
        /// <summary>
        /// Only Dexterity is required, and any skill value left out of an initialiser is 0.
        /// </summary>
        public int PickPockets { get; init; }
        public int OpenLocks { get; init; }
        public int FindTraps { get; init; }
        public int MoveSilently { get; init; }
        public int HideInShadows { get; init; }
    }
}
