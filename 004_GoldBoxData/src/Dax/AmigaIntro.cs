using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace GoldBox.Data.Dax;

/// <summary>The Amiga build's intro: a PowerPacker-crunched executable whose hunks hold
/// the title picture, the panel sheet and the code that shows the panels. Only the
/// version 1.0 intro is recognised.</summary>
public static class AmigaIntro
{
    public const int Width = 320;
    public const int Height = 200;
    public const int Planes = 4;
    /// <summary>Bytes per row of one plane.</summary>
    private const int RowBytes = 40;
    private const int PlaneBytes = Width / 8 * Height; // 8000
    /// <summary>
    /// Hunk indices count from zero in the decrunched executable's hunk list.
    /// </summary>
    public const int PictureHunk = 5, CodeHunk = 4;
    /// <summary>Offset in the picture hunk of the title's 16 colours, 12-bit on the hardware.</summary>
    public const int TitlePalette = 0x1F52E;
    /// <summary>The decompressor's offset bit widths per match code.</summary>
    private static readonly int[] OffsetBits = [9, 9, 9, 9];
    /// <summary>Bytes of the code hunk that identify the version 1.0 intro.</summary>
    private static readonly (int Offset, byte[] Bytes)[] Checks =
    [
        (554, Convert.FromHexString("41F90000000022790001F486203C00000000223C00000000263C000000C8")),
        (2140, Convert.FromHexString("41F90001F52E")),
        (2476, Convert.FromHexString("41F90001F54E")),
    ];

    /// <summary>The title screen as 320×200 indexed pixels and its 16 colours as 24-bit RGB.</summary>
    public static (byte[] Indexed, byte[] Rgb24) Title(ReadOnlySpan<byte> intro)
    {
        // The second element is the picture hunk's data offset. The title's four planes of 8000
        // bytes start there.
        var (code, title, _, _) = Hunks(intro);
        return (Planar(code.AsSpan(title, PlaneBytes * Planes), Width, Height),
            AmigaHunks.Rgb12To24(code.AsSpan(title + TitlePalette), 16));
    }

    /// <summary>The panel sheet in the picture hunk: 600 rows of 320 pixels in four planes.</summary>
    public const int SheetOffset = 0x7D20, SheetRows = 600;
    /// <summary>Offset in the picture hunk of the colour-cycled panels' 16 colours.</summary>
    public const int SecondPalette = 0x1F54E;
    /// <summary>Code-hunk offsets of the eight panel routines, in reveal order.</summary>
    public static readonly IReadOnlyList<int> PanelCode = [.. Enumerable.Range(0, 8).Select(i => 0x1A + 0x42 * i)];

    /// <summary>The eight panels in reveal order (see <see cref="PanelCode"/>), read from
    /// and checked against the code that shows each.</summary>
    public static IReadOnlyList<Panel> Panels(ReadOnlySpan<byte> intro)
    {
        var (code, _, codeOffset, _) = Hunks(intro);
        var panels = new List<Panel>();
        foreach (var at in PanelCode)
        {
            // Fixed bytes and three opcode words are compared. The long after each of those words,
            // at 14, 20 and 26, is the sheet row, screen row and row count read below.
            var c = code.AsSpan(codeOffset + at);
            if (!c[..10].SequenceEqual(Convert.FromHexString("41F900007D2022790001"))
                || BinaryPrimitives.ReadUInt16BigEndian(c[10..]) != 0xF486
                || !c.Slice(12, 2).SequenceEqual(Op(0x203C)) || !c.Slice(18, 2).SequenceEqual(Op(0x223C))
                || !c.Slice(24, 2).SequenceEqual(Op(0x263C))
                || !c.Slice(30, 6).SequenceEqual(Convert.FromHexString("4EB900000512"))
                || !c.Slice(36, 4).SequenceEqual(Convert.FromHexString("4EB90000")))
                throw new DaxFormatException($"'intro': not the Amiga Pool of Radiance v1.0 intro (panel code at hunk 4 +0x{at:X})");
            var sheetRow = (int)BinaryPrimitives.ReadUInt32BigEndian(c[14..]);
            var screenRow = (int)BinaryPrimitives.ReadUInt32BigEndian(c[20..]);
            var rows = (int)BinaryPrimitives.ReadUInt32BigEndian(c[26..]);
            // This word follows the four fixed bytes at 36. Only 0x844 and 0x994 are accepted, and
            // 0x994 selects the second palette.
            var colourCycle = BinaryPrimitives.ReadUInt16BigEndian(c[40..]);
            // && binds tighter than ||, so the two colour tests form one clause. The range tests
            // keep the copy in PanelScreens inside the 600-row sheet and the 200-row screen.
            if (colourCycle != 0x844 && colourCycle != 0x994 || sheetRow < 0 || rows <= 0
                || sheetRow + rows > SheetRows || screenRow < 0 || screenRow + rows > Height)
                throw new DaxFormatException($"'intro': panel at hunk 4 +0x{at:X} out of range");
            panels.Add(new Panel(sheetRow, screenRow, rows, colourCycle == 0x994));
        }
        return panels;
    }

    /// <summary>Each panel as a complete 320×200 indexed picture and its palette (RGB
    /// 24-bit): the sheet's rows at the panel's place on screen, the rest black.</summary>
    public static IReadOnlyList<(Panel Panel, byte[] Indexed, byte[] Rgb24)> PanelScreens(ReadOnlySpan<byte> intro)
    {
        var panels = Panels(intro);
        var (code, pic, _, _) = Hunks(intro);
        // The sheet starts at 0x7D20 = 32000, right after the title's planes. It takes 320 × 600 ×
        // 4 / 8 = 96000 bytes and ends at 0x1F400, before both palettes.
        var sheet = Planar(code.AsSpan(pic + SheetOffset, Width * SheetRows * Planes / 8), Width, SheetRows);
        // The second palette starts 0x20 bytes (16 colours of two bytes) after the title palette,
        // so the two are adjacent.
        var palettes = new[] { AmigaHunks.Rgb12To24(code.AsSpan(pic + TitlePalette), 16), AmigaHunks.Rgb12To24(code.AsSpan(pic + SecondPalette), 16) };
        var list = new List<(Panel, byte[], byte[])>();
        foreach (var pnl in panels)
        {
            // Rows outside the panel stay index 0.
            var screen = new byte[320 * 200];
            Array.Copy(sheet, pnl.SheetRow * Width, screen, pnl.ScreenRow * Width, pnl.Rows * Width);
            list.Add((pnl, screen, palettes[pnl.Second ? 1 : 0]));
        }
        return list;
    }

    /// <summary>A 68000 opcode word as its two big-endian bytes.</summary>
    private static byte[] Op(int w) => [(byte)(w >> 8), (byte)w];

    /// <summary>One intro panel: its first row in the 600-row sheet, its first row on
    /// screen, its height in rows, and whether it uses the second palette.</summary>
    public sealed record Panel(int SheetRow, int ScreenRow, int Rows, bool Second);

    /// <summary>The decrunched executable, the picture hunk's data offset, and the code
    /// hunk's data offset and size, checked against the known code.</summary>
    private static (byte[] Code, int PicOffset, int SheetOffset, int SheetSize) Hunks(ReadOnlySpan<byte> intro)
    {
        var code = DecrunchExecutable(intro);
        var hunks = AmigaHunks.Parse(code);
        // Count is tested first, so the hunk indexing after it stays inside the list. The picture
        // hunk must reach SecondPalette + 32 = 0x1F56E, the end of the last palette. The code
        // hunk's 0x9B2 = 2476 + 6 is the end of the last check and covers the panel routines,
        // which end at 0x212.
        if (hunks.Count <= PictureHunk || hunks[PictureHunk].Type != AmigaHunks.Data
            || hunks[PictureHunk].DataOffset is not int picOffset || hunks[PictureHunk].Size < SecondPalette + 32
            || hunks[CodeHunk].Type != AmigaHunks.Code
            || hunks[CodeHunk].DataOffset is not int cdOffset || hunks[CodeHunk].Size < 0x9B2)
            throw new DaxFormatException("'intro': not the Amiga Pool of Radiance v1.0 intro (hunk layout)");
        foreach (var (offset, bytes) in Checks)
            if (offset + bytes.Length > hunks[CodeHunk].Size
                || !code.AsSpan(cdOffset + offset, bytes.Length).SequenceEqual(bytes))
                throw new DaxFormatException($"'intro': not the Amiga Pool of Radiance v1.0 intro (code at hunk 4 +0x{offset:X})");
        return (code, picOffset, cdOffset, hunks[CodeHunk].Size);
    }

    /// <summary>Planar graphics to pixels, 8 to the byte, most significant bit first,
    /// plane p giving bit p of each pixel.</summary>
    public static byte[] Planar(ReadOnlySpan<byte> planes, int width, int height, int planeCount = Planes)
    {
        // Width must be a multiple of 8. Each plane is rowBytes × height bytes, and plane p starts
        // at p × planeBytes.
        var rowBytes = width / 8;
        var planeBytes = rowBytes * height;
        if (width % 8 != 0 || planes.Length < planeBytes * planeCount)
            throw new DaxFormatException("planar picture: short data");
        var pixels = new byte[width * height];
        // The new array is zero, so OR-ing one bit per plane builds the index: bits set in planes
        // 0 and 2 give 5. With four planes, indices run 0..15.
        for (var p = 0; p < planeCount; p++)
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    if ((planes[p * planeBytes + y * rowBytes + (x >> 3)] & (0x80 >> (x & 7))) != 0)
                        pixels[y * width + x] |= (byte)(1 << p);
        return pixels;
    }

    /// <summary>The intro executable, decrunched from the PowerPacker data in its
    /// second hunk.</summary>
    public static byte[] DecrunchExecutable(ReadOnlySpan<byte> intro)
    {
        var hunks = AmigaHunks.Parse(intro);
        if (hunks.Count < 2 || hunks[1].DataOffset is not int dataOff)
            throw new DaxFormatException("'intro': no crunched data hunk");
        return PowerPacker(intro.Slice(dataOff, hunks[1].Size), OffsetBits);
    }

    /// <summary>A PowerPacker decruncher: the stream is read backwards in big-endian
    /// longs, bits taken from the low end. The last long holds the number of bits to
    /// skip (low byte) and the unpacked size; the output is filled from its end with
    /// literal runs and matches whose offsets use <paramref name="offsetBits"/>.</summary>
    public static byte[] PowerPacker(ReadOnlySpan<byte> src, IReadOnlyList<int> offsetBits)
    {
        // pos runs down from the end, and ReadLong steps back four bytes per long.
        var pos = src.Length;
        uint ReadLong(ReadOnlySpan<byte> s)
        {
            if (pos < 4) throw new DaxFormatException("PowerPacker: read before the stream start");
            return BinaryPrimitives.ReadUInt32BigEndian(s[(pos -= 4)..]);
        }
        uint buf; var left = 0;
        int Bits(ReadOnlySpan<byte> s, int p)
        {
            var v = 0;
            for (var i = 0; i < p; i++)
            {
                v = (v << 1) | (int)(buf & 1);
                buf >>= 1;
                // The next long is loaded as soon as the current one runs out, so left stays 1..32
                // between calls.
                if (--left == 0) { left = 32; buf = ReadLong(s); }
            }
            return v;
        }
        // The meta long and the first bit long need 8 bytes. Reading whole longs from the end
        // needs a length that is a multiple of 4.
        if (pos < 8 || pos % 4 != 0) throw new DaxFormatException("PowerPacker: stream too short");
        var meta = ReadLong(src);
        // Example: 0x0001F407 gives an output of 0x1F4 = 500 bytes and 7 bits to skip.
        var skip = (int)(meta & 0xFF); var size = (int)(meta >> 8);
        // A uint shift by 32 is masked to a shift by 0 in C#, and left would start at 0, so the
        // refill in Bits would never trigger.
        if (skip > 31) throw new DaxFormatException("PowerPacker: bad skip count");
        // d is one past the next byte to write; the output is filled from its end towards index 0.
        var dest = new byte[size]; var d = size;
        buf = ReadLong(src) >> skip; left = 32 - skip;
        while (true)
        {
            // A 0 flag means a literal run followed by a match; a 1 goes straight to a match.
            if (Bits(src, 1) == 0)
            {
                var extra = 0; int more;
                // The run grows in 2-bit pieces while they read 3, and the run is extra + 1 bytes.
                // For example, pieces 3, 3, 1 give 8 literals.
                do { more = Bits(src, 2); extra += more; } while (more == 3);
                for (var i = 0; i <= extra; i++)
                {
                    if (--d < 0) throw new DaxFormatException("PowerPacker: literals past the output start");
                    dest[d] = (byte)Bits(src, 8);
                }
                // The stream ends when a literal fills index 0.
                if (d <= 0) break;
            }
            // Codes 0..2 copy code + 2 bytes, because the copy loop runs matchLen + 1 times.
            var code = Bits(src, 2);
            var matchLen = code + 1;
            int off;
            if (matchLen == 4)
            {
                // For code 3, a flag bit picks an offset of offsetBits[3] bits or a 7-bit one. The
                // length follows the offset in 3-bit pieces: pieces 7, 2 make matchLen 13, a
                // 14-byte copy.
                off = Bits(src, Bits(src, 1) != 0 ? offsetBits[code] : 7);
                int more;
                do { more = Bits(src, 3); matchLen += more; } while (more == 7);
            }
            else off = Bits(src, offsetBits[code]);
            for (var i = 0; i <= matchLen; i++)
            {
                if (--d < 0 || d + off + 1 >= size)
                    throw new DaxFormatException("PowerPacker: match outside the output");
                // The source lies off + 1 bytes above, among bytes already written. Copying one
                // byte at a time downward lets a match overlap itself, so off 0 repeats the byte
                // just written.
                dest[d] = dest[d + off + 1];
            }
            if (d <= 0) break;
        }
        return dest;
    }
}
