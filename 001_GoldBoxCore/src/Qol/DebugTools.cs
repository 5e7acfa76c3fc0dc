using System.Collections.Generic;
using System.Globalization;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;

namespace GoldBox.Core.Qol;

/// <summary>
/// The development tools: relocating the party, rewriting a square's event,
/// leaving enemies at one hit point, the overlay's event tag and the number
/// parser for their entries.
/// </summary>
public static class DebugTools
{
    /// <summary>
    /// Why a tool did nothing; each host words its own refusal, and none of
    /// these is a game condition.
    /// </summary>
    public enum Refusal
    {
        NoMap,

        /// <summary>
        /// The loop is not showing the 3-D view; the caller must leave the
        /// text view first.
        /// </summary>
        NotIn3D,

        Ended,

        OffMap,

        NotCardinal,
    }

    /// <summary>
    /// Relocate the party to (x, y) facing facing: the position, the wall
    /// ahead and the square's event byte are rewritten, the door flags reset
    /// and the view redrawn. Answers null on success, else why nothing moved.
    /// </summary>
    public static Refusal? Teleport(AreaLoop loop, int x, int y, int facing)
    {
        // Checks run in this order, so an ended loop reports Ended even when it has no map.
        if (loop.Ended) return Refusal.Ended;
        if (loop.Map is not { } map) return Refusal.NoMap;
        if (!loop.InView3D) return Refusal.NotIn3D;
        if (!AreaMap.InMap(x, y)) return Refusal.OffMap;
        if (!Facing.IsCardinal(facing)) return Refusal.NotCardinal;
        var position = loop.Memory.Position;
        // The byte casts cannot truncate, because InMap and IsCardinal have already passed.
        position.X = (byte)x;
        position.Y = (byte)y;
        position.Facing = (byte)facing;
        // The wall ahead is recomputed for the new square and facing, so no stale wall survives.
        position.WallAhead = (byte)map.Wall(x, y, facing);
        position.EventByte = loop.EventHere();
        loop.DoorFlags.Reset();
        loop.Redraw();
        return null;
    }

    /// <summary>
    /// Rewrite one square's event byte in the map; when the party stands on
    /// that square, its current event byte is rewritten too.
    /// </summary>
    public static bool SetEvent(AreaLoop loop, int x, int y, byte value)
    {
        if (loop.Map is not { } map || !AreaMap.InMap(x, y)) return false;
        // The event plane starts at offset 512: square (3, 2) is byte 512 + 35 = 547.
        map.Planes[512 + (y * 16 + x)] = value;
        var position = loop.Memory.Position;
        // This keeps the live event byte matching the plane when the party stands on the square.
        if (position.X == x && position.Y == y) position.EventByte = value;
        return true;
    }

    /// <summary>
    /// Leave every hostile in play with more than one hit point at one hit
    /// point, answering how many were set.
    /// </summary>
    public static int EnemiesToOneHp(IEnumerable<EclCharacter> combatants)
    {
        var set = 0;
        foreach (var character in combatants)
            if (character[FightRules.Hostile] == 1 && character[FightRules.InPlay] != 0 &&
                character[FightRules.Hp] > 1)
            {
                character[FightRules.Hp] = 1;
                set++;
            }
        return set;
    }

    /// <summary>
    /// The development overlay's event tag: the square's event byte as two
    /// hex digits, silence when its low seven bits are clear.
    /// </summary>
    public static string? EventLabel(AreaMap map, int x, int y)
    {
        var e = map.Event(x, y);
        // Only the low seven bits decide silence: 0x80 gives null, while 0x85 gives "85".
        return (e & 0x7F) == 0 ? null : e.ToString("X2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A parser entry's number: decimal, $-prefixed hex, or 0x-prefixed hex;
    /// null when nothing remains, the entry does not parse, or it exceeds max.
    /// </summary>
    public static int? ParseNumber(string text, int max)
    {
        // Upper-casing makes both "0x" and "0X" match.
        var trimmed = text.Trim().ToUpperInvariant();
        int? value;
        var prefixed = false;
        if (trimmed.StartsWith('$')) { trimmed = trimmed[1..]; prefixed = true; }
        else if (trimmed.StartsWith("0X", System.StringComparison.Ordinal)) { trimmed = trimmed[2..]; prefixed = true; }
        // A bare "$" or "0x" leaves nothing to parse and answers null.
        if (trimmed.Length == 0) return null;
        value = prefixed
            ? int.TryParse(trimmed, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hex) ? hex : null
            : int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out var dec) ? dec : null;
        // max is inclusive: "$FF" with max 255 answers 255.
        return value is null or < 0 || value > max ? null : value;
    }
}
