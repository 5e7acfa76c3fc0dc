namespace GoldBox.Characters;

/// <summary>
/// The two PoR record layouts: a creature is 285 bytes in DOS and 288 on
/// Amiga, an item 63 and 65, an effect 9 and 10. Fields move between them by
/// table: bytes as they stand, words and longs with their byte order
/// reversed, pointers copied or cleared.
/// </summary>
public static partial class PorAmigaLayout
{
    /// <summary>
    /// An Amiga creature record's size.
    /// </summary>
    public const int RecordSize = 288;
    public const int ItemSize = 65;
    public const int EffectSize = 10;
    public const int NameField = 16;
    /// <summary>
    /// One byte short of the field: the Amiga name needs a zero terminator, the DOS name a length
    /// byte.
    /// </summary>
    public const int NameMax = NameField - 1;
    /// <summary>
    /// Offsets of the six icon colour bytes, the same pair the Creature table lists.
    /// </summary>
    public const int AmigaColours = 195;
    public const int DosColours = 193;
    /// <summary>
    /// Amiga item name bytes 0 to 40; the Item table begins at 41.
    /// </summary>
    public const int ItemNameSize = 41;

    /// <summary>
    /// The Amiga creature record in the DOS layout, pointers kept, with the
    /// name written in the DOS name field.
    /// </summary>
    public static byte[] DosView(byte[] amiga)
    {
        Check(amiga, RecordSize, "creature");
        var d = new byte[285];
        // The Creature table starts at 16, so the name field is left for WriteDosName.
        Move(Creature, amiga, d, false, true);
        WriteDosName(d, AmigaName(amiga));
        return d;
    }

    /// <summary>
    /// A DOS-layout view written back into a copy of the Amiga record,
    /// pointers included.
    /// </summary>
    public static byte[] FromDosView(byte[] dos, byte[] amiga)
    {
        var r = (byte[])amiga.Clone();
        // The table never writes Amiga bytes 0 to 15, 127, 137 or 287, so the clone keeps the
        // Amiga name and those bytes whatever the view holds.
        Move(Creature, dos, r, true, true);
        return r;
    }

    /// <summary>
    /// The Amiga item record in the DOS layout, pointers kept, with the item
    /// name written as a length byte and its text.
    /// </summary>
    public static byte[] ItemDosView(byte[] amiga)
    {
        Check(amiga, ItemSize, "item");
        var d = new byte[63];
        Move(Item, amiga, d, false, true);
        WriteDosItemName(d, CString(amiga, 0, ItemNameSize));
        return d;
    }

    /// <summary>
    /// A DOS-layout item view written back into a copy of the Amiga record.
    /// </summary>
    public static byte[] ItemFromDosView(byte[] dos, byte[] amiga)
    {
        var r = (byte[])amiga.Clone();
        Move(Item, dos, r, true, true);
        return r;
    }

    /// <summary>
    /// The Amiga effect record in the DOS layout, pointers kept.
    /// </summary>
    public static byte[] EffectDosView(byte[] amiga)
    {
        Check(amiga, EffectSize, "effect");
        var d = new byte[9];
        Move(Effect, amiga, d, false, true);
        return d;
    }

    /// <summary>
    /// A DOS-layout effect view written back into a copy of the Amiga record.
    /// </summary>
    public static byte[] EffectFromDosView(byte[] dos, byte[] amiga)
    {
        var r = (byte[])amiga.Clone();
        Move(Effect, dos, r, true, true);
        return r;
    }

    /// <summary>
    /// A DOS creature record converted to a new Amiga record: pointers
    /// cleared, name and icon colours translated.
    /// </summary>
    public static byte[] FromDos(byte[] dos, byte[] pairs)
    {
        Check(dos, 285, "DOS creature");
        var amiga = new byte[RecordSize];
        Move(Creature, dos, amiga, true, pointers: false);
        WriteAmigaName(amiga, PorCharacterCodec.Name(dos));
        // Must follow Move, which copied the six colour bytes raw; this overwrites that copy.
        AmigaColoursOf(dos.AsSpan(DosColours, 6), pairs).CopyTo(amiga, AmigaColours);
        return amiga;
    }

    public static byte[] ToDos(byte[] amiga, byte[] pairs)
    {
        Check(amiga, RecordSize, "Amiga creature");
        var dos = new byte[285];
        Move(Creature, amiga, dos, false, pointers: false);
        WriteDosName(dos, AmigaName(amiga));
        // Overwrites the raw colour bytes Move copied, so it must stay after it.
        DosColoursOf(amiga.AsSpan(AmigaColours, 6), pairs).CopyTo(dos, DosColours);
        return dos;
    }

    public static byte[] ItemFromDos(byte[] dos)
    {
        Check(dos, 63, "DOS item");
        var amiga = new byte[ItemSize];
        Move(Item, dos, amiga, true, false);
        dos.AsSpan(1, 40).CopyTo(amiga);
        // Terminates the text at its length, capped at 40; Amiga byte 40 is never written and
        // stays zero. For example, a length of 5 puts the zero at byte 5.
        amiga[Math.Min((int)dos[0], 40)] = 0;
        return amiga;
    }

    public static byte[] ItemToDos(byte[] amiga)
    {
        Check(amiga, ItemSize, "Amiga item");
        var dos = new byte[63];
        Move(Item, amiga, dos, false, false);
        amiga.AsSpan(0, 40).CopyTo(dos.AsSpan(1));
        // The length counts to the first zero in bytes 0 to 39, so Amiga byte 40 is never carried.
        dos[0] = (byte)CString(amiga, 0, 40).Length;
        return dos;
    }

    public static byte[] EffectFromDos(byte[] dos)
    {
        Check(dos, 9, "DOS effect");
        var amiga = new byte[EffectSize];
        Move(Effect, dos, amiga, true, false);
        return amiga;
    }

    public static byte[] EffectToDos(byte[] amiga)
    {
        Check(amiga, EffectSize, "Amiga effect");
        var dos = new byte[9];
        Move(Effect, amiga, dos, false, false);
        return dos;
    }

    private static void Move(Field[] fields, byte[] src, byte[] dst, bool toAmiga, bool pointers)
    {
        foreach (var f in fields)
        {
            var from = toAmiga ? f.Dos : f.Amiga;
            var to = toAmiga ? f.Amiga : f.Dos;
            switch (f.Kind)
            {
                case Kind.Bytes:
                    src.AsSpan(from, f.Size).CopyTo(dst.AsSpan(to));
                    break;
                case Kind.Pointer:
                    // Views pass true so FromDosView restores the same pointer bytes; the From/To
                    // conversions leave every pointer field zero.
                    if (pointers) src.AsSpan(from, f.Size).CopyTo(dst.AsSpan(to));
                    else dst.AsSpan(to, f.Size).Clear();
                    break;
                case Kind.Word:
                case Kind.Long:
                    // Reversing works both ways, so one loop serves either direction: a word
                    // stored 34 12 becomes 12 34.
                    for (var i = 0; i < f.Size; i++)
                        dst[to + i] = src[from + f.Size - 1 - i];
                    break;
            }
        }
    }

    private static void Check(byte[] b, int size, string what)
    {
        // Only the exact size passes; a short or padded record throws before anything is copied.
        if (b.Length != size)
            throw new FormatException($"a PoR {what} record is {size} bytes, this one {b.Length}");
    }

    /// <summary>
    /// Every Amiga word, long and pointer offset is even; the DOS fields run without gaps from 16
    /// to 285.
    /// </summary>
    private static readonly Field[] Creature =
    [
        new(16, 16, 32, Kind.Bytes),
        new(48, 48, 2, Kind.Word),
        new(50, 50, 77, Kind.Bytes),
        new(127, 128, 4, Kind.Pointer),
        new(131, 132, 3, Kind.Bytes),
        new(134, 135, 2, Kind.Bytes),
        new(136, 138, 2, Kind.Word),
        new(138, 140, 2, Kind.Word),
        new(140, 142, 2, Kind.Word),
        new(142, 144, 2, Kind.Word),
        new(144, 146, 2, Kind.Word),
        new(146, 148, 2, Kind.Word),
        new(148, 150, 2, Kind.Word),
        new(150, 152, 22, Kind.Bytes),
        new(172, 174, 4, Kind.Long),
        new(176, 178, 8, Kind.Bytes),
        new(184, 186, 2, Kind.Word),
        new(186, 188, 7, Kind.Bytes),
        new(193, 195, 6, Kind.Bytes),
        new(199, 201, 1, Kind.Bytes),
        new(200, 202, 4, Kind.Pointer),
        new(204, 206, 52, Kind.Pointer),
        new(256, 258, 2, Kind.Bytes),
        new(258, 260, 2, Kind.Word),
        new(260, 262, 4, Kind.Pointer),
        new(264, 266, 4, Kind.Pointer),
        new(268, 270, 17, Kind.Bytes),
    ];

    private static readonly Field[] Item =
    [
        new(41, 41, 1, Kind.Bytes),
        new(42, 42, 4, Kind.Pointer),
        new(46, 46, 9, Kind.Bytes),
        new(55, 56, 2, Kind.Word),
        new(57, 58, 1, Kind.Bytes),
        new(58, 60, 2, Kind.Word),
        new(60, 62, 3, Kind.Bytes),
    ];

    private static readonly Field[] Effect =
    [
        new(0, 0, 1, Kind.Bytes),
        new(1, 2, 2, Kind.Word),
        new(3, 4, 2, Kind.Bytes),
        new(5, 6, 4, Kind.Pointer),
    ];

    private readonly record struct Field(int Dos, int Amiga, int Size, Kind Kind);

    private enum Kind
    {
        Bytes = 0,
        Word = 1,
        Long = 2,
        Pointer = 3,
    }
}
