using System;

namespace GoldBox.Core.Game;

/// <summary>
/// The program's own dungeon-mode view tables, parsed out of <c>combat.dat</c> — the same tables the original reads at the head of its segment and never writes.
/// Every lookup the original computes from a table gets its answer here; consumers keep the transform.
/// </summary>
public sealed class CombatTables
{
    /// <summary>Render centre: the party at cell (8,8), its own cell width both ways.</summary>
    public const int Center = 8;

    /// <summary>The dungeon terrain table's own record width (3dcg — <c>file1 + index*4</c> (p4: 14752)).</summary>
    public const int TerrainEntrySize = 4;

    /// <summary>The overland's own map plane records, its cell width (ovcd 174A).</summary>
    public const int WildMapStride = 44;

    public CombatTables(byte[] Terrain, byte[] IconDelta, byte[] RingDir, byte[] RingStart,
        byte[] QuadDir, byte[] StartQuadX, byte[] StartQuadY, byte[] RowBand, byte[]? WildMap = null)
    {
        // Terrain may be longer than 256 bytes. Every other table must be exactly its size, and
        // the wild map is not checked.
        Check(Terrain, 256, nameof(Terrain), true);
        Check(IconDelta, 64, nameof(IconDelta));
        Check(RingDir, 16, nameof(RingDir));
        Check(RingStart, 16, nameof(RingStart));
        Check(QuadDir, 4, nameof(QuadDir));
        Check(StartQuadX, 8, nameof(StartQuadX));
        Check(StartQuadY, 8, nameof(StartQuadY));
        // Sixty bytes is five grids of twelve, six bound pairs each, matching grid * 12 + row * 2
        // in RowBandLo.
        Check(RowBand, 60, nameof(RowBand));
        // The arrays are kept as given, not copied, so later writes by the caller show through
        // every lookup.
        this.Terrain = Terrain; IconDeltaBytes = IconDelta; this.RingDir = RingDir; this.RingStart = RingStart;
        this.QuadDir = QuadDir; this.StartQuadX = StartQuadX; this.StartQuadY = StartQuadY; this.RowBand = RowBand; this.WildMap = WildMap;
    }

    /// <summary>
    /// Throws with the parameter name and both lengths, e.g. "ringDir: 15 bytes, expected 16".
    /// </summary>
    private static void Check(byte[] b, int n, string name, bool atLeast = false)
    {
        if (atLeast ? b.Length < n : b.Length != n)
            throw new ArgumentException($"{name}: {b.Length} bytes, expected {(atLeast ? "at least " : "")}{n}", name);
    }

    /// <summary>The dungeon terrain table: four bytes per terrain — step cost, the object pass's height, the render's blocking flag, and the opening-tile index (3dcg, 3f08).</summary>
    public byte[] Terrain { get; }

    /// <summary>The icon delta table: per size, (dx, dy) sign-extended pairs from eight bytes in, the last negative to end it (40e1).</summary>
    public byte[] IconDeltaBytes { get; }

    /// <summary>The ring direction table: four per viewer heading, the direction each of North, East, South and West takes there (3ec5, 3ec9).</summary>
    public byte[] RingDir { get; }
    /// <summary>The ring start corner table, its matching four corners (3ed9, 3edd).</summary>
    public byte[] RingStart { get; }
    /// <summary>The ring layout's decode table, two view directions per facing entry (6879).</summary>
    public byte[] QuadDir { get; }
    /// <summary>The ring layout's corner cells, sign-extended; eight entries, four corners under each of the two start tables behind them (667d).</summary>
    public byte[] StartQuadX { get; }
    /// <summary>The ring layout's corner cells, the second coordinate's (66dd).</summary>
    public byte[] StartQuadY { get; }
    /// <summary>The position-to-row table: per grid, twelve bytes of signed (lower, upper) bound pairs, one pair per row (5cda).</summary>
    public byte[] RowBand { get; }

    /// <summary>The overland's own map plane — the loaded overland level's two planes, the terrain and marker planes the party roams on (90fc).</summary>
    public byte[]? WildMap { get; }

    /// <summary>One field of a dungeon terrain entry: 0 step cost, 1 height, 2 blocking flag, 3 opening-tile index (3dcg).</summary>
    public byte TerrainByte(int t, int field) => Terrain[(t & 0xFF) * TerrainEntrySize + field];

    /// <summary>A dungeon terrain index's step cost (3dcg).</summary>
    public byte Cost(int t) => TerrainByte(t, 0);

    /// <summary>A dungeon terrain index's own height — the object pass's sight height test (3dcg).</summary>
    public byte SightHeight(int t) => TerrainByte(t, 1);

    /// <summary>A dungeon terrain index's blocking flag — which the wall pass grows its silhouette from (3dcg).</summary>
    public byte Blocking(int t) => TerrainByte(t, 2);

    /// <summary>A dungeon terrain index's opening-tile index — which the wall pass indexes its six opening slot lists by (3dcg).</summary>
    public byte Tile(int t) => TerrainByte(t, 3);

    /// <summary>One icon size's <paramref name="idx"/>th cell: its two sign-extended bytes and whether the row goes on — a negative dx is the terminator (40e1).</summary>
    public bool IconCell(int size, int idx, ref int dx, ref int dy)
    {
        // Outputs are zeroed first so every false return leaves (0, 0).
        dx = dy = 0;
        // Only the low byte of size counts, and size 0 has no row.
        if ((byte)size == 0)
            return false;
        // Rows are eight bytes, four (dx, dy) pairs: size 2, idx 1 reads bytes 18 and 19.
        int row = (byte)size << 3;
        int i = row + (idx << 1);
        // Running off the table ends the row instead of throwing: size 7, idx 4 lands on byte 64
        // of a 64-byte table.
        if (i + 1 >= IconDeltaBytes.Length)
            return false;
        dx = (sbyte)IconDeltaBytes[i];
        dy = (sbyte)IconDeltaBytes[i + 1];
        // dy is still set on the terminating cell. A zero dx continues the row.
        return dx >= 0;
    }

    /// <summary>The nearest-first direction one ring's cells step toward, the original's own table (3ec5).</summary>
    public int RingDirection(int teamDir, int ring) => RingDir[teamDir * 4 + ring];

    /// <summary>One ring's first cell under a viewer heading, the original's own table (3ed9).</summary>
    public int RingStartCorner(int teamDir, int ring) => RingStart[teamDir * 4 + ring];

    /// <summary>The ring layout's <paramref name="corner"/>'s cell in one block of its start table, x then y, the original's own bytes; it is these, not the decode table behind them, the start position reads (667d).</summary>
    public int StartQuadXAt(bool laterRing, int corner) => (sbyte)StartQuadX[(laterRing ? 4 : 0) + corner];
    /// <inheritdoc cref="StartQuadXAt"/>
    public int StartQuadYAt(bool laterRing, int corner) => (sbyte)StartQuadY[(laterRing ? 4 : 0) + corner];

    /// <summary>A grid's bound for one row, sign-extended: the lower, then the upper (5cda).</summary>
    public int RowBandLo(int grid, int row) => (sbyte)RowBand[grid * 12 + row * 2];
    /// <inheritdoc cref="RowBandLo"/>
    public int RowBandHi(int grid, int row) => (sbyte)RowBand[grid * 12 + row * 2 + 1];

    /// <summary>One cell of the overland map plane; zero off the plane or with no plane loaded.</summary>
    public byte WildTerrain(int x, int y)
    {
        if (WildMap == null)
            return 0;
        // Row-major, 44 bytes to a row: x = 3, y = 2 is byte 91. Only the flat index is tested,
        // and a negative or past-end one gives zero.
        int i = y * WildMapStride + x;
        return i >= 0 && i < WildMap.Length ? WildMap[i] : (byte)0;
    }

    /// <summary>The steering unit: signed each way, the step a compass heading moves by, the last standing still (5cc8).</summary>
    public static readonly sbyte[] DirDx = { 0, 1, 1, 1, 0, -1, -1, -1, 0 };
    /// <inheritdoc cref="DirDx"/>
    public static readonly sbyte[] DirDy = { -1, -1, 0, 1, 1, 1, 0, -1, 0 };
}
