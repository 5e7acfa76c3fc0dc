using System;

namespace GoldBox.Core.Game;

/// <summary>
/// DOS's tick, which the original program's waits and its day wrap both count in (plv 114eab, 11532a).
/// </summary>
public static class DosClock
{
    /// <summary>A DOS timer tick, about one eighteenth of a second (plv 114eab).</summary>
    public static readonly TimeSpan Tick = TimeSpan.FromTicks(549254);

    /// <summary>The ticks a wait of this many hundredths runs to: rounded down, plus one; none for a negative wait (plv 1164f0, 116506, 116574).</summary>
    public static long TicksAbove(long hundredths) =>
        hundredths < 0 ? 0 : hundredths * 59659 / 327680 + 1;

    /// <summary>The ticks a wait of this many hundredths needs at least, rounded up; none for no wait (plv 116400, 1164f0, 116541, 116574).</summary>
    public static long TicksAtLeast(long hundredths) =>
        hundredths <= 0 ? 0 : (hundredths * 59659 + 327679) / 327680;

    /// <summary>DOS's own clock value from <c>INT 21h</c> <c>AH=2Ch</c>'s fields, in hundredths of the day, the minutes product kept to sixteen bits as the original packs it (plv 1154be).</summary>
    public static long GetTime(int hour, int minute, int second, int hundredths) =>
        hour * 360000L + (minute * 6000 & 0xFFFF) + second * 100 + hundredths;

    /// <summary>A count of DOS ticks as a span of time (plv 119155).</summary>
    public static TimeSpan Ticks(long ticks) => TimeSpan.FromTicks(ticks * Tick.Ticks);
}
