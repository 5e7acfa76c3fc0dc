using System;
using GoldBox.Core.Doors;
using GoldBox.Core.Explore;
using GoldBox.Core.Qol;

namespace GoldBox.Client.Play;

/// <summary>
/// Draws the automap: an area map's 16×16 squares with their walls and doors, what the party has
/// seen of it, the party's arrow, the cursor and the overlay; and the overland, shrunk to a few
/// pixels per tile, with the party's square blinking.
/// </summary>
public static class AutomapRender
{
    /// <summary>Colours of the drawing (EGA palette indices).</summary>
    public const byte Seen = 1, Visited = 8, Wall = 15, Door = 14, Party = 12, Cursor = 11, Note = 13, EventText = 10;

    /// <summary>
    /// The events overlay's label for a square (the debug tools set it); null leaves the square
    /// unlabelled. While it is null the events overlay is not offered.
    /// </summary>
    public static Func<AreaMap, int, int, string?>? EventOverlay { get; set; }

    /// <summary>
    /// Draws <paramref name="map"/> with its top-left at (x, y), <paramref name="cell"/> pixels to a
    /// square. Only squares the record has seen or visited are drawn, every square with
    /// <paramref name="reveal"/>. Facing is 0 north, 2 east, 4 south, 6 west.
    /// </summary>
    public static void DrawMap(IndexedFrame f, int x, int y, int cell, AreaMap map, AutomapMapRecord? record,
        bool reveal, (int X, int Y, int Facing)? party, (int X, int Y)? cursor, AutomapOverlay overlay)
    {
        for (int sy = 0; sy < AreaMap.Size; sy++)
            for (int sx = 0; sx < AreaMap.Size; sx++)
            {
                int i = sy * AreaMap.Size + sx;
                bool visited = record?.VisitedBits[i] == true;
                if (!reveal && !visited && record?.SeenBits[i] != true) continue;
                int px = x + sx * cell, py = y + sy * cell;
                f.FillRect(px, py, cell, cell, visited ? Visited : Seen);
                for (int facing = 0; facing < 8; facing += 2)
                {
                    if (map.Wall(sx, sy, facing) == 0) continue;
                    // A wall the party can pass or open is a door.
                    byte colour = map.Passage(sx, sy, facing) == DoorBarrier.Impassable ? Wall : Door;
                    switch (facing)
                    {
                        case 0: f.FillRect(px, py, cell, 1, colour); break;
                        case 2: f.FillRect(px + cell - 1, py, 1, cell, colour); break;
                        case 4: f.FillRect(px, py + cell - 1, cell, 1, colour); break;
                        default: f.FillRect(px, py, 1, cell, colour); break;
                    }
                }
                if (overlay == AutomapOverlay.Events && EventOverlay?.Invoke(map, sx, sy) is { } label)
                    TinyFont.Draw(f, px + 2, py + 2, label, EventText);
                else if (overlay == AutomapOverlay.Notes && record?.Note(sx, sy) is { } note)
                    TinyFont.Draw(f, px + 2, py + 2, note.Id.Length > 0 ? note.Id[..Math.Min(2, note.Id.Length)] : "*", Note);
            }
        if (party is var (partyX, partyY, partyFacing) && AreaMap.InMap(partyX, partyY))
            Arrow(f, x + partyX * cell, y + partyY * cell, cell, partyFacing);
        if (cursor is var (cx, cy) && AreaMap.InMap(cx, cy))
        {
            int px = x + cx * cell, py = y + cy * cell;
            f.FillRect(px, py, cell, 1, Cursor);
            f.FillRect(px, py + cell - 1, cell, 1, Cursor);
            f.FillRect(px, py, 1, cell, Cursor);
            f.FillRect(px + cell - 1, py, 1, cell, Cursor);
        }
    }

    /// <summary>The party's marker: a block in the middle of its square with a stroke to the side it faces.</summary>
    private static void Arrow(IndexedFrame f, int px, int py, int cell, int facing)
    {
        int mid = cell / 2, size = Math.Max(1, cell / 4);
        f.FillRect(px + mid - size / 2, py + mid - size / 2, size, size, Party);
        int reach = Math.Max(1, mid - 1);
        switch (facing & 6)
        {
            case 0: f.FillRect(px + mid, py + mid - reach, 1, reach, Party); break;
            case 2: f.FillRect(px + mid, py + mid, reach, 1, Party); break;
            case 4: f.FillRect(px + mid, py + mid, 1, reach, Party); break;
            default: f.FillRect(px + mid - reach, py + mid, reach, 1, Party); break;
        }
    }

    /// <summary>
    /// Draws the overland with its top-left at (x, y), each tile shrunk to <paramref name="cell"/>
    /// pixels (its pixels sampled); the drawn tile follows the sites' rules (<paramref name="read"/>
    /// reads the game's cells). The party's square is lit while <paramref name="blink"/>.
    /// </summary>
    public static void DrawOverland(IndexedFrame f, int x, int y, int cell, OverlandMap map,
        Func<int, byte[]?> tile, Func<ushort, ushort> read, (int, int) square, bool blink)
    {
        for (int ty = 0; ty < map.Height; ty++)
            for (int tx = 0; tx < map.Width; tx++)
            {
                int px = x + tx * cell, py = y + ty * cell;
                if (px >= f.Width || py >= f.Height || px + cell <= 0 || py + cell <= 0) continue;
                var pixels = tile(map.DrawnTile(tx, ty, read));
                if (pixels is null || pixels.Length == 0) continue;
                int side = (int)Math.Sqrt(pixels.Length);
                for (int cy = 0; cy < cell; cy++)
                    for (int cx = 0; cx < cell; cx++)
                    {
                        int fx = px + cx, fy = py + cy;
                        if (fx < 0 || fy < 0 || fx >= f.Width || fy >= f.Height) continue;
                        // The pixel in the middle of the part of the tile this one stands for.
                        int sx = (2 * cx + 1) * side / (2 * cell), sy = (2 * cy + 1) * side / (2 * cell);
                        f[fx, fy] = pixels[Math.Min(pixels.Length - 1, sy * side + sx)];
                    }
            }
        var (qx, qy) = square;
        if (blink) f.FillRect(x + qx * cell, y + qy * cell, cell, cell, Party);
    }
}
