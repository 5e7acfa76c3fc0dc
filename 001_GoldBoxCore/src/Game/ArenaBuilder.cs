using GoldBox.Core.Doors;
using GoldBox.Core.Explore;

namespace GoldBox.Core.Game;

/// <summary>
/// Lays out the battlefield a fight starts on. Every map square around the party takes a sheared
/// block of 6 by 5 arena cells (each row one cell further right), the party's square at (22, 10):
/// the square (dx, dy) from the party starts at (22 + 6dx + 5dy, 10 + 5dy), as
/// <see cref="FightPlacement"/> places the teams, so that first cell is ground a team stands on.
/// The block's last row and last column lie on its south and east sides, the block above's last
/// row and the block to the west's last column on its north and west sides: a wall between two
/// squares is one row or column of cells on the line between them. A cell holds a terrain code of
/// <see cref="CombatTables.Terrain"/>: 0 is no ground at all, 30 ground nothing ever enters.
/// The terrain table holds three local tiles for each kind of square.
/// </summary>
public static class ArenaBuilder
{
    public const int OriginX = 22, OriginY = 10;
    public const int BlockWidth = 6, BlockHeight = 5;
    public const int TilesPerSquare = 3;

    /// <summary>The terrain code of a wall; nothing is ever placed on it.</summary>
    public const byte Wall = 30;

    /// <summary>Ground when the table names no plain floor.</summary>
    public const byte Grass = 23;

    /// <summary>The overland views 2, 3 and 4 show the plane 13 squares apart.</summary>
    public const int OverlandPanel = 13;

    /// <summary>
    /// A 3D fight: the squares around the party get floor, and each side the map closes (a wall
    /// without an open door) becomes a row or column of wall cells on the line between the two
    /// squares, corners included. Off a bounded map there is no ground. The floor is the table's
    /// first plain tile (step cost 1), each cell drawn at random among the passable tiles of its kind.
    /// All floor is laid before any wall, as a wall may fall in a neighbour's block.
    /// </summary>
    public static void BuildDungeon(CombatArena arena, CombatTables tables, AreaMap map,
        int partyX, int partyY, int block, Func<ushort, ushort> random)
    {
        Clear(arena);
        byte floor = Floor(tables);
        var tiles = Passable(tables, floor / TilesPerSquare);
        for (int pass = 0; pass < 2; pass++)
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = -8; dx <= 8; dx++)
                {
                    int x = partyX + dx, y = partyY + dy;
                    if (map.Bounded && !AreaMap.InMap(x, y)) continue;
                    if (pass == 0)
                        Square(arena, dx, dy, () => tiles[random((ushort)tiles.Count) % tiles.Count]);
                    else
                        foreach (int side in new[] { 0, 2, 4, 6 })
                            if (WallBetween(map, block, x, y, side) == 1)
                                Side(arena, dx, dy, side);
                }
    }

    /// <summary>
    /// An overland fight: each square of the overland plane (<see cref="CombatTables.WildTerrain"/>)
    /// around the party gives its kind, and each cell one of that kind's three tiles at random.
    /// Views 3 and 4 look 13 and 26 squares further east.
    /// </summary>
    public static void BuildWilderness(CombatArena arena, CombatTables tables, int wildX, int wildY,
        int viewMode, bool yarashDone, int block, Func<ushort, ushort> random)
    {
        Clear(arena);
        int x0 = wildX + (viewMode is 3 or 4 ? OverlandPanel * (viewMode - 2) : 0);
        for (int dy = -2; dy <= 2; dy++)
            for (int dx = -8; dx <= 8; dx++)
            {
                int kind = tables.WildTerrain(x0 + dx, wildY + dy);
                Square(arena, dx, dy, () => (byte)(kind * TilesPerSquare + random(TilesPerSquare) % TilesPerSquare));
            }
    }

    /// <summary>
    /// 1 when a wall without an open door closes the square's side in direction
    /// <paramref name="dir"/> (0 north, 2 east, 4 south, 6 west); a diagonal is closed when
    /// both ways round its corner are. Off the map, blocks 0 and 10 have no walls, as
    /// <see cref="EncounterRules.WallAt"/>.
    /// </summary>
    public static int WallBetween(AreaMap map, int block, int sx, int sy, int dir)
    {
        dir &= 7;
        if ((dir & 1) == 0) return Closed(map, block, sx, sy, dir) ? 1 : 0;
        int a = dir - 1, b = (dir + 1) & 7;
        bool viaA = !Closed(map, block, sx, sy, a)
                    && !Closed(map, block, sx + CombatTables.DirDx[a], sy + CombatTables.DirDy[a], b);
        bool viaB = !Closed(map, block, sx, sy, b)
                    && !Closed(map, block, sx + CombatTables.DirDx[b], sy + CombatTables.DirDy[b], a);
        return viaA || viaB ? 0 : 1;
    }

    private static bool Closed(AreaMap map, int block, int x, int y, int side)
    {
        if (!AreaMap.InMap(x, y) && block is 0 or 10) return false;
        return map.Passage(x, y, side) != DoorBarrier.Passable;
    }

    private static void Clear(CombatArena arena)
    {
        for (int y = 0; y < CombatArena.Height; y++)
            for (int x = 0; x < CombatArena.Width; x++)
                arena[x, y] = 0;
    }

    /// <summary>Fills the cells of the square (dx, dy) from the party's.</summary>
    private static void Square(CombatArena arena, int dx, int dy, Func<byte> code)
    {
        for (int v = 0; v < BlockHeight; v++)
            for (int u = 0; u < BlockWidth; u++)
                Put(arena, dx, dy, u, v, code());
    }

    /// <summary>Turns one side of the square (dx, dy) into wall cells, from corner to corner: north
    /// the row above its block, south its last row, west the column left of it, east its last.</summary>
    private static void Side(CombatArena arena, int dx, int dy, int side)
    {
        for (int i = -1; i < BlockWidth; i++)
        {
            switch (side)
            {
                case 0: Put(arena, dx, dy, i, -1, Wall); break;
                case 4: Put(arena, dx, dy, i, BlockHeight - 1, Wall); break;
                case 6 when i < BlockHeight: Put(arena, dx, dy, -1, i, Wall); break;
                case 2 when i < BlockHeight: Put(arena, dx, dy, BlockWidth - 1, i, Wall); break;
            }
        }
    }

    private static void Put(CombatArena arena, int dx, int dy, int u, int v, byte code)
    {
        int x = OriginX + BlockWidth * dx + BlockHeight * dy + u + v;
        int y = OriginY + BlockHeight * dy + v;
        if (CombatArena.InArena(x, y)) arena[x, y] = code;
    }

    /// <summary>The first terrain code whose step costs 1, else grass.</summary>
    private static byte Floor(CombatTables tables)
    {
        int count = tables.Terrain.Length / CombatTables.TerrainEntrySize;
        for (int t = 1; t < count; t++)
            if (t != Wall && tables.Cost(t) == 1) return (byte)t;
        return Grass;
    }

    /// <summary>The tiles of one kind of square a creature may stand on.</summary>
    private static List<byte> Passable(CombatTables tables, int kind)
    {
        var list = new List<byte>();
        for (int k = 0; k < TilesPerSquare; k++)
        {
            int t = kind * TilesPerSquare + k;
            if (t > 0 && t != Wall && tables.Cost(t) is > 0 and < 255) list.Add((byte)t);
        }
        if (list.Count == 0) list.Add(Floor(tables));
        return list;
    }
}
