
/*
 * Holds one byte per pixel in row-major order, at index y × Width + x, and offers clipped fills,
 * 8×8 tile draws and rectangle copies into it.
 */
namespace GoldBox.Core.Explore;

/// <summary>A game screen accumulator of palette indices.</summary>
public sealed class IndexedFrame
{
    public const byte MaskColour = 13;

    public IndexedFrame(int width, int height)
    {
        Width = width;
        Height = height;
        Pixels = new byte[width * height];
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }

    /// <summary>
    /// Unclipped: the coordinates must lie inside the frame.
    /// </summary>
    public byte this[int x, int y]
    {
        get => Pixels[y * Width + x];
        set => Pixels[y * Width + x] = value;
    }

    public void Clear(byte colour = 0) => Array.Fill(Pixels, colour);

    /// <summary>
    /// Clips the rectangle to the frame, so parts past any edge, or a zero or negative size, draw
    /// nothing.
    /// </summary>
    public void FillRect(int x, int y, int w, int h, byte colour)
    {
        int x2 = Math.Min(Width, x + w), y2 = Math.Min(Height, y + h);
        for (int yy = Math.Max(0, y); yy < y2; yy++)
            for (int xx = Math.Max(0, x); xx < x2; xx++)
                Pixels[yy * Width + xx] = colour;
    }

    /// <summary>
    /// Tiles are 64 row-major bytes; shorter spans draw nothing. Masked draws leave pixels of
    /// colour 13 showing what was already there, while unmasked draws paint them as 0.
    /// </summary>
    public void DrawTile(int x, int y, ReadOnlySpan<byte> tile, bool masked)
    {
        if (tile.Length < 64) return;
        for (int ty = 0; ty < 8; ty++)
        {
            int yy = y + ty;
            if (yy < 0 || yy >= Height) continue;
            for (int tx = 0; tx < 8; tx++)
            {
                int xx = x + tx;
                byte index = tile[ty * 8 + tx];
                if (xx < 0 || xx >= Width || masked && index == MaskColour) continue;
                Pixels[yy * Width + xx] = index == MaskColour ? (byte)0 : index;
            }
        }
    }

    /// <summary>
    /// Clips only the destination; the source rectangle must lie inside src.
    /// </summary>
    public void Blit(IndexedFrame src, int sx, int sy, int w, int h, int dx, int dy)
    {
        for (int yy = 0; yy < h; yy++)
            for (int xx = 0; xx < w; xx++)
            {
                int ddx = dx + xx, ddy = dy + yy;
                if (ddx < 0 || ddy < 0 || ddx >= Width || ddy >= Height) continue;
                Pixels[ddy * Width + ddx] = src.Pixels[(sy + yy) * src.Width + sx + xx];
            }
    }
}
