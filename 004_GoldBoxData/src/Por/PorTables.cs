using System.Buffers.Binary;

using GoldBox.Core.Explore;
using GoldBox.Core.Game;

namespace GoldBox.Data.Por;

/// <summary>
/// Locates Pool of Radiance's spell, level, experience and name tables
/// through the game's own code and data.
/// </summary>
public static class PorSpellData
{
    /// <summary>The PoR spell descriptors.</summary>
    public static SpellTable? Spells(PorProgram p)
        => SpellTableBase(p) is { } at ? PorDsTables.Spells(p.Ds, at) : null;

    /// <summary>Offset of the spell table inside DS — the little-endian word operand that follows the anchored indexing code, or null if the code isn't found.</summary>
    public static int? SpellTableBase(PorProgram p)
    {
        // Searched in the whole program image, not the overlay. The first match whose operand is
        // followed by the three expected bytes wins.
        ReadOnlySpan<byte> Anchor = [0xB1, 0x04, 0xD3, 0xE7, 0x8A, 0x85];
        var img = p.Image.AsSpan();
        // Each step searches again from one byte past the previous match, so a match that fails
        // the check below doesn't stop the search.
        for (var i = img.IndexOf(Anchor); i >= 0; i = img.Slice(i + 1).IndexOf(Anchor) is var r && r >= 0 ? i + 1 + r : -1)
            if (i + Anchor.Length + 5 <= img.Length && img[i + Anchor.Length + 2] == 0x3C && img[i + Anchor.Length + 3] == 0x00 && img[i + Anchor.Length + 4] == 0x75)
                return BinaryPrimitives.ReadUInt16LittleEndian(img.Slice(i + Anchor.Length));
        return null;
    }

    /// <summary>The level statistics tables, or null when their offsets aren't found or DS lies outside the image.</summary>
    public static LevelStatsTables? LevelTables(PorProgram p)
        => LevelTableOffsets(p) is { } o && p.DataSegment < p.Image.Length ? o.Tables(p.Ds.ToArray()) : null;

    /// <summary>The level-statistics offsets, read from the operands of the overlay routine that uses them — or null when there is no overlay or the routine isn't found.</summary>
    public static LevelStatsOffsets? LevelTableOffsets(PorProgram p)
    {
        if (p.Overlay is not { } ov)
            return null;
        byte[] Anchor = [0x55, 0x89, 0xE5, 0x83, 0xEC, 8, 0xC4, 0x7E, 6, 0x26, 0xC6, 0x45, 0x2D, 0, 0xC6, 0x46, 0xFF, 0];
        var at = ov.AsSpan().IndexOf(Anchor);
        // Returns the word operand two bytes past anchor+rel, but only when the two opcode bytes
        // there match.
        ushort? imm(int rel, byte op1, byte op2)
        {
            // The position is never checked for being negative, so `at >= 0` must stay first in
            // the chain below.
            var p = at + rel;
            return p + 4 <= ov.Length && ov[p] == op1 && ov[p + 1] == op2 ? BinaryPrimitives.ReadUInt16LittleEndian(ov.AsSpan(p + 2)) : null;
        }
        // Every operand sits at a fixed distance from the anchor. If any one of the eight is
        // missing, the result is null.
        return at >= 0
            && imm(0x3B, 0x8A, 0x85) is { } thac0 && imm(0xCD, 0x8A, 0x95) is { } cleric && imm(0x103, 0x81, 0xC7) is { } spells
            && imm(0x169, 0x8A, 0x95) is { } mage && imm(0x2BD, 0x8A, 0x95) is { } saves && imm(0x377, 0x8A, 0x85) is { } tbase
            && imm(0x396, 0x8A, 0x85) is { } trace && imm(0x426, 0x8A, 0x85) is { } tdex
            ? new LevelStatsOffsets { Thac0 = thac0, ClericSlots = cleric, SpellTable = spells, MageSlots = mage, Saves = saves, ThiefBase = tbase, ThiefRace = trace, ThiefDex = tdex }
            : null;
    }

    /// <summary>The PoR XP table.</summary>
    public static int[]? ExperienceTable(PorProgram p)
        => ExperienceBase(p) is { } at ? PorDsTables.Experience(p.Ds, at) : null;

    /// <summary>Offset of the XP table inside DS — the word operand that follows the anchored `mov dx,38h / mul dx` code, less 2 — or null if the code isn't found.</summary>
    public static int? ExperienceBase(PorProgram p)
    {
        if (p.Overlay is not { } ov)
            return null;
        ReadOnlySpan<byte> Anchor = [0xBA, 0x38, 0x00, 0xF7, 0xE2, 0x8B, 0xF8, 0x03, 0xF9, 0x83, 0xBD];
        var at = ov.AsSpan().IndexOf(Anchor);
        // The byte after the word operand must be zero. For example, operand 0x0102 gives base
        // 0x0100.
        return at >= 0 && at + Anchor.Length + 3 <= ov.Length && ov[at + Anchor.Length + 2] == 0
            ? BinaryPrimitives.ReadUInt16LittleEndian(ov.AsSpan(at + Anchor.Length)) - 2
            : null;
    }

    /// <summary>The PoR native effect name tables.</summary>
    public static EffectNameTables? Names(PorProgram p)
        => NameTableBases(p) is { } bases ? PorDsTables.EffectNames(p.Ds, bases, GnomeDefenseNames(p)) : null;

    /// <summary>The pair of names stored in the overlay's code ahead of the routine that uses them, or null if there is no overlay or the code hasn't been found.</summary>
    public static List<byte[]>? GnomeDefenseNames(PorProgram p)
        => p.Overlay is { } ov ? CodeNames(ov) : null;

    /// <summary>The first three distinct DS bases of the name tables, read from the code that indexes them, or null when fewer are found.</summary>
    public static int[]? NameTableBases(PorProgram p)
    {
        if (p.Overlay is not { } ov)
            return null;
        Span<byte> IsAnchor = [0xB1, 0x04, 0xD3, 0xE7, 0x81, 0xC7];
        ReadOnlySpan<byte> Anchor = IsAnchor;
        List<int> bases = [];
        // The search stops once three distinct bases are collected, even if more matches follow.
        for (var i = ov.AsSpan().IndexOf(Anchor); i >= 0 && bases.Count < 3; i = ov.AsSpan(i + 1).IndexOf(Anchor) is var r && r >= 0 ? i + 1 + r : -1)
        {
            var at = i + Anchor.Length;
            // The word operand must be followed by the three fixed bytes.
            if (at + 5 <= ov.Length && ov[at + 2] == 0x1E && ov[at + 3] == 0x57 && ov[at + 4] == 0x9A)
            {
                var b = BinaryPrimitives.ReadUInt16LittleEndian(ov.AsSpan(at));
                // A table indexed more than once counts once. Bases keep their order of appearance
                // in the overlay.
                if (!bases.Contains(b))
                    bases.Add(b);
            }
        }
        return bases.Count >= 3 ? bases.ToArray() : null;
    }

    /// <summary>The two length-prefixed names ahead of the anchored routine: its two 0xBF-prefixed word operands give their distance apart, and the names sit just before the routine.</summary>
    private static List<byte[]>? CodeNames(ReadOnlySpan<byte> ov)
    {
        ReadOnlySpan<byte> Tail = [0x55, 0x89, 0xE5, 0xC4, 0x3E, 0x92, 0x5D, 0x26, 0x80, 0xBD, 0x9F, 0x00, 0x01, 0x75];
        for (var f = ov.IndexOf(Tail); f >= 0; f = ov.Slice(f + 1).IndexOf(Tail) is var r && r >= 0 ? f + 1 + r : -1)
        {
            // Skips the byte after Tail, six more bytes, and the 0xBF byte. For example, f=100
            // gives at=122 with 0xBF at 121.
            var at = f + Tail.Length + 1 + 6 + 1;
            if (at + 2 <= ov.Length && ov[at - 1] == 0xBF)
            {
                var outTab = BinaryPrimitives.ReadUInt16LittleEndian(ov.Slice(at));
                // The second operand follows the next 0xBF byte after the first operand.
                var p = ov.Slice(at).IndexOf((byte)0xBF);
                if (p > 0 && at + p + 3 <= ov.Length)
                {
                    var defTab = BinaryPrimitives.ReadUInt16LittleEndian(ov.Slice(at + p + 1));
                    // The two names lie this many bytes apart.
                    var tabs = defTab - outTab;
                    for (var k = 0; k < 16 && tabs > 0; k++)
                    {
                        // A length byte of k at f-1-k means the name ends just before the routine.
                        var off = f - 1 - k;
                        var def = off - tabs;
                        // The first name must fill its whole slot of `tabs` bytes. For example,
                        // with tabs=16 and k=5, off=f-6, def=f-22, and ov[def] must be 15.
                        if (def >= 0 && ov[off] == k && ov[def] == tabs - 1)
                            return [Slot(ov, def), Slot(ov, off)];
                    }
                }
            }
        }
        return null;
    }

    private static byte[] Slot(ReadOnlySpan<byte> b, int at)
    {
        var s = new byte[16];
        // Copies the length byte and text, capped at 16 bytes and at the end of the data, and
        // zero-fills the rest. For example, length 5 copies 6 bytes and leaves 10 zeros.
        var n = Math.Min(16, Math.Min(b[at] + 1, b.Length - at));
        b.Slice(at, n).CopyTo(s.AsSpan());
        return s;
    }
}

/// <summary>
/// Where PoR keeps its level statistics — the operands of the overlay
/// routine that references them. <see cref="Tables"/> turns them into
/// the tables over DS.
/// </summary>
public sealed record LevelStatsOffsets
{
    public required int Thac0 { get; init; }
    public required int ClericSlots { get; init; }
    public required int SpellTable { get; init; }
    public required int MageSlots { get; init; }
    public required int Saves { get; init; }
    public required int ThiefBase { get; init; }
    public required int ThiefRace { get; init; }
    public required int ThiefDex { get; init; }

    /// <summary>The level statistics tables over the given DS bytes.</summary>
    public LevelStatsTables Tables(byte[] ds) => new()
    {
        Data = ds, Thac0 = Thac0, ClericSlots = ClericSlots, SpellTable = SpellTable,
        MageSlots = MageSlots, Saves = Saves, ThiefBase = ThiefBase, ThiefRace = ThiefRace, ThiefDex = ThiefDex,
    };
}
