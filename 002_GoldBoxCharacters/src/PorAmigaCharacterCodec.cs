using System.Linq;

namespace GoldBox.Characters;

/// <summary>Pool of Radiance on the Amiga: a 288-byte record with 65-byte items and 10-byte effects, converted to and from the DOS layout so that <see cref="PorCharacterCodec"/> does the work.</summary>
public sealed class PorAmigaCharacterCodec : ICharacterCodec
{
    /// <summary>One Amiga record, on disk and in a party save.</summary>
    public const int RecordSize = 288;

    /// <summary>One Amiga item record.</summary>
    public const int ItemSize = 65;

    /// <summary>One Amiga effect record.</summary>
    public const int EffectSize = 10;

    public string Format => FormatId;
    public const string FormatId = "por-amiga";
    public string Table => "por";

    /// <summary>The icon colour bytes of the Amiga program this codec was given, or null.</summary>
    public byte[]? IconPairs => _iconPairs;

    private byte[]? _iconPairs;
    private readonly PorCharacterCodec _dos;

    /// <param name="iconPairs">The icon colour bytes of the Amiga program; needed to build a record from the template or from a DOS record.</param>
    public PorAmigaCharacterCodec(byte[]? iconPairs = null)
    {
        _iconPairs = iconPairs;
        // The DOS codec gets the same icon bytes, so both build records from one palette.
        _dos = new PorCharacterCodec(_iconPairs);
    }

    /// <summary>The PoR character left on a fresh disk, converted.</summary>
    public byte[] Template()
    {
        // The DOS template is laid over a zeroed 288-byte record, and the icon colour bytes then
        // fill offset 195 onwards.
        var a = PorAmigaLayout.FromDosView(PorCharacterCodec.Template(), new byte[RecordSize]);
        Pairs().CopyTo(a, 195);
        return a;
    }

    private byte[] Pairs() => _iconPairs ?? throw new FormatException("a character for the Amiga game needs the player's Pool of Radiance Amiga program (its icon colours): give its folder");

    public CharacterDocument Decode(NativeCharacter native, string? id = null)
    {
        var record = native.Record;
        if (record.Length != RecordSize) throw new FormatException($"a PoR Amiga character record is {RecordSize} bytes, this one {record.Length}");
        // The length is checked first because the DOS view assumes exactly 288 bytes.
        var view = _dos.Decode(new NativeCharacter(PorAmigaLayout.DosView(record),
            [.. native.Items.Select(PorAmigaLayout.ItemDosView)],
            [.. native.Effects.Select(PorAmigaLayout.EffectDosView)]), id);
        // The source bytes ride along with each entry, so editing a name or a quantity never throws away what the decoder could not itself reproduce.
        return view with
        {
            Name = PorAmigaLayout.AmigaName(record),
            Items = view.Items.Zip(native.Items, (it, raw) => it with { Raw = [.. raw] }).ToList(),
            Effects = view.Effects.Zip(native.Effects, (e, raw) => e with { Raw = [.. raw] }).ToList(),
            Native = new NativeRecord { Format = FormatId, Record = [.. record] },
        };
    }

    public NativeCharacter Encode(CharacterDocument c)
    {
        byte[] r;
        // An Amiga record of this codec wins, then a 285-byte DOS record, then the template; the
        // copy keeps the caller's document unchanged.
        if (c.Native?.Format == FormatId && c.Native.Record?.Length == RecordSize)
            r = [.. c.Native.Record];
        else if (c.Native?.Format == "por-dos" && c.Native.Record?.Length == 285)
        {   // a DOS record: converted, and a six-colour face turned into the Amiga's colours
            r = PorAmigaLayout.FromDos(c.Native.Record, Pairs());
            // Only a face of exactly six colours is converted; any other count passes through as
            // it is.
            if (c.Appearance is { IconColors.Count: 6 } ap)
                c = c with { Appearance = ap with { IconColors = [.. PorAmigaLayout.AmigaColoursOf(
                    [.. ap.IconColors.Select(x => (byte)x)], Pairs()).Select(x => (int)x)] } };
        }
        else r = Template();
        byte[] dosRecord = PorAmigaLayout.DosView(r);
        // The DOS encoder sees no items or effects, since those are written separately in their
        // Amiga sizes. It sees the name already in the record, because the Amiga name goes in
        // afterwards.
        var record = PorAmigaLayout.FromDosView(_dos.Encode(c with { Name = PorCharacterCodec.Name(dosRecord), Native = new NativeRecord { Format = "por-dos", Record = dosRecord },
            Items = [], Effects = [] }).Record, r);
        // More than 255 items throws OverflowException instead of wrapping the count.
        record[201] = checked((byte)c.Items.Count);
        PorAmigaLayout.WriteAmigaName(record, c.Name);
        return new NativeCharacter(record, [.. c.Items.Select(EncodeItem)], [.. c.Effects.Select(EncodeEffect)]);
    }

    public static byte[] EncodeItem(CharacterItem item)
    {
        // A DOS item record is converted, an Amiga one copied; anything else starts blank.
        byte[] raw = item.Raw is { Length: 63 } dos && item.Table == "por" ? PorAmigaLayout.ItemFromDos(dos)
            : item.Raw is { Length: ItemSize } amiga && item.Table == "por" ? [.. amiga]
            : new byte[ItemSize];
        // The item is encoded through its DOS view and then laid back over the Amiga bytes it
        // started from.
        return PorAmigaLayout.ItemFromDosView(PorCharacterCodec.EncodeItem(item with { Raw = PorAmigaLayout.ItemDosView(raw) }), raw);
    }

    public static byte[] EncodeEffect(CharacterEffect effect)
    {
        // A DOS effect record is converted, an Amiga one copied; anything else starts blank.
        byte[] raw = effect.Raw is { Length: 9 } dos && effect.Table == "por" ? PorAmigaLayout.EffectFromDos(dos)
            : effect.Raw is { Length: EffectSize } amiga && effect.Table == "por" ? [.. amiga]
            : new byte[EffectSize];
        // As with items, the effect is encoded through its DOS view and laid back over its Amiga
        // bytes.
        return PorAmigaLayout.EffectFromDosView(PorCharacterCodec.EncodeEffect(effect with { Raw = PorAmigaLayout.EffectDosView(raw) }), raw);
    }
}
