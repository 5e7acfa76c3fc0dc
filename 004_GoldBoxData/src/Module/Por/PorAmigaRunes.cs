using System.Buffers.Binary;
using System.Text;
using GoldBox.Data.Dax;

namespace GoldBox.Data.Module.Por;

/// <summary>The Amiga executable's text setup: the font its <c>TextAttr</c> names, the
/// pen the text is drawn in and the interface palette, and the fixed-width glyph cells
/// built from that font.</summary>
public static class PorAmigaRunes
{
    private const int TextAttrHunk = 2;
    private const int TextAttrAt = 100;
    private const int PenAt = 19664;
    private const int ColourHunk = 2;

    /// <summary>The container file's name.</summary>
    public const string Container = "protect";

    /// <summary>Its member id.</summary>
    public const int Id = 8;

    /// <summary>The member's catalogue category.</summary>
    public const string Category = "font";

    /// <summary>The glyph cell's width and height in pixels.</summary>
    public const int Cell = 8;

    /// <summary>The cell row the font's baseline is placed on.</summary>
    public const int BaselineRow = 6;

    /// <summary>The number of character codes.</summary>
    public const int Characters = 256;

    /// <summary>The first of the executable's interface pens.</summary>
    public const int FirstInterfacePen = 16;

    /// <summary>How many interface pens it carries.</summary>
    public const int InterfacePens = 16;

    /// <summary>The font name and size from the executable's <c>TextAttr</c>, the text
    /// pen and the interface palette; null if the executable's code and relocation
    /// table do not match the expected build.</summary>
    public static Setup? Read(byte[] program)
    {
        IReadOnlyList<AmigaHunk> hunks;
        HashSet<AmigaReloc> relocations;
        try
        {
            hunks = AmigaHunks.Parse(program);
            relocations = AmigaHunks.Relocations(program).ToHashSet();

            // Base is null for a hunk index past the parsed hunks, so In fails rather than
            // indexing out of range.
            int? Base(int hunk) => hunk < hunks.Count ? hunks[hunk].DataOffset : null;
            bool In(int hunk, int at, int length) => Base(hunk) is not null && at >= 0
                && at + length <= hunks[hunk].Size;

            foreach (var (hunk, at, hex) in CodeChecks)
            {
                if (!In(hunk, at, hex.Length / 2) || !program.AsSpan(Base(hunk)!.Value + at, hex.Length / 2).SequenceEqual(Convert.FromHexString(hex))) return null;
            }
            foreach (var (hunk, at, pointTo, value) in RelocChecks)
            {
                // The relocation must exist and point into the stated hunk, and the stored
                // longword must equal the expected value.
                if (!In(hunk, at, 4) || !relocations.Contains(new AmigaReloc(hunk, pointTo, at))
                    || BinaryPrimitives.ReadUInt32BigEndian(program.AsSpan(Base(hunk)!.Value + at)) != value) return null;
            }

            var text = Base(TextAttrHunk)!.Value + TextAttrAt;
            // Eight bytes cover the name pointer and the size word at +4. The relocation confirms
            // the first longword points into hunk 2 itself, so it is an offset there.
            if (!In(TextAttrHunk, TextAttrAt, 8)
                || !relocations.Contains(new AmigaReloc(TextAttrHunk, TextAttrHunk, TextAttrAt))) return null;
            var name = (int)BinaryPrimitives.ReadUInt32BigEndian(program.AsSpan(text));
            if (!In(TextAttrHunk, name, 1)) return null;
            // Ending the span at the hunk's end keeps the terminator search inside hunk 2.
            var nameSpan = program.AsSpan(Base(TextAttrHunk)!.Value + name, hunks[TextAttrHunk].Size - name);
            int terminator = nameSpan.IndexOf((byte)0);
            // -1 means no terminator within the hunk and 0 an empty name; both are rejected.
            if (terminator <= 0) return null;
            var size = BinaryPrimitives.ReadUInt16BigEndian(program.AsSpan(text + 4));
            // PenAt is 0x4CD0, between the code checked at 0x4CCE and 0x4CD2, so it lies inside
            // hunk 16 once those checks pass.
            int pen = ScreenPen(BinaryPrimitives.ReadUInt16BigEndian(
                program.AsSpan(Base(16)!.Value + PenAt)));
            // Only pens 17 to 31 pass, so the index Cells gets from this pen is 1 to 15 and never
            // clashes with the zero of an unset pixel.
            if (size != Cell || pen is <= FirstInterfacePen or >= FirstInterfacePen + InterfacePens
                || !In(ColourHunk, FirstInterfacePen * 2, InterfacePens * 2)) return null;
            // Colours are two bytes each, so pen 16 starts at byte 32 and sixteen pens take 32
            // bytes.
            var rgb = AmigaHunks.Rgb12To24(program.AsSpan(Base(ColourHunk)!.Value + FirstInterfacePen * 2), InterfacePens);

            return new Setup(Encoding.Latin1.GetString(nameSpan[..terminator]), size, pen, rgb);
        }
        catch (DaxFormatException) { return null; }
    }

    /// <summary>The screen pen for one of the executable's colours: colours below
    /// sixteen move up into the interface pens, an odd one landing with the even one
    /// below it; the rest stay as they are.</summary>
    public static int ScreenPen(int colour) => colour < 16 ? colour + (16 - colour % 2) : colour;

    /// <summary>The font file a name and height resolve to inside the installation: the
    /// description file of that name, found case-insensitively within three directory
    /// levels of the root (the ordinally first if several), and the first of its entries
    /// of that height whose file exists. Null if there is none.</summary>
    public static string? LocateFont(string amigaDir, string fontName, int ysize)
    {
        var opener = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MatchCasing = MatchCasing.CaseInsensitive,
            MaxRecursionDepth = 3,
        };
        // Ordinal ordering makes the choice independent of the file system's enumeration order.
        string? lib = Directory.EnumerateFiles(amigaDir, "*", opener)
            .Where(p => Path.GetFileName(p).Equals(fontName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p, StringComparer.Ordinal).FirstOrDefault();
        if (lib is null) return null;
        try
        {
            // A malformed description file ends the search with null.
            foreach (var (path, size) in AmigaDiskFont.Contents(File.ReadAllBytes(lib)))
            {
                if (size != ysize) continue;
                // Entry paths are taken relative to the description file's own directory.
                string? file = Resolve(Path.GetDirectoryName(lib)!, path);
                if (file is not null) return file;
            }
        }
        catch (DaxFormatException) { }
        return null;

        // The font's path inside the directory the description file is in, each part
        // matched case-insensitively, the ordinally first match taken. Null if a part
        // is missing or the path is empty.
        static string? Resolve(string dir, string amigaPath)
        {
            string at = dir;
            // Empty parts from leading or doubled slashes are skipped. A path with no parts yields
            // null below.
            string[] parts = amigaPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                // Only the last part may be a file; every earlier part must be a directory.
                string? next = (i == parts.Length - 1
                    ? Directory.EnumerateFiles(at)
                    : Directory.EnumerateDirectories(at))
                    .Where(p => Path.GetFileName(p).Equals(parts[i], StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => p, StringComparer.Ordinal).FirstOrDefault();
                if (next is null) return null;
                at = next;
            }
            return parts.Length is 0 ? null : at;
        }
    }

    /// <summary>Each code's eight-by-eight cell, a byte a pixel: the pen's index among
    /// the interface pens where the font sets a pixel, zero elsewhere, with the font's
    /// baseline on <see cref="BaselineRow"/> and rows falling outside the cell dropped.
    /// Null for a proportional font or one not eight pixels wide.</summary>
    public static byte[][]? Cells(AmigaDiskFont font, int pen)
    {
        // A set 0x20 flag or a width other than Cell gives null.
        if ((font.Flags & 0x20) != 0 || font.XSize != Cell) return null;
        byte index = (byte)(pen - FirstInterfacePen);
        int rest = BaselineRow - font.Baseline;
        var cells = new byte[Characters][];
        for (int code = 0; code < Characters; code++)
        {
            var cell = new byte[Cell * Cell];
            for (int line = 0; line < font.YSize; line++)
                for (int column = 0; column < Cell; column++)
                {
                    int row = line + rest;
                    // The uint cast turns a negative row into a large value, so one comparison
                    // drops rows above and below the cell.
                    if ((uint)row < Cell && font.Pixel(code, column, line)) cell[row * Cell + column] = index;
                }
            cells[code] = cell;
        }
        return cells;
    }

    /// <summary>The font name and height, the text pen and the interface palette.</summary>
    public sealed record Setup(string FontName, int YSize, int Pen, byte[] InterfaceRgb);

    // The bytes that must stand at each hunk offset of the expected build.
    private static readonly (int Hunk, int At, string Instruction)[] CodeChecks =
    [
        (16, 0x4FBA, "b08166066100fc46"),
        (16, 0x4CC6, "42a72f0248780001"),
        (16, 0x4CCE, "4878"),
        (16, 0x4CD2, "2f012f004eba08ae"),
        (16, 0x5586, "4ef9"),
        (25, 0xA6C, "7001b02d001f660000fa"),
        (25, 0xB6E, "2f39"),
        (25, 0xB80, "7010ba006416"),
        (25, 0xBE4, "e78072001206e7815c81"),
        (25, 0xBFC, "4297"),
        (1, 0x1D4, "4879"),
        (1, 0x1DA, "4eba510e23c0"),
        (1, 0x210, "7e007020be806c1c"),
        (1, 0x21C, "41f9"),
    ];

    // Relocated longwords of the expected build: the hunk and offset, the hunk the
    // relocation points into, and the value stored there.
    private static readonly (int Hunk, int At, int PointTo, uint Value)[] RelocChecks =
    [
        (16, 0x5588, 25, 0x0A4E), (25, 0xB70, 32, 0x006A),
        (1, 0x1D6, 2, 0x64), (1, 0x1E0, 32, 0x006A),
        (1, 0x21E, 2, 0x00),
    ];
}
