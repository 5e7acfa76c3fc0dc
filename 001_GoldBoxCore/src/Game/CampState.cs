/*
 * Keeps the camp's rest clock and ages characters' timed effects as game time passes. RestTime is
 * indexed by the CampTime unit numbers, from minutes (1) to months (5). Decrement borrows from
 * larger units and then calls Validate, which folds months into days. Advance and
 * AdvanceOutsideCamp move the game clock and pass the same amount to TimeOutEffects.
 * TimeOutEffects uses EffectFlags, one byte per party position, to age each flagged character in
 * steps of at most 10 minutes, and a character stays flagged only while it has effects left to
 * run.
 */
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;

namespace GoldBox.Core.Game;

/// <summary>The camp state the rules need, none of the display.</summary>
public sealed class CampState
{
    public ushort HealTicks { get; set; }
    public ushort IntervalTicks { get; set; }
    public bool Camping { get; set; }
    public ushort[] RestTime { get; } = new ushort[7];
    /// <summary>
    /// Index pos - 1 flags party position pos for ageing; AgeOne sets it back to 1 while that
    /// character still has time left on an effect.
    /// </summary>
    public byte[] EffectFlags { get; } = new byte[72];
    public byte[] PrepTimers { get; } = new byte[8];

    /// <summary>
    /// Months are not checked, since Validate always folds them into days.
    /// </summary>
    public bool RestTimeLeft => RestTime[4] > 0 || RestTime[3] > 0 || RestTime[2] > 0 || RestTime[1] > 0;
}

public static class CampTime
{
    public const int Minutes = 1, TenMinutes = 2, Hours = 3, Days = 4, Months = 5;

    /// <summary>Two-digit text, zero-padded.</summary>
    public static string TwoDigits(byte v)
    {
        string s = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Values of 100 and above are cut to their first two digits, so 123 shows as "12".
        return (v < 10 ? "0" + s : s)[..2];
    }

    /// <summary>Normalises the rest time and folds months into days, at most 99.</summary>
    public static void Validate(CampState s, EclParty party)
    {
        var t = s.RestTime;
        GameClock.Normalise(t, party);
        // Days gain Limits[4] per month and are capped at 99.
        if (t[5] > 0)
        {
            t[4] += (ushort)(GameClock.Limits[4] * t[5]);
            t[5] = 0;
            if (t[4] > 99) t[4] = 99;
        }
    }

    /// <summary>
    /// Only the low byte of count is used. While count exceeds the chosen unit, one is borrowed
    /// from the nearest non-zero unit above it, up to days, and cascaded down through Limits. If no
    /// larger unit is non-zero, the whole clock is cleared.
    /// </summary>
    public static void Decrement(CampState s, int count, int unit, EclParty party)
    {
        var t = s.RestTime;
        if (!s.RestTimeLeft) return;
        count &= 0xff;
        while (count > t[unit])
        {
            int i = unit + 1;
            while (t[i] == 0 && i < 5) i++;
            if (i == 5) { System.Array.Clear(t); count = 0; }
            else for (int k = i; k >= unit + 1; k--)
                { t[k]--; t[k - 1] = (ushort)(t[k - 1] + GameClock.Limits[k - 1]); }
        }
        t[unit] -= (ushort)count;
        Validate(s, party);
    }

    public static void Advance(EclMemory memory, CampState s, int unit, int count,
                               System.Action<EclCharacter, byte[]> removeEffect)
    {
        GameClock.Advance(memory, unit, count);
        TimeOutEffects(memory, s, count, unit, removeEffect);
    }

    /// <summary>Outside camp every character's effects are aged.</summary>
    public static void AdvanceOutsideCamp(EclMemory memory, CampState s, int unit, int count,
                                          System.Action<EclCharacter, byte[]> removeEffect)
    {
        GameClock.Advance(memory, unit, count);
        // Outside camp every position is flagged, so all members age.
        TimeOutEffects(memory, s.EffectFlags, false, count, unit, removeEffect);
    }

    public static void TimeOutEffects(EclMemory memory, CampState s, int count, int unit,
                                      System.Action<EclCharacter, byte[]> removeEffect) =>
        TimeOutEffects(memory, s.EffectFlags, s.Camping, count, unit, removeEffect);

    public static void TimeOutEffects(EclMemory memory, byte[] flags, bool camping, int count, int unit,
                                      System.Action<EclCharacter, byte[]> removeEffect)
    {
        var party = memory.Party;
        var members = party?.Members ?? new System.Collections.Generic.List<EclCharacter>();
        // In camp, ageing only happens if a flag is set among positions 1..party size. Position 1
        // is always checked, even when the size cell reads 0.
        if (!camping)
            System.Array.Fill(flags, (byte)1);
        else
        {
            bool any = false;
            int n = memory.Read(EclPartyRules.PartySizeCell);
            int i = 1;
            do
            {
                if (i <= flags.Length && flags[i - 1] != 0) any = true;
                i++;
            } while (!any && i <= n);
            if (!any) return;
        }

        ushort c = (ushort)(count & 0xff);
        // Converts count into minutes by multiplying through the unit sizes below it. Example:
        // hours multiply by Limits[2] and then Limits[1].
        for (int i = unit; i > 1; i--) c = (ushort)(GameClock.Limits[i - 1] * c);
        while (c > 0)
        {
            // Each round clears a position's flag before ageing it. Positions whose effects have
            // all run out are skipped in later rounds.
            ushort step = c > 10 ? (ushort)10 : c;
            for (int pos = 1; pos <= members.Count && pos <= flags.Length; pos++)
                if (flags[pos - 1] != 0)
                {
                    flags[pos - 1] = 0;
                    AgeOne(members[pos - 1], step, () => flags[pos - 1] = 1, removeEffect);
                }
            c = c > 10 ? (ushort)(c - 10) : (ushort)0;
        }
    }

    /// <summary>
    /// Minutes left are a little-endian word in bytes 1 and 2.
    /// </summary>
    private static ushort MinutesLeft(byte[] e) => (ushort)(e[1] | e[2] << 8);

    /// <summary>Ages one character's effects by a step, removing those that run out, up to
    /// the effect that was last when ageing began; any after it are only checked.</summary>
    private static void AgeOne(EclCharacter c, ushort step, System.Action flag, System.Action<EclCharacter, byte[]> removeEffect)
    {
        var list = c.Effects;
        if (list.Count == 0) return;
        byte[]? pos = First(list);
        byte[] last = list[^1];
        byte[]? events = First(list);
        bool passed = false;
        while (pos != null && !passed)
        {
            // The walk stops after the record that was last when ageing began, matched by
            // reference.
            if (pos == last) passed = true;
            ushort m = MinutesLeft(pos);
            // A record with 0 minutes is left untouched.
            if (m == 0) pos = Next(pos, list);
            else if (step < m)
            {
                m -= step;
                pos[1] = (byte)m;
                pos[2] = (byte)(m >> 8);
                flag();
                pos = Next(pos, list);
            }
            else
            {
                var next = Next(pos, list);
                removeEffect(c, pos);
                // After removing the head record, the walk restarts from the list's new head.
                // Otherwise it continues from the record that followed.
                pos = events == pos ? First(list) : next;
            }
            for (events = First(list); events != null && events != pos && Next(events, list) != pos; events = Next(events, list)) { }
        }
        // Records after the original last one are not aged; they only set the flag if they have
        // time left.
        while (pos != null)
        {
            if (MinutesLeft(pos) > 0) flag();
            pos = Next(pos, list);
        }
    }

    private static byte[]? Next(byte[] e, System.Collections.Generic.List<byte[]> list)
    {
        int i = list.FindIndex(x => x == e);
        return i < 0 || i + 1 >= list.Count ? null : list[i + 1];
    }

    private static byte[]? First(System.Collections.Generic.List<byte[]> list) => list.Count <= 0 ? null : list[0];
}
