using GoldBox.Core.Sound;

namespace GoldBox.Data.Por;

/// <summary>
/// POOL.EXE's in-game sound: the driver image carved out of the program and
/// its 16-cue table from the program's data segment, played through a
/// <see cref="PcSoundPlayer"/>.
/// </summary>
public sealed record PorSound(
    PcSoundDriverImage Driver,
    IReadOnlyList<int> CueWords,
    PcSoundCommandUnit Unit = PcSoundCommandUnit.Millisecond)
{
    public const int CueCount = 16;

    public static IReadOnlyList<int>? CueWordsAt(ReadOnlySpan<byte> ds, int at)
    {
        // All 16 words (32 bytes) must fit. A negative offset or a short segment gives null rather
        // than a partial table.
        if (at < 0 || at + CueCount * 2 > ds.Length) return null;
        var words = new int[CueCount];
        for (var i = 0; i < CueCount; i++) words[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(ds[(at + 2 * i)..]);
        return words;
    }

    public static PorSound? FromProgram(byte[] startExe)
    {
        var (ds, imageLength, eip) = PorProgram.LoadImage(startExe);
        var driver = PorSoundDriver.Read(ds);
        if (driver is null) return null;
        var data = PorProgram.FindDataSegment(ds, imageLength, eip);
        if (data is null) return null;
        var dseg = data.Value;
        // The table offset is relative to the data-segment slice, so CueWordsAt must read the same
        // slice.
        var tableAt = PorSoundDriver.CueTable(ds.AsSpan(dseg));
        if (tableAt is null) return null;
        var table = CueWordsAt(ds.AsSpan(dseg), tableAt.Value);
        return table is null ? null : new PorSound(driver, table);
    }

    public PcSoundPlayer Player(PcSoundDevice device, int sampleRate = 44100,
                                TandyChip chip = TandyChip.Sn76489)
        => new(this.Driver, this.CueWords, device, sampleRate, chip, this.Unit);
}

/// <summary>
/// Carving the sound driver out of POOL.EXE's load image and locating the
/// cue table in its data segment.
/// </summary>
public static class PorSoundDriver
{
    /// <summary>
    /// Carve and read the driver image: the single PIT channel-2 setup, the
    /// driver's segment loaded just before it, the timer handler it installs,
    /// the handler's tick counter, the two table pointer pairs around the
    /// speaker output and the tables the driver's procedures index. Null if
    /// any piece is missing or the image does not validate.
    /// </summary>
    public static PcSoundDriverImage? Read(byte[] image)
    {
        var s = image.AsSpan();
        var call = Find(s, 0, [0xB0, 0xB6, 0xE6, 0x43, 0xB8, -1, -1, 0xE6, 0x40, 0x8A, 0xC4, 0xE6, 0x40]);
        // The PIT setup must occur exactly once. A second match after the first makes the driver
        // ambiguous, so the result is null.
        if (call < 0 || Find(s, call + 1, [0xB0, 0xB6, 0xE6, 0x43, 0xB8, -1, -1, 0xE6, 0x40]) >= 0) return null;
        // This is the immediate word of the mov ax that follows out 43h.
        var len16 = U16(s, call + 5);
        // push ds; push es; mov ax,imm. Its immediate is the driver's segment in paragraphs.
        var lenTop = LastBefore(s, call, [0x1E, 0x06, 0xB8]);
        if (lenTop < 0) return null;
        var rseg = U16(s, lenTop + 3);
        // Paragraphs become bytes: segment 0x1234 starts at image offset 0x12340.
        var reloc = rseg * 16;
        // The loader code must lie inside the driver's segment.
        if (lenTop < reloc) return null;
        if (reloc + 0x10000 > s.Length + 0x10000) return null;

        // The driver's segment, up to 64 KiB.
        var blob = s.Slice(reloc, Math.Min(s.Length, reloc + 0x10000) - reloc);
        // This is both the loader's offset in the blob and the end of the carved image.
        var init = lenTop - reloc;

        // mov dx,handler; mov ax,2508h; int 21h: the timer handler install.
        var setVector = Find(blob, init, [0xBA, -1, -1, 0xB8, 0x08, 0x25, 0xCD, 0x21]);
        // The vector install must come before the PIT setup, measured within the blob.
        if (setVector < 0 || setVector > call - reloc) return null;
        var handler = U16(blob, setVector + 1);

        // dec byte [counter]; jnz; mov byte [counter], reload.
        var countdown = Find(blob, handler, [0xFE, 0x0E, -1, -1, 0x75, -1, 0xC6, 0x06, -1, -1, -1]);
        // The dec and the reload must address the same counter byte, within 128 bytes of the
        // handler.
        if (countdown < 0 || countdown > handler + 128 || U16(blob, countdown + 2) != U16(blob, countdown + 8)) return null;
        var tickAt = U16(blob, countdown + 2);
        var tickReload = blob[countdown + 10];

        // out 42h,al: the speaker output.
        var pitOut = Find(blob, handler, [0xE6, 0x42]);
        var tails = new List<(int At, int First, int Second)>();
        // mov si,imm; mov [mem],si twice. First is the immediate at +1 and Second the one at +8.
        // Only the first two matches are collected.
        for (var ck = Find(blob, handler, [0xBE, -1, -1, 0x89, 0x36, -1, -1, 0xBE, -1, -1, 0x89, 0x36]);
             ck >= 0 && tails.Count < 2;
             ck = Find(blob, ck + 1, [0xBE, -1, -1, 0x89, 0x36, -1, -1, 0xBE, -1, -1, 0x89, 0x36]))
            tails.Add((ck, U16(blob, ck + 1), U16(blob, ck + 8)));
        if (tails.Count != 2 || pitOut < 0) return null;

        // The pair that sits before the speaker output, the other after it.
        var below = tails[0].At < pitOut && tails[1].At > pitOut ? tails[0]
            : tails[1].At < pitOut && tails[0].At > pitOut ? tails[1]
            : default;
        if (below == (0, 0, 0)) return null;
        var above = below == tails[0] ? tails[1] : tails[0];

        // add si,step
        var hi = Find(blob, below.At, [0x83, 0xC6, -1]);
        if (hi < 0) return null;
        var siStep = blob[hi + 2];
        var segLow = (byte)rseg;
        var segHigh = (byte)(rseg >> 8);

        // Procedures that load DS with the driver's segment, then index a table.
        int? lowTable = null, highTable = null;
        // The prologue embeds the driver's own segment bytes, so only procedures that load DS with
        // it match.
        ReadOnlySpan<int> prologue = [0x55, 0x8B, 0xEC, 0x50, 0x53, 0x57, 0x56, 0x1E, 0xBE, segLow, segHigh, 0x8E, 0xDE];
        for (var proc = Find(blob, 0, prologue); proc >= 0; proc = Find(blob, proc + 1, prologue))
        {
            var load = Find(blob, proc, [0xBF, -1, -1, 0x8B, 0x84, -1, -1]);
            // The mov di must be within 64 bytes of the prologue. Its immediate picks the low or
            // high table, and a later procedure overrides an earlier match.
            if (load < 0 || load > proc + 64) continue;
            var di = U16(blob, load + 1);
            var table = U16(blob, load + 5);
            if (di == below.Second) lowTable = table;
            else if (di == above.Second) highTable = table;
        }

        // Entries are 8 bytes apart: low 0x100 and high 0x140 give 8 entries.
        if (lowTable is not { } low || highTable is not { } high || high <= low || (high - low) % 8 != 0) return null;
        var count = (high - low) / 8;
        // The carved bytes run from the tick counter up to the loader, so the counter must come
        // first.
        if (init <= tickAt) return null;

        var driver = new PcSoundDriverImage(
            tickAt,
            blob[tickAt..init].ToArray(),
            low,
            high,
            below.First,
            above.First,
            below.Second,
            above.Second,
            siStep,
            count,
            len16,
            tickReload);
        // A validation failure becomes null, the same result as any missing piece.
        try
        {
            driver.Validate();
        }
        catch (FormatException)
        {
            return null;
        }
        return driver;
    }

    /// <summary>The 16-word cue table (0xFF, 0, 1, 2, then ascending by one),
    /// searched for in a data segment.</summary>
    public static int? CueTable(ReadOnlySpan<byte> ds)
    {
        // Only word-aligned offsets are tried. The table reads 0xFF, 0, 1, 2, 3, … 14.
        for (var o = 0; o + 16 * 2 <= ds.Length; o += 2)
        {
            if (U16(ds, o) != 0xFF || U16(ds, o + 2) != 0 || U16(ds, o + 4) != 1 || U16(ds, o + 6) != 2)
                continue;
            var adjacent = true;
            // The first four words are already checked, so the run of +1 steps is tested from the
            // fifth word on.
            for (var ck = 4; ck < 16 && adjacent; ck++) adjacent = U16(ds, o + 2 * ck) == U16(ds, o + 2 * ck - 2) + 1;
            if (adjacent) return o;
        }
        return null;
    }

    private static int U16(ReadOnlySpan<byte> s, int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(s[at..]);

    /// <summary>First-match search; <c>-1</c> is a wildcard.</summary>
    private static int Find(ReadOnlySpan<byte> s, int from, ReadOnlySpan<int> pat)
    {
        // A negative start is treated as 0. The result is -1 when there is no match or the pattern
        // is longer than the span.
        for (var i = Math.Max(0, from); i + pat.Length <= s.Length; i++)
        {
            var k = 0;
            while (k < pat.Length && (pat[k] < 0 || s[i + k] == pat[k])) k++;
            if (k == pat.Length) return i;
        }
        return -1;
    }

    /// <summary>Last match starting within 256 bytes before <paramref name="before"/>.</summary>
    private static int LastBefore(ReadOnlySpan<byte> s, int before, ReadOnlySpan<int> pat)
    {
        // The scan goes backward, so the nearest match to before wins. Every match ends at or
        // before before.
        for (var i = before - pat.Length; i >= 0 && i > before - 256; i--)
        {
            var k = 0;
            while (k < pat.Length && (pat[k] < 0 || s[i + k] == pat[k])) k++;
            if (k == pat.Length) return i;
        }
        return -1;
    }
}
