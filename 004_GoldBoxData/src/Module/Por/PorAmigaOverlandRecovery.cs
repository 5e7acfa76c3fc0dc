/*
 * Reads an Amiga program's hunks and relocations and checks fixed code bytes at listed offsets in
 * hunks 13 and 27. It then follows relocated pointers in that checked code to copy out tables, and
 * reads loop counts from the code's own immediate bytes. Together these build an
 * AmigaOverlandRecoveryTables value. Any out-of-range read, byte mismatch, failed count check,
 * DaxFormatException or non-null Problem() makes Read return null.
 */
using System.Buffers.Binary;
using GoldBox.Core.Explore;
using GoldBox.Data.Dax;

namespace GoldBox.Data.Module.Por;

/// <summary>The Amiga overland-query producer envelope. The tables are read through the
/// relocations of the code that uses them, after that code has been checked byte for byte.</summary>
public static class PorAmigaOverlandRecovery
{
    /// <summary>
    /// Each entry is a hunk, an offset from that hunk's data start, and the exact bytes required
    /// there; every entry must match before any table is read.
    /// </summary>
    private static readonly (int Hunk, int Offset, string Hex)[] Checks =
    [
        (13, 0x2872, "4e55ffac"), (13, 0x2888, "41f9"), (13, 0x2892, "700a12d851c8fffc"),
        (13, 0x289a, "41f9"), (13, 0x28a4, "701112d851c8fffc"), (13, 0x28ac, "41f9"),
        (13, 0x28b6, "700f12d851c8fffc"), (13, 0x28be, "41f9"), (13, 0x28d2, "41f9"),
        (13, 0x28e6, "4a076700"), (13, 0x28ec, "4878"), (13, 0x28f0, "4878"),
        (13, 0x2900, "7008ba00"), (13, 0x290a, "700abc00"), (13, 0x296c, "7011bc00"),
        (13, 0x29fa, "700abc00"), (13, 0x2a58, "7011bc00"), (13, 0x2ab4, "4a07671a"),
        (13, 0x2ab8, "4878"), (13, 0x2abc, "4878"), (13, 0x63c4, "4ef9"),
        (27, 0x7160, "4e55000048e73f3a610000c4"), (27, 0x71cc, "b2311000"),
        (27, 0x71d4, "4aad0010670000"), (27, 0x71dc, "610000ea4a006b000006"),
        (27, 0x72c8, "48e76080123a0046"), (27, 0x72d8, "41fa003b"), (27, 0x72ec, "41fa0037"),
    ];

    public static AmigaOverlandRecoveryTables? Read(byte[] program)
    {
        // Only DaxFormatException is turned into null; any other exception propagates to the
        // caller.
        try
        {
            var hunks = AmigaHunks.Parse(program);
            var relocs = AmigaHunks.Relocations(program);
            int? Base(int h) => h < hunks.Count ? hunks[h].DataOffset : null;
            bool In(int h, int at, int length) => Base(h) is not null && at >= 0 && at + length <= hunks[h].Size;
            (int Hunk, int Offset)? Target(int h, int at)
            {
                // The first relocation at exactly (h, at) wins; the big-endian long stored there
                // is taken as an offset into the relocation's target hunk. Only one byte of that
                // target is bounds-checked here, and Bytes checks the full length later.
                foreach (var r in relocs)
                    if (r.Hunk == h && r.Offset == at)
                    {
                        var v = (int)BinaryPrimitives.ReadUInt32BigEndian(program.AsSpan(Base(h)!.Value + at));
                        return In(r.Target, v, 1) ? (r.Target, v) : null;
                    }
                return null;
            }
            byte Byte(int h, int at) => program[Base(h)!.Value + at];
            int Word(int h, int at) => BinaryPrimitives.ReadUInt16BigEndian(program.AsSpan(Base(h)!.Value + at));
            byte[]? Bytes((int Hunk, int Offset)? p, int n) => p is { } q && In(q.Hunk, q.Offset, n)
                ? program.AsSpan(Base(q.Hunk)!.Value + q.Offset, n).ToArray() : null;
            foreach (var (h, at, hex) in Checks)
            {
                var bytes = Convert.FromHexString(hex);
                if (!In(h, at, bytes.Length) || !program.AsSpan(Base(h)!.Value + at, bytes.Length).SequenceEqual(bytes)) return null;
            }
            // The relocated long just after the checked bytes at 0x63c4 must point at 27:0x7160,
            // where the checked hunk-27 code starts.
            if (Target(13, 0x63c6) is not (27, 0x7160)) return null;
            // Each count is the stored byte plus one, so a stored 15 gives 16.
            var (vc, hc, tiles) = (Byte(13, 0x2893) + 1, Byte(13, 0x28a5) + 1, Byte(13, 0x28b7) + 1);
            var rows = Byte(13, 0x2901) + 1;
            // Tiles must be 16 and rows 9, and the later loops' limits must repeat vc and hc.
            if (tiles != 16 || 2 * rows != 18 || Byte(13, 0x290b) + 1 != vc || Byte(13, 0x296d) + 1 != hc || Byte(13, 0x29fb) + 1 != vc || Byte(13, 0x2a59) + 1 != hc) return null;
            var special = Bytes(Target(13, 0x288a), vc);
            var perSector = Bytes(Target(13, 0x289c), hc);
            var terrain = Bytes(Target(13, 0x28ae), tiles);
            // These two tables hold one big-endian 16-bit word per row, hence 2 * rows bytes,
            // paired by index below.
            var palette = Bytes(Target(13, 0x28c0), 2 * rows);
            var tiles2 = Bytes(Target(13, 0x28d4), 2 * rows);
            // Unlike the other tables, these are read at fixed offsets rather than through
            // relocations.
            var mapX = Bytes(new(27, 0x7315), 16);
            var mapY = Bytes(new(27, 0x7325), 16);
            if (special is null || perSector is null || terrain is null || palette is null || tiles2 is null || mapX is null || mapY is null) return null;
            var map = new (int, int)[rows];
            for (var i = 0; i < rows; i++) map[i] = (BinaryPrimitives.ReadInt16BigEndian(palette.AsSpan(2 * i)), BinaryPrimitives.ReadInt16BigEndian(tiles2.AsSpan(2 * i)));
            // Each pair takes the word at the higher offset first.
            var t = new AmigaOverlandRecoveryTables(special, perSector, terrain, (Word(13, 0x28f2), Word(13, 0x28ee)), (Word(13, 0x2abe), Word(13, 0x2aba)), map, mapX, mapY);
            return t.Problem() is null ? t : null;
        }
        catch (DaxFormatException) { return null; }
    }
}
