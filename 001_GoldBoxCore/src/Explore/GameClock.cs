/*
 * Keeps a seven-cell game calendar in memory, one cell per unit from smallest to largest, and
 * advances it one unit at a time with carrying. Reaching the year limit ages each party member.
 */
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Explore;

public static class GameClock
{
    public const ushort FirstCell = 0x49C6;
    public const int Cells = 7;
    public const int Minutes = 1, TenMinutes = 2, Hours = 3, Days = 4, Months = 5, Years = 6;
    public static readonly ushort[] Limits = { 10, 10, 6, 24, 30, 12, 256 };

    /// <summary>
    /// Works on a copy and writes all cells back at the end; count is cut to 0–255. For example,
    /// Hours 20 plus 12 carries at 24 into Days and leaves 8.
    /// </summary>
    public static void Advance(EclMemory memory, int unit, int count)
    {
        var t = new ushort[Cells];
        for (int i = 0; i < Cells; i++)
            t[i] = memory.Read((ushort)(FirstCell + i));
        count &= 0xFF;
        for (int n = 1; n <= count; n++)
        {
            t[unit & 0xFF]++;
            Normalise(t, memory.Party);
        }
        for (int i = 0; i < Cells; i++)
            memory.Write((ushort)(FirstCell + i), t[i]);
    }

    /// <summary>
    /// Units are checked in ascending order, so a carry is checked again in the same sweep.
    /// </summary>
    public static void Normalise(ushort[] t, EclParty party)
    {
        for (int unit = 0; unit < Cells; unit++)
        {
            if (t[unit] < Limits[unit]) continue;
            if (unit != Years)
            {
                t[unit + 1]++;
                t[unit] -= Limits[unit];
            }
            else if (party is not null)
                foreach (var c in party.Members)
                    c.SetWord(AgeOffset, (ushort)(c.Word(AgeOffset) + 1));
        }
    }

    public static string Format(EclMemory memory) =>
        $"{memory.Read(0x49C9):00}:{memory.Read(0x49C8) * 10 + memory.Read(0x49C7):00}";

    /// <summary>
    /// The weights assume 30-day months and 12-month years; the first cell is left out.
    /// </summary>
    public static long TotalMinutes(EclMemory memory) =>
        memory.Read(0x49C7) + 10L * memory.Read(0x49C8) + 60L * memory.Read(0x49C9)
            + 1440L * memory.Read(0x49CA) + 43200L * memory.Read(0x49CB)
            + 518400L * memory.Read(0x49CC);

    public static readonly CreatureRef AgeOffset = (CreatureRef)CreatureField.Age;
}
