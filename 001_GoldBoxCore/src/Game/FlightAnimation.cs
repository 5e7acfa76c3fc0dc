namespace GoldBox.Core.Game;

using System.Collections.Generic;

/// <summary>
/// One flight animation, fully decided: which cells it covers and
/// which block it draws each step.
/// </summary>
public sealed record FlightAnimation(
    int FromX,
    int FromY,
    int ToX,
    int ToY,
    IReadOnlyList<FlightFrame> Frames,
    int DelayMs)
{
    /// <summary>The spell burst (0x1c05): block 5.</summary>
    public const int SpellBlock = 5;

    /// <summary>The arrow 0x0ea5 with no item (0x1c47): block 6.</summary>
    public const int BoltBlock = 6;

    /// <summary>The acid breath: block 10.</summary>
    public const int AcidBlock = 10;

    /// <summary>The aim cursor (0x1e05/0x1e4a): block 25.</summary>
    public const int CursorBlock = 25;

    /// <summary>
    /// 0x1f0e's burst: the same block at rotation 0,1,2,3.
    /// </summary>
    public static IReadOnlyList<FlightFrame> Burst(int block) =>
    [
        new FlightFrame(block, false, false),
        new FlightFrame(block, false, true),
        new FlightFrame(block, true, true),
        new FlightFrame(block, true, false),
    ];

    /// <summary>
    /// Whether the flight starts on the cell it ends on.
    /// </summary>
    public bool DrawsNothing => FromX == ToX && FromY == ToY;

    /// <summary>
    /// The spellcaster burst (0x6614).
    /// </summary>
    public static FlightAnimation Spell(int fromX, int fromY, int toX, int toY) =>
        new(fromX, fromY, toX, toY, Burst(SpellBlock), 30);

    /// <summary>
    /// The arrow with no missile item (0x66ae), same burst, block 6.
    /// </summary>
    public static FlightAnimation Bolt(int fromX, int fromY, int toX, int toY) =>
        new(fromX, fromY, toX, toY, Burst(BoltBlock), 50);

    /// <summary>
    /// The basilisk's gaze (0x6710), same burst, block 5.
    /// </summary>
    public static FlightAnimation Gaze(int fromX, int fromY, int toX, int toY) =>
        new(fromX, fromY, toX, toY, Burst(SpellBlock), 45);

    /// <summary>
    /// The acid breath (0x6451): block 10 at rotation 0, held the
    /// same as a spell on each cell.
    /// </summary>
    public static FlightAnimation AcidBreath(int fromX, int fromY, int toX, int toY) =>
        new(fromX, fromY, toX, toY,
        [
            new FlightFrame(AcidBlock, false, false),
        ], 30);

    /// <summary>
    /// The aim cursor's walk (0x1e05/0x1e4a): block 25 at rotation 0
    /// with no holds.
    /// </summary>
    public static FlightAnimation AimCursor(int fromX, int fromY, int toX, int toY) =>
        new(fromX, fromY, toX, toY,
        [
            new FlightFrame(CursorBlock, false, false),
        ], 0);

    /// <summary>
    /// The missile flights (0x6aa8), one animation per first-item
    /// class, with its hold per step.
    /// </summary>
    public static FlightAnimation Missile(int fromX, int fromY, int toX, int toY, byte itemType, int direction)
    {
        // Only the low three bits count, so direction 8 acts as 0 and -1 as 7.
        var video = direction & 7;

        // These classes draw a single frame picked by the direction.
        if (itemType is 9 or 21 or 28 or 31 or 73)
        {
            // Odd directions use block 1 with flags set by direction: 1 none, 3 first only, 5
            // both, 7 second only. Even ones pick block 0 or 2, with the first flag set for 4 and
            // 6, so 6 gives block 2 flagged first.
            var seen = (video & 1) != 0
                ? new FlightFrame(1, video == 3 || video == 5, video == 5 || video == 7)
                : new FlightFrame(video % 4, video / 4 == 1, false);
            // This single frame is held 10 ms per step.
            return new FlightAnimation(fromX, fromY, toX, toY, [seen], AcidBlock);
        }

        // The burst classes drawn with block 3.
        if (itemType is 2 or 7 or 20)
        {
            // Each of these classes shows all four rotations of block 3, 50 ms per step.
            return new FlightAnimation(fromX, fromY, toX, toY, Burst(3), 50);
        }

        // Classes 85 and 86 burst the same way with block 4.
        if (itemType is 85 or 86)
        {
            return new FlightAnimation(fromX, fromY, toX, toY, Burst(4), 50);
        }

        // The default flight: block 7 (8 for class 47) in two frames.
        var block = itemType == 47 ? 8 : 7;
        // Any other class alternates its block between no flags and both flags set, 20 ms per
        // step; class 47 is the only one on block 8.
        return new FlightAnimation(fromX, fromY, toX, toY,
        [
            new FlightFrame(block, false, false),
            new FlightFrame(block, true, true),
        ], 20);
    }
}
