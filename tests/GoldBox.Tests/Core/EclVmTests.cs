/*
 * Builds tiny ECL script blocks byte by byte and runs them through EclVm with a ScriptedEclHost,
 * then checks the memory cells written and the stop reason. The helpers encode operands, Block
 * lays out the header with every vector pointing at code offset 0, and Load wraps it in memory for
 * a profile and loads it as script 1, 1. Most tests run vector 0 once; the menu test resumes with
 * RunFrom, and the script-change test calls FollowScriptChanges to load a second block from an
 * in-memory Scripts source.
 */
using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;

namespace GoldBox.Tests.Core;

/// <summary>
/// Small invented scripts run through the VM with a scripted host: each checks the cells the
/// script writes and the reason the run stopped.
/// </summary>
public class EclVmTests
{
    /// <summary>
    /// Four adjacent memory cells the scripts write their results to.
    /// </summary>
    private const ushort A = 0x4B40, B = 0x4B41, C = 0x4B42, D = 0x4B43;

    // Operands: an immediate byte, an immediate word, a memory cell, an inline text.
    private static byte[] I(byte v) => [0, v];
    /// <summary>
    /// An immediate byte is two bytes and a word or memory operand three, so Op(Save, I(x), M(a))
    /// is six bytes and Op(Goto, W(x)) four.
    /// </summary>
    private static byte[] W(ushort v) => [2, (byte)v, (byte)(v >> 8)];
    private static byte[] M(ushort a) => [1, (byte)a, (byte)(a >> 8)];
    /// <summary>
    /// Inline text is the 0x80 tag, the packed length, then the packed bytes.
    /// </summary>
    private static byte[] T(string s) { byte[] p = EclText.Pack(s); return [0x80, (byte)p.Length, .. p]; }
    private static byte[] Op(byte op, params byte[][] operands) => [op, .. operands.SelectMany(o => o)];

    /// <summary>The address of a code byte: code starts after the prefix and five vectors.</summary>
    private static ushort At(EclProfile p, int codeOffset) => (ushort)(p.ScriptBase + 4 * p.VectorCount + codeOffset);

    /// <summary>A block whose five vectors all point at the first command.</summary>
    private static byte[] Block(EclProfile p, params byte[][] code)
    {
        // The two-byte prefix, then for each vector a zero and a word pointing at code offset 0:
        // four bytes per vector, which is what At skips.
        var block = new List<byte> { 0, 0 };
        for (int v = 0; v < p.VectorCount; v++)
            block.AddRange([0, .. W(At(p, 0))]);
        foreach (byte[] c in code)
            block.AddRange(c);
        return [.. block];
    }

    private static (EclVm Vm, ScriptedEclHost Host) Load(EclProfile p, params byte[][] code)
    {
        // StopWhenInputMissing makes a menu with no queued answer stop the run rather than go on.
        var host = new ScriptedEclHost { StopWhenInputMissing = true };
        var vm = new EclVm(new EclMemory(null, p), host);
        vm.LoadScriptBlock(Block(p, code), 1, 1);
        return (vm, host);
    }

    [Fact]
    public void Arithmetic_writes_each_result_and_exits()
    {
        var p = EclProfiles.Por13;
        var (vm, _) = Load(p,
            Op(EclOpcodes.Add, I(7), W(300), M(A)),
            Op(EclOpcodes.Mul, M(A), I(2), M(B)),
            Op(EclOpcodes.Div, M(B), I(10), M(C)),
            Op(EclOpcodes.And, W(0x0F0F), W(0x00FF), M(D)),
            Op(EclOpcodes.Exit));

        // Traced: 7 + 300 = 307 into A; 307 × 2 = 614 into B; 614 / 10 = 61 into C (integer
        // division); 0x0F0F AND 0x00FF = 0x000F into D.
        var result = vm.RunVector(0);

        Assert.Equal(EclStopReason.Exit, result.Reason);
        // Five steps: the four arithmetic commands and the EXIT.
        Assert.Equal(5, result.Steps);
        Assert.Equal(307, vm.Memory.Read(A));
        Assert.Equal(614, vm.Memory.Read(B));
        Assert.Equal(61, vm.Memory.Read(C));
        Assert.Equal(0x000F, vm.Memory.Read(D));
    }

    [Theory]
    [InlineData(3, 5, EclOpcodes.IfLt, true)]
    [InlineData(3, 5, EclOpcodes.IfGe, false)]
    [InlineData(5, 5, EclOpcodes.IfEq, true)]
    [InlineData(5, 5, EclOpcodes.IfNe, false)]
    [InlineData(9, 5, EclOpcodes.IfGt, true)]
    [InlineData(9, 5, EclOpcodes.IfLe, false)]
    public void Compare_sets_the_flags_an_if_tests(int left, int right, byte ifOp, bool taken)
    {
        var p = EclProfiles.Por13;
        // A true IF runs the SAVE after it; a false one skips to the EXIT.
        var (vm, _) = Load(p,
            Op(EclOpcodes.Compare, I((byte)left), I((byte)right)),
            Op(ifOp),
            Op(EclOpcodes.Save, I(1), M(A)),
            Op(EclOpcodes.Exit));

        Assert.Equal(EclStopReason.Exit, vm.RunVector(0).Reason);
        // A stays 0 unless the IF is taken, since memory starts at zero.
        Assert.Equal(taken ? 1 : 0, vm.Memory.Read(A));
    }

    [Fact]
    public void Gosub_returns_after_the_call_and_goto_jumps_over_code()
    {
        var p = EclProfiles.Por13;
        // The offsets follow from the operand sizes: GOSUB and GOTO take four bytes each, SAVE
        // six, EXIT one.
        var (vm, _) = Load(p,
            Op(EclOpcodes.Gosub, W(At(p, 15))),        // 0: 4 bytes
            Op(EclOpcodes.Goto, W(At(p, 14))),         // 4: 4 bytes
            Op(EclOpcodes.Save, I(9), M(A)),           // 8: 6 bytes, never run
            Op(EclOpcodes.Exit),                       // 14
            Op(EclOpcodes.Save, I(2), M(B)),           // 15: the subroutine
            Op(EclOpcodes.Return));                    // 21

        var result = vm.RunVector(0);

        Assert.Equal(EclStopReason.Exit, result.Reason);
        Assert.Equal(0, vm.Memory.Read(A));
        Assert.Equal(2, vm.Memory.Read(B));
        // The stack is empty again once RETURN has popped the GOSUB's return address.
        Assert.Equal(0, vm.StackDepth);
    }

    [Fact]
    public void A_damage_save_is_made_against_the_target_of_its_save_type()
    {
        var memory = new EclMemory { Party = new EclParty() };
        var hero = new EclCharacter();
        hero[EclPartyRules.Hp] = 10;
        hero[EclPartyRules.InPlay] = 1;
        hero[EclPartyRules.Saves] = 20;
        hero[EclPartyRules.Saves + 2] = 8;                        // save type 2 needs 8
        memory.Party.Members.Add(hero);
        // The roller answers 9 only for a d20 and 0 for any other die.
        var rules = new EclPartyRules(memory, n => n == 20 ? 9 : 0);   // the d20 rolls 10

        rules.Damage(0x80 | 0x40 | 2, 1, 4, 0, 0);                // all save against type 2, no bonus

        // With the save made, the test expects no hit points lost.
        Assert.Equal(10, hero[EclPartyRules.Hp]);
    }

    [Theory]
    [InlineData(EclProfiles.Por13Name, EclStopReason.RanReturn)]
    [InlineData(EclProfiles.Cotab13Name, EclStopReason.Exit)]
    public void Return_on_an_empty_stack_follows_the_profile(string profile, EclStopReason expected)
    {
        var p = EclProfiles.Get(profile);
        // The SAVE after RETURN must not run under either profile, so A stays 0.
        var (vm, _) = Load(p, Op(EclOpcodes.Return), Op(EclOpcodes.Save, I(1), M(A)));

        Assert.Equal(expected, vm.RunVector(0).Reason);
        Assert.Equal(0, vm.Memory.Read(A));
    }

    [Fact]
    public void A_menu_without_an_answer_waits_and_asks_again_when_run_from_pc()
    {
        var p = EclProfiles.Por13;
        var (vm, host) = Load(p,
            Op(EclOpcodes.PrintClr, T("HELLO")),
            Op(EclOpcodes.VMenu, M(A), T("PICK"), I(2), T("YES"), T("NO")),
            Op(EclOpcodes.Exit));

        var first = vm.RunVector(0);

        // The run stops at the menu with the text box already printed and the menu request
        // recorded by the host.
        Assert.Equal(EclStopReason.AwaitingInput, first.Reason);
        Assert.Equal("HELLO", host.TextBox.ToString());
        Assert.Contains("VerticalMenu PICK [YES|NO]", host.Calls);

        host.MenuChoices.Enqueue(1);
        // Resuming from the current Pc asks the menu again; the queued answer 1 is written into A
        // and the run reaches EXIT.
        var second = vm.RunFrom(vm.Pc);

        Assert.Equal(EclStopReason.Exit, second.Reason);
        Assert.Equal(1, vm.Memory.Read(A));
    }

    [Fact]
    public void Newecl_stops_the_run_and_the_switch_loads_and_runs_the_new_script()
    {
        var p = EclProfiles.Por13;
        // The SAVE after NEWECL must not run, because the run stops at the script change.
        var (vm, host) = Load(p, Op(EclOpcodes.NewEcl, I(5)), Op(EclOpcodes.Save, I(1), M(A)));
        var scripts = new Scripts { [5] = Block(p, Op(EclOpcodes.Save, I(7), M(B)), Op(EclOpcodes.Exit)) };
        vm.Scripts = scripts;

        var result = vm.RunVector(0);

        Assert.Equal(EclStopReason.NewScript, result.Reason);
        Assert.True(vm.ScriptChanged);
        Assert.Equal(5, vm.PendingScript);
        Assert.Equal(0, vm.Memory.Read(A));
        Assert.Contains("ScriptChanging 5", host.Calls);

        // Loads script 5 from vm.Scripts and runs it, so B gets 7 and the pending change is
        // cleared.
        vm.FollowScriptChanges();

        Assert.Equal(5, vm.CurrentScript);
        Assert.Null(vm.PendingScript);
        Assert.Equal(7, vm.Memory.Read(B));
    }

    [Theory]
    [InlineData(new byte[] { 0x1F })]                                  // UNDEF1F: no row in the table
    [InlineData(new byte[] { 0xC8 })]                                  // past the table
    [InlineData(new byte[] { EclOpcodes.Div, 0, 4, 0, 0, 1, 0x40, 0x4B })] // DIV by zero
    public void A_bad_command_faults_the_run(byte[] command)
    {
        // A SAVE follows each bad command to show the run stops before it.
        var (vm, _) = Load(EclProfiles.Por13, command, Op(EclOpcodes.Save, I(1), M(A)));

        var result = vm.RunVector(0);

        Assert.Equal(EclStopReason.Fault, result.Reason);
        Assert.NotNull(result.Message);
        Assert.Equal(0, vm.Memory.Read(A));
    }

    [Fact]
    public void An_unhandled_opcode_is_stepped_over_when_the_policy_skips()
    {
        var p = EclProfiles.Por13;
        // The same out-of-table opcode that faults under the default policy is stepped over here,
        // so the SAVE and EXIT after it run.
        var memory = new EclMemory(new EclVmPolicy { UnhandledOpcode = UnhandledOpcodeMode.Skip }, p);
        var vm = new EclVm(memory, new ScriptedEclHost());
        vm.LoadScriptBlock(Block(p, [0xC8], Op(EclOpcodes.Save, I(1), M(A)), Op(EclOpcodes.Exit)), 1, 1);

        Assert.Equal(EclStopReason.Exit, vm.RunVector(0).Reason);
        Assert.Equal(1, memory.Read(A));
    }

    private sealed class Scripts : Dictionary<int, byte[]>, IEclScriptSource
    {
        /// <summary>
        /// Looks up by script number only; the disk is ignored, and an unknown script gives null.
        /// </summary>
        public byte[]? LoadBlock(int disk, int script) => TryGetValue(script, out var b) ? b : null;
    }
}
