using System;
using System.Collections.Generic;

namespace GoldBox.Client.Play;

/// <summary>The rail's frame-index animation, gated on the shared clock: restart on a new image, and step only when
/// the clock has passed the current frame's delay, so the cadence is the engine's.</summary>
public sealed class PictureAnimation
{
    /// <summary>The clock's one frame, in milliseconds: 65536/1193182 s, the PC timer's tick.</summary>
    public const double TickMs = 1000.0 * 65536 / 1193182;
    private object _picture;
    private long _since;

    /// <summary>The clock's whole frames, in centiseconds (the unit of the picture delays).</summary>
    public static long Centiseconds(TimeSpan now)
    {
        // Whole ticks of about 54.925 ms, each worth about 5.4925 cs. For example, 110 ms is 2
        // ticks, which gives 10.985, cut to 10.
        return (long)(Math.Floor(now.TotalMilliseconds / TickMs) * 6553600.0 / 1193182.0);
    }

    /// <summary>The cycle's current position.</summary>
    public int Frame { get; private set; }

    public void Show(object picture)
    {
        // Showing the same picture again keeps its current frame. Only a different picture
        // restarts at 0.
        if (Equals(picture, _picture)) return;
        _picture = picture; Frame = 0;
    }

    /// <summary>Restarts the current frame's hold at <paramref name="now"/>.</summary>
    public void MenuOpened(TimeSpan now)
    {
        // Only the hold restarts; the frame stays where it is.
        _since = Centiseconds(now);
    }

    /// <summary>Steps to the next frame once the current frame's delay, scaled by the speed, has passed. Fewer than
    /// two frames stays on frame 0.</summary>
    /// <param name="now">The caller's clock, so the timing is deterministic in tests.</param>
    public void Tick(TimeSpan now, IReadOnlyList<uint> delays, AnimationSpeed speed = AnimationSpeed.Original)
    {
        if (delays.Count < 2) { Frame = 0; return; }
        // A shorter delay list than the last one can leave Frame out of range, so it restarts at
        // 0.
        if (Frame >= delays.Count) Frame = 0;
        var ticks = Centiseconds(now);
        // The hold is ten times the frame's delay, passed through LoopHold for the chosen speed.
        if (ticks - _since >= AnimationTiming.LoopHold(10L * delays[Frame], speed))
        {
            Frame = (Frame + 1) % delays.Count;
            // The hold restarts at this tick instead of adding the delay, so a late tick steps
            // once and never catches up.
            _since = ticks;
        }
    }
}
