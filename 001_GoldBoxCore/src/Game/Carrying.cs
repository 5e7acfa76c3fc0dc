using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

public static class Carrying
{
    private static readonly CreatureRef Str = CreatureField.Abilities;
    private static readonly CreatureRef StrExceptional = CreatureField.StrengthExceptional;

    /// <summary>Strength up to 17 as is, 18 with its exceptional percentile as 18..23,
    /// 19..25 as 24..30, else null.</summary>
    public static int? StrengthCode(EclCharacter c)
    {
        byte s = c[Str];
        if (s <= 17) return s;
        if (s == 18)
        {
            byte m = c[StrExceptional];
            // A percentile of 0 means plain 18. Above 100, the code is null.
            return m == 0 ? 18 : m <= 50 ? 19 : m <= 75 ? 20 : m <= 90 ? 21 : m <= 99 ? 22 : m == 100 ? 23 : null;
        }
        // Strength 19 gives code 24, and 25 gives code 30.
        if (s <= 25) return s + 5;
        return null;
    }

    /// <summary>Weight allowance for a strength code.</summary>
    public static int AllowanceForCode(int code) => code switch
    {
        >= 1 and <= 3 => -350,
        4 or 5 => -250,
        6 or 7 => -150,
        12 or 13 => 100,
        14 or 15 => 200,
        16 => 350,
        >= 17 and <= 21 => 500 + 250 * (code - 17),
        >= 22 and <= 26 => 2000 + 1000 * (code - 22),
        27 => 7500,
        >= 28 and <= 30 => 9000 + 3000 * (code - 28),
        _ => 0,
    };

    /// <summary>
    /// A null code maps to 0, so the allowance is 0.
    /// </summary>
    public static int StrengthAllowance(EclCharacter c) => AllowanceForCode(StrengthCode(c) ?? 0);

    public static void RecalculateWeight(EclCharacter c) => c.SetWord(Money.Weight, Weight(c));

    /// <summary>Item weights times quantity plus coins; with a worn item of type 186 the
    /// total drops by 5,000, floor 0, but not below the worn weight.</summary>
    public static ushort Weight(EclCharacter c)
    {
        ushort total = 0, worn = 0;
        bool plate = false;
        foreach (var rec in c.Items)
        {
            // The weight is a little-endian word at bytes 55 and 56. A non-zero byte 57 multiplies
            // it as a quantity. The ushort sums wrap past 65535.
            ushort w = (ushort)(rec[55] | rec[56] << 8);
            if (rec[57] > 0) w *= rec[57];
            total += w;
            if (rec[52] != 0)
            {
                worn += w;
                if (rec[47] == 186) plate = true;
            }
        }
        // Adds seven coin words, one per coin kind, unweighted.
        for (int i = 0; i < 7; i++) total += c.Word(Money.Coins + 2 * i);
        if (plate)
        {
            total = total < 5000 ? (ushort)0 : (ushort)(total - 5000);
            if (total < worn) total = worn;
        }
        return total;
    }
}
