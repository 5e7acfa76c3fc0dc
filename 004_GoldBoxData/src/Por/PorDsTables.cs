using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GoldBox.Core.Game;

namespace GoldBox.Data.Por;

/// <summary>Pool's game DATA out of the GAME's own DSEG (the bytes the game
/// loads — not a content bundle). Each provider checks that its table fits the
/// image and returns null otherwise. These tables are read-only data.</summary>
public static class PorDsTables
{
    public const int ExperienceEntries = 113;

    /// <summary>16-bit word at <paramref name="off"/> (little-endian), in DS space.</summary>
    public static ushort Word(ReadOnlySpan<byte> ds, int off) =>
        System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(ds[off..]);

    /// <summary>Pascal length-prefixed ASCII string at DS:off. null when the
    /// length runs past <paramref name="max"/> or the image, or a byte is not
    /// printable ASCII — the caller treats that as "not a string".</summary>
    public static string? PascalString(ReadOnlySpan<byte> ds, int off, int max = 255)
    {
        if (off < 0 || off >= ds.Length) return null;
        int n = ds[off];
        // A string takes n + 1 bytes, so a length byte of 20 at off needs off + 21 <= length. The
        // max argument caps n at the field's width.
        if (n > max || off + 1 + n > ds.Length) return null;
        var s = ds.Slice(off + 1, n);
        // A zero length passes this loop and yields an empty string. Since only 0x20..0x7E get
        // through, Latin1 decodes them exactly as ASCII.
        foreach (var c in s) // any real item/spell/temple name is plain ASCII
            if (c < 0x20 || c > 0x7E) return null;
        return Encoding.Latin1.GetString(s);
    }

    /// <summary>The 67-row spell table as the engine's own image: 16-byte rows
    /// starting 16 bytes past <paramref name="base"/>. Null when the table runs
    /// past the image.</summary>
    public static SpellTable? Spells(ReadOnlySpan<byte> ds, int @base)
    {
        // 1072 = 67 rows x 16 bytes, read after a 16-byte lead-in.
        var data = @base + 16;
        if (data + 1072 > ds.Length)
            return null; // the v1.3 layout has exactly 67 rows
        return GoldBox.Core.Game.SpellTable.FromBytes(ds.Slice(data, 1072));
    }

    /// <summary>113 int32 kill values; index 0 is the game-owned zero row.</summary>
    public static int[]? Experience(ReadOnlySpan<byte> ds, int @base)
    {
        // The table is 113 x 4 = 452 bytes. A negative base yields null rather than throwing.
        if (@base < 0 || @base + ExperienceEntries * 4 > ds.Length)
            return null;
        var values = new int[ExperienceEntries];
        for (var i = 0; i < values.Length; i++)
            values[i] = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(ds[(@base + i * 4)..]);
        return values;
    }

    /// <summary>The special-effect foe-name tables exactly as loaded in the
    /// game's DSEG, plus copies of the given code names (empty when there are
    /// none).</summary>
    public static EffectNameTables? EffectNames(ReadOnlySpan<byte> ds, IReadOnlyList<int> bases,
        IReadOnlyList<byte[]>? codeNames)
    {
        // The bases list must hold at least three entries, or the indexing throws.
        return new EffectNameTables
        {
            GnomeFoes = FoeNames(ds, bases[0], 4),
            DwarfFoes = FoeNames(ds, bases[1], 8),
            GiantFoes = FoeNames(ds, bases[2], 8),
            // Each code name is copied so the result never shares arrays with the caller.
            GnomeDefenseFoes = codeNames is { } c
                ? c.Select(s => s.ToArray()).ToList()
                : Array.Empty<byte[]>(),
        };
    }

    /// <summary>v1.3 byte/word table accessors over the DSEG image.</summary>
    public static byte[] Bytes(ReadOnlySpan<byte> ds, int off, int count) => ds[off..(off + count)].ToArray();

    /// <summary>
    /// Words are read at off, off+2, and so on. Unlike the other providers, a range past the image
    /// throws instead of returning null.
    /// </summary>
    public static ushort[] Words(ReadOnlySpan<byte> ds, int off, int count)
    {
        var v = new ushort[count];
        for (int i = 0; i < count; i++) v[i] = Word(ds, off + 2 * i);
        return v;
    }

    /// <summary>The 37×3 turn-undead mapping (indexed 3*state+level). Null when
    /// the table runs past the image.</summary>
    public static TurnUndeadTable? TurnUndead(ReadOnlySpan<byte> ds, int @base) =>
        @base + 37 * 3 <= ds.Length ? new TurnUndeadTable(ds.Slice(@base, 111).ToArray()) : null;

    /// <summary>The NPC portrait patch proof: the v1.3 base head immediate
    /// and its four body immediates.</summary>
    public static bool IsV13NpcPortraits(int head, IEnumerable<int> bodies) =>
        head == 2247 && bodies.Order().SequenceEqual(new[] { 2263, 2273, 2283, 2293 });

    /// <summary>The game's own one-byte DSEG constant; null outside the image.</summary>
    public static byte? Byte(ReadOnlySpan<byte> ds, int off) =>
        off >= 0 && off < ds.Length ? ds[off] : null;

    /// <summary>v1.3 item name at "base + 21*w" (20 bytes per item + 1 length).
    /// Null for out-of-range words.</summary>
    public static string? ItemWord(ReadOnlySpan<byte> ds, int @base, int w) =>
        w is >= 1 and <= 0xFF ? PascalString(ds, @base + 21 * w, 20) : null;

    /// <summary>v1.3 temple names: "base + 41*i" for i = 1..10 (41 = a 40-byte
    /// string + length). Null unless exactly ten names are found.</summary>
    public static IReadOnlyList<string>? TempleNames(ReadOnlySpan<byte> ds, int @base)
    {
        var list = new List<string>();
        // The loop runs to 11 so that an eleventh name pushes the count past ten and the result
        // becomes null. Reading stops at the first unreadable or empty name.
        for (int i = 1; i <= 11; i++)
        {
            var s = PascalString(ds, @base + 41 * i, 40);
            if (s is null or { Length: 0 }) break;
            list.Add(s);
        }
        // Exactly ten names read, at base+41 through base+410, are required.
        return list.Count == 10 ? list : null;
    }

    /// <summary>n 16-byte names at base + 16*k for k = 1..n; a name past the
    /// image reads as zeroes.</summary>
    internal static List<byte[]> FoeNames(ReadOnlySpan<byte> d, int b, int n)
    {
        var r = new List<byte[]>();
        for (int k = 1; k <= n; k++)
        {
            // k starts at 1, so the 16 bytes at b itself are skipped. For n = 4 this reads b+16
            // through b+79.
            int o = b + 16 * k;
            r.Add(o + 16 <= d.Length ? d.Slice(o, 16).ToArray() : new byte[16]);
        }
        return r;
    }
}
