using System.Buffers.Binary;

namespace GoldBox.Data.Dax;

// An Amiga .dax, the Gold Box file containers. One big-endian uint16 ahead of
// the index names its length in bytes; the tenth of that count is the block
// count, and every entry is ten bytes — the block's id, an offset past the
// index, and two sizes. Every block is stored as a ByteKiller stream.
public sealed class AmigaDaxFile
{
    private readonly byte[] _data;
    private readonly int _base;

    public string? Path { get; }
    public IReadOnlyList<AmigaDaxEntry> Entries { get; }

    public AmigaDaxFile(byte[] data, string? path = null)
    {
        _data = data;
        Path = path;
        if (data.Length < 2) throw new DaxFormatException("file too short");
        var indexLen = BinaryPrimitives.ReadUInt16BigEndian(data);
        // A zero, non-multiple-of-ten or overlong length is rejected. For example, 30 gives three
        // entries and puts the blocks at byte 32.
        if (indexLen == 0 || indexLen % 10 != 0 || 2 + indexLen > data.Length)
            throw new DaxFormatException($"bad Amiga index length {indexLen}");
        // Block offsets count from here, the first byte after the index.
        _base = 2 + indexLen;
        var list = new List<AmigaDaxEntry>(indexLen / 10);
        const int entry = 10;
        for (int p = 2; p < 2 + indexLen; p += entry)
        {
            var e = new AmigaDaxEntry(
                BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(p)),
                BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(p + 2)),
                BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(p + 6)),
                BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(p + 8)));
            // Widened to long so that a uint32 offset near its top cannot wrap. This check is what
            // lets Decode cast the offset and size to int.
            if (_base + (long)e.Offset + e.CompSize > data.Length)
                throw new DaxFormatException($"block {e.Id} lies outside the file");
            list.Add(e);
        }
        Entries = list;
    }

    public static AmigaDaxFile Open(string path) => new(File.ReadAllBytes(path), path);

    public byte[] Decode(AmigaDaxEntry e)
    {
        var raw = ByteKiller(_data.AsSpan(_base + (int)e.Offset, (int)e.CompSize));
        // A stream that decodes cleanly is still rejected if its length disagrees with the index.
        if (raw.Length != e.RawSize)
            throw new DaxFormatException($"block {e.Id}: {raw.Length} bytes decoded, the index says {e.RawSize}");
        return raw;
    }

    // ByteKiller: the stream is read as big-endian uint32 words, back to
    // front. The last three words are the decoded size, a checksum and the
    // first word of bits; every word read is XORed into the checksum, which
    // must come out zero. Bits are taken from the low end of the current word,
    // a set high bit marking when the next word is due. The output is filled
    // from its end towards its start.
    public static byte[] ByteKiller(ReadOnlySpan<byte> stream)
    {
        // Whole words only, and at least three of them: the size, the checksum and the first bit
        // word.
        if (stream.Length % 4 != 0 || stream.Length < 12)
            throw new DaxFormatException($"ByteKiller stream of {stream.Length} bytes");
        uint cur, x;
        // Copied because local functions cannot capture a span. pos starts on the last word.
        var comp = stream.ToArray();
        int pos = comp.Length / 4 - 1;
        uint L(int i) => BinaryPrimitives.ReadUInt32BigEndian(comp.AsSpan(i * 4));

        int Bit()
        {
            int b = (int)cur & 1;
            cur >>= 1;
            // Zero means the bit just taken was the marker, not data. It is dropped and the low
            // bit of the next word is used instead, with a new marker at bit 31 behind 31 data
            // bits.
            if (cur == 0)
            {
                if (pos < 0) throw new DaxFormatException("ByteKiller stream underrun");
                var v = L(pos--);
                x ^= v;
                b = (int)v & 1;
                cur = (v >> 1) | 0x8000_0000u;
            }
            return b;
        }
        // The first bit read becomes the most significant, so Bits(3) reading 1, 0, 1 gives 5.
        int Bits(int k) { int v = 0; for (int i = 0; i < k; i++) v = (v << 1) | Bit(); return v; }

        int w;
        byte[] o;
        void Literal(int k)
        {
            if (k > w) throw new DaxFormatException("ByteKiller literal past the start");
            for (int i = 0; i < k; i++) o[--w] = (byte)Bits(8);
        }
        void Copy(int k, int off)
        {
            if (k > w) throw new DaxFormatException("ByteKiller copy past the start");
            for (int i = 0; i < k; i++)
            {
                --w;
                // The source lies off bytes towards the end, which is filled first. Copy(2, 5) at
                // w = 10 writes o[9] from o[14], then o[8] from o[13].
                if (w + off >= o.Length) throw new DaxFormatException("ByteKiller copy past the end");
                o[w] = o[w + off];
            }
        }

        // size, checksum and the first bit word, from the end of the stream
        var size = L(pos--); var x0 = L(pos--); cur = L(pos--);
        // Caps the allocation at 16,777,216 bytes before any bit is read.
        if (size > 1u << 24) throw new DaxFormatException($"ByteKiller size {size}");
        // The checksum and first bit word were read outside Bit, so they are folded in here; the
        // size word never is. The first word gets no added marker, so its own highest set bit
        // serves as one.
        x = x0 ^ cur;
        o = new byte[(int)size];
        w = (int)size;
        while (w > 0)
        {
            if (Bit() == 0)
            {
                // 0: a copy of two back, or — 00 — one to eight literal bytes
                if (Bit() == 0) Literal(Bits(3) + 1);
                else Copy(2, Bits(8));
            }
            else
            {
                // 1+type: 11 literal 9-264, 10 long copy, 01 medium, 00 short
                switch (Bits(2))
                {
                    case 3: Literal(Bits(8) + 9); break;
                    // Arguments are evaluated left to right, so the length bits are read before
                    // the offset bits.
                    case 2: Copy(Bits(8) + 1, Bits(12)); break;
                    case 1: Copy(4, Bits(10)); break;
                    default: Copy(3, Bits(9)); break;
                }
            }
        }
        // Checked only once the output is full, so words never read are not counted.
        if (x != 0) throw new DaxFormatException("ByteKiller checksum mismatch");
        return o;
    }
}
