using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace GoldBox.Data.Dax;

/// <summary>
/// The Amiga build's picture format. A header of six big-endian words — height,
/// width in bytes, X, Y, item count and plane size — then four planes, each holding
/// every item's rows in turn, rows padded to a word, one bit in each plane per pixel.
/// </summary>
public static class AmigaPicture
{
    public const int HeaderSize = 12;

    /// <summary>Decodes one picture block at <paramref name="offset"/>; <paramref name="end"/> is set to
    /// the offset after its last byte.</summary>
    public static DaxPicture Decode(ReadOnlySpan<byte> b, int offset, out int end, uint? delay = null)
    {
        if (b.Length - offset < HeaderSize) throw new DaxFormatException("Amiga picture header past the end");
        var height = BinaryPrimitives.ReadUInt16BigEndian(b[offset..]);
        var width = BinaryPrimitives.ReadUInt16BigEndian(b[(offset + 2)..]);
        var xOfs = BinaryPrimitives.ReadInt16BigEndian(b[(offset + 4)..]);
        var yOfs = BinaryPrimitives.ReadInt16BigEndian(b[(offset + 6)..]);
        var count = BinaryPrimitives.ReadUInt16BigEndian(b[(offset + 8)..]);
        var planeSize = BinaryPrimitives.ReadUInt16BigEndian(b[(offset + 10)..]);
        // + binds tighter than &, so widths 5 and 6 both give 6-byte rows.
        var rowBytes = width + 1 & ~1;                 // rows are padded to a word
        if (planeSize != height * rowBytes) throw new DaxFormatException($"Amiga plane size {planeSize} is not {height} × {rowBytes}");
        // long keeps planeSize × count and the four-plane total from overflowing, since both words
        // can be 65535.
        var itemBytes = planeSize * (long)count;
        var dataOff = offset + HeaderSize;
        // This check bounds every index below, so the int casts cannot overflow.
        if (dataOff + 4 * itemBytes > b.Length) throw new DaxFormatException($"Amiga picture of {count} items {width * 8}×{height} past the end");
        // Example: width 5 decodes to 40 px from 6-byte rows, and the padding byte is never read.
        var w = width * 8;                             // the header width, not the padded row
        var items = new List<byte[]>(count);
        for (var k = 0; k < count; k++)
        {
            var px = new byte[w * height];
            for (var y = 0; y < height; y++)
            {
                // Each plane holds all items' rows in turn, and p × itemBytes steps over whole
                // planes. Example: with height 10, rowBytes 6 and count 3, planes are 180 bytes
                // apart and item 1, row 2 starts at (10 + 2) × 6 = 72 in each.
                var rowAt = (k * height + y) * rowBytes;
                for (var x = 0; x < w; x++)
                {
                    var bit = 0x80 >> (x & 7);
                    var px4 = 0;
                    for (var p = 0; p < 4; p++)
                        if ((b[(int)(dataOff + p * itemBytes + rowAt + (x >> 3))] & bit) != 0) px4 |= 1 << p;
                    px[y * w + x] = (byte)px4;
                }
            }
            items.Add(px);
        }
        end = (int)(dataOff + 4 * itemBytes);
        return DaxPicture.Create(w, height, xOfs, yOfs, items, delay: delay);
    }

    /// <summary>Encodes <paramref name="pic"/> in this format.</summary>
    public static byte[] Encode(DaxPicture pic)
    {
        var width = pic.Width / 8;
        var rowBytes = width + 1 & ~1;
        var h = pic.Height;
        var count = pic.Items.Count;
        var planeSize = h * rowBytes;
        var itemBytes = planeSize * count;
        // The new buffer is zero, so padding bytes stay 0 and bits are only ORed in.
        var o = new byte[HeaderSize + 4 * itemBytes];
        BinaryPrimitives.WriteUInt16BigEndian(o, (ushort)h);
        BinaryPrimitives.WriteUInt16BigEndian(o.AsSpan(2), (ushort)width);
        BinaryPrimitives.WriteInt16BigEndian(o.AsSpan(4), (short)pic.X);
        BinaryPrimitives.WriteInt16BigEndian(o.AsSpan(6), (short)pic.Y);
        BinaryPrimitives.WriteUInt16BigEndian(o.AsSpan(8), (ushort)count);
        BinaryPrimitives.WriteUInt16BigEndian(o.AsSpan(10), (ushort)planeSize);
        for (var k = 0; k < count; k++)
        {
            var px = pic.Items[k];
            for (var y = 0; y < h; y++)
            {
                var rowAt = (k * h + y) * rowBytes;
                for (var x = 0; x < pic.Width; x++)
                {
                    var px4 = px[y * pic.Width + x];
                    for (var p = 0; p < 4; p++)
                        if ((px4 >> p & 1) != 0) o[HeaderSize + p * itemBytes + rowAt + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                }
            }
        }
        return o;
    }

    /// <summary>True when <paramref name="b"/> is an animation block: a big-endian count of
    /// 1..255, then that many frames, each a big-endian delay and a picture block, ending
    /// exactly at the data's end.</summary>
    public static bool IsAnimation(ReadOnlySpan<byte> b)
    {
        // That is a 4-byte count, a 4-byte delay and a 12-byte header.
        if (b.Length < 20) return false;                   // one frame alone is 20 bytes
        var count = BinaryPrimitives.ReadUInt32BigEndian(b);
        // A single picture block's first long is its height and width words, which make at least
        // 65536 whenever the height is nonzero. The 255 limit keeps such blocks from reading as
        // animations.
        if (count == 0 || count > 255) return false;
        long o = 4;
        for (var k = 0; k < count; k++)
        {
            if (o + 4 + 12 > b.Length) return false;
            // These are the header's words at offsets 8 and 10, the item count and the plane size.
            // Four planes of their product plus 16 is the frame's length: count 2 and plane size
            // 180 give 1456 bytes.
            var w = BinaryPrimitives.ReadUInt16BigEndian(b[(int)(o + 4 + 8)..]);
            var h = BinaryPrimitives.ReadUInt16BigEndian(b[(int)(o + 4 + 10)..]);
            o += 16 + 4L * w * h;
        }
        // An exact end rejects any data whose frame sizes merely fit.
        return o == b.Length;                              // no byte may be left over
    }

    /// <summary>A picture block's frames in order — one, or an animation block's, each with
    /// its delay. A single picture block must end exactly after its items.</summary>
    public static IReadOnlyList<DaxPicture> DecodeFrames(ReadOnlySpan<byte> b)
    {
        // Data not shaped as an animation is read as one picture block that must fill it exactly.
        if (!IsAnimation(b)) { var pic = Decode(b, 0, out var end); if (end != b.Length) throw new DaxFormatException($"Amiga picture block has {b.Length - end} bytes after its items"); return [pic]; }
        var count = BinaryPrimitives.ReadUInt32BigEndian(b);
        var frames = new List<DaxPicture>((int)count);
        var o = 4;
        // The delay is read at the old o before Decode runs, and out o then moves o past the frame
        // to the next delay.
        for (var k = 0; k < count; k++) { frames.Add(Decode(b, o + 4, out o, BinaryPrimitives.ReadUInt32BigEndian(b[o..]))); }
        return frames;
    }

    /// <summary>An animation block for <paramref name="frames"/>; a frame without a delay gets 0.</summary>
    public static byte[] EncodeAnimation(IReadOnlyList<DaxPicture> frames)
    {
        var o = new List<byte>();
        var u = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(u, (uint)frames.Count); o.AddRange(u);
        // The layout matches what IsAnimation walks: the count, then a delay and a block for each
        // frame.
        foreach (var f in frames) { BinaryPrimitives.WriteUInt32BigEndian(u, f.Delay ?? 0u); o.AddRange(u); o.AddRange(Encode(f)); }
        return o.ToArray();
    }

    /// <summary>The same picture with each item cut into items of <paramref name="tileWidth"/>
    /// columns, left to right.</summary>
    public static DaxPicture SplitTiles(DaxPicture pic, int tileWidth)
    {
        // Example: a 48-px item with tileWidth 16 gives 3 tiles, and each tile row copies 16
        // bytes.
        if (tileWidth <= 0 || pic.Width % tileWidth != 0)
            throw new DaxFormatException($"{pic.Width}-px items do not split into {tileWidth}-px tiles");
        var per = pic.Width / tileWidth;
        var items = new List<byte[]>(pic.Items.Count * per);
        foreach (var item in pic.Items)
            for (var p = 0; p < per; p++)
            {
                var tile = new byte[tileWidth * pic.Height];
                for (var y = 0; y < pic.Height; y++)
                    item.AsSpan(y * pic.Width + p * tileWidth, tileWidth).CopyTo(tile.AsSpan(y * tileWidth));
                items.Add(tile);
            }
        // Position and delay carry over unchanged.
        return DaxPicture.Create(tileWidth, pic.Height, pic.X, pic.Y, items, delay: pic.Delay);
    }

    /// <summary>The inverse of <see cref="SplitTiles"/>: groups of <paramref name="per"/>
    /// consecutive items joined side by side into one item.</summary>
    public static DaxPicture JoinTiles(DaxPicture pic, int per)
    {
        // Example: 6 tiles of 16 px with per 3 give 2 items of 48 px, and tile p fills the columns
        // from p × 16.
        if (per <= 0 || pic.Items.Count % per != 0)
            throw new DaxFormatException($"{pic.Items.Count} tiles do not join in groups of {per}");
        var width = pic.Width * per;
        var items = new List<byte[]>(pic.Items.Count / per);
        for (var k = 0; k < pic.Items.Count; k += per)
        {
            var item = new byte[width * pic.Height];
            for (var p = 0; p < per; p++)
                for (var y = 0; y < pic.Height; y++)
                    pic.Items[k + p].AsSpan(y * pic.Width, pic.Width).CopyTo(item.AsSpan(y * width + p * pic.Width));
            items.Add(item);
        }
        return DaxPicture.Create(width, pic.Height, pic.X, pic.Y, items, delay: pic.Delay);
    }
}
