using GoldBox.Core.Game;
using GoldBox.Data.Games;

namespace GoldBox.Data.Por;

/// <summary>Where Pool's combat tables live: in the data segment image of
/// START.EXE, each at a fixed DS offset. The EXE's bytes are the tables the
/// combat module reads.</summary>
public static class PorCombatTables
{
    public const int DirDx = 10038;                        // +0x2736: int8[9] dx, then dy[9] at +9
    public const int Terrain = 10052;                      // +0x2744: 22 squares x 12 bytes, 4 bytes per entry
    public const int IconDelta = 10308;                    // +0x2844: 64-byte banner-slot -> term/wall icon delta table
    public const int RingDir = 722;                        // +0x2D2: ring placement order
    public const int RingStart = 738;                      // +0x2E2: ring start
    public const int QuadDir = 754;                        // +0x2F2: quadrant per direction
    public const int StartQuadX = 758;                     // +0x2F6
    public const int StartQuadY = 766;                     // +0x2FE
    public const int RowBand = 774;                        // +0x306: icon-side band per transform row
    public const int WildMap = 13896;                      // +0x3648: 1584-byte wilderness terrain bitmap
    /// <summary>
    /// 22 squares x 3 local tiles = 66 entries. At 4 bytes each, Load reads 264 bytes.
    /// </summary>
    public const int TerrainEntries = 66;                  // 22 squares x 3 local tiles, 4-byte entries
    public const int WildRows = 36;                        // 44 rows x 36 bytes
    /// <summary>The combat tables as the engine reads them (the start area,
    /// the wilderness placement bitmap).</summary>
    public static CombatTables Load(PorProgram program) => Load(program.Ds);

    /// <summary>The combat tables out of a START.EXE image, cross-checked against
    /// the module's own direction table at DS:2736 (a non-Pool EXE fails that
    /// magic). <paramref name="wildMap"/> replaces the image's wilderness bitmap;
    /// null keeps the one in the image.</summary>
    public static CombatTables Load(System.ReadOnlySpan<byte> data, byte[]? wildMap = null)
    {
        // An override must be exactly 1584 bytes (44 rows of 36), the size of the bitmap it
        // replaces. This is checked before the image is copied.
        if (wildMap != null && wildMap.Length != 1584)
            throw new System.ArgumentException($"wilderness map: {wildMap.Length} bytes, expected {1584}", nameof(wildMap));
        // A local function cannot capture the span parameter, so the image is copied to an array
        // that At can close over.
        var img = data.ToArray();
        byte[] At(int off, int n) =>
            off + n <= img.Length ? img.AsSpan(off, n).ToArray()
            : throw new System.FormatException($"START.EXE: DS:{off:X4} + {n} is past the image");

        // The magic guard: a compressed (or simply different) EXE must not be decoded.
        var dir = At(DirDx, 18);
        // All 9 dx and 9 dy values are compared as signed bytes before any other table is sliced,
        // so an image that fails the check throws before anything is decoded from it.
        for (int d = 0; d < 9; d++)
            if ((sbyte)dir[d] != CombatTables.DirDx[d] || (sbyte)dir[9 + d] != CombatTables.DirDy[d])
                throw new System.FormatException("START.EXE: no direction table at DS:2736 (not Pool of Radiance DOS v1.3?)");

        // Every table is its own copy, so the result shares no bytes with the caller's image.
        // Terrain is 66 x 4 = 264 bytes and RowBand is 20 rows of 3.
        return new CombatTables(
            Terrain: At(Terrain, TerrainEntries * 4),
            IconDelta: At(IconDelta, 64),
            RingDir: At(RingDir, 16),
            RingStart: At(RingStart, 16),
            QuadDir: At(QuadDir, 4),
            StartQuadX: At(StartQuadX, 8),
            StartQuadY: At(StartQuadY, 8),
            RowBand: At(RowBand, 20 * 3),
            WildMap: wildMap ?? At(WildMap, 1584));
    }

    /// <summary>The game's open combat tables, from its program image.
    /// Null when it has no program.</summary>
    public static CombatTables? Open(IGameContent game) =>
        game.Program()?.CombatTables();
}
