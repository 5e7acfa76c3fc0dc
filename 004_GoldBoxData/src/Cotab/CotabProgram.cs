using System.Buffers.Binary;
using GoldBox.Data.Games;
using GoldBox.Data.Por;

namespace GoldBox.Data.Cotab;

/// <summary>
/// COTAB 1.3's combined executable view over START.EXE and, when present,
/// GAME.OVR. Data table offsets are located by searching the code for
/// fixed instruction patterns.
/// </summary>
public sealed class CotabProgram
{
    public CotabProgram(PorProgram program)
    {
        Program = program;
        var spells = SpellTableBase(program);
        // Spell names are searched only when the spell table was found; otherwise the count is 0.
        var (names, count) = spells is {} s ? SpellNamesBase(program, s) : ((int?)null, 0);
        var experience = ExperienceBase(program);
        Offsets = new CotabProgramOffsets
        {
            Spells = spells,
            SpellNames = names,
            SpellCount = count,
            AiSteps = program.AiStepOffsetsBase(),
            RandomItems = program.RandomItemBase(),
            TurnUndead = TurnUndeadBase(program),
            Experience = experience?.Base,
            ExperienceStride = experience?.Stride ?? 0,
            ItemWords = program.ItemWordsBase(),
            CampMenu = CampMenuDs(program),
            LevelTables = LevelTables(program)
        };
    }

    /// <summary>Open the program of a game directory, or null without START.EXE.</summary>
    public static CotabProgram? Open(CotabGameDirectory dir)
    {
        var start = dir.Find("START.EXE");
        if (start is null) return null;
        var exe = File.ReadAllBytes(start);
        var ovrPath = dir.Find("GAME.OVR");
        return new CotabProgram(new PorProgram(exe, ovrPath is null ? null : File.ReadAllBytes(ovrPath)));
    }

    public PorProgram Program { get; }
    public CotabProgramOffsets Offsets { get; }
    public Dictionary<string, string> Texts() => CotabTextCatalog.Cotab13.Read(Program);
    public List<string>? SpellNames()
    {
        if (Offsets.SpellNames is not {} b) return null;
        // Names are read from entry 1 to SpellCount, 41 bytes apart, with at most 40 characters
        // each. Entry 0 is skipped, and an unreadable entry becomes an empty string.
        return Enumerable.Range(1, Offsets.SpellCount)
            .Select(n => Program.PascalString(b + 41 * n, 40) ?? "").ToList();
    }

    public string? PagePrompt() => Program.PagePrompt();

    private static IEnumerable<int> All(ReadOnlyMemory<byte> code, byte[] pat)
    {
        var i = code.Span.IndexOf(pat);
        while (i >= 0)
        {
            yield return i;
            var next = code.Span[(i + 1)..].IndexOf(pat);
            // Resume one byte past the previous hit so overlapping matches are also found; adding
            // i + 1 turns the slice-relative index back into an absolute one.
            i = next < 0 ? -1 : i + 1 + next;
        }
    }

    /// <summary>
    /// The spell table is indexed by a 16-byte stride and its first byte is
    /// compared with zero; the table offset is the load's immediate, searched
    /// in both START.EXE and GAME.OVR. Only a single distinct result counts.
    /// </summary>
    public static int? SpellTableBase(PorProgram p)
    {
        var pat = new byte[] { 0xB1, 0x04, 0xD3, 0xE7, 0x8A, 0x85 };
        var found = new HashSet<int>();
        // A missing overlay is searched as an empty array, so it adds no hits.
        foreach (var code in new[] { p.Image, p.Overlay ?? [] })
            foreach (var i in All(code, pat))
            {
                var o = i + pat.Length;
                // The two-byte immediate must be followed by a compare of AL with zero and a
                // conditional jump, all inside the buffer.
                if (o + 5 <= code.Length && code[o + 2] == 0x3C && code[o + 3] == 0
                    && code[o + 4] == 0x75)
                    found.Add(BinaryPrimitives.ReadUInt16LittleEndian(code.AsSpan(o)));
            }
        // Several hits that agree on one offset still count, but hits that disagree give null.
        return found.Count == 1 ? found.Single() : null;
    }

    /// <summary>
    /// Spell names use a 41-byte layout; the candidate base lies 41 * (N + 1)
    /// bytes below spells+16, where N is the name count.
    /// </summary>
    public static (int? Base, int Count) SpellNamesBase(PorProgram p, int spells)
    {
        if (p.Overlay is not {} ovr) return (null, 0);
        var pat = new byte[] { 0xBA, 0x29, 0x00, 0xF7, 0xE2, 0x8B, 0xF8, 0x81, 0xC7 };
        foreach (var i in All(ovr, pat))
        {
            var ds = BinaryPrimitives.ReadUInt16LittleEndian(ovr.AsSpan(i + pat.Length));
            // Example: spells 5000 and immediate 875 give rel 4141 = 41 * 101, so N is 100.
            var rel = spells + 16 - ds;
            if (rel <= 0 || rel % 41 != 0) continue;
            var n = rel / 41 - 1;
            // Only counts from 50 to 255 are accepted. The first hit whose first name, at ds + 41,
            // is non-empty wins, without checking for other candidates.
            if (n < 50 || n > 255) continue;
            if (p.PascalString(ds + 41, 40) is { Length: > 0 })
                return (ds, n);
        }
        return (null, 0);
    }

    /// <summary>
    /// turn_undead: a table of 10-byte rows indexed in GAME.OVR; the offset is
    /// taken from the single matching load.
    /// </summary>
    public static int? TurnUndeadBase(PorProgram p)
    {
        var o = p.Overlay;
        if (o is null) return null;
        var pat = new byte[] { 0x98, 0xBA, 0x0A, 0x00, 0xF7, 0xE2,
            0x8B, 0xF8, 0x03, 0xF9, 0x8A, 0x85 };
        // The four bytes before the pattern must begin with another 8A 85 load. Its two-byte
        // operand is not checked.
        var hits = All(o, pat).Where(i => i >= 4 && o[i - 4] == 0x8A && o[i - 3] == 0x85)
            .ToList();
        return hits.Count == 1
            ? BinaryPrimitives.ReadUInt16LittleEndian(o.AsSpan(hits[0] + pat.Length))
            : null;
    }

    /// <summary>
    /// make_camp_prompt: the menu title offset is the immediate loaded into DI
    /// just before the line-printing sequence within 96 bytes of the prologue.
    /// </summary>
    public static int? CampMenuDs(PorProgram p)
    {
        if (p.Overlay is not {} o) return null;
        var pre = new byte[] { 0x26, 0xC6, 0x05, 0x00, 0xC6, 0x46,
            0xFE, 0x20, 0xC4, 0x7E, 0x06, 0x26, 0x80, 0x3D, 0x00 };
        var lines = new byte[] { 0x1E, 0x57, 0xB0, 0x0D, 0x50, 0xB0, 0x0A, 0x50,
            0xB0, 0x0F, 0x50 };
        var found = new List<int>();
        foreach (var at in All(o, pre))
        {
            // The 96-byte window is cut short at the end of the overlay.
            var line = o.AsSpan(at, Math.Min(96, o.Length - at));
            var c = line.IndexOf(lines);
            // c of at least 3 leaves room for the BF opcode and its two-byte immediate just before
            // the line sequence.
            if (c >= 3 && line[c - 3] == 0xBF)
                found.Add(BinaryPrimitives.ReadUInt16LittleEndian(line[(c - 2)..]));
        }
        return found.Count == 1 ? found[0] : null;
    }

    /// <summary>
    /// The experience table is indexed with a byte-sized row stride and its
    /// word entries are compared against a value.
    /// Returns (base = first row's xp, stride).
    /// </summary>
    public static (int Base, int Stride)? ExperienceBase(PorProgram p)
    {
        if (p.Overlay is not {} o) return null;
        var pat = new byte[] { 0xF7, 0xE2, 0x8B, 0xF8, 0x03, 0xF9, 0x83, 0xBD };
        var found = new HashSet<(int, int)>();
        foreach (var i in All(o, pat))
        {
            // The stride comes from a DX load whose high byte must be zero, so it fits in one
            // byte.
            if (i < 3 || o[i - 3] != 0xBA || o[i - 1] != 0) continue;
            var stride = o[i - 2];
            var at = i + pat.Length;
            if (at + 3 > o.Length || o[at + 2] != 0) continue;
            // The base is the immediate minus 2. An immediate of 0x0102 gives 0x0100. Pairs are
            // collected as (base, stride).
            found.Add((BinaryPrimitives.ReadUInt16LittleEndian(o.AsSpan(at)) - 2, stride));
        }
        return found.Count == 1 ? found.Single() : null;
    }

    /// <summary>
    /// The level tables are read from fixed distances after the single
    /// matching routine prologue in GAME.OVR.
    /// </summary>
    public static CotabLevelTables? LevelTables(PorProgram p)
    {
        var o = p.Overlay;
        if (o is null) return null;
        var pat = new byte[] { 0x55, 0x89, 0xE5, 0x83,
            0xEC, 0x12, 0xC4, 0x7E, 0x06, 0x89, 0x7E, 0xF2, 0x8C, 0x46, 0xF4, 0xC4,
            0x7E, 0xF2 };
        var hits = All(o, pat).ToList();
        if (hits.Count != 1) return null;
        var at = hits[0];
        int? Imm(int loadAt, byte op1, byte op2)
        {
            // loadAt is counted from the start of the prologue. The two opcode bytes and the word
            // after them must all lie inside the overlay.
            var i = at + loadAt;
            return i + 4 <= o.Length && o[i] == op1 && o[i + 1] == op2
                ? BinaryPrimitives.ReadUInt16LittleEndian(o.AsSpan(i + 2)) : null;
        }
        // If any one load is missing, the whole result is null.
        if (Imm(1010, 0x8A, 0x85) is not {} tenth ||
            Imm(2233, 0x8A, 0x95) is not {} ninth ||
            Imm(3110, 0x8A, 0x85) is not {} ordinary ||
            Imm(3143, 0x8A, 0x85) is not {} extended ||
            Imm(3289, 0x8A, 0x85) is not {} copy ||
            Imm(191, 0x8A, 0x95) is not {} cFighter ||
            Imm(394, 0x8A, 0x95) is not {} cCleric ||
            Imm(581, 0x8A, 0x95) is not {} cThief ||
            Imm(795, 0x8A, 0x95) is not {} cWizard)
            return null;
        return new CotabLevelTables(tenth, ninth, extended, ordinary, copy,
            [cFighter, cCleric, cThief, cWizard]);
    }
}
