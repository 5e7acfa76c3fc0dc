using System;
using System.Collections.Generic;

namespace GoldBox.Core.Explore;

/// <summary>A screen-relative blit: column and row in the 11×11 viewport.</summary>
public readonly record struct ViewSymbol(int Column, int Row, int Symbol);

/// <summary>The first-person viewport recreated from the engine, two ways.</summary>
/// <remarks>
/// <see cref="Compose"/> is the engine's tile projection. The order of operations is
/// the original: paint the far rows first so nearer pieces land on top, and the left
/// wall before the right so where they meet the right one covers it.
/// </remarks>
public static class View3D
{
    /// <summary>The viewport is 11×11 tiles. A fixed constant of the engine.</summary>
    public const int Cells = 11;

    /// <summary>The viewport composed for one cell and facing.</summary>
    public static List<ViewSymbol> Compose(AreaMap map, int x, int y, int facing, ViewLayout layout, WallBuffer walls)
    {
        // 121 would be every viewport cell once; overlapping pieces can add more, and the list
        // grows past this if needed.
        var o = new List<ViewSymbol>(256);
        int left = Facing.Left(facing), right = Facing.Right(facing);
        int back = Facing.Back(facing);
        int dLx = Facing.DeltaX(left), dLy = Facing.DeltaY(left);
        int dRx = Facing.DeltaX(right), dRy = Facing.DeltaY(right);
        // The walk starts two cells ahead and steps back one cell per row, so (cx, cy) is the cell
        // dist cells in front of the party; at dist 0 it is the party's own cell.
        int cx = x + 2 * Facing.DeltaX(facing), cy = y + 2 * Facing.DeltaY(facing);

        // dist runs 2 → 1 → 0: it advances toward the viewer, so the nearest piece is drawn last.
        for (int dist = 2; dist >= 0; cx += Facing.DeltaX(back), cy += Facing.DeltaY(back), dist--)
        {
            switch (dist)
            {
                case 2:                                  // sight row 2: middle rail only
                    // Side(+1) walks left and Side(-1) walks right, four cells each. Both run
                    // before the cross walls so those walls cover them.
                    Side(+1);
                    Side(-1);
                    // Cross-wall columns step away from the centre: the left walls land at 0, −3,
                    // −5 from piece 1's column and the right walls at 0, +3, +5 from piece 2's.
                    Far(left, +1, -1);                  // the wall across the row
                    Far(right, +2, +1);
                    break;

                case 1:                                  // row 1: outer rails, then walls
                    // Each rail walks three cells from the outer cell back to the centre line. The
                    // offsets are −6, −3, 0 on the left and +6, +3, 0 on the right, so both rails
                    // reach the centre cell.
                    Rail(cx + 2 * dLx, cy + 2 * dLy, -6, 3, dRx, dRy, left, 3, 4);
                    Rail(cx + 2 * dRx, cy + 2 * dRy, +6, -3, dLx, dLy, right, 3, 5);
                    break;

                case 0:                                  // row 0: the walls nearest to you
                    // Here only two cells are drawn: the adjacent side cell at ±7 and the party's
                    // own cell at 0.
                    Rail(cx + dLx, cy + dLy, -7, +7, dRx, dRy, left, 6, 7, 2);
                    Rail(cx + dRx, cy + dRy, +7, -7, dLx, dLy, right, 6, 8, 2);
                    break;
            }
        }

        return o;

        void Side(int side)
        {
            // On a left walk each further cell's pieces move 2 columns left; on a right walk they
            // move 2 columns right. slide nudges piece 9 only, by one column.
            int dir = side > 0 ? left : right;
            int otherSide = side > 0 ? right : left;
            int step = side > 0 ? -2 : 2;
            DrawMask(Facing.DeltaX(dir), Facing.DeltaY(dir), dir, otherSide, side > 0 ? 1 : -1);

            void DrawMask(int dx, int dy, int wallDirection, int otherwall, int slide)
            {
                int nearGrid = cx, row = cy;
                int above = 0, commands = 0;
                // commands carries the previous cell's wall type toward the facing; 0 means no
                // piece 9 is pending.
                for (int n = 0; n < 4; n++)
                {
                    int wall = map.Wall(nearGrid, row, facing);
                    if (!AreaMap.InMap(nearGrid, row) && map.Wall(nearGrid, row, otherwall) == 0)
                        commands = 0;      // an edge: the cell beyond does not describe the wall

                    switch (wall)
                    {
                        // A cell with no front wall draws the pending type as piece 9 only when
                        // the previous cell has a wall toward the walk. Otherwise the pending type
                        // is dropped.
                        case 0 when commands != 0 && map.Wall(nearGrid - dx, row - dy, wallDirection) != 0:
                            Draw(layout.Column[9] + above + slide, layout.Row[9], commands, 9);
                            commands = 0;
                            break;

                        case 0:
                            commands = 0;
                            break;

                        default:
                            // The pending piece 9 is drawn before the new front wall, so piece 0
                            // covers it.
                            if (commands != 0)
                                Draw(layout.Column[9] + above + slide, layout.Row[9], commands, 9);
                            commands = wall;

                            Draw(layout.Column[0] + above, layout.Row[0], wall, 0);
                            break;
                    }
                    above += step;
                    nearGrid += dx;
                    row += dy;
                }
            }
        }

        void Far(int dir, int piece, int step)           // the wall across the row
        {
            int dx = Facing.DeltaX(dir), dy = Facing.DeltaY(dir);
            int nearGrid = cx, row = cy;
            int above = 0;
            for (int n = 0; n < 3; n++)
            {
                switch (map.Wall(nearGrid, row, dir))
                {
                    case 0:
                        break;
                    case var wall:
                        Draw(layout.Column[piece] + above + (n == 0 ? 0 : step), layout.Row[piece], wall, piece);
                        break;
                }
                above += 2 * step;
                nearGrid += dx;
                row += dy;
            }
        }

        // For each cell, the wall facing the party is drawn as frontPiece and then the wall toward
        // sideDir as sidePiece, so the side piece covers the front one.
        void Rail(int sx, int sy, int off, int offStep, int dx, int dy,
            int sideDir, int frontPiece, int sidePiece, int count = 3)
        {
            for (int n = 0; n < count; n++)
            {
                switch (map.Wall(sx, sy, facing))
                {
                    case 0:
                        break;
                    case var wall:
                        Draw(layout.Column[frontPiece] + off, layout.Row[frontPiece], wall, frontPiece);
                        break;
                }

                switch (map.Wall(sx, sy, sideDir))
                {
                    case 0:
                        break;
                    case var wall:
                        Draw(layout.Column[sidePiece] + off, layout.Row[sidePiece], wall, sidePiece);
                        break;
                }

                off += offStep;
                sx += dx;
                sy += dy;
            }
        }

        void Draw(int col, int row, int wallType, int piece) => DrawPiece(o, col, row, wallType, piece, layout, walls);
    }

    /// <summary>Draw <paramref name="piece"/>'s bitmap, rows and columns outside the viewport omitted.</summary>
    static void DrawPiece(List<ViewSymbol> o, int col, int row,
        int wallType, int piece, ViewLayout layout, WallBuffer walls)
    {
        // Wall throws for types outside 1..15, so every nonzero map wall value must be in that
        // range.
        var bits = walls.Wall(wallType);
        int start = layout.Start[piece];
        // Rows and columns outside the viewport are skipped, but start still advances for them,
        // which keeps the row-major bitmap index aligned. For example, a 4-wide piece at column −2
        // puts its third byte in column 0.
        for (int w = row; w < row + layout.Height[piece]; w++)
            for (int c = col; c < col + layout.Width[piece]; c++, start++)
            {
                if (w < 0 || w >= Cells || c < 0 || c >= Cells) continue;
                byte symbol = bits[start];
                // Symbol 0 produces no blit.
                if (symbol != 0) o.Add(new ViewSymbol(c, w, symbol));
            }
    }

    /// <summary>
    /// The overhead area map: an 11×11 window of the map around the party, each cell a
    /// symbol chosen by its four walls, then the party's marker for its facing.
    /// </summary>
    public static List<ViewSymbol> ComposeAreaMap(AreaMap map, int x, int y, int facing, int mapBase)
    {
        // Capacity is 121 cells plus the party marker.
        var o = new List<ViewSymbol>(122);
        // The origin is clamped to 0..5, so the window never reaches past column or row 15, and
        // near an edge the party sits off centre. For example, x = 12 gives origin 5 and marker
        // column 7, and x = 3 gives origin 0 and column 3.
        int originX = Math.Clamp(x - 5, 0, 5), originY = Math.Clamp(y - 5, 0, 5);
        for (int row = 0; row < Cells; row++)
            for (int col = 0; col < Cells; col++)
            {
                int sides = 0;
                // Directions 0, 2, 4, 6 set bits 1, 2, 4, 8, so cell symbols run from mapBase + 4
                // (no walls) to mapBase + 19 (all four).
                if (map.Wall(originX + col, originY + row, 0) != 0) sides |= 1;
                if (map.Wall(originX + col, originY + row, 2) != 0) sides |= 2;
                if (map.Wall(originX + col, originY + row, 4) != 0) sides |= 4;
                if (map.Wall(originX + col, originY + row, 6) != 0) sides |= 8;
                o.Add(new ViewSymbol(col, row, mapBase + 4 + sides));
            }

        // The marker is added last so it is drawn over its cell's symbol. Facings 0, 2, 4, 6 pick
        // mapBase + 0..3.
        o.Add(new ViewSymbol(x - originX, y - originY, mapBase + (facing >> 1)));
        return o;
    }
}
