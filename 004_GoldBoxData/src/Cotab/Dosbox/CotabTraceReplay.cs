using System.Globalization;
using System.Text;
using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Core.Explore;
using GoldBox.Data.Module.Cotab;
using GoldBox.Data.Por;
using GoldBox.Data.Por.Dosbox;

namespace GoldBox.Data.Cotab.Dosbox;

/// <summary>
/// Replays one captured Curse encounter step for step and reports where the
/// interpreter and the recorded DOSBox instruction trace diverge.
///
/// When the interpreter asks for a roll, the replay pauses, offers every
/// value in the range, and keeps the first that stays on the recorded path.
///
/// Verification is per instruction, not per outcome. A final state can match
/// by luck; pc, opcode, entry flags, script number and disk must match on
/// every step of the recorded run. The flags are the machine flags the
/// <see cref="GoldBox.Core.Ecl.EclTraceStep"/> records before the instruction
/// runs.
/// </summary>
public sealed class CotabTraceReplay
{
    /// <summary>Bytes per character record in a member .SAV file.</summary>
    private const int RecordSize = 422;

    /// <summary>Upper bound on replays during the roll search.</summary>
    private const int MaxAttempts = 20000;

    public CotabTraceReplay(string fixturesDir, PorGameDirectory game)
    {
        FixturesDir = fixturesDir;
        Game = game;
    }

    public string FixturesDir { get; }
    public PorGameDirectory Game { get; }

    /// <summary>The Curse 1.3 interpreter profile.</summary>
    private static EclProfile P => EclProfiles.Cotab13;

    public TextWriter? TraceOut { get; set; }

    // --- restoring a .SAVn into the interpreter's memory -------------------

    /// <summary>Finds a save file in the fixtures' saves folder, the game
    /// root or its SAVE folder.</summary>
    public string FindSave(string file)
    {
        // Searched in this order and the first existing file wins, so a fixture copy shadows the
        // game's own.
        foreach (string dir in new[] { Path.Combine(FixturesDir, "saves"), Game.Root,
                                       Path.Combine(Game.Root, "SAVE") })
        {
            var candidate = Path.Combine(dir, file);
            if (File.Exists(candidate))
                return candidate;
        }
        throw new FileNotFoundException($"save {file} not in {FixturesDir}/saves or {Game.Root}");
    }

    /// <summary>Lays the save file into the interpreter's memory: the grid,
    /// the two support-cell blocks, the script area, position/facing/mode,
    /// and the party from its member files. Returns whether the screen is to
    /// be redrawn.</summary>
    public static bool ApplySave(EclVm vm, string path, string gameRoot)
    {
        EclMemory m = vm.Memory;
        var b = File.ReadAllBytes(path);
        // Layout: disk byte at 0, 1024 cells at 1, 1024 at 2049, 512 at 4097, 7680 script bytes at
        // 5121, position from 12801, party from 12820. Any other length is rejected before memory
        // is touched.
        if (b.Length != CotabSaveGame.Size)
            throw new InvalidDataException($"{path}: {b.Length} bytes, a Curse v1.3 save has 13,149");

        m.Disk = b[0];
        for (int i = 0; i < 1024; i++)
            m.Cells4900[i] = BitConverter.ToUInt16(b, CotabSaveGame.Off4B00 + 2 * i);
        for (int i = 0; i < 1024; i++)
            m.Cells6B00[i] = BitConverter.ToUInt16(b, CotabSaveGame.Off7C00 + 2 * i);
        for (int i = 0; i < 512; i++)
            m.Cells9700[i] = BitConverter.ToUInt16(b, CotabSaveGame.Off7A00 + 2 * i);
        b.AsSpan(CotabSaveGame.OffScript, CotabSaveGame.ScriptSize).CopyTo(m.ScriptArea);

        m.Position.X = b[12801];
        m.Position.Y = b[12802];
        m.Position.Facing = b[12803];
        m.Position.WallAhead = b[12804];
        m.Position.EventByte = b[12805];
        m.PreviousGameMode = b[CotabSaveGame.OffPreviousMode];
        m.GameMode = b[CotabSaveGame.OffMode];

        var party = new EclParty();
        string dir = Path.GetDirectoryName(path)!;
        int numChars = b[CotabSaveGame.OffPartySize];
        for (int slot = 0; slot < numChars; slot++)
        {
            // Each party slot is 41 bytes, so slot 2 starts at 12821 + 82 = 12903.
            int rec = CotabSaveGame.OffNames + 41 * slot;
            // Pascal string at the start of the record: one length byte, then the name.
            int len = b[rec];
            string name = Encoding.ASCII.GetString(b, rec + 1, len);
            // The member file can sit beside the save, in the game root or its SAVE folder.
            string memberPath = new[] { dir, gameRoot, Path.Combine(gameRoot, "SAVE") }
                .Select(d => Path.Combine(d, name + ".SAV")).FirstOrDefault(File.Exists)
                ?? throw new FileNotFoundException($"member file {name}.SAV not found");
            // Member files are read as 422-byte character records.
            var ch = new EclCharacter(File.ReadAllBytes(memberPath), RecordSize);
            // Effect list, if the member has one.
            string fx = Path.ChangeExtension(memberPath, ".FX");
            if (File.Exists(fx))
                ch.Effects.AddRange(File.ReadAllBytes(fx).Chunk(9));
            party.Members.Add(ch);
        }
        party.CurrentIndex = 0;
        m.Party = party;

        // Only the low byte of the saved cell names the script; the disk comes from the save's
        // first byte.
        vm.SetCurrentScript(m.Read(P.Cells.OldScriptId) & 0xFF, b[0]);

        // Redraw when a picture had been loaded, the game mode is live and
        // the saved view top is positive.
        return m.Read(P.Cells.ViewFlag) != 0 && b[CotabSaveGame.OffMode] != 0
               && BitConverter.ToInt16(b, 12808) > 0;
    }

    // --- replay ------------------------------------------------------------

    private AreaMap? Map(EclMemory m) => Game.LoadMap(m.Disk, m.Read(19397));

    /// <summary>
    /// Result of one replay: the VM's steps, the disk before each, the rolls answered, and the
    /// range of the roll left unanswered, if any.
    /// </summary>
    private sealed class Attempt
    {
        /// <summary>The VM's steps.</summary>
        public required ListTraceSink Sink { get; init; }
        public required DiskSink Disks { get; init; }
        public EclStopReason Stop { get; set; }
        public ushort? RollNeeded { get; set; }
        public List<(ushort Range, ushort Value)> Rolls { get; } = new();
        public List<string> Notes { get; } = new();
    }

    /// <summary>Loads script blocks from any disk of the game directory.</summary>
    private sealed class AnyDisk : IEclScriptSource
    {
        private readonly PorGameDirectory _dir;
        public AnyDisk(PorGameDirectory dir) => _dir = dir;

        public byte[] LoadBlock(int disk, int script) => _dir.LoadBlock(disk, script);
    }

    private sealed class Tee : IEclTraceSink
    {
        private readonly IEclTraceSink _a, _b;
        public Tee(IEclTraceSink a, IEclTraceSink b) { _a = a; _b = b; }
        public void Step(EclTraceStep step) { _a.Step(step); _b.Step(step); }
        public void Event(string kind, IReadOnlyDictionary<string, string> fields)
        { _a.Event(kind, fields); _b.Event(kind, fields); }
    }

    /// <summary>Records which disk was current before every step.</summary>
    private sealed class DiskSink : IEclTraceSink
    {
        private readonly EclMemory _mem;
        private byte _last;
        public DiskSink(EclMemory memory) { _mem = memory; _last = memory.Disk; }
        public List<byte> Before { get; } = new();
        /// <summary>
        /// The disk is read after the previous step or event, so Before[i] is the disk current when
        /// step i began. The entries line up one-to-one with the recorded steps.
        /// </summary>
        public void Step(EclTraceStep step) { Before.Add(_last); _last = _mem.Disk; }
        /// <summary>
        /// Host events can switch disks between steps, so they refresh the value too.
        /// </summary>
        public void Event(string kind, IReadOnlyDictionary<string, string> fields) => _last = _mem.Disk;
    }

    /// <summary>One attempt at the whole trace with a roll answer prefix.</summary>
    private Attempt Run(CotabTraceScenario s, IReadOnlyList<ushort> rollPrefix,
                        IEclTraceSink? extraSink = null)
    {
        // Every attempt starts from fresh memory, host and VM and replays all actions from the
        // first, so attempts share no state.
        var memory = new EclMemory(null, P);
        var host = new ScriptedEclHost { StopWhenInputMissing = true };
        var sink = new ListTraceSink();
        var disks = new DiskSink(memory);
        var vm = new EclVm(memory, host) { Scripts = new AnyDisk(Game) };
        // Both sinks see every step, which keeps Sink.Steps and Disks.Before the same length.
        vm.Trace = extraSink == null ? new Tee(sink, disks) : new Tee(new Tee(sink, disks), extraSink);
        var at = new Attempt { Sink = sink, Disks = disks };
        AreaMap? map = null;
        // Always evaluate the map from live memory.
        host.MapLoaded = _ => map = Map(memory) ?? map;
        vm.ScriptSwitchEventByte = afterInit =>
        {
            if (afterInit) map = Map(memory) ?? map;   // 16EA after the maintenance block
            return map == null ? (byte)0 : (byte)map.Event(memory.Position.X, memory.Position.Y);
        };

        int next = 0;
        host.RandomOverride = range =>
        {
            // Past the prefix, the throw unwinds out of the VM to the catch below. Each attempt
            // therefore ends at its first unanswered roll and reports that roll's range.
            if (next >= rollPrefix.Count) throw new RollNeeded(range);
            at.Rolls.Add((range, rollPrefix[next]));
            return rollPrefix[next++];
        };

        // Follows the scripts a run switched to.
        EclStopReason FollowQueuedLaunch(EclRunResult r)
        {
            // Script switches are followed only when the run switched; otherwise the run's own
            // result stands.
            if (vm.ScriptChanged) r = vm.FollowScriptChanges(100000, 32);
            return r.Reason;
        }

        try
        {
        // Actions run in order. Any stop other than waiting for input or having no script ends the
        // replay early.
        foreach (CaptureAction action in s.Actions)
        {
            switch (action)
            {
                case LoadSaveAction ls:
                    {
                        string path = FindSave(ls.SaveFile);
                        map = ApplySave(vm, path, Game.Root) ? Map(memory) : null;
                        at.Stop = vm.RunLoadedGame(100000).Reason;
                    }
                    break;
                case AnswersAction ans:
                    foreach (ushort key in ans.Choices)
                        host.MenuChoices.Enqueue(key);
                    break;
                case RunVectorAction rv:
                    if (rv.Vector is 0 or 1) vm.CommandRead();
                    at.Stop = FollowQueuedLaunch(vm.RunVector(rv.Vector, 100000));
                    break;
                case CotabTurnAction turn:
                    // Only the facing and the wall ahead change.
                    memory.Position.Facing = turn.Facing;
                    // Without a map, the previous wall byte is left as it was.
                    if (map != null) memory.Position.WallAhead =
                        (byte)map.Wall(memory.Position.X, memory.Position.Y, turn.Facing);
                    break;
                case CotabStepAction move:
                {
                    vm.CommandRead();
                    // Cell CharacterView+725 carries move.LeavesMap as 1 or 0 before the move
                    // vector runs.
                    memory.Write((ushort)(P.Cells.CharacterView + 725), move.LeavesMap ? (ushort)1 : (ushort)0);
                    var moved = vm.RunVector(0, 100000);
                    bool switched = vm.ScriptChanged;
                    at.Stop = FollowQueuedLaunch(moved);
                    // Arrival placement below happens only when the move did not switch scripts
                    // and stopped on input or with no script.
                    if (switched) break;       // the move's own script ran
                    switch (at.Stop)
                    {
                        case EclStopReason.AskedForHostInput:
                        case EclStopReason.NoScript:
                            // Keep the former coordinates, then place the party on the arrival cell.
                            memory.Write(19440, (ushort)unchecked((sbyte)memory.Position.X));
                            memory.Write(19441, (ushort)unchecked((sbyte)memory.Position.Y));
                            memory.Position.X = move.X;
                            memory.Position.Y = move.Y;
                            memory.Position.Facing = move.Facing;
                            // Without a map, the wall and event bytes fall back to 0.
                            memory.Position.WallAhead = (byte)(map?.Wall(move.X, move.Y, move.Facing) ?? 0);
                            memory.Position.EventByte = (byte)(map?.Event(move.X, move.Y) ?? 0);
                            vm.CommandRead();
                            at.Stop = FollowQueuedLaunch(vm.RunVector(1, 100000));
                            break;
                    }
                    break;
                }
                // Any other action type aborts the replay with an exception rather than being
                // skipped.
                default: throw new ArgumentException($"{action.GetType().Name} is not a Curse trace action");
            }
            if (at.Stop is not (EclStopReason.AskedForHostInput or EclStopReason.NoScript))
                break;
        }
        }
        catch (RollNeeded rn) { at.RollNeeded = rn.Range; }
        return at;
    }


    // --- comparison --------------------------------------------------------

    /// <summary>A recorded instruction and an interpreter step agree when pc,
    /// opcode and entry flags match, and script and disk too where the trace
    /// records them.</summary>
    private static bool Same(E9TraceLine t, EclTraceStep st, byte disk) =>
        t.Pc == st.Pc && t.Op == st.Op
        && (t.Flags == E9TraceLine.PackFlags(st.FlagsIn))
        && (t.Script < 0 || t.Script == st.Script)
        && (t.Disk < 0 || t.Disk == disk);

    /// <summary>Searches for a roll schedule that keeps the replay on the
    /// recorded instruction trace. Returns at the first full match; otherwise
    /// reports the furthest point reached, describing the first divergence.</summary>
    public CaptureReport Compare(CotabTraceScenario s)
    {
        // Trace files are joined in the listed order into one instruction stream.
        var trace = s.TraceFiles.SelectMany(f => E9TraceLine.ReadFile(Path.Combine(FixturesDir, f))).ToList();
        int attempts = 0;
        (List<ushort> Prefix, Attempt At, int Matched)? best = null;

        // Counts the leading steps that match the trace. Mismatch is set on the first differing
        // step and also when the VM runs past the end of the trace. Stopping short is not a
        // mismatch.
        int Matched(Attempt at, out bool mismatch)
        {
            int matched = 0;
            mismatch = false;
            foreach (EclTraceStep st in at.Sink.Steps)
            {
                // Here matched equals the step index, so it also indexes the disk list.
                if (matched < trace.Count && Same(trace[matched], st, at.Disks.Before[matched])) matched++;
                else { mismatch = true; break; }
            }
            return matched;
        }

        bool Try(List<ushort> prefix)
        {
            if (++attempts > MaxAttempts) return false;
            var at = Run(s, prefix);
            int matched = Matched(at, out bool mismatch);
            // The comparison is strictly greater, so ties keep the earlier attempt. The prefix is
            // copied because the caller keeps changing it.
            if (best == null || matched > best.Value.Matched)
                best = (new List<ushort>(prefix), at, matched);
            // The run is fixed up to its unanswered roll, so no longer prefix can undo a mismatch
            // already seen.
            if (mismatch) return false;                                 // dead branch
            // No pending roll means the run ended on its own. It is a match only if every trace
            // line was matched.
            if (at.RollNeeded is not { } range) return matched == trace.Count;
            // Candidates go in ascending order, so the first schedule found uses the smallest
            // values that stay on track. A range of 0 offers none.
            for (ushort v = 0; v < range; v++)
            {
                prefix.Add(v);
                // This run screens the value and is kept when it gets furthest; Try then replays
                // the same prefix to search deeper.
                var childAttempt = Run(s, prefix);
                attempts++;
                int childMatched = Matched(childAttempt, out bool childMismatch);
                if (best == null || childMatched > best.Value.Matched)
                    best = (new List<ushort>(prefix), childAttempt, childMatched);
                if (!childMismatch && Try(prefix)) return true;
                prefix.RemoveAt(prefix.Count - 1);
                // Once the budget is spent, the whole search stops, not just this level.
                if (attempts > MaxAttempts) return false;
            }
            return false;
        }

        bool ok = Try(new List<ushort>());
        // The first Try call always runs once, so best is set.
        var (prefix, a, matched) = best!.Value;
        var report = new CaptureReport
        {
            Name = s.Name,
            VmSteps = a.Sink.Steps.Count,
            StopReason = a.RollNeeded is { } rn ? $"needs a roll (range {rn})" : a.Stop.ToString(),
            TraceMatched = matched,
            TraceTotal = trace.Count,
            Outcome = ok ? CaptureOutcome.Match : CaptureOutcome.Diverged
        };
        report.Notes.AddRange(a.Notes);
        foreach (var (range, value) in a.Rolls) report.Rolls.Add($"{range}→{value}");
        // Screening runs also count toward the budget, so the count can pass the limit.
        if (attempts > MaxAttempts)
            report.Notes.Add($"roll search stopped after {MaxAttempts} replays");

        if (!ok)
        {
            report.FirstDivergence = Describe(trace, a.Sink.Steps, a.Disks.Before, matched);
            report.Divergences.Add(report.FirstDivergence);
            if (s.Why != null) report.Notes.Add("expected: " + s.Why);
        }

        if (TraceOut != null)
            Run(s, prefix, new JsonlTraceWriter(TraceOut));
        return report;
    }

    /// <summary>The instruction the interpreter did not produce, the one it
    /// produced instead, and the few around them.</summary>
    private static string Describe(List<E9TraceLine> trace, List<EclTraceStep> steps, List<byte> disks, int n)
    {
        static string T(E9TraceLine t) => $"{t.Pc:X4} {t.Op:X2} {t.FlagString} s{t.Script} d{t.Disk}";
        string V(EclTraceStep x) => $"{x.Pc:X4} {x.Op:X2} {JsonlTraceWriter.FlagString(x.FlagsIn)} s{x.Script} d{disks[steps.IndexOf(x)]} {EclOpcodes.Name(x.Op)}";

        var b = new StringBuilder();
        // n is the first unmatched index. If both sides have a line there, they disagree;
        // otherwise one side ran out.
        if (n < steps.Count && n < trace.Count)
            b.Append(CultureInfo.InvariantCulture, $"instruction {n}: VM {V(steps[n])}, DOSBox {T(trace[n])}");
        else if (n >= steps.Count)
            b.Append(CultureInfo.InvariantCulture, $"VM stopped after {steps.Count} instructions; DOSBox continues with {(n < trace.Count ? T(trace[n]) : "(end)")}");
        else
            b.Append(CultureInfo.InvariantCulture, $"trace ends after {trace.Count} instructions; VM continues at {steps[n].Pc:X4}");

        b.Append("; context:");
        // The window shows five lines before and three after, e.g. n = 10 shows 5 to 13. A side
        // with no line there shows "-".
        for (int i = Math.Max(0, n - 5); i <= n + 3; i++)
        {
            string t = i < trace.Count ? T(trace[i]) : "-";
            string v = i < steps.Count ? V(steps[i]) : "-";
            b.Append(CultureInfo.InvariantCulture, $"\n    {(i == n ? ">" : " ")}{i,4}  DOSBox {t,-26} VM {v}");
        }
        // Host detail for the diverging instruction, if it is a host call.
        if (n < steps.Count)
        {
            foreach (var h in steps[n].HostCalls)
                b.Append("\n    VM host call: ").Append(h.Name).Append(' ').Append(string.Join(" ", h.Args));
            foreach (var d in steps[n].Diagnostics)
                b.Append("\n    VM diagnostic: ").Append(d);
        }
        return b.ToString();
    }

    /// Thrown from the host delegate so the replay can pause, offer the
    /// next candidate value and run again.
    private sealed class RollNeeded : Exception
    {
        public RollNeeded(ushort range) { Range = range; }
        public ushort Range { get; }
    }
}
