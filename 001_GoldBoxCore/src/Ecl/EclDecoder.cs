using GoldBox.Core.Ecl.Profiles;

namespace GoldBox.Core.Ecl;

/// <summary>A decoded ECL instruction: opcode, operands, total byte size, and the skip-size used by IF semantics.</summary>
public sealed class EclInstruction
{
    /// <summary>Offset of the instruction's opcode byte within the block.</summary>
    public int Offset { get; init; }
    public byte Op { get; init; }
    /// <summary>Absolute map address of this instruction; offsets past end-of-file are clamped by the caller.</summary>
    public ushort Address => Profile.OffsetToAddress(Offset);
    /// <summary>The registry entry for <see cref="Op"/>, or null when this build doesn't model the opcode.</summary>
    public EclOpcodeInfo? Info => Profile.Opcodes.Get(Op);
    /// <summary>Profile-labelled mnemonic (a, move, setup, calladdress, table, itemlook, on-$3a (cast), ...).</summary>
    public string Mnemonic => Profile.Opcodes.Name(Op);
    public EclProfile Profile { get; init; } = EclProfiles.Por13;
    /// <summary>True when the opcode is modelled.</summary>
    public bool Handled => Info is not null;
    public string Role(int i) => Info?.Role(i) ?? "?";
    /// <summary>Operands in on-disk order, fixed first then variadic-tail.</summary>
    public List<EclOperand> Operands { get; } = [];
    /// <summary>Total bytes the decoder consumed for this instruction, opcode byte included.</summary>
    public int Size { get; set; } = 1;
    /// <summary>Bytes an IF-skip jumps past: the opcode byte plus the operands the opcode's skip count covers.</summary>
    public int SkipSize { get; set; } = 1;
}

/// <summary>Raised when the bytes under <see cref="EclDecoder"/> don't decode as a well-formed instruction (truncated operand, non-literal variadic count, etc.).</summary>
public sealed class EclDecodeException(string message) : Exception(message);

/// <summary>
/// Grammar for the byte array of an ECL block: little-endian variable-size
/// operands tagged by <see cref="EclOperand.Type"/>, vectors at the start of
/// the array, and per-opcode rules for fixed and variadic operand layouts.
/// </summary>
public static class EclDecoder
{
    /// <summary>
    /// Decodes one instruction at block offset <paramref name="off"/>.
    /// </summary>
    public static EclInstruction DecodeInstruction(ReadOnlySpan<byte> b, int off, EclProfile? profile = null)
    {
        // Only the opcode byte is checked here; DecodeOperand checks each operand's bounds.
        if (off >= b.Length) throw new EclDecodeException("past end of block");
        profile ??= EclProfiles.Por13;
        var ins = new EclInstruction { Profile = profile, Offset = off, Op = b[off] };
        var info = ins.Info;
        // Size and SkipSize stay 1, and the walk treats the instruction as unhandled.
        if (info == null) return ins; // unknown opcode: size 1, no operands
        int p = off + 1;
        List<int> sizes = [];
        for (int i = 0; i < info.FixedCount; i++)
        {
            var o = DecodeOperand(b, p);
            ins.Operands.Add(o); sizes.Add(o.Size); p += o.Size;
        }
        // Variadic tail: the count operand must be an immediate literal; it
        // gives the number of operands that follow.
        if (info.Variadic != EclVariadic.None)
        {
            var cnt = ins.Operands[info.CountOperandIndex];
            // The count operand must be type 0 so that its Lo byte is the count, which allows at
            // most 255 tail operands.
            if (cnt.Type != 0) throw new EclDecodeException($"variadic count operand has type {cnt.Type}");
            for (int i = 0; i < cnt.Lo; i++)
            {
                var o = DecodeOperand(b, p);
                ins.Operands.Add(o); sizes.Add(o.Size); p += o.Size;
            }
        }

        // For example, an opcode with two type-1 operands has Size 1+3+3 = 7. With a skip count of
        // 1, SkipSize is 1+3 = 4, and the analysis flags that mismatch as a hazard.
        ins.Size = p - off;
        // Skip size: the opcode byte plus the first operands the opcode's
        // skip count covers.
        ins.SkipSize = 1 + sizes.Take(profile.Opcodes.SkipCount(ins.Op)).Sum();
        return ins;
    }

    /// <summary>
    /// The vector array at the script start: move/search/precamp/campint/init
    /// at fixed 4-byte spacing from the script prefix, each slot a tiny byte
    /// followed by an operand.
    /// </summary>
    public static (byte TinyByte, EclOperand Op)[] Vectors(ReadOnlySpan<byte> b, EclProfile? profile = null)
    {
        profile ??= EclProfiles.Por13;
        var result = new (byte, EclOperand)[profile.VectorCount];
        for (int i = 0; i < profile.VectorCount; i++)
        {
            // Slot i starts at ScriptPrefix + 4i: a tiny byte, then an operand of at most 3 bytes.
            // A block too short for the tiny byte throws IndexOutOfRangeException rather than
            // EclDecodeException.
            int g = profile.ScriptPrefix + 4 * i;
            result[i] = (b[g], DecodeOperand(b, g + 1));
        }
        return result;
    }

    public static EclOperand DecodeOperand(ReadOnlySpan<byte> b, int p)
    {
        // Two-byte operand types are 1/2/3/129.
        if (p + 1 >= b.Length) throw new EclDecodeException("operand runs past end of block");
        // The p+1 check above covers both the type byte and the first data byte.
        byte t = b[p];
        if (t is (byte)1 or (byte)2 or (byte)3 or (byte)129)
        {
            // Two-byte types also need the third byte.
            if (p + 2 >= b.Length) throw new EclDecodeException("operand runs past end of block");
            return new EclOperand { Type = t, Lo = b[p + 1], Hi = b[p + 2], Size = 3 };
        }
        // Inline string type 0x80: length byte then that many bytes.
        if (t == 0x80)
        {
            // n is 0 to 255, and the p+1 check already covers reading it.
            int n = b[p + 1];
            if (p + 2 + n > b.Length) throw new EclDecodeException("string runs past end of block");
            return new EclOperand { Type = t, Lo = (byte)n, Data = b.Slice(p + 2, n).ToArray(), Size = 2 + n };
        }
        // Unknown types read like type 0: one data byte, size 2.
        return new EclOperand { Type = t, Lo = b[p + 1], Size = 2 };
    }
}
