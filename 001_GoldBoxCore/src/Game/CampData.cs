/*
 * Runs the camp spell work: memorising spells into a character's 21 memorised-spell bytes, and
 * scribing spells from readable scroll items into the known-spell flags. A spell byte holds the
 * spell number in its low seven bits, and its high bit marks a spell waiting to be memorised or
 * scribed. MarkMemorise and MarkScribe set that bit, and PrepMinutes prices the waiting work.
 * FinishMemorise and FinishScribe complete one waiting spell per call, and the Reset methods drop
 * the marks. List and ScrollList turn the same bytes into panel rows with level headings, and
 * Display maps active effect records to lines.
 */
using System;
using System.Collections.Generic;
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

public readonly record struct CampEffectLine(int Spell, byte EffectId, bool Funky);

public sealed class CampSpells
{
    /// <summary>
    /// Readable decides which items count as scrolls. Every scroll loop asks it first, except the
    /// marking loop in MarkScribe.
    /// </summary>
    public CampSpells(SpellTable table, System.Func<byte[], bool> readable) { Table = table; Readable = readable; }
    public SpellTable Table { get; }
    public System.Func<byte[], bool> Readable { get; }

    /// <summary>
    /// A memorised byte of 0 is empty, 1..127 is a ready spell, and above 127 is a spell waiting to
    /// be memorised.
    /// </summary>
    public const int Slots = 21;
    /// <summary>
    /// While this scroll byte is non-zero the scroll's spells are hidden. List and ScrollList clear
    /// it for characters allowed to read it.
    /// </summary>
    public const int Hidden = 53;
    /// <summary>
    /// Bytes 60..62 of a scroll hold up to three spells, encoded like memorised slots.
    /// </summary>
    public const int ScrollBytes = 60;
    /// <summary>
    /// Lowered by one on each spell taken off a scroll. The item is dropped once it falls below
    /// 210.
    /// </summary>
    public const int ScrollWord = 48;
    public const ushort AntiMagicCell = 0x49E5;
    public static readonly CreatureRef Memorised = CreatureField.SpellsMemorised;
    public static readonly CreatureRef PrepHours = CreatureField.SpellPrepHours;
    /// <summary>
    /// Indexed by spell number: Known + n is non-zero once spell n is learnt.
    /// </summary>
    public static readonly CreatureRef Known = CreatureField.SpellsKnown.PastEnd;
    public static readonly CreatureRef SlotBase = CreatureField.ClericSlots - 1;
    public static readonly CreatureRef Status = CreatureField.Status;
    public static readonly CreatureRef InPlay = CreatureField.InPlay;
    public static readonly CreatureRef ClericLevel = CreatureField.Levels;

    /// <summary>
    /// Effect ids that Display ties back to a spell through the table. LabelledEffects ids are
    /// shown with spell 0.
    /// </summary>
    public static readonly byte[] SpellEffects = { 0x01, 0x02, 0x05, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d, 0x0e, 0x10, 0x11,
        0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19, 0x1c, 0x1d, 0x20, 0x21, 0x22, 0x24, 0x25, 0x26, 0x27, 0x29, 0x2a, 0x2d, 0x2e, 0x31, 0x33, 0x34, 0x35 };
    public static readonly byte[] LabelledEffects = { 0x04, 0x07, 0x1b, 0x1f, 0x23, 0x2c, 0x32, 0x36, 0x37, 0x3b, 0x3d, 0x47, 0x48, 0x59 };

    /// <summary>
    /// Strips the waiting bit first, so a marked byte and a ready byte give the same level.
    /// </summary>
    private int Level(int spell) => Table[spell & 0x7f].Level;

    /// <summary>Refuses casting where magic is blocked and characters that cannot act.</summary>
    public static CampRefusal Check(CampActivity a, EclCharacter c, EclMemory memory)
    {
        // Only casting checks the anti-magic cell. The condition test applies to every activity.
        if (a == CampActivity.Cast && memory.Read(AntiMagicCell) > 0) return CampRefusal.NoMagicHere;
        if (c[Status] == 1 || c[InPlay] == 0) return CampRefusal.NoCondition;
        return CampRefusal.None;
    }

    /// <summary>
    /// The base is 4 hours if anything is marked, or 6 if any marked spell is above level 2, plus
    /// 15 minutes per marked spell level. Example: two level-1 spells to memorise and a level-3
    /// scroll spell give totM 2, totS 3 and maxS 3. That is 6 hours, stored in PrepHours, and 360 +
    /// 30 + 45 = 435 minutes.
    /// </summary>
    public ushort PrepMinutes(EclCharacter c)
    {
        byte maxM = 0, maxS = 0, totM = 0, totS = 0;
        for (int i = 0; i < Slots; i++)
            if (c[Memorised + i] > 0x7f) { byte l = (byte)Level(c[Memorised + i]); if (l > maxM) maxM = l; totM += l; }
        foreach (var item in c.Items)
            if (Readable(item)) for (int k = 0; k < 3; k++)
                if (item[ScrollBytes + k] > 0x7f) { byte l = (byte)Level(item[ScrollBytes + k]); if (l > maxS) maxS = l; totS += l; }
        byte hours = 0;
        if (totM > 0 || totS > 0) hours = 4;
        if (maxM > 2 || maxS > 2) hours = 6;
        c[PrepHours] = hours;
        return (ushort)(hours * 60 + totM * 15 + totS * 15);
    }

    /// <summary>
    /// Only waiting memorisations are dropped; ready spells stay.
    /// </summary>
    public static void ResetMemorise(EclCharacter c)
    {
        for (int i = 0; i < Slots; i++) if (c[Memorised + i] > 0x7f) c[Memorised + i] = 0;
        c[PrepHours] = 0;
    }
    public void ResetScribe(EclCharacter c)
    {
        foreach (var item in c.Items)
            if (Readable(item)) for (int k = 0; k < 3; k++) item[ScrollBytes + k] &= 0x7f;
    }
    public void ResetParty(IEnumerable<EclCharacter> party)
    { foreach (var c in party) { ResetMemorise(c); ResetScribe(c); } }

    /// <summary>
    /// Class 0 reads ClericSlots and class 1 reads MageSlots, indexed by level - 1. Without a
    /// layout, or for a level past the field, the offset assumes three bytes per class after
    /// ClericSlots - 1. So class 1, level 2 reads ClericSlots + 4. Offsets outside the record give
    /// 0.
    /// </summary>
    public static byte SlotsFor(EclCharacter c, int cls, int level)
    {
        var l = c.Layout;
        if (l != null && level >= 1)
        {
            if (cls == 0 && level <= l.Count(CreatureField.ClericSlots)) return c[CreatureField.ClericSlots + (level - 1)];
            if (cls == 1 && level <= l.Count(CreatureField.MageSlots)) return c[CreatureField.MageSlots + (level - 1)];
        }
        int off = c.OffsetOf(CreatureField.ClericSlots) - 1 + 3 * cls + level;
        return off < 0 || off >= c.Record.Length ? (byte)0 : c[off];
    }
    /// <summary>
    /// Every memorised byte of that class and level counts as used, marked or ready. The arguments
    /// run level then class, the reverse of SlotsFor.
    /// </summary>
    public byte SlotsLeft(EclCharacter c, int level, int cls)
    {
        byte used = 0;
        for (int i = 0; i < Slots; i++)
        {
            byte m = c[Memorised + i];
            if (m > 0 && Table[m & 0x7f].Level == level && Table[m & 0x7f].CastClass == cls) used++;
        }
        return (byte)(SlotsFor(c, cls, level) - used);
    }

    /// <summary>Can this character memorise anything today.</summary>
    public static bool HasSlots(EclCharacter c)
    {
        // Only levels 1 to 3 of both classes are checked.
        for (int cls = 0; cls <= 1; cls++)
            for (int l = 1; l <= 3; l++)
                if (SlotsFor(c, cls, l) != 0) return true;
        return false;
    }

    /// <summary>Mark a spell for memorisation; false if the slot is full.</summary>
    public bool MarkMemorise(EclCharacter c, int spell)
    {
        // Fails when the spell's class and level have no slot left. Otherwise it fills the first
        // zero byte from the start of the memorised area with the spell plus the waiting bit, then
        // re-sorts.
        var info = Table[spell];
        if (SlotsLeft(c, info.Level, info.CastClass) == 0) return false;
        int off = c.OffsetOf(Memorised);
        while (off < c.Record.Length && c[off] != 0) off++;
        if (off >= c.Record.Length) return false;
        c[off] = (byte)(spell + 128);
        Sort(c);
        return true;
    }
    /// <summary>
    /// Exchange sort by spell number that ignores the waiting bit, so empty slots come first.
    /// Example: 0x85, 0x00, 0x03 becomes 0x00, 0x03, 0x85.
    /// </summary>
    public static void Sort(EclCharacter c)
    {
        for (int i = 0; i < 20; i++)
            for (int k = i; k < Slots; k++)
                if ((c[Memorised + i] & 0x7f) > (c[Memorised + k] & 0x7f))
                { byte tmp = c[Memorised + k]; c[Memorised + k] = c[Memorised + i]; c[Memorised + i] = tmp; }
    }

    public enum ScribeResult { Marked, AlreadyKnown, AlreadyScribing, NoSlot, AlreadyWaiting = AlreadyScribing, DontKnow = NoSlot }

    /// <summary>Mark a spell on a scroll for scribing.</summary>
    public ScribeResult MarkScribe(EclCharacter c, int spell)
    {
        // The checks run in order: already known, already marked on a readable scroll, then no
        // slots for the spell's class and level.
        if (c[Known + spell] != 0) return ScribeResult.AlreadyKnown;
        foreach (var item in c.Items)
            if (Readable(item)) for (int k = 0; k < 3; k++)
                if (item[ScrollBytes + k] > 0x7f && (item[ScrollBytes + k] & 0x7f) == spell) return ScribeResult.AlreadyScribing;
        var info = Table[spell];
        if (SlotsFor(c, info.CastClass, info.Level) == 0) return ScribeResult.NoSlot;
        // Sets the waiting bit on the first unmarked copy of the spell on any item. If no copy
        // exists, nothing changes and Marked is still returned.
        foreach (var item in c.Items)
            for (int k = 0; k < 3; k++)
                if (item[ScrollBytes + k] == spell) { item[ScrollBytes + k] |= 0x80; return ScribeResult.Marked; }
        return ScribeResult.Marked;                                                      // ignored silently
    }

    public enum ListKind
    {
        InMemory = 0, SpellBook = 1, OnScrolls = 3, ToMemorise = 5, ToScribe = 6,
        // The screens' names: the memorised spells to cast, the book to memorise from, the
        // scrolls to scribe from.
        Known = InMemory, Memorised = InMemory, Spellbook = SpellBook, Memorise = SpellBook,
        Scrolls = OnScrolls, Scribable = OnScrolls,
    }

    /// <summary>The rows the camp panel shows for one list, with level headings between
    /// rows.</summary>
    public List<CampSpellRow> List(EclCharacter c, ListKind kind, System.Func<byte[], int> itemSlot = null!)
    {
        var rows = new List<(int spell, bool marked, byte[]? scroll)>();
        switch (kind)
        {
            case ListKind.InMemory:
                for (int k = 0; k < Slots; k++)
                {
                    byte m = c[Memorised + k];
                    // InMemory takes ready bytes 1..127. ToMemorise takes waiting bytes with the
                    // bit stripped.
                    if (m > 0 && m < 128) rows.Add((c[Memorised + k], false, null));
                }
                break;
            case ListKind.ToMemorise:
                for (int k = 0; k < Slots; k++)
                    if (c[Memorised + k] > 127) rows.Add((c[Memorised + k] & 0x7f, true, null));
                break;
            case ListKind.SpellBook:
                for (int k = 1; k <= 55; k++) if (c[Known + k] != 0) rows.Add((k, false, null));
                break;
            case ListKind.OnScrolls:
            case ListKind.ToScribe:
            {
                bool marked = kind == ListKind.ToScribe;
                foreach (var item in c.Items)
                {
                    if (!Readable(item)) continue;
                    // The Hidden byte is cleared for good if the character has the cleric scribing
                    // effect, or has a positive cleric level and the scroll is in item slot 12.
                    // Hidden scrolls add no rows.
                    if (c.HasEffect(EclEffect.ClericScribing)
                        || ((sbyte)c[ClericLevel] > 0 && itemSlot != null && itemSlot(item) == 12)) item[Hidden] = 0;
                    if (item[Hidden] != 0) continue;
                    for (int k = 0; k < 3; k++)
                    {
                        byte s = item[ScrollBytes + k];
                        // ToScribe keeps bytes above 128. OnScrolls keeps every non-zero byte,
                        // marked or not.
                        if (marked ? s > 128 : s > 0) rows.Add((s & 0x7f, s > 127, item));
                    }
                }
                break;
            }
        }
        return WithHeadings(rows, Level);
    }

    public static List<CampSpellRow> ScrollList(SpellTable table, EclCharacter c, byte[] scroll, int slot)
    {
        if (c.HasEffect(EclEffect.ClericScribing) || ((sbyte)c[ClericLevel] > 0 && slot == 12)) scroll[Hidden] = 0;
        var rows = new List<(int spell, bool marked, byte[]? scroll)>();
        if (scroll[Hidden] == 0)
            for (int k = 0; k < 3; k++)
            {
                byte s = scroll[ScrollBytes + k];
                if (s > 0) rows.Add((s & 0x7f, s > 127, scroll));
            }
        return WithHeadings(rows, s => table[s & 0x7f].Level);
    }

    /// <summary>
    /// Rows keep their order. A row gets a heading only when its level differs from the row before,
    /// so levels 1, 1, 2, 1 give headings 1, none, 2, 1.
    /// </summary>
    private static List<CampSpellRow> WithHeadings(List<(int spell, bool marked, byte[]? scroll)> rows, System.Func<int, int> level)
    {
        var result = new List<CampSpellRow>();
        int prev = 0;
        foreach (var (spell, marked, scroll) in rows)
        {
            int lv = level(spell);
            result.Add(new CampSpellRow(spell, marked, scroll, lv != prev ? lv : null));
            prev = lv;
        }
        return result;
    }

    /// <summary>Finish memorisation: one marked spell per call; returns the level of the
    /// next marked spell still waiting, or 0.</summary>
    public int FinishMemorise(EclCharacter c, ref bool done, System.Action<EclCharacter, int> finished)
    {
        // Pass done as false. The first waiting slot is made ready and reported, then the call
        // returns the next waiting slot's level, or 0 when none remain. If done is already true on
        // entry, nothing changes.
        for (int slot = 0; slot < Slots; slot++)
        {
            byte m = c[Memorised + slot];
            if (m > 127)
            {
                if (done) return Level(m);
                c[Memorised + slot] = (byte)(m - 128);
                finished(c, c[Memorised + slot]);
                done = true;
            }
        }
        return 0;
    }

    public int FinishScribe(EclCharacter c, ref bool done, System.Action<EclCharacter, int> finished)
    {
        // Iterates a copy because RemoveFromScroll may take the item out of c.Items.
        var items = new List<byte[]>(c.Items);
        foreach (var item in items)
            if (Readable(item)) for (int k = 0; k < 3; k++)
            {
                byte s = item[ScrollBytes + k];
                // Only bytes above 128 are finished. Each one sets the known flag, comes off the
                // scroll and is reported, with the same done handling as FinishMemorise.
                if (s > 128)
                {
                    if (done) return Level(s);
                    int spell = s & 0x7f;
                    c[Known + spell] = 1;
                    RemoveFromScroll(c, item, spell);
                    finished(c, spell);
                    done = true;
                }
            }
        return 0;
    }

    /// <summary>
    /// Clears the last of the three bytes whose spell number matches, and does nothing if none
    /// match.
    /// </summary>
    public static void RemoveFromScroll(EclCharacter c, byte[] item, int spell)
    {
        int slot = -1;
        for (int k = 0; k < 3; k++)
            if ((item[ScrollBytes + k] & 0x7f) == (spell & 0x7f)) slot = k;
        if (slot < 0) return;
        item[ScrollBytes + slot] = 0;
        item[ScrollWord]--;
        if (item[ScrollWord] < 210) c.Items.Remove(item);
    }

    /// <summary>
    /// Effects in neither table are left out. A spell effect takes the lowest spell 1..56 whose
    /// Effect matches; if none matches, the spell stays 0 and the third field is true.
    /// </summary>
    public IReadOnlyList<CampEffectLine> Display(EclCharacter c)
    {
        var lines = new List<CampEffectLine>();
        foreach (byte[] rec in c.Effects)
        {
            byte kind = rec[0];
            if (((System.ReadOnlySpan<byte>)SpellEffects).Contains(kind))
            {
                int spell = 0;
                for (int s = 1; s <= 56 && spell == 0; s++) if (Table[s].Effect == kind) spell = s;
                lines.Add(new CampEffectLine(spell, kind, spell == 0));
            }
            else if (((System.ReadOnlySpan<byte>)LabelledEffects).Contains(kind))
                lines.Add(new CampEffectLine(0, kind, false));
        }
        return lines;
    }
}
