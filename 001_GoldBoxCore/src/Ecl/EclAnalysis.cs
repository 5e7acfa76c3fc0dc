using GoldBox.Core.Ecl.Profiles;

namespace GoldBox.Core.Ecl;

/// <summary>
/// Control-flow reachability for a decoded ECL script. Starting from the
/// vector entry points this walks the control-flow graph. *Hard*
/// reachability follows only edges that are certain: jump and call targets,
/// call returns, plain fall-through, and IF skips whose skipped instruction
/// spans exactly its skip size. *Speculative* reachability additionally
/// follows IF skips whose skip size differs from the skipped instruction's
/// size, and the fall-through of on-goto.
///
/// A speculative instruction whose bytes cover an offset referenced as data
/// is not decoded as code; its offset is recorded in
/// <see cref="SpeculativeIntoData"/>. <see cref="Hazards"/> holds the
/// uncertain-skip triples: the IF instruction, the offset of the skipped
/// instruction and its opcode.
/// </summary>
public sealed class EclAnalysis
{
    /// <summary>Whether an offset is statically provable under hard reachability.</summary>
    public enum Reach { Hard, Speculative }

    /// <summary>
    /// State gathered by a single reachability walk: decoded instructions,
    /// referenced data offsets, errors, hazards, undefined targets,
    /// unhandled opcodes and speculative offsets that ran into data.
    /// </summary>
    private sealed class Pass
    {
        public Dictionary<int, EclInstruction> Insns { get; } = [];
        public HashSet<int> Refs { get; } = [];
        public List<Error> Errors { get; } = [];
        public List<(int Off, int SkipAt, byte Skipped)> Hazards { get; } = [];
        public List<(int Off, int OpIdx)> Undefined { get; } = [];
        public List<int> Unhandled { get; } = [];
        public List<int> IntoData { get; } = [];
    }

    /// <summary>
    /// Source recorded for vector roots; Error.Source uses -1 to mean an entry point rather than an
    /// instruction.
    /// </summary>
    private const int Terminator = -1;

    public byte[] Block { get; }
    public EclProfile Profile { get; }
    public IReadOnlyDictionary<int, EclInstruction> Instructions { get; }
    public IReadOnlyDictionary<int, Reach> Reached { get; }
    private static readonly HashSet<byte> Terminators = [0x00, 0x01, 0x13, 0x20];
    public IReadOnlyList<Error> Errors { get; }
    public IReadOnlyList<(int Off, int SkipAt, byte Skipped)> Hazards { get; }
    public IReadOnlyList<(int Off, int OpIdx)> UndefinedTargets { get; }
    public IReadOnlyList<(int Off, Reach Reach)> Unhandled { get; }
    public IReadOnlyList<(int PrevOff, int Off)> Overlaps { get; }
    public IReadOnlyList<int> SpeculativeIntoData { get; }
    public IReadOnlyCollection<int> DataRefs { get; }
    public int[] VectorOffsets { get; }
    public IEnumerable<Error> HardErrors => Errors.Where(e => e.Reach == Reach.Hard);

    /// <summary>
    /// An entry in <see cref="Errors"/>. <c>Source</c> is the offset of the
    /// instruction whose edge led to <c>Offset</c>, or -1 for a vector entry
    /// point.
    /// </summary>
    public sealed record Error(Reach Reach, int Offset, int Source, string Edge, string Message);

    public EclAnalysis(byte[] block, EclProfile? profile = null)
    {
        Block = block;
        Profile = profile ?? EclProfiles.Por13;
        // A vector operand with no high byte has no Word, so it maps from address 0 here instead
        // of being skipped. Walk then reports the result like any other target.
        List<(int, string, int)> roots = [.. EclDecoder.Vectors(block, Profile).Select(v =>
            (Profile.AddressToOffset(v.Item2.Word.GetValueOrDefault()), "vector", Terminator))];

        VectorOffsets = [.. roots.Select(r => r.Item1)];
        // Hard pass: the empty stop set and null hard set mean the data guard in Walk never fires.
        Pass hard = Walk(roots, speculative: false, [], null);
        HashSet<int> stop = [.. hard.Refs];
        Pass full = hard;
        // Fixed point: each speculative pass can find new data refs, and those can block more
        // speculative instructions. Repeat until the ref set stops growing, capped at 20 passes so
        // the loop always ends.
        for (int iter = 0; iter < 20; iter++)
        {
            // Each pass restarts from the roots with the larger stop set. Instructions in the hard
            // set are never blocked.
            full = Walk(roots, speculative: true, stop, hard.Insns);
            var next = new HashSet<int>(stop);
            next.UnionWith(full.Refs);
            if (next.SetEquals(stop)) break;
            stop = next;
        }

        // Each offset takes exactly one layer, independent of whether
        // both passes visited it. full ⊇ hard by monotonicity, so the
        // decoded instruction is from the same layer whether it came
        // through hard's blocking or full's merging.
        Instructions = full.Insns;
        // An offset is Hard only if the hard pass decoded it. Everything else reached only by the
        // full pass is Speculative.
        Reached = full.Insns.Keys.ToDictionary(
            o => o,
            o => hard.Insns.ContainsKey(o) ? Reach.Hard : Reach.Speculative);
        // Hard errors can be sound diagnostics of a hard-reachable instruction
        // even when the decoder has no semantics for that instruction. Suppress
        // speculative duplicates of those exact diagnostics.
        var hardKeys = hard.Errors.Select(e => (e.Offset, e.Message)).ToHashSet();
        // Walk tags every error Hard, so the tags are set here: hard-pass errors first, then the
        // full-pass errors not already reported.
        Errors =
        [
            .. hard.Errors.Select(e => e with { Reach = Reach.Hard }),
            .. full.Errors.Where(e => !hardKeys.Contains((e.Offset, e.Message)))
                .Select(e => e with { Reach = Reach.Speculative })
        ];
        Hazards = full.Hazards;
        UndefinedTargets = full.Undefined;
        // Every unhandled offset was stored in full.Insns before being listed, so the Reached
        // lookup always succeeds.
        Unhandled = [.. full.Unhandled.Select(o => (o, Reached[o]))];
        SpeculativeIntoData = full.IntoData;
        DataRefs = full.Refs;

        // Byte overlaps: a byte covered by more than one instruction means the
        // decoder misparsed a variable-size instruction. Record (prev, next) per
        // overlap, then slide the high-water mark forward.
        var overlaps = new List<(int, int)>();
        // hi is one past the furthest end seen so far, and hiOff is the instruction that reached
        // it. For example, an instruction at 10 of size 5 sets hi to 15, so one at 12 records (10,
        // 12).
        int hi = -1, hiOff = -1;
        // The high-water mark only works if offsets are visited in ascending order.
        foreach (int o in full.Insns.Keys.Order())
        {
            if (o < hi) overlaps.Add((hiOff, o));
            int end = o + full.Insns[o].Size;
            if (end > hi) { hi = end; hiOff = o; }
        }
        Overlaps = overlaps;
    }

    /// <summary>
    /// Byte coverage of the script area. A byte is decoded (hard-reachable,
    /// or part of the vector area), decoded but speculative, or undefined
    /// (never covered by any instruction). Report-only: the totals say how
    /// complete the reachability analysis is.
    /// </summary>
    public (int Decoded, int Speculative, int Undefined) ByteCoverage()
    {
        // 0 means undefined, 1 decoded (hard), 2 speculative.
        var cov = new byte[Block.Length];
        foreach (var (o, ins) in Instructions)
            for (int j = o; j < o + ins.Size && j < cov.Length; j++)
                cov[j] = Reached[o] == Reach.Hard ? (byte)1 : (byte)2;
        // The vector area counts as decoded whatever the walk found. This assumes FirstCodeOffset
        // does not exceed the block length.
        for (int i = Profile.ScriptPrefix; i < Profile.FirstCodeOffset; i++) cov[i] = 1;
        int d = 0, s = 0, u = 0;
        // Bytes before ScriptPrefix are left out of all three totals.
        for (int i = Profile.ScriptPrefix; i < cov.Length; i++)
            switch (cov[i]) { case 1: d++; break; case 2: s++; break; default: u++; break; }
        return (d, s, u);
    }

    /// <summary>
    /// Yields (target, edge name, certain). Uncertain edges are followed only by the speculative
    /// walk. As side effects, this records undefined targets and hazards into st.
    /// </summary>
    private IEnumerable<(int Target, string Edge, bool Hard)> Edges(EclInstruction ins, Pass st)
    {
        // A jump target is any operand with the "target" role; a variadic
        // opcode may have more than one, or a non-first target.
        List<(int, string, bool)> es = [];
        for (int k = 0; k < ins.Operands.Count; k++)
        {
            if (ins.Role(k) != "target") continue;
            var op = ins.Operands[k];
            // An immediate u8 cannot name an address, so it is recorded as undefined and produces
            // no edge.
            if (op.Type == 0) { st.Undefined.Add((ins.Offset, k)); continue; }
            // Any other opcode with a target operand is labelled on-gosub.
            string edge = ins.Op switch { 0x01 => "goto", 0x02 => "gosub", 0x25 => "on-goto", _ => "on-gosub" };
            es.Add((Profile.AddressToOffset(op.Word.GetValueOrDefault()), edge, true));
        }
        int nxt = ins.Offset + ins.Size;
        if (EclOpcodes.IsIf(ins.Op))
        {
            es.Add((nxt, "if-true", true));
            EclInstruction? sk = null;
            // If the skipped instruction fails to decode, no skip edge is added. The if-true edge
            // reports the error when it is walked.
            try { sk = EclDecoder.DecodeInstruction(Block, nxt, Profile); } catch (EclDecodeException) { }
            if (sk is { Handled: true })
            {
                // For example, a skipped instruction of Size 3 and SkipSize 3 gives a certain edge
                // to nxt+3. With SkipSize 1, a hazard is logged and the uncertain edge still
                // targets nxt+Size, not nxt+SkipSize.
                if (sk.SkipSize == sk.Size) es.Add((nxt + sk.Size, "if-skip", true));
                else
                {
                    st.Hazards.Add((ins.Offset, nxt, sk.Op));
                    es.Add((nxt + sk.Size, "if-skip-intended", false));
                }
            }
        }
        else if (Terminators.Contains(ins.Op)) { }  // no fall-through
        else if (ins.Op == 0x02) es.Add((nxt, "after-gosub", true));
        else if (ins.Op == 0x26) es.Add((nxt, "after-on-gosub", true));
        else if (ins.Op == 0x25) es.Add((nxt, "on-fallthrough", false));
        else es.Add((nxt, "fall", true));
        return es;
    }

    private Pass Walk(List<(int Off, string Edge, int Src)> roots, bool speculative,
                      HashSet<int> stop, Dictionary<int, EclInstruction>? hardInsns)
    {
        var st = new Pass();
        // The walk is depth-first. Which edge an error's Source and Edge name depends on pop
        // order.
        var stack = new Stack<(int Off, string Edge, int Src)>(roots);
        HashSet<int> visited = [];
        int end = Block.Length;
        int minOff = Profile.FirstCodeOffset;
        while (stack.Count > 0)
        {
            var (off, edge, src) = stack.Pop();
            // Marking the offset visited before the range check and decode means each offset is
            // reported at most once per pass.
            if (!visited.Add(off)) continue;
            // Offsets below FirstCodeOffset, such as the vector area, count as outside the script.
            if (off < minOff || off >= end)
            {
                st.Errors.Add(new Error(Reach.Hard, off, src, edge, "target outside script"));
                continue;
            }
            EclInstruction ins;
            try { ins = EclDecoder.DecodeInstruction(Block, off, Profile); }
            catch (EclDecodeException ex) { st.Errors.Add(new Error(Reach.Hard, off, src, edge, ex.Message)); continue; }
            // Speculative guard: an instruction outside the hard set whose
            // bytes cover an offset referenced as data is data, not code.
            if (speculative && hardInsns != null && !hardInsns.ContainsKey(off)
                && Enumerable.Range(off, ins.Size).Any(stop.Contains))
            {
                // The offset stays visited, so it is not retried through another edge in this
                // pass.
                st.IntoData.Add(off);
                continue;
            }
            st.Insns[off] = ins;
            // An unmodelled opcode has size 1 and no operands, so no refs are taken and no
            // successors are followed.
            if (!ins.Handled) { st.Unhandled.Add(off); continue; }
            for (int k = 0; k < ins.Operands.Count; k++)
            {
                var op = ins.Operands[k];
                // Data refs are memory operands that are not jump targets, with an address in the
                // inclusive range ScriptBase to ScriptEnd.
                if (op.IsMemory && ins.Role(k) != "target" && op.Word is { } w
                    && w >= Profile.ScriptBase && w <= Profile.ScriptEnd)
                    st.Refs.Add(Profile.AddressToOffset(w));
            }
            foreach (var (t, e, hard) in Edges(ins, st))
                if (hard || speculative) stack.Push((t, e, off));
        }
        return st;
    }
}
