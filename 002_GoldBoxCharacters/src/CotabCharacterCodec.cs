/*
 * Converts a 422-byte Curse character record to and from the shared CharacterDocument by reading
 * and writing fixed byte offsets, using PorCharacterCodec helpers for names, class codes, items
 * and effects. Decode reads each field straight from the record. Encode starts from a copy of the
 * document's saved native record when its format and length match, and otherwise from Template, so
 * bytes the document does not model are carried over. Encode also decodes that starting record
 * first, so that it can skip rewriting the class code, experience and memorised spells when they
 * are unchanged. Items and effects travel as separate records beside the main one.
 */
using System.Buffers.Binary;

namespace GoldBox.Characters;

/// <summary>
/// Curse of the Azure Bonds' CHARSAVE.FMT, a 422-byte record: the PoR layout, except there is no
/// skill block — Thac0 and movement are the only derived combat values — the base ability scores
/// sit beside the current ones, there are 8 thief skills and 5 saving throws.
/// </summary>
public sealed class CotabCharacterCodec : ICharacterCodec
{
    /// <summary>
    /// Decode rejects any other length; Encode falls back to Template when the saved record has a
    /// different length.
    /// </summary>
    public const int RecordSize = 422;
    /// <summary>
    /// The 84 bytes from offset 30 hold memorised spells followed by pending ones, and Encode
    /// throws when there are more than that.
    /// </summary>
    public const int MemorizedSlots = 84;
    /// <summary>
    /// Spell id n has its known flag at byte 120 + n, so ids 1 to 100 use bytes 121 to 220; byte
    /// 120 itself is maximum hit points.
    /// </summary>
    public const int SpellCount = 100;
    /// <summary>
    /// Encode reuses c.Native only when it carries this tag.
    /// </summary>
    public const string FormatId = "cotab-dos";
    /// <summary>
    /// Stamped on the spell book, items and effects; Encode compares incoming tables against it.
    /// </summary>
    public const string TableId = "cotab";

    public string Format => FormatId;
    public string Table => TableId;

    public CharacterDocument Decode(NativeCharacter native, string? id = null)
    {
        var r = native.Record;
        if (r.Length != RecordSize)
            throw new FormatException($"a Curse character record is {RecordSize} bytes, this one {r.Length}");

        // The class byte at 117 expands to a list of classes, and each class's slot indexes both
        // level arrays as signed bytes. For example, slot 2 reads its level at 267 and its former
        // level at 275, and a former level of 0 becomes null.
        var classes = PorCharacterCodec.ClassesOf(r[117])
            .Select(c =>
            {
                var current = PorCharacterCodec.Slot(c);
                var former = (sbyte)r[273 + current];
                return new ClassLevel { Class = c, Level = (sbyte)r[265 + current], FormerLevel = former == 0 ? null : former };
            })
            .ToList();

        var spells = new List<int>();
        for (int spell = 1; spell <= SpellCount; spell++)
            if (r[120 + spell] != 0) spells.Add(spell);
        var memorized = new List<int>();
        var pending = new List<int>();
        for (int i = 0; i < MemorizedSlots; i++)
        {
            // A zero byte is an empty slot and is skipped wherever it falls. A value below 128 is
            // a memorised id; with the high bit set, the low seven bits are a pending id, so 133
            // is pending spell 5.
            int raw = r[30 + i];
            if (raw == 0) continue;
            if (raw < 128) memorized.Add(raw);
            else pending.Add(raw & 127);
        }

        var money = new SortedDictionary<string, int>();
        // Seven two-byte amounts from 251 to 264 are keyed by CharacterTerms.Money names in order.
        for (int i = 0; i < 7; i++) money[CharacterTerms.Money[i]] = PorCharacterCodec.U16(r, 251 + 2 * i);

        // The high bit marks an NPC, and its low seven bits are morale, so 140 gives morale 12;
        // the treasure share is the low three bits of byte 248.
        int morale = r[247];
        return new CharacterDocument
        {
            Id = id ?? Guid.NewGuid().ToString(),
            Name = PorCharacterCodec.Name(r),
            Gender = CharacterTerms.Name(CharacterTerms.Genders, r[281]),
            Race = CharacterTerms.Name(PorCharacterCodec.Races, r[116]),
            Alignment = CharacterTerms.Name(CharacterTerms.Alignments, r[283]),
            Age = PorCharacterCodec.U16(r, 118),
            Abilities = new Abilities
            {
                Str = r[17], Int = r[19], Wis = r[21], Dex = r[23], Con = r[25], Cha = r[27], StrExc = r[28],
                // Curse keeps base scores of its own.
                Original = new Abilities { Str = r[16], Int = r[18], Wis = r[20], Dex = r[22], Con = r[24], Cha = r[26], StrExc = r[29] }
            },
            Classes = classes,
            Experience = BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(295)),
            HitPoints = new HitPoints { Max = r[120], Current = r[420], Rolled = r[300] },
            Drain = r[231] != 0 || r[232] != 0 ? new Drain { Levels = r[231], HitPoints = r[232] } : null,
            Money = money,
            Spells = new SpellBook
            {
                Table = TableId,
                Known = spells,
                Memorized = memorized,
                Pending = pending,
                Slots = r.AsSpan(301, 15).ToArray().Select(b => (int)b).ToList()
            },
            Saves = r.AsSpan(223, 5).ToArray().Select(b => (int)b).ToList(),
            ThiefSkills = r.AsSpan(234, 8).ToArray().Select(b => (int)b).ToList(),
            Thac0Base = 60 - r[115],
            ArmorClassBase = 60 - r[292],
            MovementBase = r[228],
            Status = CharacterTerms.Name(CharacterTerms.Statuses, r[405]),
            Npc = morale >= 128 ? new NpcInfo { Morale = morale & 127, TreasureShare = r[248] & 7 } : null,
            Items = native.Items.Select(i => PorCharacterCodec.DecodeItem(i, TableId)).ToList(),
            Effects = native.Effects.Select(e => PorCharacterCodec.DecodeEffect(e, TableId)).ToList(),
            Appearance = new Appearance
            {
                PortraitHead = r[319], PortraitBody = r[320], IconHead = r[321], IconBody = r[322], IconSize = r[324],
                IconColors = r.AsSpan(325, 6).ToArray().Select(b => (int)b).ToList()
            },
            Native = new NativeRecord { Format = FormatId, Record = r.ToArray() }
        };
    }

    /// <summary>
    /// A blank 422-byte record with the defaults a new character starts with.
    /// </summary>
    public static byte[] Template()
    {
        var r = new byte[RecordSize];
        r[406] = 1;
        r[324] = 1; // its icon size
        return r;
    }

    public NativeCharacter Encode(CharacterDocument c)
    {
        // ToArray makes a copy, so the document's stored record is never changed by encoding.
        var r = c.Native is { Format: FormatId, Record: { Length: RecordSize } } ? c.Native.Record.ToArray() : Template();
        // Empty item and effect lists are enough here, since only the record fields are compared
        // below.
        var current = Decode(new NativeCharacter(r, Array.Empty<byte[]>(), Array.Empty<byte[]>()), c.Id);

        PorCharacterCodec.WriteName(r, c.Name);
        PorCharacterCodec.Put(r, 281, PorCharacterCodec.Code(CharacterTerms.Genders, c.Gender, r[281]));
        PorCharacterCodec.Put(r, 116, PorCharacterCodec.Code(PorCharacterCodec.Races, c.Race, r[116]));
        PorCharacterCodec.Put(r, 283, PorCharacterCodec.Code(CharacterTerms.Alignments, c.Alignment, r[283]));
        PorCharacterCodec.PutU16(r, 118, c.Age);

        // The edited are the current scores; without original scores the base ones take the
        // current ones.
        var a = c.Abilities;
        var basics = a.Original ?? a;
        var current6 = new[] { a.Str, a.Int, a.Wis, a.Dex, a.Con, a.Cha };
        var base6 = new[] { basics.Str, basics.Int, basics.Wis, basics.Dex, basics.Con, basics.Cha };
        // Base scores sit at even offsets and current scores at the odd byte after them; for Dex
        // (i = 3), the base is at 22 and the current score at 23.
        for (int i = 0; i < 6; i++)
        {
            PorCharacterCodec.Put(r, 16 + 2 * i, base6[i]);
            PorCharacterCodec.Put(r, 17 + 2 * i, current6[i]);
        }
        PorCharacterCodec.Put(r, 28, a.StrExc);
        PorCharacterCodec.Put(r, 29, basics.StrExc);

        var classNames = c.Classes.Select(x => x.Class).ToList();
        // The class byte is rewritten only when the class names differ in content or order, so an
        // unchanged list keeps the existing code.
        if (!current.Classes.Select(x => x.Class).SequenceEqual(classNames))
            PorCharacterCodec.Put(r, 117, PorCharacterCodec.ClassCode(classNames));
        foreach (var cl in c.Classes)
        {
            int s = PorCharacterCodec.Slot(cl.Class);
            // Classes without a level slot are not written.
            if (s < 0) continue;
            // Levels go through sbyte so negative values round-trip with Decode's signed read, and
            // a null former level is stored as 0.
            PorCharacterCodec.Put(r, 265 + s, (byte)(sbyte)cl.Level);
            PorCharacterCodec.Put(r, 273 + s, (byte)(sbyte)(cl.FormerLevel ?? 0));
        }
        // Written only on change; the value is cast to uint for the four bytes at 295.
        if (c.Experience != current.Experience) BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(295), (uint)c.Experience);

        PorCharacterCodec.Put(r, 120, c.HitPoints.Max);
        PorCharacterCodec.Put(r, 420, c.HitPoints.Current);
        PorCharacterCodec.Put(r, 300, c.HitPoints.Rolled);
        // With no drain, both bytes become 0, which Decode reads back as null.
        PorCharacterCodec.Put(r, 231, c.Drain?.Levels ?? 0);
        PorCharacterCodec.Put(r, 232, c.Drain?.HitPoints ?? 0);
        // A money name missing from the document is written as 0.
        for (int i = 0; i < 7; i++)
            PorCharacterCodec.PutU16(r, 251 + 2 * i, c.Money.GetValueOrDefault(CharacterTerms.Money[i]));

        var book = c.Spells;
        if (book is not null)
        {
            // Spell ids of table "por" are taken as Curse's own; slots are written only from a
            // book of Curse's table.
            if (book.Table != TableId && book.Table != "por")
                throw new FormatException($"{c.Name}: spell ids of table {book.Table}, not Curse's");
            // A flag is touched only when being known differs, so a known spell keeps its existing
            // nonzero flag value.
            for (int spell = 1; spell <= SpellCount; spell++)
            {
                bool known = book.Known.Contains(spell);
                if (known != (r[120 + spell] != 0)) r[120 + spell] = (byte)(known ? 1 : 0);
            }
            // When either list differs, all 84 bytes are cleared and rewritten. For example,
            // memorised [3] and pending [5] become bytes 3 and 133, followed by zeros.
            if (!current.Spells!.Memorized.SequenceEqual(book.Memorized) ||
                !current.Spells!.Pending.SequenceEqual(book.Pending))
            {
                var bytes = book.Memorized.Select(m => (byte)m).Concat(book.Pending.Select(s => (byte)(s | 128))).ToArray();
                if (bytes.Length > MemorizedSlots)
                    throw new FormatException($"{c.Name}: {bytes.Length} memorised spells, Curse holds {MemorizedSlots}");
                r.AsSpan(30, MemorizedSlots).Clear();
                bytes.CopyTo(r, 30);
            }
            // Only a Curse-table book writes slots; a por-table book keeps the record's slots.
            if (book.Table == TableId)
                for (int i = 0; i < 15 && i < book.Slots.Count; i++) PorCharacterCodec.Put(r, 301 + i, book.Slots[i]);
        }

        // A shorter list writes only its entries and leaves the remaining bytes as they are; extra
        // entries are ignored.
        for (int i = 0; i < 5 && i < c.Saves.Count; i++) PorCharacterCodec.Put(r, 223 + i, c.Saves[i]);
        for (int i = 0; i < 8 && i < c.ThiefSkills.Count; i++) PorCharacterCodec.Put(r, 234 + i, c.ThiefSkills[i]);
        // THAC0 and armour class are stored as 60 minus the value.
        PorCharacterCodec.Put(r, 115, 60 - c.Thac0Base);
        // For example, armour class 10 is stored as 50, and Decode computes 60 - 50 = 10.
        PorCharacterCodec.Put(r, 292, 60 - c.ArmorClassBase);
        PorCharacterCodec.Put(r, 228, c.MovementBase);
        PorCharacterCodec.Put(r, 405, PorCharacterCodec.Code(CharacterTerms.Statuses, c.Status, r[405]));
        if (c.Npc is not null)
        {
            // Rewritten only when the NPC bit is missing or the morale differs; morale is masked
            // to seven bits.
            if (r[247] < 128 || (r[247] & 127) != c.Npc.Morale) r[247] = (byte)(128 | (c.Npc.Morale & 127));
            // Only the low three bits are replaced, and the upper five bits of byte 248 are kept.
            if ((r[248] & 7) != c.Npc.TreasureShare) r[248] = (byte)((r[248] & ~7) | (c.Npc.TreasureShare & 7));
        }
        else if (r[247] >= 128) r[247] = 0;

        // Portrait fields the document leaves empty keep the record's values.
        if (c.Appearance is { } ap)
        {
            PorCharacterCodec.Put(r, 319, ap.PortraitHead ?? r[319]);
            PorCharacterCodec.Put(r, 320, ap.PortraitBody ?? r[320]);
            // Unlike the portrait fields, the icon fields are written unconditionally.
            PorCharacterCodec.Put(r, 321, ap.IconHead);
            PorCharacterCodec.Put(r, 322, ap.IconBody);
            PorCharacterCodec.Put(r, 324, ap.IconSize);
            for (int i = 0; i < 6 && i < ap.IconColors.Count; i++) PorCharacterCodec.Put(r, 325 + i, ap.IconColors[i]);
        }

        // The item count goes into byte 332, and an item from another table then aborts the whole
        // encode.
        PorCharacterCodec.Put(r, 332, c.Items.Count);
        foreach (var i in c.Items)
            if (i.Table != TableId)
                throw new FormatException($"{c.Name}: an item of table {i.Table}; Curse's item ids are not mapped from it");
        // Items and effects are encoded separately and returned beside the record, in the
        // document's order.
        return new NativeCharacter(
            r,
            c.Items.Select(i => PorCharacterCodec.EncodeItem(i, TableId)).ToList(),
            // Effects of table "por" are taken as Curse's own.
            c.Effects.Select(e => PorCharacterCodec.EncodeEffect(e.Table == "por" ? e with { Table = TableId, Raw = e.Raw } : e, TableId)).ToList());
    }
}
