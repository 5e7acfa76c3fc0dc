/*
 * Reads an Amiga bitmap font from the first hunk of a hunk executable, and lists the entries of a
 * .font contents file. Parse finds that hunk through AmigaHunks and copies its bytes. The
 * constructor then reads the metrics and checks that both glyph tables fit inside that copy.
 * Location and Pixel index those tables, and Slot sends any character outside LoChar..HiChar to
 * the extra cell at the end.
 */
using System.Buffers.Binary;
using System.Text;

namespace GoldBox.Data.Dax;

// One Amiga disk font: a .font is an Amiga hunk executable whose first hunk
// holds the font header — its file id at hunk+18, the name at hunk+26 — and
// the TextFont behind it at hunk+58, the two tables' offsets after the metrics.
public sealed class AmigaDiskFont
{
    public const int FileId = 0x0F80;
    public const int ContentsId = 0x0F00;
    public const int Proportional = 32;

    /// <summary>
    /// The offsets below count from the start of the copied hunk body, with the font header four
    /// bytes in.
    /// </summary>
    private const int HeaderAt = 4;
    private const int FileIdAt = HeaderAt + 14;
    private const int NameAt = HeaderAt + 22;
    private const int TextFontAt = HeaderAt + 54;
    private const int MetricsAt = TextFontAt + 20;

    private readonly byte[] _hunk;
    private readonly int _charData, _modulo, _charLoc;

    public int YSize { get; }
    public int XSize { get; }
    public int Baseline { get; }
    public int Style { get; }
    public int Flags { get; }
    public int LoChar { get; }
    public int HiChar { get; }

    private AmigaDiskFont(byte[] hunk)
    {
        // big-endian reads over the adopted hunk body
        ushort W(int at) => BinaryPrimitives.ReadUInt16BigEndian(Span(at, 2));
        uint L(int at) => BinaryPrimitives.ReadUInt32BigEndian(Span(at, 4));

        _hunk = hunk;
        if (W(FileIdAt) != FileId)
            throw new DaxFormatException("not an Amiga disk font (file id is not 0x0F80)");
        int m = MetricsAt;
        YSize = W(m); Style = hunk[m + 2]; Flags = hunk[m + 3]; XSize = W(m + 4);
        Baseline = W(m + 6);
        LoChar = hunk[m + 12]; HiChar = hunk[m + 13];
        _charData = (int)L(m + 14); _modulo = W(m + 18); _charLoc = (int)L(m + 20);
        if (HiChar < LoChar || YSize == 0)
            throw new DaxFormatException("Amiga disk font: no characters");
        // The result is discarded: these two calls only check that the location table and the
        // bitmap rows lie inside the hunk. The location table holds one extra cell for the missing
        // glyph, so LoChar 32 and HiChar 126 need 96 four-byte cells.
        Span(_charLoc, 4 * (HiChar - LoChar + 2));
        Span(_charData, _modulo * YSize);
    }

    private ReadOnlySpan<byte> Span(int at, int length)
    {
        if (at < 0 || length < 0 || at + length > _hunk.Length)
            throw new DaxFormatException("Amiga disk font: a table runs past the hunk");
        return _hunk.AsSpan(at, length);
    }

    public static AmigaDiskFont Parse(byte[] file)
    {
        var hunks = AmigaHunks.Parse(file);
        // The first hunk must carry data rather than BSS and lie wholly inside the file. Its bytes
        // are copied, so the font holds no reference to the file array.
        if (hunks.Count == 0 || hunks[0].DataOffset is not { } o || o + hunks[0].Size > file.Length)
            throw new DaxFormatException("Amiga disk font: no whole code hunk");
        return new AmigaDiskFont(file.AsSpan(o, hunks[0].Size).ToArray());
    }

    public string Name
    {
        get
        {
            // The name field is 32 bytes long and ends at the first NUL, or at the end of the
            // field if there is none.
            var span = _hunk.AsSpan(NameAt, 32);
            var n = span.IndexOf((byte)0);
            return Encoding.Latin1.GetString(n < 0 ? span : span[..n]);
        }
    }

    // Slot HiChar+1-LoChar is the missing-glyph cell.
    public int Slot(int c) => c < LoChar || c > HiChar ? HiChar - LoChar + 1 : c - LoChar;

    public (int X, int Width) Location(int c)
    {
        // Each cell holds a bit offset into the bitmap rows, followed by the glyph width in
        // pixels.
        int at = _charLoc + 4 * Slot(c);
        return (BinaryPrimitives.ReadUInt16BigEndian(_hunk.AsSpan(at)),
            BinaryPrimitives.ReadUInt16BigEndian(_hunk.AsSpan(at + 2)));
    }

    public bool Pixel(int c, int x, int y)
    {
        var (cx, cw) = Location(c);
        if (x < 0 || y < 0 || x >= cw || y >= YSize) return false;
        // Rows are modulo bytes apart and bits run most significant first. For example, cx 10 and
        // x 3 give bit 13, which is byte 1 of the row with mask 0x04.
        int bit = cx + x, at = _charData + y * _modulo + (bit >> 3);
        // A bit that falls past the end of the hunk reads as clear instead of throwing.
        return at < _hunk.Length && (_hunk[at] & (0x80 >> (bit & 7))) != 0;
    }

    // A .font contents file: the file id, an entry count, then that many
    // 260-byte entries — a name left-justified in 256 bytes, then a ysize word.
    public static IReadOnlyList<(string Name, int Size)> Contents(byte[] file)
    {
        if (file.Length < 4 || BinaryPrimitives.ReadUInt16BigEndian(file) != ContentsId)
            throw new DaxFormatException("not an Amiga .font contents file (file id is not 0x0F00)");
        int n = BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan(2));
        // n is at most 65535, so this product cannot overflow int.
        if (4 + n * 260 > file.Length)
            throw new DaxFormatException("Amiga .font contents file: entries past the end");
        var list = new List<(string, int)>();
        for (int i = 0; i < n; i++)
        {
            var entry = file.AsSpan(4 + i * 260, 260);
            var name = entry[..256];
            int nul = name.IndexOf((byte)0);
            list.Add((Encoding.Latin1.GetString(nul < 0 ? name : name[..nul]),
                BinaryPrimitives.ReadUInt16BigEndian(entry[256..])));
        }
        return list;
    }
}
