/*
 * Computes bounded sets of values that a memory cell in analysed bytecode can hold just before a
 * given offset. It does this by walking backward through straight-line predecessors until it
 * reaches a jump target or vector entry. A Context indexes instructions by end offset and
 * precomputes the entry offsets, Previous and Guard step over conditionally skipped instructions,
 * Evaluate turns a writing instruction into a value set, and Value recurses into Before for memory
 * operands. Unhandled opcodes or shapes yield null, and a guard whose skip length differs from the
 * guarded size throws MisSkip, which the public entry points catch.
 */
namespace GoldBox.Core.Ecl;

/// <summary>Bounded known sets for bytecode slot values.</summary>
public static class EclValueSets
{
    /// <summary>
    /// Cap on set sizes; unions and binary results larger than this are discarded as null.
    /// </summary>
    public const int MaxValues = 256;
    private const ushort FacingCell = 0xc04d;
    /// <summary>
    /// Before only tracks cells from FirstTemporary through LastTemporary inclusive and returns
    /// null at once for any other cell.
    /// </summary>
    public const ushort FirstTemporary = 0x6e79;
    public const ushort LastTemporary = 0x6e82;

    /// <summary>Nothing when dominance/loop proof or cardinalities are outside this bound.</summary>
    public static IReadOnlySet<int>? Before(EclAnalysis an, int offset, ushort cell)
    {
        // A fresh Context is built per call, so the entry set and end-offset index are recomputed
        // each time.
        try { return Before(new(an), offset, cell, 0); }
        catch (MisSkip) { return null; }
    }

    public static IReadOnlySet<int> ImmediateWritesBefore(EclAnalysis an, int offset, ushort cell)
    {
        var values = new HashSet<int>();
        var ctx = new Context(an);
        try
        {
            int at = offset;
            // Unlike Before, this walk neither checks opcodes against Plain nor stops at the first
            // write, so it collects every immediate op-9 write to the cell on the path; a MisSkip
            // ends it and keeps what was gathered so far.
            while (!ctx.Entries.Contains(at))
            {
                EclInstruction? prev = Previous(ctx, at);
                if (prev is null) break;
                if (prev.Op == 9 && Dst(prev) == cell &&
                    Immediate(prev.Operands[0]) is { } value)
                    values.Add(value);
                at = prev.Offset;
            }
        }
        catch (MisSkip) { }
        return values;
    }

    /// <summary>Every known immediate whole-slot write, regardless of path.</summary>
    public static IReadOnlySet<int> ImmediateWrites(EclAnalysis an, ushort cell) =>
        an.Instructions.Values
            .Where(p => p.Op == 9 && Dst(p) == cell)
            .Select(p => Immediate(p.Operands[0]))
            .OfType<int>()
            .ToHashSet();

    private static IReadOnlySet<int>? Before(Context ctx, int offset, ushort cell, int depth)
    {
        // Depth counts recursion through guard skips and memory operands, and the search gives up
        // beyond 64.
        if (depth > 64 || cell < FirstTemporary || cell > LastTemporary) return null;
        int at = offset;
        while (!ctx.Entries.Contains(at))
        {
            EclInstruction? prev = Previous(ctx, at);
            if (prev is null) return null;
            // A predecessor that is neither a listed opcode nor a call to a listed target aborts
            // the walk, even if it does not write the cell.
            if (!Plain.Contains(prev.Op) &&
                !(prev.Op == 45 && prev.Operands.Count > 0 &&
                  prev.Operands[0].Word is { } callTarget && PlainCalls.Contains(callTarget)))
                return null;
            // Guard is looked up before the write check, so a MisSkip surfaces for any guarded
            // step, whether it writes or not.
            EclInstruction? guard = Guard(ctx, prev);
            if (Writes(prev, cell))
            {
                IReadOnlySet<int>? values = Evaluate(ctx, prev, depth);
                if (values is null) return null;
                if (guard is null) return values;
                // A guarded write may be skipped, so the cell may still hold its value from before
                // the guard, and both sets are merged; for example {5} with {2} gives {2,5}.
                IReadOnlySet<int>? skipped = Before(ctx, guard.Offset, cell, depth + 1);
                if (skipped is null) return null;
                var union = new HashSet<int>(values);
                union.UnionWith(skipped);
                return union.Count <= MaxValues ? union : null;
            }
            at = prev.Offset;
        }
        // Reaching an entry without a write means other paths can flow in, so the value is
        // unknown.
        return null;
    }

    private sealed class Context(EclAnalysis an)
    {
        public EclAnalysis An { get; } = an;
        /// <summary>
        /// Maps each end offset to the instruction ending there, which gives the predecessor of any
        /// offset; when several instructions share an end, the first in the group wins.
        /// </summary>
        public Dictionary<int, EclInstruction> ByEnd { get; } =
            an.Instructions.Values.GroupBy(i => i.Offset + i.Size)
                .ToDictionary(g => g.Key, g => g.First());
        public HashSet<int> Entries { get; } = Targets(an);
    }

    private sealed class MisSkip : Exception;
    private static readonly HashSet<byte> Plain =
    [
        3, 20, 9, 4, 5, 7, 6, 47, 48, 8, 42, 33, 55, 17, 18, 14, 49, 58, 61, 51,
        22, 23, 24, 25, 26, 27
    ];

    /// <summary>
    /// Call targets that do not stop the walk. All other calls still fail closed.
    /// </summary>
    private static readonly HashSet<ushort> PlainCalls =
    [
        0x2c90,
        0xc018,
        0xc01e,
        0xba03
    ];

    private static EclInstruction? Previous(Context ctx, int offset)
    {
        if (!ctx.ByEnd.TryGetValue(offset, out var prev))
            return null;
        // For ops 0, 1, 19 and 32, the walk continues only when the instruction is conditionally
        // skipped, stepping back to its guard; otherwise the path is cut.
        if (prev.Op is 0 or 1 or 19 or 32)
        {
            EclInstruction? path = Guard(ctx, prev);
            return path is null ? null : path;
        }
        // Ops 2, 37 and 38 end straight-line flow.
        return prev.Op is 2 or 37 or 38 ? null : prev;
    }
    private static EclInstruction? Guard(Context ctx, EclInstruction p)
    {
        // A guard is an If instruction that ends exactly where p starts.
        if (!ctx.ByEnd.TryGetValue(p.Offset, out EclInstruction? guard) ||
            !EclOpcodes.IsIf(guard.Op)) return null;
        // An If is assumed to skip exactly the next instruction, so a different skip size throws
        // MisSkip.
        if (p.SkipSize != p.Size) throw new MisSkip();
        return guard;
    }
    private static ushort? Dst(EclInstruction p)
    {
        for (int i = 0; i < p.Operands.Count; i++)
            if (p.Role(i).StartsWith("dst", StringComparison.Ordinal) && p.Operands[i].IsMemory &&
                p.Operands[i].Word is { } w)
                return w;
        return null;
    }
    private static bool Writes(EclInstruction p, ushort cell) => Dst(p) == cell;
    private static int? Immediate(EclOperand o) =>
        !o.IsMemory && o.IsKnownType && o.Type < 0x80 ? o.Word ?? o.Lo : null;

    private static IReadOnlySet<int>? Value(Context ctx, EclInstruction at, EclOperand o, int depth)
    {
        if (Immediate(o) is { } n) return new HashSet<int> { n };
        if (!o.IsMemory || o.Word is not { } cell) return null;
        // FacingCell is treated as always holding one of 0 through 3.
        if (cell == FacingCell) return new HashSet<int> { 0, 1, 2, 3 };
        return Before(ctx, at.Offset, cell, depth + 1);
    }

    private static IReadOnlySet<int>? Evaluate(Context ctx, EclInstruction p, int depth)
    {
        IReadOnlySet<int>? T(int i) => i >= p.Operands.Count ? null : Value(ctx, p, p.Operands[i], depth);
        IReadOnlySet<int>? Binary(Func<int, int, int> f)
        {
            if (T(0) is not { } a || T(1) is not { } b) return null;
            var r = new HashSet<int>();
            // Results wrap to 16 bits; for example, 0xffff + 2 gives 1.
            foreach (int x in a) foreach (int y in b) r.Add(f(x, y) & 0xffff);
            return r.Count <= MaxValues ? r : null;
        }
        switch (p.Op)
        {
            case 9: return T(0);
            case 4: return Binary((a, b) => a + b);
            // Op 5 subtracts the first operand from the second.
            case 5: return Binary((a, b) => b - a);
            case 47: return Binary((a, b) => a & b & 0xff);
            case 8:
                if (T(0) is not { } lasts) return null;
                var run = new HashSet<int>();
                foreach (int last in lasts)
                {
                    // Each possible last value, taken as a byte, yields 0 through last; for
                    // example, 3 gives {0,1,2,3}. The value 0xff is not incremented, so it gives 0
                    // through 254.
                    int extra = last & 0xff;
                    if (extra < 0xff) extra++;
                    for (int i = 0; i < extra; i++) run.Add(i);
                }
                return run;
            case 42:
                // Op 42 reads bytes from a table at a memory address of at least 0x9900, indexed
                // by each possible low byte of the second operand; any read past the block aborts.
                if (!p.Operands[0].IsMemory || p.Operands[0].Word is not { } table || table < 0x9900 ||
                    T(1) is not { } indices) return null;
                var gathered = new HashSet<int>();
                foreach (int index in indices)
                {
                    int offset = EclLayout.AddressToOffset(table + (index & 0xff));
                    if (offset >= ctx.An.Block.Length) return null;
                    gathered.Add(ctx.An.Block[offset]);
                }
                return gathered;
            default: return null;
        }
    }

    private static HashSet<int> Targets(EclAnalysis an)
    {
        // Vector offsets seed the set, and explicit targets of ops 1 and 2 and operands after the
        // first two of ops 37 and 38 are converted from addresses to offsets.
        var offsets = new HashSet<int>(an.VectorOffsets);
        foreach (EclInstruction p in an.Instructions.Values)
        {
            if (p.Op is 1 or 2)
            {
                if (p.Operands.Count > 0 && p.Operands[0].Word is { } explicitTarget)
                    offsets.Add(EclLayout.AddressToOffset(explicitTarget));
            }
            else if (p.Op is 37 or 38)
            {
                foreach (EclOperand o in p.Operands.Skip(2))
                    if (o.Word is { } target) offsets.Add(EclLayout.AddressToOffset(target));
            }
            else if (EclOpcodes.IsIf(p.Op) && an.Instructions.TryGetValue(p.Offset + p.Size, out EclInstruction? skipped) &&
                     skipped.SkipSize != skipped.Size)
                offsets.Add(p.Offset + p.Size + skipped.SkipSize);
        }
        return offsets;
    }
}
