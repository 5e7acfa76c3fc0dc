using System.Linq;
using System.Text;
using System.Buffers.Binary;
using GoldBox.Data.Por;

namespace GoldBox.Characters;

/// <summary>A Pool of Radiance character for the DOS game: the 285-byte record and its item and
/// effect tables. Items are 63 bytes and effects 9. Spells are kept as a 56-entry known table and
/// as the memorised and miscast slots ([por CHARDATA]). There are eight class level slots, and
/// races and alignments. Appearance is at 0xBB-0xC6, status at 0x10C and the NPC flags at
/// 0x84-0x85 ([por CHAREDIT] [ecl CHARACTER]).</summary>
public sealed partial class PorCharacterCodec : ICharacterCodec
{
    public const int RecordSize = 285;
    public const int ItemSize = 63;
    public const int EffectSize = 9;
    /// <summary>The known-spell table: one byte for each of 56 spell ids ([por MAGIC]).</summary>
    public const int SpellCount = 56;
    /// <summary>The memorised state's slot count (0x17-0x2b).</summary>
    public const int MemorizedSlots = 21;

    public const string FormatId = "por-dos";
    public const string TableId = "por";

    /// <summary>The monster class code: the last class code, which names no class ([por]).</summary>
    public const int MonsterClass = 17;

    /// <summary>The races a record can name: the first eight of the race list
    /// ([por STR_CHAREDIT:char_race_strings]).</summary>
    public static IReadOnlyList<string> Races { get; } =
        CharacterTerms.Races.Take(8).ToList();

    /// <summary>The eight class level slots of the record, in record order ([por AD2_D118]).</summary>
    public static IReadOnlyList<string> LevelSlots { get; } =
        CharacterTerms.Classes.Take(8).ToList();

    /// <summary>The classes of each stored class code, in code order ([por]): the single classes,
    /// then the combinations; a code past this list names no class.</summary>
    public static IReadOnlyList<string[]> ClassCodes { get; } = new[]
    {
        new[] { "cleric" }, new[] { "druid" }, new[] { "fighter" }, new[] { "paladin" },
        new[] { "ranger" }, new[] { "magic-user" }, new[] { "thief" }, new[] { "monk" },
        new[] { "cleric", "fighter" }, new[] { "cleric", "fighter", "magic-user" },
        new[] { "cleric", "ranger" }, new[] { "cleric", "magic-user" }, new[] { "cleric", "thief" },
        new[] { "fighter", "magic-user" }, new[] { "fighter", "thief" },
        new[] { "fighter", "magic-user", "thief" }, new[] { "magic-user", "thief" },
        Array.Empty<string>(),
    };

    public string Format => FormatId;
    public string Table => TableId;

    /// <summary>The Amiga program's icon colour pairs, or null.</summary>
    private readonly byte[]? amigaIconPairs;

    /// <param name="amigaIconPairs">The player's Pool of Radiance Amiga program, taken from the
    /// game they own: an Amiga character holds its icon colours as palette pairs, not the DOS
    /// game's numbers.</param>
    public PorCharacterCodec(byte[]? amigaIconPairs = null) => this.amigaIconPairs = amigaIconPairs;

    /// <summary>A new character's record: all zero but the icon colours, the byte at 0x85, the
    /// byte at 0x10D, the icon size, the footprint and the bare-handed attack.</summary>
    public static byte[] Template()
    {
        var r = new byte[RecordSize];
        // the icon colours a new character starts with
        new byte[] { 0x91, 0xA2, 0xB3, 0xC4, 0xE6, 0xF7 }.CopyTo(r, 0xC1);
        r[0x85] = 1;
        r[0x10D] = 1;
        r[0xC0] = 1;                // icon size
        r[0x6C] = 1;                // footprint (size), as CharacterCreation sets it
        // two attacks of 1d2 with the strength bonus, as CharacterCreation sets them
        (r[0xA1], r[0xA3], r[0xA5], r[0xAA]) = (2, 1, 2, 1);
        return r;
    }

    public CharacterDocument Decode(NativeCharacter native, string? id = null)
    {
        byte[] r = native.Record;
        // Every fixed offset below assumes exactly 285 bytes.
        if (r.Length != RecordSize)
            throw new FormatException($"a PoR character record is {RecordSize} bytes, this one {r.Length}");
        // Levels are read as signed bytes.
        var classes = ClassesOf(r[0x2F]).Select(c => new ClassLevel { Class = c, Level = (sbyte)r[0x96 + Slot(c)] }).ToList();
        var known = new List<int>();
        // Spell id k lives at 50 + k, so ids 1 to 56 use bytes 0x33 to 0x6A.
        for (var k = 1; k <= SpellCount; k++)
            if (r[50 + k] != 0) known.Add(k);
        var memorized = new List<int>();
        var pending = new List<int>();
        for (var k = 0; k < MemorizedSlots; k++)
        {
            var bits = r[0x17 + k];
            if (bits == 0) continue;
            (bits >= 0x80 ? pending : memorized).Add(bits & 0x7F);
        }
        var money = new SortedDictionary<string, int>();
        // Seven little-endian words at 0x88 to 0x95, one for each coin kind in
        // CharacterTerms.Money order.
        for (var i = 0; i < 7; i++) money[CharacterTerms.Money[i]] = U16(r, 0x88 + 2 * i);
        int npcByte = r[0x84];
        return new CharacterDocument
        {
            Id = id ?? Guid.NewGuid().ToString(),
            Name = Name(r),
            Gender = CharacterTerms.Name(CharacterTerms.Genders, r[0x9E]),
            Race = CharacterTerms.Name(Races, r[0x2E]),
            Alignment = CharacterTerms.Name(CharacterTerms.Alignments, r[0xA0]),
            Age = U16(r, 0x30),
            Abilities = new Abilities { Str = r[0x10], Int = r[0x11], Wis = r[0x12],
                Dex = r[0x13], Con = r[0x14], Cha = r[0x15], StrExc = r[0x16] },
            Classes = classes,
            Experience = BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(0xAC)),
            HitPoints = new HitPoints { Max = r[0x32], Current = r[0x11B], Rolled = r[0xB1] },
            Drain = r[0x74] != 0 || r[0x75] != 0 ? new Drain { Levels = r[0x74], HitPoints = r[0x75] } : null,
            Money = money,
            Spells = new SpellBook
            {
                Table = TableId,
                Known = known,
                Memorized = memorized,
                Pending = pending,
                Slots = r.AsSpan(0xB2, 6).ToArray().Select(b => (int)b).ToList(),
            },
            Saves = r.AsSpan(0x6D, 5).ToArray().Select(b => (int)b).ToList(),
            ThiefSkills = r.AsSpan(0x77, 8).ToArray().Select(b => (int)b).ToList(),
            Thac0Base = 60 - r[0x2D],
            ArmorClassBase = 60 - r[0xA9],
            MovementBase = r[0x72],
            Status = CharacterTerms.Name(CharacterTerms.Statuses, r[0x10C]),
            Npc = npcByte < 0x80 ? null : new NpcInfo { Morale = npcByte & 0x7F, TreasureShare = r[0x85] & 7 },
            Items = native.Items.Select(DecodeItem).ToList(),
            Effects = native.Effects.Select(DecodeEffect).ToList(),
            Appearance = new Appearance
            {
                PortraitHead = r[0xBB], PortraitBody = r[0xBC], IconHead = r[0xBD], IconBody = r[0xBE], IconSize = r[0xC0],
                IconColors = r.AsSpan(0xC1, 6).ToArray().Select(b => (int)b).ToList(),
            },
            Native = new NativeRecord { Format = FormatId, Record = r.ToArray() },
        };
    }

    public NativeCharacter Encode(CharacterDocument c)
    {
        // Start from the document's own record when it is a DOS one of the right length, so bytes
        // the document does not model survive the round trip. Any other source starts from the
        // template.
        byte[] r = c.Native is { Format: FormatId, Record.Length: RecordSize } n ? n.Record.ToArray() : Template();
        // A 288-byte Amiga record is converted to the DOS layout. This needs the Amiga program's
        // icon colour pairs and throws without them.
        if (c.Native is { Format: "por-amiga", Record.Length: 288 } amiga)
        {
            var coloursBefore = amigaIconPairs ?? throw new FormatException(
                "an Amiga character for the DOS game needs the player's Pool of Radiance Amiga " +
                "program (its icon colours): give its folder");
            r = PorAmigaLayout.ToDos(amiga.Record, coloursBefore);
            // the editor shows the DOS game's icon colours; the record wants its own numbers
            if (c.Appearance?.IconColors is { Count: 6 } colours)
                c = c with { Appearance = c.Appearance with { IconColors = PorAmigaLayout.DosColoursOf(
                    colours.Select(x => (byte)x).ToArray(), coloursBefore).Select(x => (int)x).ToList() } };
        }
        // The starting record decoded as it stands. Class, experience and memorised spells below
        // are written only where the document differs from this, so an unchanged document leaves
        // those bytes as they were. Its items and effects are left empty because only record
        // fields are compared.
        var before = Decode(new NativeCharacter(r, Array.Empty<byte[]>(), Array.Empty<byte[]>()), c.Id);
        WriteName(r, c.Name);
        Put(r, 0x9E, Code(CharacterTerms.Genders, c.Gender, r[0x9E]));
        Put(r, 0x2E, Code(Races, c.Race, r[0x2E]));
        Put(r, 0xA0, Code(CharacterTerms.Alignments, c.Alignment, r[0xA0]));
        PutU16(r, 0x30, c.Age);
        var ab = c.Abilities;
        Put(r, 0x10, ab.Str); Put(r, 0x11, ab.Int); Put(r, 0x12, ab.Wis);
        Put(r, 0x13, ab.Dex); Put(r, 0x14, ab.Con); Put(r, 0x15, ab.Cha); Put(r, 0x16, ab.StrExc);
        var wantClasses = c.Classes.Select(x => x.Class).ToList();
        // An unchanged class list keeps the stored code, even one past ClassCodes that decodes to
        // no classes.
        if (!before.Classes.Select(x => x.Class).SequenceEqual(wantClasses)) Put(r, 0x2F, ClassCode(wantClasses));
        foreach (var cl in c.Classes)
        {
            int s = Slot(cl.Class);
            // Slot is -1 for a class outside the eight level slots, and that class's level is not
            // written.
            if (s >= 0) Put(r, 0x96 + s, (byte)cl.Level);
        }
        if (c.Experience != before.Experience) BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(0xAC), (uint)c.Experience);
        Put(r, 0x32, c.HitPoints.Max);
        Put(r, 0x11B, c.HitPoints.Current);
        Put(r, 0xB1, c.HitPoints.Rolled);
        // A missing drain is written as zero levels and zero hit points. Decode reads that back as
        // no drain.
        Put(r, 0x74, c.Drain?.Levels ?? 0);
        Put(r, 0x75, c.Drain?.HitPoints ?? 0);
        for (var i = 0; i < 7; i++) PutU16(r, 0x88 + 2 * i, c.Money.GetValueOrDefault(CharacterTerms.Money[i]));
        if (c.Spells is { } spells)
        {
            for (var k = 1; k <= SpellCount; k++)
            {
                var known = spells.Known.Contains(k);
                // A spell is written only when its known or unknown state changes, so a stored
                // nonzero value other than 1 is kept for a spell that stays known.
                if (known != (r[50 + k] != 0)) r[50 + k] = known ? (byte)1 : (byte)0;
            }
            // The memorised slots are rebuilt only when either list changed. Memorised spells come
            // first, then the miscast ones with the high bit set. For example, memorised [3, 3]
            // and pending [5] give 03 03 85 and eighteen zero bytes.
            if (!before.Spells.Memorized.SequenceEqual(spells.Memorized) ||
                !before.Spells.Pending.SequenceEqual(spells.Pending))
            {
                // memorised spells first, the miscast after, every other slot empty
                byte[] bits = spells.Memorized.Select(x => (byte)x)
                    .Concat(spells.Pending.Select(x => (byte)(x | 0x80))).ToArray();
                if (bits.Length > MemorizedSlots)
                    throw new FormatException($"{c.Name}: {bits.Length} memorised spells, PoR holds {MemorizedSlots}");
                // All 21 slots are cleared before the copy, so a shorter list leaves no old
                // entries behind it.
                r.AsSpan(0x17, MemorizedSlots).Clear();
                bits.CopyTo(r, 0x17);
            }
            // A shorter list leaves the remaining bytes untouched, and entries past the field size
            // are ignored.
            for (var i = 0; i < 6 && i < spells.Slots.Count; i++) Put(r, 0xB2 + i, spells.Slots[i]);
        }
        for (var i = 0; i < 5 && i < c.Saves.Count; i++) Put(r, 0x6D + i, c.Saves[i]);
        for (var i = 0; i < 8 && i < c.ThiefSkills.Count; i++) Put(r, 0x77 + i, c.ThiefSkills[i]);
        // Stored as 60 minus the value, as Decode reads it. A base of 20 is stored as 40.
        Put(r, 0x2D, 60 - c.Thac0Base);
        Put(r, 0xA9, 60 - c.ArmorClassBase);
        // A record built from the template takes its current THAC0 and AC (front and rear) from
        // these bases, so the party menu and the explore screen show them before a recalculation.
        if (c.Native is not ({ Format: FormatId, Record.Length: RecordSize } or { Format: "por-amiga", Record.Length: 288 }))
            (r[0x110], r[0x111], r[0x112]) = (r[0x2D], r[0xA9], r[0xA9]);
        Put(r, 0x72, c.MovementBase);
        Put(r, 0x10C, Code(CharacterTerms.Statuses, c.Status, r[0x10C]));
        // In play only while okay or animated, as EclPartyRules takes any other status out of play.
        Put(r, 0x10D, r[0x10C] <= 1 ? 1 : 0);
        if (c.Npc is { } npc)
        {
            // The high bit of 0x84 marks an NPC and the low seven bits hold morale. The byte is
            // rewritten only when it would change, and morale above 127 is masked to seven bits.
            if (r[0x84] < 0x80 || (r[0x84] & 0x7F) != npc.Morale) r[0x84] = (byte)(0x80 | npc.Morale & 0x7F);
            // Only the low three bits (the treasure share) are replaced. The other bits of 0x85
            // are kept.
            if ((r[0x85] & 7) != npc.TreasureShare) r[0x85] = (byte)((r[0x85] & ~7) | npc.TreasureShare & 7);
        }
        else if (r[0x84] >= 0x80) r[0x84] = 0;               // not an NPC
        if (c.Appearance is { } a)
        {
            // A missing portrait part keeps the stored byte.
            Put(r, 0xBB, a.PortraitHead ?? r[0xBB]);
            Put(r, 0xBC, a.PortraitBody ?? r[0xBC]);
            Put(r, 0xBD, a.IconHead); Put(r, 0xBE, a.IconBody); Put(r, 0xC0, a.IconSize);
            for (var i = 0; i < 6 && i < a.IconColors.Count; i++) Put(r, 0xC1 + i, a.IconColors[i]);
        }
        // The item count byte follows the list that is written. Put throws once there are more
        // than 255 items.
        Put(r, 0xC7, c.Items.Count);
        return new NativeCharacter(r,
            [.. c.Items.Select(EncodeItem)],
            [.. c.Effects.Select(EncodeEffect)]);
    }

    /// <summary>A PoR item record: 63 bytes ([por ITEM_DATA]): the type at 0x2E, three name words,
    /// plus, save bonus, readied flag, hidden mask, cursed flag, weight, count, value and three
    /// properties at 0x3C-0x3E.</summary>
    public static CharacterItem DecodeItem(byte[] it) => DecodeItem(it, TableId);

    public static CharacterItem DecodeItem(byte[] it, string table)
    {
        if (it.Length != ItemSize)
            throw new FormatException($"a PoR item record is {ItemSize} bytes, this one {it.Length}");
        return new CharacterItem
        {
            Table = table,
            Type = it[0x2E],
            NameWords = new List<int> { it[0x2F], it[0x30], it[0x31] },
            Plus = (sbyte)it[0x32],
            SaveBonus = (sbyte)it[0x33],
            Readied = it[0x34] != 0,
            HiddenMask = it[0x35],
            Cursed = it[0x36] != 0,
            Weight = U16(it, 0x37),
            Count = it[0x39],
            Value = U16(it, 0x3A),
            Props = new List<int> { it[0x3C], it[0x3D], it[0x3E] },
            Raw = it.ToArray(),
        };
    }

    public static byte[] EncodeItem(CharacterItem item) => EncodeItem(item, TableId);

    public static byte[] EncodeItem(CharacterItem item, string table)
    {
        // Raw bytes are reused only when they belong to the same table. A 65-byte Amiga item is
        // converted only for this codec's own table, and anything else starts from zero. The
        // decoded copy lets the readied and cursed flags change only when their truth changes,
        // which keeps any nonzero stored value.
        byte[] r = item.Raw is { Length: ItemSize } raw && item.Table == table ? raw.ToArray()
            : item.Raw is { Length: 65 } native && item.Table == table
                && table == TableId ? PorAmigaLayout.ItemToDos(item.Raw) : new byte[ItemSize];
        var before = DecodeItem(r, table);
        Put(r, 0x2E, item.Type);
        for (var i = 0; i < 3 && i < item.NameWords.Count; i++) Put(r, 0x2F + i, item.NameWords[i]);
        Put(r, 0x32, (byte)item.Plus);
        Put(r, 0x33, (byte)item.SaveBonus);
        if (item.Readied != before.Readied) r[0x34] = item.Readied ? (byte)1 : (byte)0;
        Put(r, 0x35, item.HiddenMask);
        if (item.Cursed != before.Cursed) r[0x36] = item.Cursed ? (byte)1 : (byte)0;
        PutU16(r, 0x37, item.Weight);
        Put(r, 0x39, item.Count);
        PutU16(r, 0x3A, item.Value);
        for (var i = 0; i < 3 && i < item.Props.Count; i++) Put(r, 0x3C + i, item.Props[i]);
        return r;
    }

    /// <summary>A PoR effect record: 9 bytes ([por EFFECT_DESC]): id, minutes, param, and the
    /// handler-call flag.</summary>
    public static CharacterEffect DecodeEffect(byte[] e) => DecodeEffect(e, TableId);

    public static CharacterEffect DecodeEffect(byte[] e, string table)
    {
        if (e.Length != EffectSize)
            throw new FormatException($"a PoR effect record is {EffectSize} bytes, this one {e.Length}");
        return new CharacterEffect
        {
            Table = table, Id = e[0], Minutes = U16(e, 1), Param = e[3],
            RemoveCallsHandler = e[4] != 0, Raw = e.ToArray(),
        };
    }

    public static byte[] EncodeEffect(CharacterEffect effect) => EncodeEffect(effect, TableId);

    public static byte[] EncodeEffect(CharacterEffect effect, string table)
    {
        // The same reuse rule as items applies here, with a 10-byte Amiga effect converted only
        // for this codec's table.
        byte[] r = effect.Raw is { Length: EffectSize } raw && effect.Table == table ? raw.ToArray()
            : effect.Raw is { Length: 10 } native && effect.Table == table
                && table == TableId ? PorAmigaLayout.EffectToDos(effect.Raw) : new byte[EffectSize];
        Put(r, 0, effect.Id);
        PutU16(r, 1, effect.Minutes);
        Put(r, 3, effect.Param);
        if (effect.RemoveCallsHandler != (r[4] != 0)) r[4] = effect.RemoveCallsHandler ? (byte)1 : (byte)0;
        return r;
    }

    /// <summary>The classes a class-code byte names: <see cref="ClassCodes"/> by index.</summary>
    public static IReadOnlyList<string> ClassesOf(int code)
        => code < 0 || code >= ClassCodes.Count ? Array.Empty<string>() : ClassCodes[code];

    /// <summary>A class's record slot ([por AD2_D118]), or -1.</summary>
    internal static int Slot(string cls)
    {
        for (var i = 0; i < LevelSlots.Count; i++) if (LevelSlots[i] == cls) return i;
        return -1;
    }

    /// <summary>The string at 0x00-0x0F, length-prefixed ([ecl STR_TO_PASCAL]).</summary>
    public static string Name(byte[] r)
    {
        // The length is capped at 15 because the prefix and text share 16 bytes.
        int len = Math.Min((int)r[0], 15);
        return Encoding.Latin1.GetString(r, 1, len);
    }

    /// <summary><see cref="Name"/>'s writer ([ecl STR_FR_PASCAL]): length, bytes, zero padding.</summary>
    internal static void WriteName(byte[] r, string name)
    {
        // An unchanged name leaves all 16 bytes as they are, including any bytes after the name.
        if (Name(r) == name) return;
        // Latin-1 gives one byte per character, so at most 15 bytes follow the length byte.
        byte[] bytes = Encoding.Latin1.GetBytes(name.Length > 15 ? name[..15] : name);
        r.AsSpan(0, 16).Clear();
        r[0] = (byte)bytes.Length;
        bytes.CopyTo(r, 1);
    }

    /// <summary>
    /// A name not found in the terms keeps the stored code instead of failing.
    /// </summary>
    internal static int Code(IReadOnlyList<string> terms, string name, int keep) => CharacterTerms.Code(terms, name) is >= 0 and var c ? c : keep;
    internal static int U16(byte[] b, int o) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o));
    /// <summary>
    /// The range -128 to 255 lets both signed fields (plus, save bonus, levels) and unsigned ones
    /// fit one byte. A byte is written only when its value differs.
    /// </summary>
    internal static void Put(byte[] b, int o, int v) { if (v is < -128 or > 255) throw new FormatException($"value {v} does not fit the byte at 0x{o:X}"); if (b[o] != (byte)v) b[o] = (byte)v; }
    internal static void PutU16(byte[] b, int o, int v) { if (v is < 0 or > 0xFFFF) throw new FormatException($"value {v} does not fit the word at 0x{o:X}"); BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(o), (ushort)v); }
}
