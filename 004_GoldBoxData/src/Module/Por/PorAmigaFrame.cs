using System.Buffers.Binary;
using GoldBox.Data.Dax;

namespace GoldBox.Data.Module.Por;

/// <summary>The Amiga frame-art carrier: the combat-arena border around the map, as four tiled
/// pieces (and its corner) decoded from the executable's own bitplanes.</summary>
public static class PorAmigaFrame
{
    /// <summary>The PC frame carrier's settled role name.</summary>
    public const string Container = "frame";

    /// <summary>The first index the pieces take; top, bottom, left, right, corner follow.</summary>
    public const int FirstId = 1;

    /// <summary>The settled category for a decoded carrier.</summary>
    public const string Category = "frame";

    /// <summary>The palette table the pieces are drawn with.</summary>
    public const int PaletteTable = 3;

    /// <summary>
    /// Hunk indices into the executable; every offset below is relative to the start of that hunk's
    /// data.
    /// </summary>
    private const int CodeHunk = 25;
    private const int BitMapHunk = 27;
    private const int PlaneHunk = 28;
    private const int Depth = 4;

    /// <summary>The code bytes the decoder requires before it trusts the piece tables: the copy
    /// call, the loop counters, and each piece's blit arguments.</summary>
    private static readonly (int Hunk, int Offset, string Hex)[] CodeChecks =
    [
        (CodeHunk, 0x1a6c, "6100fc66"), // bsr
        (CodeHunk, 0x16f6, "5307530652055204"),
        (CodeHunk, 0x172a, "487800ff487800c0"), // pea 255.w; pea 192.w
        (CodeHunk, 0x1746, "2f032f034879"),     // Top:    move.l d3,-(sp); move.l d3,-(sp); pea ...
        (CodeHunk, 0x179c, "2f032f034879"),     // Bottom:
        (CodeHunk, 0x17f6, "2f032f034879"),     // Left:
        (CodeHunk, 0x184c, "2f032f034879"),     // Right:
        (CodeHunk, 0x1892, "2f022f024879"),     // Corner: move.l d2,-(sp); move.l d2,-(sp); pea ...
        (CodeHunk, 0x1750, "4eba324e"),
    ];

    /// <summary>
    /// Piece is the code offset of each blit's pea operand (0x1746 + 6 = 0x174c); Bitmap is the
    /// value that operand must hold.
    /// </summary>
    private static readonly (Piece Side, int Piece, int Bitmap)[] Pieces =
    [
        (Piece.Top, 0x174c, 0x77ec),     (Piece.Bottom, 0x17a2, 0x7810),
        (Piece.Left, 0x17fc, 0x7858),    (Piece.Right, 0x1852, 0x7834),
        (Piece.Corner, 0x1898, 0x787c),
    ];

    /// <summary>The five frame pieces, in the order of the decoded result.</summary>
    public enum Piece { Top, Bottom, Left, Right, Corner }

    /// <summary>Decodes the five pieces as Amiga source pixels: the palette index in the low four
    /// bits. The pitch is the copy loop's own, reproduced: eight times the bitmap's byte width for
    /// the top and bottom pieces, 8 for the left, right and corner pieces.</summary>
    public static (int Width, int Height, byte[] Pixels)[]? Read(byte[] program)
    {
        // A malformed hunk structure yields null; other exceptions still propagate.
        try
        {
            var hunks = AmigaHunks.Parse(program);
            int? Base(int id) => id < hunks.Count ? hunks[id].DataOffset : null;
            bool In(int hunk, int at, int length) => Base(hunk) is not null && at >= 0
                                                                            && at + length <= hunks[hunk].Size;
            var relocs = new HashSet<AmigaReloc>(AmigaHunks.Relocations(program));

            foreach (var (hunk, at, hex) in CodeChecks)
            {
                var bytes = Convert.FromHexString(hex);
                // A single mismatched byte rejects the whole executable, so no piece is decoded
                // from unexpected code.
                if (!In(hunk, at, bytes.Length) || !program.AsSpan(Base(hunk)!.Value + at, bytes.Length).SequenceEqual(bytes))
                    return null;
            }

            var result = new (int, int, byte[])[Pieces.Length];
            foreach (var (piece, pieceAt, bitmapAt) in Pieces)
            {
                // The blit's destination bitmap, relocated into the bitmap hunk.
                if (!In(CodeHunk, pieceAt, 4)
                    || !relocs.Contains(new AmigaReloc(CodeHunk, BitMapHunk, pieceAt))
                    || BinaryPrimitives.ReadUInt32BigEndian(program.AsSpan(Base(CodeHunk)!.Value + pieceAt))
                       != (uint)bitmapAt
                    || !In(BitMapHunk, bitmapAt, 24))
                    return null;
                // The 24-byte header holds the byte width at 0, the height at 2, the depth at byte
                // 5 and four plane pointers from byte 8.
                var bitmap = program.AsSpan(Base(BitMapHunk)!.Value + bitmapAt);
                var width = BinaryPrimitives.ReadUInt16BigEndian(bitmap);
                var height = BinaryPrimitives.ReadUInt16BigEndian(bitmap[2..]);
                // A zero width or height would give an empty image, so it is rejected like a wrong
                // depth.
                if (bitmap[5] != Depth || width == 0 || height == 0)
                    return null;

                // With a byte width of 40, the top and bottom pitch is 320 pixels; the side pieces
                // decode only the first byte of each row.
                var pitch = piece is Piece.Top or Piece.Bottom ? 8 * width : 8;
                var plane = new int[Depth];
                for (var p = 0; p < Depth; p++)
                {
                    plane[p] = (int)BinaryPrimitives.ReadUInt32BigEndian(bitmap[(8 + 4 * p)..]);
                    // Each plane pointer must be relocated into the plane hunk, and width * height
                    // bytes must fit there, which covers every x / 8 the loop reads.
                    if (!relocs.Contains(new AmigaReloc(BitMapHunk, PlaneHunk, bitmapAt + 8 + 4 * p))
                        || !In(PlaneHunk, plane[p], width * height))
                        return null;
                }

                var pixels = new byte[pitch * height];
                var planes = program.AsSpan(Base(PlaneHunk)!.Value);
                for (var y = 0; y < height; y++)
                    for (var x = 0; x < pitch; x++)
                        for (var p = 0; p < Depth; p++)
                            if ((planes[plane[p] + y * width + x / 8] & (0x80 >> (x % 8))) != 0)
                                pixels[y * pitch + x] |= (byte)(1 << p);

                // Indexed by the enum, so the result order is Top, Bottom, Left, Right, Corner.
                result[(int)piece] = (pitch, height, pixels);
            }

            return result;
        }
        catch (DaxFormatException)
        {
            return null;
        }
    }
}
