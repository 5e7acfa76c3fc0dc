using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;

namespace GoldBox.Core.Qol;

/// <summary>
/// One formatted line of the scrolling ECL listing: an instruction decode or a
/// data byte, positioned by its game address.
/// </summary>
public sealed record EclMonitorLine(ushort Address, string Text, bool AtPc);

/// <summary>
/// The ECL Monitor's content logic: the live script decoded into a listing
/// around an address, the previous and next navigation gestures, operand and
/// instruction formatting, and watch values.
/// </summary>
public sealed class EclMonitor
{
    /// <summary>
    /// Includes 18939, the cell the tracker reads for the area-map flag.
    /// </summary>
    public static readonly ushort[] DefaultWatch =
    [
        49227,
        49228,
        49229,
        49230,
        49231,
        28105,
        28106,
        28117,
        18928,
        18929,
        18930,
        18939,
        18918,
    ];

    /// <summary>
    /// The script is copied after ScriptPrefix bytes so that block offsets match the profile's
    /// AddressToOffset.
    /// </summary>
    private byte[]? _block;

    private EclAnalysis? _analysis;

    private int[] _starts = [];

    private void Refresh(EclVm vm)
    {
        var script = vm.Memory.ScriptArea;
        var prefix = vm.Profile.ScriptPrefix;
        // This rebuilds only when the script's bytes change. The full comparison runs on every
        // call.
        if (_block is null || _block.Length != prefix + script.Length ||
            !script.SequenceEqual(_block.AsSpan(prefix)))
        {
            _block = new byte[prefix + script.Length];
            script.CopyTo(_block.AsSpan(prefix));
            try
            {
                _analysis = new EclAnalysis(_block, vm.Profile);
                // The starts are sorted so Array.BinarySearch can find them.
                _starts = _analysis.Instructions.Keys.Order().ToArray();
            }
            catch (Exception ex) when (ex is EclDecodeException or IndexOutOfRangeException or ArgumentException)
            {
                // A failed analysis leaves no known starts, so only the forward scan lists lines.
                // This is not retried until the script changes.
                _analysis = null;
                _starts = [];
            }
        }
    }

    /// <summary>
    /// The address the monitor aligns to: the current instruction's address
    /// where the VM knows it, else the program counter.
    /// </summary>
    public static ushort Focus(EclVm vm) =>
        vm.InstructionPc is { } pc ? pc : vm.Pc;

    /// <summary>
    /// The lines around an address: up to <paramref name="before"/> decoded
    /// instructions ending at or before it, then up to <paramref name="after"/>
    /// lines from it on. A byte that does not decode lists as a data line and
    /// the scan resumes at the next byte.
    /// </summary>
    public IReadOnlyList<EclMonitorLine> Listing(EclVm vm, ushort at, int before, int after)
    {
        Refresh(vm);
        var profile = vm.Profile;
        // Refresh always assigns _block, so it is non-null here.
        var block = _block!;
        var pc = Focus(vm);
        var targetOff = profile.AddressToOffset(at);

        var lines = new List<EclMonitorLine>();
        // A miss yields the insertion point: starts [10, 13, 17] with target 15 give i = 2, so
        // only 10 and 13 precede it.
        var i = Array.BinarySearch(_starts, targetOff);
        if (i < 0) i = ~i;
        for (var k = Math.Max(0, i - before); k < i; k++)
        {
            var off = _starts[k];
            var ins = Decode(block, off, profile);
            // An instruction running past the target is skipped. For example, 13 with size 4 ends
            // at 17, past 15. So fewer than before lines can appear.
            if (ins is null || off + ins.Size > targetOff) continue;
            lines.Add(new EclMonitorLine(profile.OffsetToAddress(off), Format(ins), profile.OffsetToAddress(off) == pc));
        }

        {
            var off = targetOff;
            // The forward scan decodes from the target itself, without _starts, so it still works
            // when the analysis failed. It never lists bytes of the prefix.
            for (var n = 0; n < after && off >= profile.ScriptPrefix && off < block.Length; n++)
            {
                var ins = Decode(block, off, profile);
                var address = profile.OffsetToAddress(off);
                if (ins is null)
                {
                    lines.Add(new EclMonitorLine(address,
                        "DB $" + block[off].ToString("X2", CultureInfo.InvariantCulture) + " ; does not decode",
                        address == pc));
                    // Resuming one byte on means one bad byte cannot hide the code that follows
                    // it.
                    off++;
                }
                else
                {
                    lines.Add(new EclMonitorLine(address, Format(ins), address == pc));
                    off += ins.Size;
                }
            }
        }

        return lines;
    }

    private static EclInstruction? Decode(byte[] block, int off, EclProfile p)
    {
        try { return EclDecoder.DecodeInstruction(block, off, p); }
        catch (Exception ex) when (ex is EclDecodeException or IndexOutOfRangeException or ArgumentOutOfRangeException)
        { return null; }
    }

    /// <summary>
    /// Where the previous-instruction gesture lands: the largest instruction
    /// start before the listed one, or the address itself when there is none.
    /// </summary>
    public ushort Previous(EclVm vm, ushort at)
    {
        Refresh(vm);
        var profile = vm.Profile;
        var targetOff = profile.AddressToOffset(at);
        var i = Array.BinarySearch(_starts, targetOff);
        if (i < 0) i = ~i;
        // With nothing earlier, the gesture stays put.
        return i > 0 ? profile.OffsetToAddress(_starts[i - 1]) : at;
    }

    /// <summary>
    /// The step-over gesture: the next boundary after the instruction shown --
    /// its own end where it decodes, byte + 1 under the listing's data lines --
    /// and holds otherwise.
    /// </summary>
    public ushort Next(EclVm vm, ushort at)
    {
        Refresh(vm);
        var profile = vm.Profile;
        var off = profile.AddressToOffset(at);
        // An address outside the script holds.
        if (off < profile.ScriptPrefix || off >= _block!.Length) return at;
        var ins = Decode(_block, off, profile);
        // An undecodable byte counts as one byte, matching the listing's data lines.
        var end = off + (ins?.Size ?? 1);
        // An end at or past the block holds rather than pointing beyond the script.
        return end < _block.Length ? profile.OffsetToAddress(end) : at;
    }

    /// <summary>
    /// One operand in the listing's notation. A branch target reads as a
    /// label on its word; a target of type 0 reads as its raw byte, marked
    /// undefined.
    /// </summary>
    public static string FormatOperand(EclInstruction ins, int i)
    {
        var op = ins.Operands[i];
        if (ins.Role(i) == "target")
            return op.Type != EclOperandType.Immediate
                ? $"L{Hex4(op.Word.GetValueOrDefault())}"
                : $"#{op.Lo} ;target undefined (type 0)";
        return op.Type switch
        {
            EclOperandType.Immediate => "#" + op.Lo.ToString(CultureInfo.InvariantCulture),
            EclOperandType.IndirectImmediate => $"#${Hex4(op.Word.GetValueOrDefault())}.w",
            EclOperandType.Variable => $"[${Hex4(op.Word.GetValueOrDefault())}]",
            EclOperandType.IndirectVariable => $"[${Hex4(op.Word.GetValueOrDefault())}].w",
            EclOperandType.InlineText => "\"" + (op.Text ?? "").Replace("\"", "\\\"", StringComparison.Ordinal) + "\"",
            EclOperandType.IndirectString => $"str[${Hex4(op.Word.GetValueOrDefault())}]",
            _ => $"?{(int)op.Type:X2}:{op.Lo.ToString(CultureInfo.InvariantCulture)}",
        };
    }

    /// <summary>
    /// One instruction in the manual's presentation: MNEMONIC column, ", "-
    /// separated operands, the unhandled notation appended.
    /// </summary>
    public static string Format(EclInstruction ins)
    {
        var ops = string.Join(", ", Enumerable.Range(0, ins.Operands.Count).Select(i => FormatOperand(ins, i)));
        // The mnemonic is padded to ten, plus a space, so operands start in column eleven. Longer
        // mnemonics are not cut.
        var line = ops.Length > 0 ? ins.Mnemonic.PadRight(10) + " " + ops : ins.Mnemonic;
        return ins.Handled ? line : line + "    ; no handler in the program";
    }

    private static string Hex4(ushort v) =>
        v.ToString("X4", CultureInfo.InvariantCulture);

    /// <summary>
    /// One watch entry's current value: modelled cells directly, the special
    /// reads through the VM's own read; any other address null.
    /// </summary>
    public static ushort? Watch(EclMemory m, ushort address)
    {
        // A modelled cell takes precedence over a special read.
        var cell = m.Cell(address);
        return cell is not null
            ? cell
            : EclMemory.SpecialReads.Contains(address) ? m.Read(address) : null;
    }
}
