/*
 * Interprets the bytecode of a loaded script block. Step fetches the opcode at Pc and hands it to
 * Execute, and operands are decoded by LoadOperands into parallel slot arrays, then read back
 * through Value, Text or RawWord. RunFrom calls Step until a stop condition, the step budget or a
 * step result ends the run, and RunVector starts at one of the entry vectors that ReadVectors
 * takes from the block header. FollowScriptChanges chains script switches, running the init vector
 * and then vectors 0 and 1, and the profile's handler set chooses which sequence it uses. Every
 * memory read, write, host call and diagnostic made during a step is collected on the current
 * EclTraceStep and passed to the trace sink.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;

namespace GoldBox.Core.Ecl;

public sealed partial class EclVm
{
    /// <summary>
    /// Indices into Flags. SetFlags writes all six from one comparison result, so comparing 3 with
    /// 5 sets Ne, Lt and Le and clears Eq, Gt and Ge.
    /// </summary>
    public const int FlagEq = 0;
    public const int FlagNe = 1;
    public const int FlagLt = 2;
    public const int FlagGt = 3;
    public const int FlagLe = 4;
    public const int FlagGe = 5;

    /// <summary>
    /// Size of the per-operand slot arrays. LoadOperands faults on any index at or above it, and
    /// LoadVariadic faults on any count at or above it.
    /// </summary>
    private const int SlotCount = 260;

    /// <summary>
    /// Zeroed at the start of each Por13 script switch in FollowScriptChanges, before the init
    /// vector runs.
    /// </summary>
    public const ushort EdgeStepCell = 0x6DD5;

    /// <summary>
    /// Running count of text operands decoded for the current instruction. It is reset per step and
    /// per vector word, so the first text operand lands in _strings[1] and the second in
    /// _strings[2], which is the pair DoCompare reads.
    /// </summary>
    private int _textOperands;
    /// <summary>
    /// Value last read by CompareOperand from a memory operand. It is offered to Memory as the
    /// undefined-read residue on the next memory-operand compare.
    /// </summary>
    private ushort? _compareReadResidue;
    /// <summary>
    /// Trace record of the instruction being executed. It is null between steps, so Diag then goes
    /// to Diagnostics and memory writes are not recorded.
    /// </summary>
    private EclTraceStep? _step;
    private long _seq;
    /// <summary>
    /// LoadPending loads the pending script only while this is set, and clears it when it does.
    /// </summary>
    private bool _pendingNotLoaded;
    /// <summary>
    /// When StopFlag ends a run, this chooses NewScript over Exit as the reason. RunFrom clears it
    /// at the start of every run.
    /// </summary>
    private bool _newEclThisRun;
    /// <summary>
    /// True from RunLoadedGame until CommandRead. RestoreSelected uses it to leave no current
    /// character rather than keep the existing one.
    /// </summary>
    private bool _afterLoadBeforeCommand;
    /// <summary>
    /// The two halves of the entry draw. Both must be seen after ArmEntryDraw before
    /// EntryInterfaceDue fires.
    /// </summary>
    private bool _entryFiles;
    private bool _entryPieces;

    /// <summary>
    /// Parallel operand slots indexed from 1: type byte, low byte, high byte and string-table
    /// index, where 0 means the operand has no text.
    /// </summary>
    private readonly byte[] _slotType = new byte[SlotCount];
    private readonly byte[] _slotLo = new byte[SlotCount];
    private readonly byte[] _slotHi = new byte[SlotCount];
    private readonly int[] _slotString = new int[SlotCount];
    /// <summary>
    /// One entry more than the slot count, because text indices start at 1 after the pre-increment
    /// in LoadOperands.
    /// </summary>
    private readonly string[] _strings = Enumerable.Repeat("", SlotCount + 1).ToArray();
    private readonly List<EclTraceOperand> _loaded = new();
    /// <summary>
    /// Gosub return addresses. InitScript and DoExit both clear it.
    /// </summary>
    private readonly Stack<ushort> _gosub = new();
    /// <summary>
    /// 0xFF until the first step. Step moves the last handler into _previousHandler on each fetch.
    /// </summary>
    private byte _lastHandler = 0xFF;
    private byte _previousHandler = 0xFF;

    public EclMemory Memory { get; }

    public IEclHost Host { get; }

    public EclVmPolicy Policy => Memory.Policy;

    public EclProfile Profile => Memory.Profile;

    public IEclScriptSource? Scripts { get; set; }

    public IEclTraceSink? Trace { get; set; }

    public ushort Pc { get; set; }

    public ushort[] Vectors { get; }

    public ushort? InstructionPc => _step?.Pc;

    public Func<bool>? AmigaTextRules { get; set; }

    /// <summary>
    /// False when no rule delegate is set. It is evaluated at each use, so the rule can change
    /// between instructions.
    /// </summary>
    private bool AmigaText => AmigaTextRules?.Invoke() ?? false;

    public int StackDepth => _gosub.Count;

    public IReadOnlyCollection<ushort> GosubStack => _gosub;

    public string StringSlot(int k) => _strings[k];

    public int CurrentDisk { get; set; }

    public int? PendingScript { get; private set; }

    public bool StopFlag { get; private set; }

    public bool ScriptChanged { get; private set; }

    public bool ExternalStop { get; set; }

    public OverlandRecoveryTables? OverlandRecovery { get; set; }

    public bool LoadingSave { get; set; }

    public bool LeaveArea { get; set; }

    public bool GameEnded { get; set; }

    public bool EntryDrawArmed { get; set; }

    public event Action? EntryInterfaceDue;

    /// <summary>
    /// Clears both halves, so a draw armed now needs a fresh files step and a fresh pieces step.
    /// </summary>
    public void ArmEntryDraw()
    {
        EntryDrawArmed = true;
        _entryFiles = false;
        _entryPieces = false;
    }

    /// <summary>
    /// Marks one half as seen. The event fires only while armed and with both halves marked, and
    /// firing disarms without clearing the halves. Example: after arming, a pieces step followed by
    /// a files step fires at the files step.
    /// </summary>
    private void EntryPairStep(bool files)
    {
        if (files)
            _entryFiles = true;
        else
            _entryPieces = true;
        if (EntryDrawArmed && _entryFiles && _entryPieces)
        {
            EntryInterfaceDue?.Invoke();
            EntryDrawArmed = false;
        }
    }

    public byte Opcode { get; set; }

    public byte PreviousOpcode { get; set; }

    public int DiagnosticCount { get; private set; }

    public EclPartyRules PartyRules { get; }

    public EffectHandlers Effects { get; }

    public bool[] Flags { get; } = new bool[6];

    public int CurrentScript { get; private set; } = -1;

    public int CurrentVector { get; private set; } = -1;

    public List<string> Diagnostics { get; } = new();

    /// <summary>
    /// The profile must be the same instance as the memory's, otherwise the constructor throws
    /// ArgumentException, because all profile data is read through Memory. The wiring routes the
    /// party rules' random draws to the traced host Random, routes effect draws through
    /// PartyRules.Random, sends damage reports and wall-set requests to the host, and adds memory
    /// writes to the current step.
    /// </summary>
    public EclVm(EclMemory memory, IEclHost host, EclProfile? profile = null)
    {
        if (profile != null && !ReferenceEquals(profile, memory.Profile))
            throw new ArgumentException($"VM profile {profile.Name} differs from the memory's ({memory.Profile.Name})", nameof(profile));
        Memory = memory;
        Host = host;
        Vectors = new ushort[Profile.VectorCount];
        PartyRules = new EclPartyRules(memory, range =>
        {
            ushort r = 0;
            // Wrapping the draw in HostCall puts it and its result into the step's trace.
            HostCall("Random", [Num(range)], () => Num(r), () => r = Host.Random((ushort)range));
            return r;
        });
        PartyRules.Diagnostic += Diag;
        // Effect draws go through PartyRules.Random, which is the traced host draw set up above.
        Effects = new EffectHandlers(n => (ushort)PartyRules.Random(n), null);
        Effects.AttachTo(PartyRules);
        PartyRules.Damaged += d =>
            HostCall("DamageReport", [d.Target.Name, Num(d.Damage), d.Dies ? "dies" : "hit"], null, () => Host.DamageReport(d));
        PartyRules.DamageApplied += m => Host.DamageApplied(m);
        // Writes are recorded only while a step is active, because _step is null otherwise.
        Memory.Written += w => _step?.Writes.Add(w);
        Memory.Diagnostic += Diag;
        Memory.WallSetRequested += (slot, set) =>
            HostCall("LoadWallSet", [Num(slot), Num(set)], null, () => Host.LoadWallSet(slot, set));
    }

    public int DiskForLoad() => Memory.Disk;

    /// <summary>
    /// The disk defaults to Memory.Disk. The method faults when there is no script source or when
    /// the source returns no block.
    /// </summary>
    public void LoadScript(int script, int? disk = null)
    {
        int onDisk = disk ?? DiskForLoad();
        if (Scripts == null)
            throw new EclVmFault($"no script source to load script {script}");
        byte[] block = Scripts.LoadBlock(onDisk, script) ?? throw new EclVmFault($"no script {script} on disk {onDisk}");
        LoadScriptBlock(block, script, onDisk);
    }

    /// <summary>
    /// When loadingSave is null, LoadingSave keeps its value. InitScript runs after the block is
    /// loaded because it reads the vectors from the new block.
    /// </summary>
    public void LoadScriptBlock(ReadOnlySpan<byte> block, int script, int disk, bool? loadingSave = null)
    {
        Memory.LoadScriptBlock(block);
        CurrentScript = script;
        CurrentDisk = disk;
        if (loadingSave is bool saving)
            LoadingSave = saving;
        InitScript();
        Trace?.Event("load", new Dictionary<string, string>
        {
            ["script"] = Num(script),
            ["disk"] = Num(disk),
            ["vectors"] = string.Join(",", Vectors.Select(v => JsonlTraceWriter.Hex(v))),
        });
    }

    /// <summary>
    /// Resets per-script state: the gosub stack, the flags, picture and encounter drawing, two
    /// special-write values and backdrop redraw, then the profile's init writes and the vectors.
    /// The InitClears ranges are zeroed only when no save is loading, so a restored game keeps
    /// those cells.
    /// </summary>
    public void InitScript()
    {
        EclCells cells = Profile.Cells;
        _gosub.Clear();
        Memory.PictureShown = false;
        Memory.ClearEncounterDraw();
        Memory.Ds84D2 = false;
        Memory.Ds84D3 = false;
        Array.Clear(Flags);
        Memory.SpecialWriteValues[0xC059] = 65;
        Memory.SpecialWriteValues[0xC05F] = 9;
        Memory.ViewRedrawFlags |= ViewRedraw.Backdrop;
        foreach (var (cell, value) in cells.InitWrites)
            Memory.Write(cell, value);
        // ReadVectors moves Pc to the script base, so any earlier Pc is lost.
        ReadVectors();
        if (cells.InitSetsViewFlag)
        {
            // The Cotab set stores the view flag with StoreRaw, while the other sets use Write.
            if (CotabHandlers)
                Memory.StoreRaw(cells.ViewFlag, 1);
            else
                Memory.Write(cells.ViewFlag, 1);
        }
        if (!LoadingSave)
        {
            foreach (var (from, to) in cells.InitClears)
                for (int cell = from; cell <= to; cell++)
                    Memory.Write((ushort)cell, 0);
        }
        // Only the non-Cotab sets clear LoadingSave here. For Cotab, RunLoadedGame clears it after
        // the init run.
        if (!CotabHandlers)
            LoadingSave = false;
    }

    /// <summary>
    /// Each vector is decoded as one operand, and LoadOperands advances Pc past it, so the vectors
    /// are read one after another from the script base. RawWord takes the two slot bytes without
    /// resolving the operand's type.
    /// </summary>
    public void ReadVectors()
    {
        Pc = Profile.ScriptBase;
        for (int v = 0; v < Profile.VectorCount; v++)
        {
            _textOperands = 0;
            LoadOperands(1, 1);
            Vectors[v] = RawWord(1);
        }
    }

    public void SetCurrentScript(int script, int disk)
    {
        CurrentScript = script;
        CurrentDisk = disk;
    }

    /// <summary>
    /// Restores a run after a save is loaded. It clears the party's script-change mark, sets the
    /// after-load state and forces LoadingSave, so InitScript skips the clears. For Cotab with the
    /// old-script cell at zero, script 1 is loaded as a new game first. After the init vector,
    /// Cotab records the script in the old-script cell, or follows up to 32 switches when a new
    /// script was requested. Por13 writes the script number to 0x49F2. Both paths end with
    /// CommandRead.
    /// </summary>
    public EclRunResult RunLoadedGame(int maxSteps = 100000)
    {
        if (Memory.Party is { } party)
        {
            party.ChangedByScript = false;
            party.Selected = null;
        }
        _afterLoadBeforeCommand = true;
        ScriptChanged = false;
        Memory.FilesLoadedSinceSwitch = false;
        LoadingSave = true;
        if (CotabHandlers && Memory.Read(Profile.Cells.OldScriptId) == 0)
        {
            byte[] block = Scripts?.LoadBlock(Memory.Disk, 1)
                ?? throw new EclVmFault($"no script 1 on disk {Memory.Disk} for a new game");
            Memory.LoadScriptBlock(block);
            SetCurrentScript(1, Memory.Disk);
        }
        InitScript();
        Trace?.Event("restore", new Dictionary<string, string>
        {
            ["script"] = Num(CurrentScript),
            ["disk"] = Num(CurrentDisk),
            ["vectors"] = string.Join(",", Vectors.Select(v => JsonlTraceWriter.Hex(v))),
        });
        EclRunResult result = RunVector(Profile.InitVector, maxSteps);
        if (CotabHandlers)
        {
            if (!ScriptChanged)
                Memory.Write(Profile.Cells.OldScriptId, (byte)CurrentScript);
            else if (result.Reason == EclStopReason.NewScript)
                result = FollowScriptChanges(maxSteps, 32);
            LoadingSave = false;
            CommandRead();
            return result;
        }
        if (PorHandlers)
            Memory.Write(0x49F2, (ushort)CurrentScript);
        CommandRead();
        return result;
    }

    public void CommandRead()
    {
        _afterLoadBeforeCommand = false;
        if (Memory.Party is { } party)
            party.Selected = party.Current;
    }

    /// <summary>
    /// The vector must be below Profile.VectorCount, because the Vectors array has that length.
    /// </summary>
    public EclRunResult RunVector(int vector, int maxSteps = 100000)
    {
        CurrentVector = vector;
        return RunFrom(Vectors[vector], maxSteps);
    }

    /// <summary>
    /// Each iteration checks, in this order, game ended, leaving the area (Cotab only), StopFlag,
    /// ExternalStop and the budget. StopFlag is cleared on entry but ExternalStop is not, so a set
    /// ExternalStop ends the run with 0 steps. With maxSteps 0 the result is Budget with 0 steps.
    /// </summary>
    public EclRunResult RunFrom(ushort pc, int maxSteps = 100000)
    {
        Pc = pc;
        StopFlag = false;
        _newEclThisRun = false;
        Trace?.Event("run", new Dictionary<string, string>
        {
            ["script"] = Num(CurrentScript),
            ["vec"] = Num(CurrentVector),
            ["pc"] = JsonlTraceWriter.Hex(pc),
        });
        EclRunResult result;
        int steps = 0;
        while (true)
        {
            if (GameEnded)
            {
                result = new EclRunResult(EclStopReason.Exit, steps, "the program ended (PROGRAM 8, START 0x6700)");
                break;
            }
            if (LeaveArea && CotabHandlers)
            {
                result = new EclRunResult(EclStopReason.Exit, steps, "DS:4FE0 set (PROGRAM 3): the run loop dispatches nothing");
                break;
            }
            if (StopFlag)
            {
                result = new EclRunResult(_newEclThisRun ? EclStopReason.NewScript : EclStopReason.Exit, steps, null);
                break;
            }
            if (ExternalStop)
            {
                result = new EclRunResult(EclStopReason.ExternalStop, steps, null);
                break;
            }
            if (steps >= maxSteps)
            {
                result = new EclRunResult(EclStopReason.Budget, steps, null);
                break;
            }
            steps++;
            if (Step() is { } stepped)
            {
                // Step reports 0 steps, and the with-expression replaces that with the loop's
                // count.
                result = stepped with { Steps = steps };
                break;
            }
        }
        Trace?.Event("end", new Dictionary<string, string>
        {
            ["reason"] = result.Reason.ToString(),
            ["steps"] = Num(result.Steps),
            ["pc"] = JsonlTraceWriter.Hex(Pc),
        });
        return result;
    }

    /// <summary>
    /// Supplies an event byte for the switch: it is called with false before the init vector and
    /// with true after it when a redraw is due. A null delegate or a null result leaves
    /// Position.EventByte unchanged.
    /// </summary>
    public Func<bool, byte>? ScriptSwitchEventByte { get; set; }

    public event Action? ScriptSwitchRedrawn;

    /// <summary>
    /// Repeats while ScriptChanged is set, up to maxSwitches times. On the general path it runs the
    /// init vector, loads any pending script, runs vector 0, and runs vector 1 only if vector 0 did
    /// not request another script. Any stop reason outside the accepted ones is returned at once.
    /// If the limit is reached, ScriptChanged can still be true.
    /// </summary>
    public EclRunResult FollowScriptChanges(int maxStepsPerRun = 100000, int maxSwitches = 32)
    {
        // Returned unchanged when no script change is pending on entry.
        EclRunResult result = new EclRunResult(EclStopReason.Exit, 0, null);
        for (int n = 0; n < maxSwitches && ScriptChanged; n++)
        {
            LoadPending();
            if (CotabHandlers)
            {
                result = FollowScriptChangeCotab(maxStepsPerRun, out bool ok);
                if (!ok)
                    return result;
            }
            else if (!PorHandlers)
            {
                result = RunVector(Profile.InitVector, maxStepsPerRun);
                if (result.Reason is not (EclStopReason.Exit or EclStopReason.NewScript))
                    return result;
                LoadPending();
                ScriptChanged = false;
                result = RunVector(0, maxStepsPerRun);
                if (result.Reason is not (EclStopReason.Exit or EclStopReason.NewScript))
                    return result;
                if (!ScriptChanged)
                {
                    result = RunVector(1, maxStepsPerRun);
                    if (result.Reason is not (EclStopReason.Exit or EclStopReason.NewScript))
                        return result;
                }
            }
            else
            {
                if (ScriptSwitchEventByte?.Invoke(false) is byte before)
                    Memory.Position.EventByte = before;
                Memory.Write(EdgeStepCell, 0);
                EclCharacter? current = Memory.Party?.Current;
                // The mode before the forced mode 1 is kept for the redraw decision below.
                Memory.PreviousViewMode = Memory.ViewMode;
                Memory.ViewMode = 1;
                result = RunVector(Profile.InitVector, maxStepsPerRun);
                if (result.Reason is not (EclStopReason.Exit or EclStopReason.NewScript or EclStopReason.ExternalStop))
                    return result;
                LoadPending();
                // With the view flag zero and script 25 to 27, the view mode becomes the script
                // number minus 23, so script 26 gives mode 3.
                if (ReadMem(Profile.Cells.ViewFlag) == 0 && CurrentScript is >= 25 and <= 27)
                {
                    Memory.ViewMode = (byte)(CurrentScript - 23);
                    if (CurrentScript == 26 && ReadMem(0x4AB3) == 254 && ReadMem(0x4AA2) == 0)
                    {
                        if (OverlandRecovery is { } tables)
                            Host.OverlandRecovery(tables, true, Host.Random);
                        else
                            Diag("the land's recovery (0x20D50) has no tables in the module (rules/overland.json \"recovery\"): not run, RandSeed not drawn");
                    }
                }
                Memory.InterfaceState = (byte)(Memory.ViewMode == 1 ? 4 : 3);
                byte previousMode = Memory.PreviousViewMode;
                byte mode = Memory.ViewMode;
                // && binds tighter than ||. A redraw is due when both modes are 1, or when files
                // were loaded since the switch and either the previous mode is above 1 or the new
                // mode is 1. Example: previous 2, new 3, files loaded gives a redraw, but previous
                // 1, new 3 does not.
                bool redraw = previousMode == 1 && mode == 1 || (previousMode > 1 || mode == 1) && Memory.FilesLoadedSinceSwitch;
                if (redraw && (mode == 1 || ReadMem(Profile.Cells.ViewFlag) != 0)
                    && ScriptSwitchEventByte?.Invoke(true) is byte after)
                    Memory.Position.EventByte = after;
                if (redraw)
                {
                    Overland.Redrawn(Memory);
                    ScriptSwitchRedrawn?.Invoke();
                }
                // ScriptChanged is cleared just before vector 0, so a new request made inside it
                // is seen by the check below.
                ScriptChanged = false;
                result = RunVector(0, maxStepsPerRun);
                if (result.Reason is not (EclStopReason.Exit or EclStopReason.NewScript or EclStopReason.ExternalStop))
                    return result;
                if (!ScriptChanged)
                {
                    result = RunVector(1, maxStepsPerRun);
                    // The current character is set back to the one captured before the init
                    // vector.
                    Memory.Party?.SetCurrent(current);
                    if (result.Reason is not (EclStopReason.Exit or EclStopReason.NewScript or EclStopReason.ExternalStop))
                        return result;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Runs vector 2 and then, if the host agrees, vector 3 as nested runs. Pc, CurrentVector and
    /// the trace step are saved and restored because RunFrom overwrites Pc and each nested Step
    /// replaces _step and then sets it to null. StopFlag is cleared after each nested run so that
    /// the outer run goes on.
    /// </summary>
    private void ProgramCamp()
    {
        ushort pc = Pc;
        int vector = CurrentVector;
        EclTraceStep? step = _step;
        RunVector(2);
        StopFlag = false;
        if (Host.ProgramCamp())
        {
            RunVector(3);
            StopFlag = false;
        }
        Pc = pc;
        CurrentVector = vector;
        _step = step;
    }

    /// <summary>
    /// The pending script is cleared first and loaded only when it is marked as not yet loaded.
    /// </summary>
    private void LoadPending()
    {
        if (PendingScript is int script)
        {
            PendingScript = null;
            if (_pendingNotLoaded)
            {
                _pendingNotLoaded = false;
                LoadScript(script);
            }
        }
    }

    /// <summary>
    /// Executes one instruction and returns null to let the run go on. A fault sets StopFlag and
    /// returns Fault. Awaiting input returns AwaitingInput without setting StopFlag. The step's
    /// trace is emitted in every case, with the flags before and after, the operands, the stack
    /// depth and the next Pc.
    /// </summary>
    public EclRunResult? Step()
    {
        var step = new EclTraceStep
        {
            Seq = _seq++,
            Script = CurrentScript,
            Disk = CurrentDisk,
            Vector = CurrentVector,
            Pc = Pc,
        };
        Array.Copy(Flags, step.FlagsIn, 6);
        _step = step;
        _loaded.Clear();
        _textOperands = 0;
        EclRunResult? result = null;
        try
        {
            byte op = FetchByte(Pc, "opcode");
            // SkipNextInstruction also overwrites Opcode, with the opcode it skips.
            PreviousOpcode = Opcode;
            Opcode = op;
            _previousHandler = _lastHandler;
            _lastHandler = op;
            step.Op = op;
            result = Execute(op);
        }
        catch (EclVmFault fault)
        {
            step.Diagnostics.Add("fault: " + fault.Message);
            DiagnosticCount++;
            StopFlag = true;
            result = new EclRunResult(EclStopReason.Fault, 0, fault.Message);
        }
        catch (EclAwaitingInput awaiting)
        {
            result = new EclRunResult(EclStopReason.AwaitingInput, 0, awaiting.Message);
        }
        step.Operands.AddRange(_loaded);
        Array.Copy(Flags, step.Flags, 6);
        step.StackDepth = _gosub.Count;
        step.NextPc = Pc;
        if (result != null)
            step.End = result.Reason.ToString();
        else if (StopFlag)
            step.End = _newEclThisRun ? "NewScript" : "Exit";
        // Cleared before the trace call, so diagnostics raised outside a step go to the
        // Diagnostics list.
        _step = null;
        Trace?.Step(step);
        return result;
    }

    private bool PorHandlers => Profile.Handlers == EclHandlerSet.Por13;

    private bool CotabHandlers => Profile.Handlers == EclHandlerSet.Cotab;

    /// <summary>
    /// True only with a party attached and the Por13 handlers. Otherwise it logs why, and the
    /// caller falls back to a host call.
    /// </summary>
    private bool PartyRulesFor(string opcode)
    {
        if (Memory.Party == null)
        {
            Diag(opcode + " with no party attached: host call");
            return false;
        }
        if (!PorHandlers)
        {
            Diag($"[?] {opcode}: the {Profile.Name} handler was not read for its {Profile.RecordSize}-byte record; host call");
            return false;
        }
        return true;
    }

    private void DoDump()
    {
        EclParty? party = Memory.Party;
        if (party == null)
        {
            Diag("DUMP with no party attached: nothing removed");
            return;
        }
        // Selected is then set to the new current, so RestoreSelected does not look for the
        // removed character.
        if (PartyRules.RemoveCurrent() is { } removed)
            _step?.HostCalls.Add(new EclTraceHostCall("RemoveFromParty", [removed.Name], null));
        party.Selected = party.Current;
    }

    /// <summary>
    /// Compares operand 1 with byte 46 of each item record, and records of 46 bytes or fewer are
    /// skipped. Both lists are copied before the loops, so removing items inside them is allowed.
    /// Outside Cotab each owner is made current while its item is removed, and the original current
    /// is restored at the end. Cotab returns before that restore and never changes the current
    /// character.
    /// </summary>
    private void DoDestroyItems()
    {
        byte item = (byte)Value(1);
        EclParty? party = Memory.Party;
        if (party == null)
        {
            Diag("DESTROYITEMS with no party attached: nothing removed");
            return;
        }
        EclCharacter? current = party.Current;
        foreach (EclCharacter member in party.Members.ToList())
        {
            foreach (byte[] it in member.Items.ToList())
            {
                if (it.Length <= 46 || it[46] != item)
                    continue;
                if (!CotabHandlers)
                {
                    party.SetCurrent(member);
                    if (it.Length > 52 && it[52] != 0)
                        Diag("[?] DESTROYITEMS: a readied item is unreadied by OVR 0x28D70 first (not read; record left as it is)");
                }
                member.Items.Remove(it);
                _step?.HostCalls.Add(new EclTraceHostCall("ItemDestroyed", [member.Name, Num(item)], null));
            }
        }
        if (CotabHandlers)
        {
            Diag("[?] DESTROYITEMS: tpov_00ed:0c20 recalculates every member (not modelled)");
            return;
        }
        Diag("[?] DESTROYITEMS: OVR 0x3A292 runs on every member (not read)");
        party.SetCurrent(current);
    }

    /// <summary>
    /// Operand 2 is the amount and a nonzero operand 1 selects the whole party. Each member's share
    /// is the amount divided by the number of bytes 0x111 to 0x117 that are above zero, so 1000
    /// over 3 gives 333. The share is added only when byte 0x1A7 is nonzero. A member with no such
    /// byte faults the step.
    /// </summary>
    private void DoAddEp()
    {
        ushort amount = Value16(2);
        int wholeParty = Value(1) & 0xFF;
        EclParty? party = Memory.Party;
        if (party == null)
        {
            Diag("ADDEP with no party attached: nothing added");
            return;
        }
        List<EclCharacter> members;
        if (wholeParty != 0)
        {
            HostCall("ExperienceMessage", ["party"], null, () => Host.ExperienceMessage(null));
            members = party.Members.ToList();
        }
        else if (party.Current is { } current)
        {
            HostCall("ExperienceMessage", [current.Name], null, () => Host.ExperienceMessage(current.Name));
            members = [current];
        }
        else
        {
            Diag("[?] ADDEP for the current character with none current: the program reads through a nil pointer; nothing added");
            return;
        }
        foreach (EclCharacter member in members)
        {
            int classes = 0;
            for (int n = 0; n <= 6; n++)
            {
                // The signed cast means bytes from 0x80 up count as negative and are not counted.
                if ((sbyte)member[0x111 + n] > 0)
                    classes++;
            }
            if (classes == 0)
                throw new EclVmFault("ADDEP: " + member.Name + " has no record byte 0x111–0x117 above 0: divide by zero (run-time error 200) [?] handler not traced");
            uint share = (uint)(amount / classes);
            if (member[0x1A7] != 0)
            {
                // Word 0x12C is the low half and 0x12E the high half of a 32-bit total, and the
                // sum wraps at 32 bits.
                uint total = (member.Word(0x12C) | (uint)member.Word(0x12E) << 16) + share;
                member.SetWord(0x12C, (ushort)total);
                member.SetWord(0x12E, (ushort)(total >> 16));
                _step?.HostCalls.Add(new EclTraceHostCall("ExperienceAdded", [member.Name, Num((int)share)], Num((int)total)));
            }
        }
    }

    /// <summary>
    /// Without party rules, both operands go to the host AddNpc and the method returns. Otherwise,
    /// while the party-size cell is at most 7, the host builds a record, which gets the lowest
    /// unused icon order, joins the party as current, raises the size cell by one and receives
    /// level stats if they are wired. The morale byte is then written to the current character.
    /// Byte 132 is morale halved with the top bit set, so 100 gives 0xB2. Byte 270 is 1 only for
    /// monster 24.
    /// </summary>
    private void DoAddNpc()
    {
        int monster = Value(1) & 0xFF;
        EclParty? party = Memory.Party;
        if (!PartyRulesFor("ADDNPC") || party == null)
        {
            ushort[] v = Values(1, 2);
            HostCall("AddNpc", v.Select(x => Num(x)).ToArray(), null, () => Host.AddNpc(v[0], v[1]));
            return;
        }
        if (ReadMem(EclPartyRules.PartySizeCell) <= 7)
        {
            EclCharacter? npc = null;
            HostCall("CreateNpc", [Num(monster)], () => npc?.Name ?? "none", () => npc = Host.CreateNpc((ushort)monster));
            if (npc == null)
            {
                ushort[] v = Values(1, 2);
                Diag("ADDNPC: the host built no record; AddNpc called instead");
                HostCall("AddNpc", v.Select(x => Num(x)).ToArray(), null, () => Host.AddNpc(v[0], v[1]));
            }
            else
            {
                HashSet<int> taken = party.Members
                    .Select(m => (int)m[CreatureField.IconOrder])
                    .Where(x => x < 8)
                    .ToHashSet();
                byte order = 0;
                // Reaches 8 when all eight orders are taken.
                while (order < 8 && taken.Contains(order))
                    order++;
                npc[CreatureField.IconOrder] = order;
                party.Members.Add(npc);
                party.CurrentIndex = party.Members.Count - 1;
                Memory.Write(EclPartyRules.PartySizeCell, (ushort)(ReadMem(EclPartyRules.PartySizeCell) + 1));
                if (Effects.LevelStats is { } levelStats)
                    levelStats(npc);
                else
                    Diag("ADDNPC: level stats 0x2AA87 not wired (no tables); the record keeps its loaded bytes");
            }
        }
        int morale = Value(2) & 0xFF;
        if (party.Current is { } current)
        {
            current[132] = (byte)(morale >> 1 | 0x80);
            current[270] = (byte)(monster == 24 ? 1 : 0);
            return;
        }
        Diag("ADDNPC: no current character for the morale byte");
    }

    /// <summary>
    /// StopFlag ends RunFrom after this step, with Exit as the reason unless a new script was
    /// requested during the run.
    /// </summary>
    private void DoExit()
    {
        RestoreSelected();
        Memory.ClearEncounterDraw();
        Memory.PictureShown = false;
        _gosub.Clear();
        StopFlag = true;
        Host.TextHome();
    }

    /// <summary>
    /// Acts only when a script changed the party. A selected character still in the party becomes
    /// current. Just after a load, with no command read yet, no character is left current.
    /// Otherwise the current character is kept. In each case the change mark is cleared.
    /// </summary>
    private void RestoreSelected()
    {
        EclParty? party = Memory.Party;
        if (party == null || !party.ChangedByScript)
            return;
        EclCharacter? selected = party.Selected;
        if (selected != null && party.Members.Contains(selected))
        {
            party.SetCurrent(selected);
        }
        else if (_afterLoadBeforeCommand)
        {
            Diag("EXIT/PROGRAM after LOADCHAR before the first command after a Load: DS:4436 is stale; no current character");
            party.CurrentIndex = -1;
        }
        else
        {
            Diag("EXIT/PROGRAM after LOADCHAR with no selected character noted (CommandRead not called): current kept");
        }
        party.ChangedByScript = false;
    }

    /// <summary>
    /// Map and picture come from the low bytes of operands 1 and 3. A map value of 127 or 255 loads
    /// nothing. The map is loaded only when the view flag is set, and the picture only when it is
    /// clear and the picture value is not 255.
    /// </summary>
    private void DoLoadFiles()
    {
        int map = Value(1) & 0xFF;
        int picture = Value(3) & 0xFF;
        bool indoors = ReadMem(Profile.Cells.ViewFlag) != 0;
        if (map != 127 && map != 255 && indoors)
        {
            Memory.Write(Profile.Cells.MapId, (ushort)map);
            HostCall("LoadMap", [Num(map)], null, () => Host.LoadMap(map));
            Memory.Write(Profile.Cells.MapLoadedClear, 0);
        }
        if (picture != 255 && !indoors)
            HostCall("LoadOutdoorPicture", [], null, Host.LoadOutdoorPicture);
    }

    /// <summary>
    /// A first value of 127 loads set 0 into slot 1 and nothing else. When both cells 0x49E7 and
    /// 0x49E8 are nonzero, slot 2 is skipped. A value of 255 loads an empty slot.
    /// </summary>
    private void DoLoadPieces()
    {
        int[] sets = [Value(1) & 0xFF, Value(2) & 0xFF, Value(3) & 0xFF];
        if (sets[0] == 127)
        {
            WallSet(1, 0);
            return;
        }
        foreach (int slot in ReadMem(0x49E7) != 0 && ReadMem(0x49E8) != 0 ? new[] { 1, 3 } : new[] { 1, 2, 3 })
            WallSet(slot, sets[slot - 1] != 255 ? sets[slot - 1] : (int?)null);
    }

    private void DoLoadFilesSotsb()
    {
        ushort[] v = Values(1, 3);
        int map = v[0] & 0xFF;
        if (map != 127 && map != 255 && ReadMem(Profile.Cells.ViewFlag) != 0)
        {
            Memory.Write(Profile.Cells.MapId, (ushort)map);
            HostCall("LoadMap", [Num(map)], null, () => Host.LoadMap(map));
            Memory.Write(Profile.Cells.MapLoadedClear, 0);
        }
    }

    /// <summary>
    /// Set excludes 127 and 255. With the first two wall flags set, slot 1 is loaded, with 255 as
    /// empty. Then, if the third flag is set, slots 2 and 3 are loaded only when they hold a real
    /// set, and if it is not, slot 3 is loaded and left empty when unset. Otherwise all three slots
    /// load, with unset values as empty.
    /// </summary>
    private void DoLoadPiecesSotsb()
    {
        int[] sets = Values(1, 3).Select(x => x & 0xFF).ToArray();
        static bool Set(int x) => x != 127 && x != 255;
        if (sets[0] == 127)
        {
            WallSet(1, 0);
            return;
        }
        IReadOnlyList<ushort> walls = Profile.Cells.WallFlags;
        if (ReadMem(walls[0]) != 0 && ReadMem(walls[1]) != 0)
        {
            WallSet(1, sets[0] != 255 ? sets[0] : (int?)null);
            if (ReadMem(walls[2]) != 0)
            {
                if (Set(sets[1]))
                    WallSet(2, sets[1]);
                if (Set(sets[2]))
                    WallSet(3, sets[2]);
            }
            else
            {
                WallSet(3, Set(sets[2]) ? sets[2] : (int?)null);
            }
            return;
        }
        for (int slot = 1; slot <= 3; slot++)
            WallSet(slot, Set(sets[slot - 1]) ? sets[slot - 1] : (int?)null);
    }

    private void DoLoadFilesCotab()
    {
        ushort[] v = Values(1, 3);
        int map = v[0] & 0xFF;
        int picture = v[2] & 0xFF;
        if (map != 127 && map != 255 && ReadMem(Profile.Cells.ViewFlag) != 0)
        {
            Memory.Write(Profile.Cells.MapId, (ushort)map);
            HostCall("LoadMap", [Num(map)], null, () => Host.LoadMap(map));
            Memory.Write(Profile.Cells.MapLoadedClear, 0);
        }
        if (picture != 255 && ReadMem(Profile.Cells.ViewFlag) == 0)
        {
            Diag("[?] LOADFILES: the outdoor picture call (tpov_0110:080c) also needs DS:72A4 ≠ 0x50 (not modelled)");
            HostCall("LoadOutdoorPicture", [], null, Host.LoadOutdoorPicture);
        }
    }

    /// <summary>
    /// With both wall flags set, only slots 1 and 3 are loaded, and only when they are not 255.
    /// Otherwise all three load, with 255 as empty. Unlike the Sotsb version, 127 in slots 2 and 3
    /// is passed on as a set.
    /// </summary>
    private void DoLoadPiecesCotab()
    {
        int[] sets = Values(1, 3).Select(x => x & 0xFF).ToArray();
        if (sets[0] == 127)
        {
            WallSet(1, 0);
            return;
        }
        IReadOnlyList<ushort> walls = Profile.Cells.WallFlags;
        if (ReadMem(walls[0]) != 0 && ReadMem(walls[1]) != 0)
        {
            if (sets[0] != 255)
                WallSet(1, sets[0]);
            if (sets[2] != 255)
                WallSet(3, sets[2]);
            return;
        }
        for (int slot = 1; slot <= 3; slot++)
            WallSet(slot, sets[slot - 1] != 255 ? sets[slot - 1] : (int?)null);
    }

    /// <summary>
    /// Clears the change mark, applies the event byte, zeroes the cell 725 bytes past CharacterView
    /// and captures the current character. It then runs the init vector, vector 0 and vector 1,
    /// each followed by LoadPending, and stops early on an unaccepted reason or a new script
    /// request. The old-script cell is written only after the init vector left the script
    /// unchanged. A false ok tells FollowScriptChanges to return at once.
    /// </summary>
    private EclRunResult FollowScriptChangeCotab(int maxSteps, out bool ok)
    {
        static bool Ok(EclRunResult r) =>
            r.Reason is EclStopReason.Exit or EclStopReason.NewScript or EclStopReason.ExternalStop;

        ScriptChanged = false;
        if (ScriptSwitchEventByte?.Invoke(false) is byte eventByte)
            Memory.Position.EventByte = eventByte;
        Memory.Write((ushort)(Profile.Cells.CharacterView + 725), 0);
        EclCharacter? current = Memory.Party?.Current;
        EclRunResult result = RunVector(Profile.InitVector, maxSteps);
        ok = Ok(result);
        LoadPending();
        if (!ok || ScriptChanged)
            return result;
        Memory.Write(Profile.Cells.OldScriptId, (byte)CurrentScript);
        ScriptSwitchRedrawn?.Invoke();
        result = RunVector(0, maxSteps);
        ok = Ok(result);
        LoadPending();
        if (!ok || ScriptChanged)
            return result;
        result = RunVector(1, maxSteps);
        ok = Ok(result);
        LoadPending();
        if (ok && !ScriptChanged)
            Memory.Party?.SetCurrent(current);
        return result;
    }

    /// <summary>
    /// A null set is traced as "empty".
    /// </summary>
    private void WallSet(int slot, int? set)
    {
        HostCall("LoadWallSet", [Num(slot), set is int s ? Num(s) : "empty"], null, () => Host.LoadWallSet(slot, set));
    }

    /// <summary>
    /// For each member it sums HP, 5 per AC point above 60, 5 per THAC0 point above 39, 8 times
    /// level byte 5 and 4 times level byte 0, then divides by 10 with the fraction dropped. Only
    /// the low byte of the party total is kept. Example: HP 30, AC 62, THAC0 40, levels 0 and 5
    /// gives 65, which counts 6.
    /// </summary>
    private static ushort PartyStrength(EclParty party)
    {
        int total = 0;
        foreach (EclCharacter c in party.Members)
        {
            int strength = c[CreatureField.Hp]
                + 5 * Math.Max(c[CreatureField.Ac] - 60, 0)
                + 5 * Math.Max(c[CreatureField.Thac0] - 39, 0)
                + 8 * c[CreatureField.Levels + 5]
                + 4 * c[CreatureField.Levels];
            total += strength / 10;
        }
        return (ushort)(total & 0xFF);
    }

    /// <summary>
    /// Returns the traced host draw for this many sides plus 1.
    /// </summary>
    private int DieRoll(int sides)
    {
        ushort r = 0;
        HostCall("Random", [Num(sides)], () => Num(r), () => r = Host.Random((ushort)sides));
        return r + 1;
    }

    public static string NormaliseInput(string s) => NormaliseInput(s, false);

    /// <summary>
    /// The Amiga form only turns an empty string into a single space. Otherwise characters below
    /// space or above 'z' are dropped, a to z are upper-cased, at most 40 are kept, and an empty
    /// result becomes a space. Example: "ab{c" gives "ABC".
    /// </summary>
    public static string NormaliseInput(string s, bool amiga)
    {
        if (amiga)
            return s.Length != 0 ? s : " ";
        var text = new StringBuilder();
        foreach (char ch in s)
        {
            if (ch < ' ' || ch > 'z')
                continue;
            if (text.Length == 40)
                break;
            text.Append(ch >= 'a' && ch <= 'z' ? (char)(ch - 32) : ch);
        }
        return text.Length != 0 ? text.ToString() : " ";
    }

    /// <summary>
    /// FetchCode gives null outside the script area, and that becomes an EclVmFault.
    /// </summary>
    private byte FetchByte(int address, string what) =>
        Memory.FetchCode(address) ?? throw new EclVmFault($"{what} fetch at {address & 0xFFFF:X4} is outside the script area");

    /// <summary>
    /// Decodes count operands into slots first onward and leaves Pc past them. Types 1 to 3 and
    /// 0x81 take two value bytes, and 0x81 also reads the text at that address into the next string
    /// slot. Type 0x80 takes a length byte and that many packed bytes, stores the length in the low
    /// byte and leaves the high byte as it was. Other types take one byte. Every decoded operand is
    /// added to the step trace.
    /// </summary>
    private void LoadOperands(int first, int count)
    {
        // Pc points at the opcode, so operands begin one byte after it.
        int at = Pc + 1;
        for (int i = first; i < first + count; i++)
        {
            if (i >= SlotCount)
                throw new EclVmFault($"operand index {i} beyond the slot arrays");
            byte type = FetchByte(at++, "operand type");
            _slotType[i] = type;
            _slotString[i] = 0;
            switch (type)
            {
                case 1:
                case 2:
                case 3:
                    _slotLo[i] = FetchByte(at++, "operand");
                    _slotHi[i] = FetchByte(at++, "operand");
                    break;
                case 0x81:
                    _slotLo[i] = FetchByte(at++, "operand");
                    _slotHi[i] = FetchByte(at++, "operand");
                    _slotString[i] = ++_textOperands;
                    _strings[_textOperands] = Memory.ReadText(RawWord(i));
                    break;
                case 0x80:
                {
                    int length = FetchByte(at++, "text length");
                    byte[] packed = new byte[length];
                    for (int k = 0; k < length; k++)
                        packed[k] = FetchByte(at++, "text");
                    _slotString[i] = ++_textOperands;
                    string text = EclText.Unpack(packed);
                    _strings[_textOperands] = AmigaText ? EclText.SlotAmiga(text) : EclText.Slot(text);
                    _slotLo[i] = (byte)length;
                    break;
                }
                default:
                    if (type != 0)
                        Diag($"[?] operand type {type:X2}: loader takes one byte, value undefined");
                    _slotLo[i] = FetchByte(at++, "operand");
                    break;
            }
            _loaded.Add(new EclTraceOperand(type, _slotLo[i], HasHi(type) ? _slotHi[i] : (byte?)null,
                type == 0x80 ? _strings[_slotString[i]] : null));
        }
        Pc = (ushort)at;
    }

    /// <summary>
    /// Decodes the fixed operands, the last of which gives the tail count, and runs beforeTail
    /// while the fixed values are still in the slots. Pc-- offsets the +1 in LoadOperands, so the
    /// tail is decoded from just after the fixed operands. Tail operands overwrite slots from 1,
    /// and the string numbering restarts at 1.
    /// </summary>
    private int LoadVariadic(EclOpcodeInfo info, Action? beforeTail = null)
    {
        LoadOperands(1, info.FixedCount);
        int count = Value(info.FixedCount) & 0xFF;
        if (_slotType[info.FixedCount] != 0)
            Diag($"[?] variadic count from operand type {_slotType[info.FixedCount]:X2} (never in v1.3)");
        if (count >= SlotCount)
            throw new EclVmFault($"variadic count {count} too large");
        beforeTail?.Invoke();
        Pc--;
        _textOperands = 0;
        LoadOperands(1, count);
        return count;
    }

    private static bool HasHi(byte type) => type is 1 or 2 or 3 or 0x81;

    /// <summary>
    /// Low byte plus the high byte shifted by 8, so 0x34 and 0x12 give 0x1234.
    /// </summary>
    private ushort RawWord(int i) => (ushort)(_slotLo[i] | _slotHi[i] << 8);

    private ushort DestWord(int i)
    {
        if (!HasHi(_slotType[i]))
            Diag($"[?] operand {i} of type {_slotType[i]:X2} used as an address: high byte is left over from an earlier instruction");
        return RawWord(i);
    }

    private ushort TargetWord(int i)
    {
        if (!HasHi(_slotType[i]))
            Diag($"[?] jump target operand {i} has type {_slotType[i]:X2}: high byte is left over, target undefined");
        return RawWord(i);
    }

    /// <summary>
    /// Type 0 yields its single byte. Types 2 and 0x81 yield the word itself. Types 1, 3 and 0x80
    /// read memory at the word. Any other type yields the policy's undefined value.
    /// </summary>
    private int Value(int i)
    {
        switch (_slotType[i])
        {
            case 0:
                return _slotLo[i];
            case 2:
            case 0x81:
                return RawWord(i);
            case 1:
            case 3:
                return ReadMem(RawWord(i));
            case 0x80:
                Diag($"text operand {i} used as a number: VM read at ${RawWord(i):X4} (length | old high byte); never in v1.3");
                return ReadMem(RawWord(i));
            default:
                Diag($"[?] value of operand type {_slotType[i]:X2} is undefined, using {Policy.UndefinedValue}");
                return Policy.UndefinedValue;
        }
    }

    private ushort Value16(int i) => (ushort)Value(i);

    private ushort[] Values(int first, int count)
    {
        ushort[] values = new ushort[count];
        for (int k = 0; k < count; k++)
            values[k] = (ushort)Value(first + k);
        return values;
    }

    /// <summary>
    /// VM reads go through here so that each read and its value appear in the step trace.
    /// </summary>
    private ushort ReadMem(ushort address)
    {
        ushort value = Memory.Read(address);
        _step?.Reads.Add(new EclTraceRead(address, value));
        return value;
    }

    /// <summary>
    /// Returns the slot's text when it has a string index, and otherwise the decimal form of its
    /// value.
    /// </summary>
    private string Text(int i)
    {
        if (_slotString[i] > 0)
            return _strings[_slotString[i]];
        Diag($"[?] operand {i} of type {_slotType[i]:X2} used as text: printed as its value");
        return Num(Value(i));
    }

    /// <summary>
    /// If either operand is text, string slots 1 and 2, the first two texts decoded, are compared.
    /// The Amiga rules set the flags from CompareTextAmiga and then force Ge to true. Numbers are
    /// compared through CompareOperand, left first.
    /// </summary>
    private void DoCompare()
    {
        int comparison;
        if (_slotType[1] >= 0x80 || _slotType[2] >= 0x80)
        {
            if (_slotType[1] < 0x80 || _slotType[2] < 0x80)
                Diag("COMPARE of a text with a number: string slot 2 holds an older text (never in v1.3)");
            if (AmigaText)
            {
                SetFlags(CompareTextAmiga(_strings[1], _strings[2]));
                Flags[FlagGe] = true;
                return;
            }
            comparison = CompareText(_strings[1], _strings[2]);
        }
        else
        {
            int left = CompareOperand(1);
            int right = CompareOperand(2);
            comparison = left.CompareTo(right);
        }
        SetFlags(comparison);
    }

    /// <summary>
    /// Only memory operands of types 1 and 3 take part. The previous compare's memory value is
    /// offered to Memory as UndefinedReadResidue for this read, and the finally block clears it
    /// even when the read throws. Because the left operand is read first, the right operand sees
    /// the left operand's value.
    /// </summary>
    private int CompareOperand(int i)
    {
        if (_slotType[i] is not (1 or 3))
            return Value(i);
        Memory.UndefinedReadResidue = _compareReadResidue;
        try
        {
            int value = Value(i);
            _compareReadResidue = (ushort)value;
            return value;
        }
        finally
        {
            Memory.UndefinedReadResidue = null;
        }
    }

    /// <summary>
    /// Compares the low 8 bits of each character and returns the first difference. When one string
    /// is a prefix of the other, the shorter one is less. Examples: "AB" and "AC" give -1, and "AB"
    /// and "ABC" give -1.
    /// </summary>
    public static int CompareText(string a, string b)
    {
        int common = Math.Min(a.Length, b.Length);
        for (int k = 0; k < common; k++)
        {
            int difference = (a[k] & 0xFF) - (b[k] & 0xFF);
            if (difference != 0)
                return difference;
        }
        return a.Length - b.Length;
    }

    /// <summary>
    /// Letters a to z and 0xE1 to 0xFA are folded to upper case, and bytes are treated as signed,
    /// so values from 0x80 up sort below letters. The end of a string reads as 0, and a NUL ends
    /// the comparison too. Only -1, 0 or 1 is returned. Example: "abc" and "ABC" give 0.
    /// </summary>
    public static int CompareTextAmiga(string a, string b)
    {
        static int At(string s, int i)
        {
            if (i >= s.Length)
                return 0;
            int c = s[i] & 0xFF;
            if (c is >= 0x61 and <= 0x7A or >= 0xE1 and <= 0xFA)
                c -= 32;
            return (sbyte)c;
        }

        for (int k = 0; ; k++)
        {
            int left = At(a, k);
            int right = At(b, k);
            if (left != right)
                return left > right ? 1 : -1;
            if (left == 0)
                return 0;
        }
    }

    private void SetFlags(int c)
    {
        Flags[FlagEq] = c == 0;
        Flags[FlagNe] = c != 0;
        Flags[FlagLt] = c < 0;
        Flags[FlagGt] = c > 0;
        Flags[FlagLe] = c <= 0;
        Flags[FlagGe] = c >= 0;
    }

    /// <summary>
    /// Moves Pc over the instruction at Pc without executing it. The operand count comes from the
    /// profile's skip count. Each operand is 3 bytes for the word types, 2 plus its length for
    /// 0x80, and 2 otherwise, type byte included. Opcode is set to the skipped opcode.
    /// </summary>
    private void SkipNextInstruction()
    {
        byte op = FetchByte(Pc, "skipped opcode");
        int count = Profile.Opcodes.SkipCount(op);
        int at = Pc + 1;
        for (int n = 0; n < count; n++)
        {
            byte type = FetchByte(at, "skipped operand type");
            at += type switch
            {
                1 or 2 or 3 or 0x81 => 3,
                0x80 => 2 + FetchByte(at + 1, "skipped text length"),
                _ => 2,
            };
        }
        EclOpcodeInfo? info = Profile.Opcodes.Get(op);
        if (info != null && count != info.FixedCount)
            Diag("IF skips " + Profile.Opcodes.Name(op) + " with a short operand count: resumes inside its operands");
        Opcode = op;
        Pc = (ushort)at;
    }

    /// <summary>
    /// The result delegate is evaluated after the call, so it sees values the call assigned.
    /// Awaiting input is traced as "(awaiting input)" and rethrown, so Step returns AwaitingInput.
    /// Other exceptions leave no trace entry.
    /// </summary>
    private void HostCall(string name, string[] args, Func<string>? result, Action call)
    {
        try
        {
            call();
        }
        catch (EclAwaitingInput)
        {
            _step?.HostCalls.Add(new EclTraceHostCall(name, args, "(awaiting input)"));
            throw;
        }
        _step?.HostCalls.Add(new EclTraceHostCall(name, args, result?.Invoke()));
    }

    private static string Num(int v) => v.ToString(CultureInfo.InvariantCulture);

    private static string Num(ushort v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The counter covers both targets. During a step the message goes to the step's diagnostics,
    /// and otherwise it goes to the VM's Diagnostics list.
    /// </summary>
    private void Diag(string message)
    {
        DiagnosticCount++;
        if (_step != null)
        {
            _step.Diagnostics.Add(message);
            return;
        }
        Diagnostics.Add(message);
    }
}
