/*
 * Converts between PNG bytes and a flat grid of palette indices, one byte per pixel in row-major
 * order. Encode writes the signature, an IHDR, the caller's palette as PLTE, one zlib-compressed
 * IDAT and an IEND, each framed by Chunk with a CRC-32 from CrcTable. Decode walks the chunks,
 * checks the IHDR, joins the IDAT bodies, inflates them, undoes each row's filter and unpacks
 * sub-byte pixels most significant bits first. Palette only scans chunk headers and returns the
 * PLTE body.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace GoldBox.Data.Module;

/// <summary>
/// A reader and writer for the module art format: single-bitplane images with a
/// palette, one byte per pixel. The reader takes 1-, 2-, 4- and 8-bit pixels and
/// turns the sub-byte ones straight into the one-byte grid, so the renderer only
/// ever reads indices. The writer always emits 8-bit indexed, non-interlaced PNGs.
/// </summary>
public static class IndexedPng
{
    /// <summary>
    /// The fixed eight-byte PNG signature, written by Encode and required at the start of the input
    /// by Decode and Palette.
    /// </summary>
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>
    /// The sixteen-color EGA palette, as RGB triples.
    /// </summary>
    public static readonly byte[] EgaPalette =
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0xAA, 0x00, 0xAA, 0x00, 0x00, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0xAA, 0x00, 0xAA, 0xAA, 0x55, 0x00, 0xAA, 0xAA, 0xAA,
        0x55, 0x55, 0x55, 0x55, 0x55, 0xFF, 0x55, 0xFF, 0x55, 0x55, 0xFF, 0xFF, 0xFF, 0x55, 0x55, 0xFF, 0x55, 0xFF, 0xFF, 0xFF, 0x55, 0xFF, 0xFF, 0xFF,
    };

    /// <summary>Write an 8-bit indexed PNG with the given RGB palette.</summary>
    public static byte[] Encode(int width, int height, ReadOnlySpan<byte> pixels, byte[] paletteRgb)
    {
        // Each row is sliced as width bytes from the flat span, so the count must match exactly.
        if (pixels.Length != width * height)
        {
            throw new ArgumentException("pixel count does not match the size");
        }

        using MemoryStream outStream = new();
        outStream.Write(Signature);
        byte[] ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        // Bit depth 8 and color type 3 (indexed); bytes 10 to 12 stay zero, meaning default
        // compression, default filtering and no interlace.
        ihdr[8] = 8;
        ihdr[9] = 3;
        Chunk(outStream, "IHDR", ihdr);
        Chunk(outStream, "PLTE", paletteRgb);

        using MemoryStream idat = new();
        // leaveOpen keeps idat usable after the zlib stream is disposed, and that disposal flushes
        // the compressed tail, so IDAT is read only after this block.
        using (ZLibStream z = new(idat, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            for (int y = 0; y < height; y++)
            {
                // Filter type 0 before every row, so the row bytes are stored as the raw indices.
                z.WriteByte(0);
                z.Write(pixels.Slice(y * width, width));
            }
        }

        Chunk(outStream, "IDAT", idat.ToArray());
        Chunk(outStream, "IEND", ReadOnlySpan<byte>.Empty);
        return outStream.ToArray();
    }

    /// <summary>Decode any single-bitplane indexed PNG into one byte per pixel.</summary>
    public static (int Width, int Height, byte[] Pixels) Decode(ReadOnlySpan<byte> png)
    {
        if (png.Length < 8 || !png[..8].SequenceEqual(Signature))
        {
            throw new FormatException("not a PNG file");
        }

        int pos = 8;
        int width = 0;
        int height = 0;
        int bitDepth = 0;
        using MemoryStream idat = new();
        // Each chunk is a 4-byte length, a 4-byte type, the body and a 4-byte CRC, hence the 12
        // added to the length; the CRC is not checked here.
        while (pos + 8 <= png.Length)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(png[pos..]);
            string type = Encoding.ASCII.GetString(png.Slice(pos + 4, 4));
            // A length with its top bit set reads as negative and is rejected with the overruns.
            if (length < 0 || pos + 12 + length > png.Length)
            {
                throw new FormatException("PNG chunk past the end");
            }

            ReadOnlySpan<byte> body = png.Slice(pos + 8, length);
            switch (type)
            {
                case "IHDR":
                    if (body.Length < 13)
                    {
                        throw new FormatException("PNG header too short");
                    }

                    width = BinaryPrimitives.ReadInt32BigEndian(body);
                    height = BinaryPrimitives.ReadInt32BigEndian(body[4..]);
                    bitDepth = body[8];
                    bool paletted = body[9] == 3;
                    // Rejects anything not indexed, depths other than 1, 2, 4 and 8, and a nonzero
                    // interlace byte.
                    if (!paletted || !(bitDepth is 1 or 2 or 4 or 8) || body[12] != 0)
                    {
                        throw new FormatException("module art must be an indexed, non-interlaced PNG");
                    }

                    // Both the output grid and the filtered buffer must fit one array; for example
                    // width 3 at depth 2 gives (6+7)/8 = 1 data byte plus one filter byte per row.
                    if (width <= 0 || height <= 0
                        || (long)width * height > Array.MaxLength
                        || ((((long)width * bitDepth) + 7) / 8 + 1) * height > Array.MaxLength)
                    {
                        throw new FormatException("PNG size out of range");
                    }

                    break;
                // The zlib stream may be split across several IDAT chunks, so their bodies are
                // joined in file order.
                case "IDAT":
                    idat.Write(body);
                    break;
            }

            // Chunks other than IHDR and IDAT, including PLTE, are skipped; reading stops after
            // IEND or when no full chunk header is left.
            pos += 12 + length;
            if (type == "IEND")
            {
                break;
            }
        }

        int rowBytes = (width * bitDepth + 7) / 8;
        byte[] filtered = new byte[(rowBytes + 1) * height];
        using (ZLibStream z = new(new MemoryStream(idat.ToArray()), CompressionMode.Decompress))
        {
            // ReadExactly throws if the inflated data is shorter than the rows the header
            // promises.
            z.ReadExactly(filtered);
        }

        // The defilter is the same for every depth: indexed pixels take at
        // most one byte, so every filter looks one byte back, then the row
        // bytes unpack into pixels.
        byte[] rows = new byte[rowBytes * height];
        int bpp = 1;
        for (int y = 0; y < height; y++)
        {
            int filter = filtered[y * (rowBytes + 1)];
            Span<byte> src = filtered.AsSpan(y * (rowBytes + 1) + 1, rowBytes);
            Span<byte> dst = rows.AsSpan(y * rowBytes, rowBytes);
            // The first row is filtered against an all-zero previous row.
            Span<byte> prev = y > 0 ? rows.AsSpan((y - 1) * rowBytes, rowBytes) : new byte[rowBytes];
            for (int i = 0; i < rowBytes; i++)
            {
                int a = i >= bpp ? dst[i - bpp] : 0;
                int b = prev[i];
                int c = i >= bpp ? prev[i - bpp] : 0;
                // The byte cast wraps modulo 256, so src 250 plus a 10 stores 4; the average
                // filter floors (a + b) / 2.
                dst[i] = (byte)(src[i] + filter switch
                {
                    0 => 0,
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => Paeth(a, b, c),
                    _ => throw new FormatException($"PNG filter {filter}"),
                });
            }
        }

        byte[] pixels = new byte[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int bit = x * bitDepth;
                int f = rows[(y * rowBytes) + (bit / 8)];
                // Sub-byte pixels are packed high bits first: at depth 2, x = 5 gives bit 10, so
                // byte 1 shifted right by 8 - 2 - 2 = 4 and masked with 3.
                pixels[(y * width) + x] = (byte)((f >> (8 - bitDepth - (bit % 8))) & ((1 << bitDepth) - 1));
            }
        }

        return (width, height, pixels);
    }

    /// <summary>A PNG's palette, for saying where two colors differ.</summary>
    public static byte[]? Palette(ReadOnlySpan<byte> png)
    {
        if (png.Length < 8 || !png[..8].SequenceEqual(Signature))
        {
            throw new FormatException("not a PNG file");
        }

        int pos = 8;
        while (pos + 8 <= png.Length)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(png[pos..]);
            if (length < 0 || pos + 12 + length > png.Length)
            {
                throw new FormatException("PNG chunk past the end");
            }

            string type = Encoding.ASCII.GetString(png.Slice(pos + 4, 4));
            // A PLTE must come before image data, so an IDAT or IEND reached first means there is
            // no palette to return.
            if (type == "PLTE")
            {
                return png.Slice(pos + 8, length).ToArray();
            }

            if (type is "IDAT" or "IEND")
            {
                return null;
            }

            pos += 12 + length;
        }

        return null;
    }

    private static int Paeth(int a, int b, int c)
    {
        // Predicts from the left, upper and upper-left bytes and keeps whichever lies closest to a
        // + b - c, preferring a, then b on ties; a = 10, b = 20, c = 15 gives p = 15 and distances
        // 5, 5, 0, so c.
        int p = a + b - c;
        int pa = Math.Abs(p - a);
        int pb = Math.Abs(p - b);
        int pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static void Chunk(Stream s, string type, ReadOnlySpan<byte> data)
    {
        // The CRC covers the type and the data but not the length field.
        Span<byte> head = stackalloc byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        Encoding.ASCII.GetBytes(type, head[4..]);
        s.Write(head);
        s.Write(data);

        // CRC-32 as PNG uses it: the register starts all ones and the result is inverted.
        uint crc = Crc(Crc(0xFFFFFFFF, head[4..]), data) ^ 0xFFFFFFFF;
        Span<byte> crcBytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crcBytes, crc);
        s.Write(crcBytes);
    }

    private static readonly uint[] CrcTable = MakeCrcTable();

    private static uint[] MakeCrcTable()
    {
        uint[] table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
            {
                // One step of the bit-reflected CRC-32 polynomial; eight steps give the table
                // entry for the byte n.
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }

            table[n] = c;
        }

        return table;
    }

    private static uint Crc(uint crc, ReadOnlySpan<byte> b)
    {
        foreach (byte x in b)
        {
            // The table-driven form consumes one byte per step and is equivalent to running the
            // bit loop over it.
            crc = CrcTable[(crc ^ x) & 0xFF] ^ (crc >> 8);
        }

        return crc;
    }
}
