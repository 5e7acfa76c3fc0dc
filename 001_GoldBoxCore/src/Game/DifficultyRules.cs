using System;
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// Where one game's creature record keeps the hostile flag and the two hit point pools (plv).
/// </summary>
public readonly record struct DifficultyRecord(int Hostile, int HpMax, int HpCurrent)
{
    /// <summary>Pool of radiance's own record (plv 118813).</summary>
    public static DifficultyRecord Por { get; } = new(270, 50, 283);

    /// <summary>Secret of the silver blades's own record (plv 118bdd).</summary>
    public static DifficultyRecord Sotsb { get; } = new(424, 112, 437);
}

/// <summary>
/// Monster hit point scaling for the difficulty setting the external driver hands the original program (plv).
/// </summary>
public static class DifficultyRules
{
    /// <summary>Sharpen one encounter monster's pools for a difficulty, each at <paramref name="level"/> <c>HP * (level + 2) / 4</c> by rounding down, floored at one (plv 117a85).</summary>
    /// <param name="at">The record to read against; <see cref="DifficultyRecord.Por"/> or <see cref="DifficultyRecord.Sotsb"/>.</param>
    public static void ScaleMonster(EclCharacter c, DifficultyLevel level, DifficultyRecord at)
    {
        int n = (int)level;
        // Only records whose hostile byte is exactly 1, at levels 0 to 4, are touched. Level 2
        // leaves pools as they are, 0 halves them, and 4 multiplies by 1.5.
        if (c[at.Hostile] != 1 || n < 0 || n >= 5)
            return;
        c[at.HpCurrent] = Scale(c[at.HpCurrent], n);
        c[at.HpMax] = Scale(c[at.HpMax], n);
        // If either pool rounds to zero, both become 1: max 10, current 1 at level 0 gives 5 and
        // 0, so both end at 1.
        if (c[at.HpCurrent] == 0 || c[at.HpMax] == 0)
            c[at.HpCurrent] = c[at.HpMax] = 1;
    }

    /// <summary>One pool under one level, the program's own rounding, clipped at the byte's own ceiling (patch.c56 §difficulty-scale).</summary>
    public static byte Scale(byte hp, int level) => (byte)Math.Min(0xFF, hp * (level + 2) / 4);

    /// <summary>The caller's own product, which the byte store it lands in does not clip, so a monster on more than <c>0x3FC / (level + 2)</c> hit points wraps on the stored byte (patch.c56 §difficulty-scale).</summary>
    public static byte ScaleAsProgram(byte hp, int level) => (byte)(hp * (level + 2) / 4);
}
