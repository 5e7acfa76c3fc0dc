/*
 * Runs the overland map mode. It decides which view modes count as overland, takes single steps
 * across the tile map with blocking and river checks, builds the 5×5 tile window around the party
 * and places the party marker in it. The position lives in two memory cells, and the view column
 * is added to X when the map is read. OverlandMap holds the tile grid and site overrides whose
 * visibility depends on other memory cells. OverlandRecovery recolours tile pixels in passes
 * through caller-supplied callbacks.
 */
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Explore;

/// <summary>The overland's position and step rules.</summary>
public static class Overland
{
    public const ushort CellX = 0x49C3, CellY = 0x49C4;
    public const ushort RiverCell = 0x4AA2;
    public const int FirstMode = 2, LastMode = 4, MaxX = 15, MaxY = 35, ViewTiles = 5, TilePixels = 24;
    public const int ViewPixels = ViewTiles * TilePixels, MaxLeft = 39, MaxTop = 31;
    public const int StepHours = 12;

    public static bool IsMode(int mode) => mode is >= FirstMode and <= LastMode;

    public static bool Commands(EclMemory m) => IsMode(m.ViewMode);

    /// <summary>
    /// Unlike Commands, this also requires the cell at 0x49E6 to be zero.
    /// </summary>
    public static bool Shown(EclMemory m) => IsMode(m.ViewMode) && m.Read(0x49E6) == 0;

    public static bool Impassable(byte tile) =>
        tile is 78 or >= 126 and <= 128 or >= 130 and <= 132 or >= 168 and <= 172
            or >= 174 and <= 179 or 188 or >= 221 and <= 222 or >= 225 and <= 233 or 245;

    public static bool River(byte tile) => tile is >= 102 and <= 108 or 114;

    public static (int X, int Y) Position(EclMemory m) => (m.Read(CellX), m.Read(CellY));

    /// <summary>One step in the party's facing: blocked tiles stop it, a river needs the raft
    /// flag, and a completed step advances the clock.</summary>
    public static OverlandStep Step(EclMemory m, OverlandMap map, int column, Action<int, int> clock)
    {
        int facing = m.Position.Facing;
        var (dx, dy) = (Facing.DeltaX(facing), Facing.DeltaY(facing));
        // The step is applied to the stored cell and clamped to 0–15 and 0–35. Only then is it
        // offset by the view column to find the map tile; the sbyte casts wrap values past 127.
        sbyte nx = (sbyte)(m.Read(CellX) + dx), ny = (sbyte)(m.Read(CellY) + dy);
        nx = (sbyte)Math.Clamp((int)nx, 0, MaxX);
        ny = (sbyte)Math.Clamp((int)ny, 0, MaxY);
        int x = (sbyte)(nx + column);
        byte tile = map.Tile(x, ny);
        // The blocked check comes before the river check, and either result leaves the position
        // and the clock untouched.
        if (Impassable(tile)) return OverlandStep.Blocked;
        if (River(tile) && m.Read(RiverCell) == 0) return OverlandStep.River;
        m.Write(CellX, (ushort)nx);
        m.Write(CellY, (ushort)ny);
        // Moves by StepHours, which is 12 hours, through the caller's clock.
        clock(GameClock.Hours, StepHours);
        return OverlandStep.Moved;
    }

    /// <summary>
    /// Puts the party two tiles from the window's top-left, clamped so the 5×5 window stays within
    /// columns 0–43 and rows 0–35. For example, column 0, x 10, y 1 gives (8, 0).
    /// </summary>
    public static (int Left, int Top) ViewOrigin(int column, int x, int y) =>
        (Math.Clamp((int)(sbyte)(column + x - 2), 0, MaxLeft), Math.Clamp((int)(sbyte)(y - 2), 0, MaxTop));

    public static (int X, int Y) MarkerCell(int column, int x, int y)
    {
        int cx = (sbyte)(column + x);
        // Mirrors ViewOrigin's clamping: the marker is centred at 2 unless the window is pinned.
        // For example, map column 42 gives left 39, so the marker sits at 3; column 43 gives 4.
        cx = cx < 2 ? cx : cx < 42 ? 2 : cx < 43 ? 3 : 4;
        int cy = (ushort)y;
        // Rows work the same way: y 34 has top 31, so the marker row is 3.
        cy = cy < 2 ? cy : cy < 34 ? 2 : cy < MaxY ? 3 : 4;
        return (cx, cy);
    }

    /// <summary>
    /// Builds a row-major 5×5 grid of drawn tile numbers starting at (left, top); cell supplies the
    /// memory reads for the site rules.
    /// </summary>
    public static byte[] ComposeView(OverlandMap map, int left, int top, Func<ushort, ushort> cell)
    {
        var view = new byte[ViewTiles * ViewTiles];
        for (int row = 0; row < ViewTiles; row++)
            for (int col = 0; col < ViewTiles; col++)
                view[row * ViewTiles + col] = map.DrawnTile(left + col, top + row, cell);
        return view;
    }

    public static (int Frame, bool Flipped) MarkerFrame(int counter, int facing) =>
        MarkerFrame(counter, facing, null);

    /// <summary>
    /// Half the counter picks the frame, through slots when given. Since Redrawn keeps the counter
    /// in 0–5, slots then needs at least three entries. Odd counters add 128, and facings above 3
    /// flip the frame.
    /// </summary>
    public static (int Frame, bool Flipped) MarkerFrame(int counter, int facing, IReadOnlyList<int>? slots) =>
        ((slots is null ? counter / 2 : slots[counter / 2]) + (counter % 2 == 1 ? 128 : 0), facing > 3);

    public static void Redrawn(EclMemory m)
    {
        // The marker animation advances only while the overland is shown, and MarkerDrawnTwice is
        // cleared each time it does.
        if (!Shown(m)) return;
        m.MarkerCounter = (m.MarkerCounter + 1) % 6;
        m.MarkerFacing = m.Position.Facing;
        m.MarkerDrawnTwice = false;
    }

    public static (int X, int Y) StatusPosition(EclMemory m)
    {
        // Modes below the overland range report the general position. Mode 2 uses the cell X as
        // is, while modes 3 and 4 add 13 and 26 to it, wrapped to a byte.
        if (m.ViewMode < 2) return (m.Position.X, m.Position.Y);
        int x = (byte)m.Read(CellX), y = (byte)m.Read(CellY);
        if (m.ViewMode == 3) x = (byte)(x + 13);
        if (m.ViewMode == 4) x = (byte)(x + 26);
        return (x, y);
    }
}

public readonly record struct OverlandSite(ushort X, ushort Y, ushort Tile);

public sealed class OverlandMap
{
    public int Width { get; }
    public int Height { get; }
    public byte[] Tiles { get; }
    public IReadOnlyList<OverlandSite> Sites { get; }
    public OverlandRecoveryTables Recovery { get; init; }

    public OverlandMap(int width, int height, byte[] tiles, IReadOnlyList<OverlandSite> sites)
    {
        // The tile count must equal width × height exactly.
        if (width <= 0 || height <= 0 || tiles.Length != width * height)
            throw new ArgumentException($"overland: {tiles.Length} tiles for {width} × {height}", nameof(tiles));
        Width = width;
        Height = height;
        Tiles = tiles;
        Sites = sites;
    }

    public byte Tile(int x, int y) => Tiles[y * Width + x];

    public const int SiteRuleCount = 9;
    public const ushort Cell4A8C = 0x4A8C;
    public const ushort Cell4AD2 = 0x4AD2;
    public const ushort Cell4A7C = 0x4A7C;
    public const ushort Cell4A9F = 0x4A9F;
    public const ushort Cell4AA0 = 0x4AA0;
    public const ushort Cell4AB3 = 0x4AB3;    // the Yarash gate, 0xFE beaten

    public byte DrawnTile(int x, int y, Func<ushort, ushort> cell)
    {
        // Stored tile numbers are one above drawn ones, so a stored 0 wraps to 255.
        byte t = (byte)(Tile(x, y) - 1);
        // Only the first nine sites take part, numbered from 1. A later matching site that is
        // shown overrides an earlier one.
        int count = Math.Min(Sites.Count, SiteRuleCount);
        for (int i = 1; i <= count; i++)
        {
            var site = Sites[i - 1];
            if (site.X != x || site.Y != y || !SiteShown(i, cell)) continue;
            t = (byte)(site.Tile - 1);
        }
        return t;
    }

    /// <summary>
    /// Sites 1 and 2 are never shown, and site 6 always is; numbers past 9 never reach this method.
    /// </summary>
    public static bool SiteShown(int index, Func<ushort, ushort> cell) => index switch
    {
        3 => cell(Cell4A8C) != 0xFF,
        4 => cell(Cell4AD2) != 0 || (cell(Cell4A7C) & 8) != 0 || cell(Cell4A9F) == 0,
        5 => (cell(Cell4AA0) & 2) == 0,
        6 => true,
        7 => (cell(Cell4AA0) & 1) == 0,
        8 or 9 => cell(Cell4AB3) > 0xFD,
        _ => false,
    };
}

/// <summary>
/// Recolours tile graphics from the From palette to ToA for ListA items, or to ToB for ListB items.
/// </summary>
public static class OverlandRecovery
{
    public const ushort YarashCell = 0x4AB3, RiverCell = 0x4AA2;
    public const int Block = 0x1A;
    public const ushort YarashBeaten = 0xFE;
    public const int Colours = 0x10;
    public const int TilePixels = 24;

    /// <summary>
    /// Counts random(256) calls. A random pass makes two per 8-pixel group, over 24 rows × 3
    /// groups, for each changed colour of each item. For example, two ListA items with 3 changed
    /// colours and one ListB item with 1 give 7 × 144 = 1008.
    /// </summary>
    public static int AnimatedDraws(OverlandRecoveryTables t) => t.Pan.Count * DrawsPerPass(t);
    public static int DrawsPerPass(OverlandRecoveryTables t) =>
        (t.ListA.Count * Changed(t.From, t.ToA) + t.ListB.Count * Changed(t.From, t.ToB))
            * TilePixels * 3 * 2;

    /// <summary>
    /// Compares only the first 16 entries.
    /// </summary>
    private static int Changed(IReadOnlyList<byte> from, IReadOnlyList<byte> to)
    {
        int n = 0;
        for (int i = 0; i < Colours; i++) if (from[i] != to[i]) n++;
        return n;
    }

    public static void Run(OverlandRecoveryTables tables, bool animated, Func<int, byte[]?> tile,
        Func<ushort, ushort> random, Action<int, int>? frame = null, Action? pause = null, Action<bool>? pass = null)
    {
        // Animated runs frame at First, then make one random partial pass per Pan slot before
        // framing that slot. The closing full pass always runs, so every pixel still matching a
        // From colour ends up recoloured.
        if (animated)
        {
            frame?.Invoke(tables.First.X, tables.First.Y);
            foreach (var slot in tables.Pan)
            {
                Pass(tables, tile, random, randomMode: true);
                pass?.Invoke(true);
                frame?.Invoke(slot.X, slot.Y);
            }
        }

        Pass(tables, tile, random, randomMode: false);
        pass?.Invoke(false);
        if (animated)
        {
            frame?.Invoke(tables.Last.X, tables.Last.Y);
            pause?.Invoke();
            pause?.Invoke();
        }
    }

    public static void Pass(OverlandRecoveryTables tables, Func<int, byte[]?> tile,
        Func<ushort, ushort> random, bool randomMode)
    {
        // A null tile still consumes its random draws, which keeps the random sequence the same.
        foreach (byte item in tables.ListA) Recolour(tile(item), tables.From, tables.ToA, randomMode, random);
        foreach (byte item in tables.ListB) Recolour(tile(item), tables.From, tables.ToB, randomMode, random);
    }

    public static void Recolour(byte[]? px, IReadOnlyList<byte> from, IReadOnlyList<byte> to, bool randomMode, Func<ushort, ushort> random)
    {
        // Matches are read from px but written to a copy, so a pixel changed from one colour is
        // not changed again by a later colour in the same call.
        var before = px is null ? null : (byte[])px.Clone();
        for (int colour = 0; colour < Colours; colour++)
        {
            if (from[colour] == to[colour]) continue;
            // The pixel index is j × 24 + x × 8 + k: 24 rows of three 8-pixel groups, with bit
            // 0x80 >> k selecting pixel k.
            for (int j = 0; j < TilePixels; j++)
                for (int x = 0; x < 3; x++)
                {
                    int mask = 0xFF;
                    if (randomMode)
                    {
                        // Two draws are ANDed, so a pixel is picked only when both set its bit;
                        // without randomMode all 8 pixels are eligible.
                        int m = random(256);
                        mask = random(256) & m;
                    }
                    if (px is not null && before is not null)
                        for (int k = 0; k < 8; k++)
                        {
                            int i = j * TilePixels + x * 8 + k;
                            if ((mask & (0x80 >> k)) != 0 && px[i] == from[colour]) before[i] = to[colour];
                        }
                }
        }
        if (px is not null && before is not null) Array.Copy(before, px, px.Length);
    }

    public static void Recolour(DosVideoMode mode, Span<byte> data, int rows, int groups, int item,
        System.ReadOnlySpan<byte> cgaMap, IReadOnlyList<byte> from, IReadOnlyList<byte> to, bool randomMode,
        Func<ushort, ushort> random)
    {
        // CGA packs 4 pixels per byte, so an 8-pixel group takes 2 bytes; the other modes use 4
        // bytes per group. A negative item is treated as 0.
        int length = (byte)mode == (byte)DosVideoMode.Cga ? rows * groups * 2 : rows * groups * 4;
        if (item < 0) item = 0;
        var tile = data.Slice(item * length, length);
        // Matches are tested on tile and written to copy, so mappings don't chain within one call.
        var copy = tile.ToArray();
        for (int i = 0; i < Colours; i++)
            if (from[i] != to[i])
                switch (mode)
                {
                case DosVideoMode.Cga:
                    int index = CgaValue(cgaMap, from[i]), toIndex = CgaValue(cgaMap, to[i]);
                    for (int b = 0; b < length; b++)
                        for (int p = 0; p < 4; p++)
                        {
                            // Pixel p 0 is the top two bits. In random mode a matching pixel
                            // changes only when random(4) returns 0.
                            int shift = 6 - 2 * p, mask = 3 << shift;
                            if ((tile[b] & mask) != index << shift || (randomMode && random(4) != 0)) continue;
                            copy[b] = (byte)(copy[b] & ~mask | toIndex << shift);
                        }
                    break;
                case DosVideoMode.Ega:
                    // Each 4-byte group holds one bit plane per byte for 8 pixels. Plane bytes are
                    // inverted where From's bit is clear, so the AND keeps only pixels whose four
                    // bits equal From. For example, From 5 keeps bits set in planes 0 and 2 and
                    // clear in planes 1 and 3.
                    for (int b = 0; b < length; b += 4)
                    {
                        int mask = 0xFF;
                        if (randomMode)
                        {
                            int m = random(256);
                            mask = random(256) & m;
                        }
                        for (int p = 0; p < 4; p++)
                            mask &= tile[b + p] ^ ((from[i] & (1 << p)) != 0 ? 0 : 0xFF);
                        // Each plane's bits under the mask are then set or cleared according to
                        // the target colour's bit.
                        for (int p = 0; p < 4; p++)
                            copy[b + p] = (to[i] & (1 << p)) != 0 ? (byte)(copy[b + p] | mask) : (byte)(copy[b + p] & ~mask);
                    }
                    break;
                case DosVideoMode.Tandy:
                    // Each byte holds two 4-bit pixels, one in the high nibble and one in the low.
                    // Each nibble is matched and random-gated separately.
                    byte high = (byte)(from[i] << 4), toHigh = (byte)(to[i] << 4);
                    for (int b = 0; b < length; b++)
                    {
                        if ((tile[b] & 0xF0) == high && !(randomMode && random(4) != 0))
                            copy[b] = (byte)(copy[b] & 0x0F | toHigh);
                        if ((tile[b] & 0x0F) == from[i] && !(randomMode && random(4) != 0))
                            copy[b] = (byte)(copy[b] & 0xF0 | to[i]);
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, "DS:4A1E is 0, 1 or 2");
                }
        copy.CopyTo(tile);
    }

    /// <summary>
    /// The 8-byte map holds two colours per byte: even colours in the high nibble, odd colours in
    /// the low. For example, colour 5 reads the low nibble of byte 2. A result above 3 throws.
    /// </summary>
    public static int CgaValue(System.ReadOnlySpan<byte> cgaMap, byte colour)
    {
        if (colour >= Colours) throw new ArgumentOutOfRangeException(nameof(colour), colour, "[?] 0x46BB reads past the 8-byte map");
        int cell = cgaMap[colour >> 1];
        int value = (colour & 1) != 0 ? cell & 0x0F : cell >> 4;
        if (value > 3) throw new ArgumentOutOfRangeException(nameof(cgaMap), value, "[?] a CGA value above 3 reads past DS:25FA");
        return value;
    }

    /// <summary>
    /// Makes a single full pass; the random stub is never called because randomMode is false.
    /// </summary>
    public static void ApplyFinal(OverlandRecoveryTables tables, Func<int, byte[]?> tile) =>
        Pass(tables, tile, _ => 0, randomMode: false);
}
