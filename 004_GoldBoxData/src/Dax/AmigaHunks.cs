using System.Buffers.Binary;

namespace GoldBox.Data.Dax;

// An AmigaDOS hunk executable: big-endian uint32s throughout, hunk type the
// low 30 bits. Code, data and BSS hunks, 32-bit relocations and end markers
// are read; any other hunk type is an error.
public readonly record struct AmigaHunk(int Type, int? DataOffset, int Size);
/// <summary>
/// Hunk is the index of the hunk the relocations follow, Target the hunk they name, and Offset the
/// value read from the table.
/// </summary>
public readonly record struct AmigaReloc(int Hunk, int Target, int Offset);

public static class AmigaHunks
{
    public const int HunkHeader = 0x3F3;
    public const int Code = 0x3E9;
    public const int Data = 0x3EA;
    public const int Bss = 0x3EB;
    public const int Reloc32 = 0x3EC;
    public const int End = 0x3F2;

    /// <summary>
    /// The same walk, with relocations skipped rather than collected.
    /// </summary>
    public static IReadOnlyList<AmigaHunk> Parse(ReadOnlySpan<byte> d) => Walk(d, null);

    public static IReadOnlyList<AmigaReloc> Relocations(ReadOnlySpan<byte> d)
    {
        var rs = new List<AmigaReloc>();
        Walk(d, rs);
        return rs;
    }

    private static IReadOnlyList<AmigaHunk> Walk(ReadOnlySpan<byte> d, List<AmigaReloc>? relocs)
    {
        static uint L(ReadOnlySpan<byte> s, int at)
            => at + 4 > s.Length ? throw new DaxFormatException("hunk file past the end")
                : BinaryPrimitives.ReadUInt32BigEndian(s[at..]);

        // the position just past `longs` longwords starting at `at`, which must lie in the file
        static int Past(ReadOnlySpan<byte> s, int at, long longs)
            => longs < 0 || at + 4 * longs > s.Length ? throw new DaxFormatException("hunk file past the end")
                : (int)(at + 4 * longs);

        int p = 0;
        if (L(d, 0) != HunkHeader) throw new DaxFormatException("not an AmigaDOS hunk executable");
        // After the magic comes a list of names, each a longword count followed by that many
        // longwords, ending with a zero count.
        p = 4;
        for (uint n = L(d, p); n != 0; n = L(d, p))
            p = Past(d, p + 4, n);
        // Steps past the zero. Next come the table size, the first and last hunk numbers, and one
        // size longword per hunk.
        p += 4;
        long first = L(d, p + 4), last = L(d, p + 8);
        // First 0 and last 2 skip three size longwords. A last below first - 1 makes the count
        // negative and throws.
        p = Past(d, p + 12, last - first + 1);

        var hunks = new List<AmigaHunk>();
        // Fewer than four trailing bytes are ignored.
        while (p + 4 <= d.Length)
        {
            // With the top two bits dropped, a flagged Code, Data or Bss hunk still matches.
            int t = (int)L(d, p) & 0x3FFFFFFF;
            p += 4;
            switch (t)
            {
                case Code or Data:
                    // a longword count, then that many longwords of data
                    int next = Past(d, p + 4, L(d, p));
                    // DataOffset points past the count, and Size is in bytes, four per longword.
                    hunks.Add(new(t, p + 4, next - (p + 4)));
                    p = next;
                    break;
                case Bss:
                    // Multiplied as long so the check sees the true size. The file holds only this
                    // count and no data.
                    long bss = L(d, p) * 4L;
                    hunks.Add(new(t, null, bss > int.MaxValue
                        ? throw new DaxFormatException($"BSS hunk of {bss} bytes at {p - 4}") : (int)bss));
                    p += 4;
                    break;
                case Reloc32:
                    // (count, target hunk, count 32-bit offsets), until count 0
                    while (true)
                    {
                        long count = L(d, p);
                        p += 4;
                        if (count == 0) break;
                        if (relocs is not null)
                        {
                            // The target is read only when collecting, since skipping needs just
                            // the count.
                            int target = (int)L(d, p);
                            for (int i = 0; i < count; i++)
                                relocs.Add(new(hunks.Count - 1, target, (int)L(d, p + 4 + 4 * i)));
                        }
                        // Skips the target longword and the count offsets together.
                        p = Past(d, p + 4, count);
                    }
                    break;
                case End:
                    // End markers carry no body, so the walk goes on to the next hunk.
                    break;
                default:
                    throw new DaxFormatException($"unhandled hunk type 0x{t:X} at {p - 4}");
            }
        }
        return hunks;
    }

    // OCS 12 bits per pixel, big-endian halfwords, 0x0RGB — each nibble is
    // expanded to eight bits by repeating it: nibble * 17.
    public static byte[] Rgb12To24(ReadOnlySpan<byte> bigEndianWords, int count)
    {
        var rgb = new byte[count * 3];
        for (int i = 0; i < count; i++)
        {
            // Throws if fewer than 2 * count bytes are given. The top nibble is ignored, so 0x0F84
            // gives 255, 136, 68.
            int c = BinaryPrimitives.ReadUInt16BigEndian(bigEndianWords[(2 * i)..]);
            rgb[3 * i] = (byte)(((c >> 8) & 0xF) * 17);
            rgb[3 * i + 1] = (byte)(((c >> 4) & 0xF) * 17);
            rgb[3 * i + 2] = (byte)((c & 0xF) * 17);
        }
        return rgb;
    }
}
