using GoldBox.Data.Module.Por;

namespace GoldBox.Characters;

/// <summary>
/// The icon colours: the Amiga byte holds palette pens, the DOS byte the
/// EGA pens they map to.
/// </summary>
public static partial class PorAmigaLayout
{
    /// <summary>
    /// The Amiga icon colours for six DOS colour bytes; fails when the
    /// Amiga program's icon pairs do not match DOS's.
    /// </summary>
    public static byte[] AmigaColoursOf(ReadOnlySpan<byte> dos, byte[] pairs) =>
        PorAmigaArt.AmigaIconColours(dos, pairs)
        ?? throw new FormatException("the Amiga program's icon pairs do not match DOS's: not PoR Amiga v1.0");

    /// <summary>
    /// The EGA pen an Amiga palette pen maps to.
    /// </summary>
    public static byte DosColour(int pen) => pen switch
    {
        0 => 0x0,
        1 => 0x1,
        2 => 0x2,
        3 => 0x3,
        4 => 0x8,
        5 => 0x6,
        6 => 0x4,
        7 => 0xc,
        8 => 0xe,
        9 => 0x9,
        10 => 0xa,
        11 => 0xb,
        12 => 0x8,
        13 => 0x8,
        14 => 0x7,
        15 => 0xf,
        _ => throw new ArgumentOutOfRangeException(nameof(pen)),
    };

    /// <summary>
    /// The DOS colour bytes for six Amiga colour bytes -- AmigaColoursOf'
    /// inverse -- with the nibbles exchanged where the icon pair is swapped.
    /// </summary>
    public static byte[] DosColoursOf(ReadOnlySpan<byte> amiga, byte[] pairs)
    {
        // This check runs before any colour is converted, so a mismatch yields no partial result.
        if (!PorAmigaArt.IconPairsAgree(pairs))
            throw new FormatException("the Amiga program's icon pairs do not match DOS's: not PoR Amiga v1.0");
        var colours = new byte[6];
        for (var i = 0; i < 6; i++)
        {
            var pen = pairs[i] & 0xf;
            var hi = PorAmigaArt.IconPen(PorAmigaArt.DosIconPairs[i]);
            // When swapped, each nibble keeps its place; otherwise the two trade places. For
            // example, Amiga $5E gives $76 unswapped (pen 5 to 6, pen 14 to 7) and $67 swapped.
            var swapped = pen == hi;
            var lo = amiga[i] & 0xf;   // the Amiga byte's two nibbles
            var hiPen = amiga[i] >> 4;
            var lower = swapped ? lo : hiPen;
            var upper = swapped ? hiPen : lo;
            // Both nibbles are 0 to 15, so DosColour never throws here.
            colours[i] = (byte)((DosColour(upper) << 4) | DosColour(lower));
        }
        return colours;
    }
}
