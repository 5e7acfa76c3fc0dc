using GoldBox.Core.Doors;

namespace GoldBox.Core.Explore;

/// <summary>One area map block: 16 x 16 squares in four 256-byte
/// planes — walls in the first two, map_event in the third, door
/// edges in the fourth; cell = y*16+x.</summary>
public sealed class AreaMap
{
    public const int Size = 16;
    public const int PlaneSize = 256;
    public const int PlanesLength = 4 * PlaneSize;

    private readonly byte[] _planes;

    public int Id { get; }
    public bool Bounded { get; set; }

    public AreaMap(ReadOnlySpan<byte> planes, int id = -1)
    {
        // Exactly 1024 bytes, four 256-byte planes; any other length throws.
        if (planes.Length != PlanesLength)
        {
            throw new ArgumentException(
                $"map planes are {planes.Length} bytes, expected {PlanesLength}",
                nameof(planes));
        }
        // The input is copied, so later door writes change only this map.
        _planes = planes.ToArray();
        Id = id;
    }

    /// <summary>A map with every plane zeroed.</summary>
    public static AreaMap Unread() => new(new byte[PlanesLength]);

    /// <summary>Whether (x, y) lies on the 16 x 16 grid.</summary>
    public static bool InMap(int x, int y) =>
        x >= 0 && x < Size && y >= 0 && y < Size;

    /// <summary>The writable planes, so doors the party has opened
    /// survive in the loaded map.</summary>
    public Span<byte> Planes => _planes;

    /// <summary>The same storage as an array, for a redraw that
    /// must be able to capture its own coordinates: a deferred
    /// pass reading the span property would repaint a map the
    /// shell has already replaced with the next one's.</summary>
    public byte[] PlanesArray => _planes;

    /// <summary>x > 15 → 0, x &lt; 0 → 15 (the calc_redirect wrap);
    /// null off a bounded map.</summary>
    private (int X, int Y)? Resolve(int x, int y)
    {
        // Any coordinate past an edge wraps to the far edge, not by modulo: x 16 and x 20 both
        // become 0.
        if (InMap(x, y)) return (x, y);
        if (Bounded) return null;
        if (x > 15) x = 0;
        if (x < 0) x = 15;
        if (y > 15) y = 0;
        if (y < 0) y = 15;
        return (x, y);
    }

    /// <summary>Wall at (x, y): the scripts' party_grid_offset/
    /// wall_at, facing 0/2/4/6 = N/E/S/W.</summary>
    public int Wall(int x, int y, int facing)
    {
        var r = Resolve(x, y);
        if (r == null) return 0;
        var (rx, ry) = r.Value;
        int cell = ry * Size + rx;
        return facing switch
        {
            0 => _planes[cell] >> 4,
            2 => _planes[cell] & 0x0F,
            4 => _planes[PlaneSize + cell] >> 4,
            6 => _planes[PlaneSize + cell] & 0x0F,
            _ => throw new ArgumentOutOfRangeException(
                nameof(facing), facing, "cardinal facings only"),
        };
    }

    /// <summary>The 2-bit barrier edge on the side of (x, y) the
    /// party faces: door-plane bits 0-1 north, 2-3 east, 4-5 south,
    /// 6-7 west.  Off a bounded map is impassable; an unwalled side
    /// is passable.</summary>
    public DoorBarrier Passage(int x, int y, int facing)
    {
        var r = Resolve(x, y);
        if (r == null) return DoorBarrier.Impassable;
        var (rx, ry) = r.Value;
        // An unwalled side is passable whatever the door plane holds.
        if (Wall(rx, ry, facing) == 0)
            return DoorBarrier.Passable;
        int shift = facing switch
        {
            0 => 0,
            2 => 2,
            4 => 4,
            6 => 6,
            _ => throw new ArgumentOutOfRangeException(
                nameof(facing), facing, "cardinal facings only"),
        };
        // Door byte 0x93 facing south gives (0x93 >> 4) & 3 = 1.
        return (DoorBarrier)(((uint)_planes[3 * PlaneSize + ry * Size + rx] >> shift) & 3);
    }

    /// <summary>map_event's plane: the event code under the party's
    /// feet; 0 off a bounded map.</summary>
    public int Event(int x, int y)
    {
        var r = Resolve(x, y);
        if (r == null) return 0;
        var (rx, ry) = r.Value;
        // The event plane starts at offset 512.
        return _planes[2 * PlaneSize + ry * Size + rx];
    }
}
