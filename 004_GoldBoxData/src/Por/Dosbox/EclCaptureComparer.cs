/*
 * Replays a capture scenario through the ECL VM, built fresh for each run from the game content
 * and a party save, and compares the outcome with what DOSBox recorded. Run carries out the
 * scenario's actions in order and returns an Attempt holding the VM, its host, the step list and
 * any roll it could not serve. CompareState runs it once for each candidate count of host draws
 * and keeps the report with the fewest divergences. CompareTrace instead grows a list of roll
 * values depth-first, replaying for each candidate, until the VM's steps cover the whole recorded
 * trace or MaxAttempts is passed. Both finish by replaying the chosen run once more into TraceOut
 * when it is set.
 */
using System.Globalization;
using System.Text;
using GoldBox.Core.Doors;
using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Data.Games;

namespace GoldBox.Data.Por.Dosbox;

/// <summary>
/// Replays capture scenarios through the ECL VM and compares the result against DOSBox captures.
///
/// CompareState checks where the program stopped and what it left in memory against the DOSBox
/// after capture, searching the number of host draws when the scenario names a range.
///
/// CompareTrace walks the VM's steps next to a recorded instruction trace, searching the values of
/// the $0A rolls that keep the VM on the trace.
/// </summary>
public sealed class EclCaptureComparer(string fixturesDir, IGameContent game)
{
    /// <summary>The fixtures directory: saves, captures and traces.</summary>
    public string FixturesDir { get; } = fixturesDir;

    /// <summary>The game content the VM runs.</summary>
    public IGameContent Content { get; } = game;

    /// <summary>The roll search's replay cap, in runs of the trace.</summary>
    public int MaxAttempts { get; set; } = 20000;

    /// <summary>Where the state run's interpreter trace goes, one JSON line per step.</summary>
    public TextWriter? TraceOut { get; set; }

    /// <summary>Dispatches on the capture's kind.</summary>
    public CaptureReport Compare(CaptureScenario s) => s.IsTrace ? CompareTrace(s) : CompareState(s);

    // ---- fixtures -----------------------------------------------------------------------------

    private string CapturePath(string capture, string part) => Path.Combine(FixturesDir, capture, part);

    /// <summary>
    /// Looks in the fixtures' saves folder first. Otherwise an 11-character name such as
    /// SAVGAMA.DAT passes its character at index 6 ('A' here) to the shipped-save loader. If that
    /// yields nothing too, it throws FileNotFoundException.
    /// </summary>
    private (PorSaveGame Raw, EclParty Party) OpenSave(string file)
    {
        string saves = Path.Combine(FixturesDir, "saves");
        string local = Path.Combine(saves, file);
        if (File.Exists(local))
        {
            var raw = PorSaveGame.Open(local);
            // The party is read from the raw save, with the fixtures' saves folder as the one
            // directory handed to the loader.
            return (raw, PorParty.Load(raw, new[] { saves }));
        }

        // Falls through to the registered content.
        (PorSaveGame Raw, EclParty Party)? shipped = file.Length == 11 ? PorShippedSave.Open(Content, file[6]) : null;
        return shipped ?? throw new FileNotFoundException("save " + file + " not in the fixtures or " + Content.Origin);
    }

    /// <summary>
    /// PartyA maps to SAVGAMA.DAT; every other value falls to SAVGAMB.DAT.
    /// </summary>
    private EclParty LoadParty(CaptureParty p) => OpenSave(p == CaptureParty.PartyA ? "SAVGAMA.DAT" : "SAVGAMB.DAT").Party;

    // ---- Run: one replay of the VM ------------------------------------------------------------

    /// <summary>A roll's whole range falls outside the values DOSBox could have drawn.</summary>
    private sealed class RollNeeded(ushort range) : Exception
    {
        /// <summary>
        /// Run catches this and copies Range into Attempt.RollNeeded. That is how the roll search
        /// learns how many candidate values, 0 through Range-1, to try next.
        /// </summary>
        public ushort Range { get; } = range;
    }

    /// <summary>
    /// One replay's objects and results. RollNeeded is set only when a roll prefix ran out. Rolls
    /// holds each (range, value) pair the prefix served, in draw order.
    /// </summary>
    private sealed class Attempt
    {
        public required EclVm Vm { get; init; }
        public required ScriptedEclHost Host { get; init; }
        public required EncounterHost Encounter { get; init; }
        public required ListTraceSink Sink { get; init; }
        public EclStopReason Stop { get; set; }
        public ushort? RollNeeded { get; set; }
        public List<string> Notes { get; } = [];
        public List<(ushort Range, ushort Value)> Rolls { get; } = [];
    }

    /// <summary>Forwards every step to two sinks - the list the comparison reads and a stream.</summary>
    private sealed class TeeSink(IEclTraceSink a, IEclTraceSink b) : IEclTraceSink
    {
        /// <summary>
        /// The list sink is always passed first, so it has the step before the stream writer sees
        /// it.
        /// </summary>
        public void Step(EclTraceStep step) { a.Step(step); b.Step(step); }
        public void Event(string kind, IReadOnlyDictionary<string, string> fields) { a.Event(kind, fields); b.Event(kind, fields); }
    }

    /// <summary>Replays the scenario. rollPrefix is the values handed to successive $0A rolls.</summary>
    private Attempt Run(CaptureScenario s, int hostDraws, IReadOnlyList<ushort>? rollPrefix, IEclTraceSink? extraSink = null)
    {
        // Every call builds its own memory, host, UI, encounter host and VM. Writes made in one
        // replay cannot reach the next; only Content is shared.
        var memory = new EclMemory(profile: Content.VmProfile) { Party = LoadParty(s.Party) };
        var host = new ScriptedEclHost { StopWhenInputMissing = true };
        // The encounter UI reads the host's MenuChoices queue, so choices queued by an
        // AnswersAction serve both menus.
        var ui = new ScriptedEncounterUi(host.MenuChoices) { StopWhenInputMissing = true };
        var encounter = new EncounterHost(memory, host, ui, new RecordingCombatRunner(), new PorEncounterData(Content));

        var sink = new ListTraceSink();
        EclVm vm = new(memory, encounter, profile: null)
        {
            Scripts = Content,
            Trace = extraSink is null ? sink : new TeeSink(sink, extraSink),
        };
        // The content's level tables, or null when it has no program, are wired into the VM's
        // effects.
        FightKit.WireLevels(vm.Effects, Content.Program()?.LevelTables());
        // The lambda reads vm.CurrentScript at call time, so the encounter host always sees the
        // script running now.
        encounter.CurrentBlock = () => vm.CurrentScript;
        // A newly loaded map, or a script that named a new area, brings that area's walls.
        host.MapLoaded = _ => encounter.Map = GeoMap(memory) ?? encounter.Map;
        encounter.Vm = vm;
        // After a script switch's init, the map is reloaded from the area byte at $49C5, keeping
        // the old map when none loads. The event byte under the party is returned either way.
        vm.ScriptSwitchEventByte = afterInit =>
        {
            if (afterInit) encounter.Map = GeoMap(memory) ?? encounter.Map;
            return encounter.EventByteHere();
        };

        var att = new Attempt { Vm = vm, Host = host, Encounter = encounter, Sink = sink };

        // A null prefix leaves the host to its own generator; a roll search passes a list, even an
        // empty one, so every draw comes from it.
        if (rollPrefix is not null)
        {
            // Each $0A draw takes the next prefix value and records it. When there is none left the
            // run needs a draw the values can no longer satisfy, so it stops and says which one.
            var next = 0;
            host.RandomOverride = range =>
            {
                if (next >= rollPrefix.Count) throw new RollNeeded(range);
                var v = rollPrefix[next++];
                att.Rolls.Add((range, v));
                return v;
            };
        }

        // When the scenario starts from a captured state, that state is applied to the VM and its
        // notes go into the report. The captured map planes, if any, replace the encounter's map.
        if (s.StartFromBefore)
        {
            // The start state is the before capture of the named scenario (default: this one).
            var before = new DosboxVmState(CapturePath(s.BeforeFrom ?? s.Name, "before"));
            if (s.BeforeFrom is not null) att.Notes.Add("start state from " + s.BeforeFrom + "/before");
            att.Notes.AddRange(before.ApplyTo(vm));
            if (before.GeoPlanes is { } planes)
                encounter.Map = new MapPlanes(planes);
            // Only a state run seeds the host generator from the captured RandSeed. A roll search
            // must take its values from the prefix instead.
            if (rollPrefix is null) host.Rng = new TurboPascalRandom(before.RandSeed);
        }

        try
        {
            // Actions run in the scenario's order. Only LoadSave and RunVector change Stop, and
            // the check after the switch ends the replay on any stop other than Halted or
            // Returned.
            foreach (var action in s.Actions)
            {
                switch (action)
                {
                    case LoadSaveAction ls:
                        {
                            var save = OpenSave(ls.SaveFile);
                            // The load runs under a 100000-step cap, like the vector runs below.
                            att.Stop = save.Raw.LoadGame(vm, 100000).Reason;
                            // ??= keeps a map already set by the captured state or by MapLoaded;
                            // it loads from $49C5 only when there is none.
                            encounter.Map ??= GeoMap(memory);
                            break;
                        }
                    case RunVectorAction rv:
                        {
                            if (rv.Vector is 0 or 1) vm.CommandRead();
                            var result = vm.RunVector(rv.Vector, 100000);
                            // A vector that switches scripts is followed through the switches, and
                            // Stop takes the followed result.
                            if (vm.ScriptChanged)
                            {
                                att.Notes.Add($"vector {rv.Vector} switched scripts; following");
                                result = vm.FollowScriptChanges(100000, 32);
                            }
                            att.Stop = result.Reason;
                            break;
                        }
                    case StepAction step:
                        // The old position goes to $49F0/$49F1. While $6DC9 is 255 or more it is
                        // cleared and the party stays; otherwise the party lands on the destination.
                        memory.Write(AreaLoop.PreviousX, memory.Position.X);
                        memory.Write(AreaLoop.PreviousY, memory.Position.Y);
                        if (memory.Read(AreaLoop.CancelStep) >= 255)
                        {
                            memory.Write(AreaLoop.CancelStep, 0);
                            break;
                        }
                        // An explicit five-value destination is, in order: X, Y, facing, wall
                        // ahead, event byte. Without it the position comes from the after capture
                        // named by PositionFrom, or else this scenario's.
                        if (step.To is { Length: 5 } to)
                        {
                            memory.Position.X = to[0];
                            memory.Position.Y = to[1];
                            memory.Position.Facing = to[2];
                            memory.Position.WallAhead = to[3];
                            memory.Position.EventByte = to[4];
                            break;
                        }
                        SetPosition(memory, step.PositionFrom ?? s.Name);
                        break;
                    case ForwardKeyAction:
                        {
                            // $6DD5: whether the square ahead lies off the map.
                            var pos = memory.Position;
                            bool leaves;
                            // Full planes (1024 entries or more) let DoorMap decide. Otherwise
                            // facings 0, 2, 4 and 6 step north, east, south and west on a 16x16
                            // grid, and other facings stay put. For example, X=15 facing 2 gives
                            // nx=16, which leaves the map.
                            if (encounter.Map is MapPlanes map && map.Planes is { Length: >= 1024 })
                            {
                                leaves = DoorMap.LeavesMap(map.Planes, pos.X, pos.Y, pos.Facing);
                            }
                            else
                            {
                                int nx = pos.X + (pos.Facing switch { 2 => 1, 6 => -1, _ => 0 });
                                int ny = pos.Y + (pos.Facing switch { 0 => -1, 4 => 1, _ => 0 });
                                leaves = nx < 0 || nx > 15 || ny < 0 || ny > 15;
                                att.Notes.Add("forward key: no map planes, $6DD5 from the grid alone");
                            }
                            memory.Write(EclVm.EdgeStepCell, (ushort)(leaves ? 1 : 0));
                            break;
                        }
                    case HostDrawsAction d:
                        // The host's own $0A draws: skip as many as this run searches.
                        host.Rng?.Skip(hostDraws);
                        break;
                    case AnswersAction a:
                        foreach (var v in a.Choices)
                            host.MenuChoices.Enqueue(v);
                        break;
                    case MoveAction mv:
                        SetPosition(memory, mv.PositionFrom ?? s.Name);
                        break;
                }
                if (att.Stop is not (EclStopReason.Halted or EclStopReason.Returned)) break;
            }
        }
        catch (RollNeeded need)
        {
            att.RollNeeded = need.Range;
        }
        return att;
    }

    /// <summary>
    /// The area number at $49C5 is looked up on the current disk. When the content has no such map
    /// the result is null, and callers keep their old map.
    /// </summary>
    private MapPlanes? GeoMap(EclMemory memory)
    {
        AreaMap? map = Content.LoadMap(memory.Disk, memory.Read(0x49C5));
        return map is null ? null : new MapPlanes(map.PlanesArray);
    }

    /// <summary>
    /// All five position fields are copied from the named capture's after state.
    /// </summary>
    private void SetPosition(EclMemory memory, string capture)
    {
        var after = new DosboxVmState(CapturePath(capture, "after"));
        var p = after.Position;
        memory.Position.X = p.X;
        memory.Position.Y = p.Y;
        memory.Position.Facing = p.Facing;
        memory.Position.WallAhead = p.WallAhead;
        memory.Position.EventByte = p.EventByte;
    }

    // ---- state comparison ---------------------------------------------------------------------

    private CaptureReport CompareState(CaptureScenario s)
    {
        var dosbox = new DosboxVmState(CapturePath(s.Name, "after"));
        var draws = s.Actions.OfType<HostDrawsAction>().FirstOrDefault();
        int low = draws?.Min ?? 0;
        int high = draws?.Max ?? 0;

        (CaptureReport Report, int Count)? best = null;
        // Host draw counts from Min to Max inclusive are each replayed. For example, Min 2 and Max
        // 5 run 2, 3, 4 and 5 unless one has no divergences. The strict < keeps the earliest count
        // on a tie. Without a HostDrawsAction there is a single run with zero draws.
        for (int d = low; d <= high; d++)
        {
            var at = Run(s, d, null);
            var r = Evaluate(s, at, dosbox);
            if (draws is not null) r.HostDraws = d;
            int n = r.Divergences.Count;
            if (best is null || n < best.Value.Count) best = (r, n);
            if (n == 0) break;
        }
        var report = best!.Value.Report;
        if (draws is not null) report.Notes.Add($"host draws ({draws.Why}) searched in {low}..{high}");

        if (TraceOut is not null)
            Run(s, report.HostDraws ?? 0, null, new JsonlTraceWriter(TraceOut));
        return report;
    }

    private CaptureReport Evaluate(CaptureScenario s, Attempt at, DosboxVmState after)
    {
        var vm = at.Vm;
        var rep = new CaptureReport { Name = s.Name, VmSteps = at.Sink.Steps.Count, StopReason = at.Stop.ToString() };
        rep.Notes.AddRange(at.Notes);

        // The CLOCK minutes the script handed the host, for the report.
        var clocks = at.Host.Calls.Where(c => c.StartsWith("Clock ", StringComparison.Ordinal)).Select(c => c[6..]).ToList();
        if (clocks.Count > 0) rep.Notes.Add("CLOCK minutes passed to the host: " + string.Join(", ", clocks));

        foreach (var (range, value) in at.Host.RandomLog) rep.Rolls.Add($"{range}→{value}");

        void Check(string what, string vmValue, string boxValue)
        {
            if (vmValue != boxValue) rep.Divergences.Add($"{what}: VM {vmValue}, DOSBox {boxValue}");
        }

        // Here the before and after captures are compared with each other, not with the VM. The
        // outcome is Skip only when the VM took no steps and the captured PC did not move;
        // anything else is Diverged.
        if (s.AllHost)
        {
            // The capture's change is host-owned output: report what changed instead of claiming a match.
            var before = new DosboxVmState(CapturePath(s.Name, "before"));
            foreach (var a in DosboxVmState.Addresses())
            {
                int? was = before.Cell(a);
                if (was != after.Cell(a))
                    rep.HostOwned.Add($"${a:X4} {before.Cell(a)} → {after.Cell(a)} (inside the host call at PC {before.Pc:X4})");
            }
            if (before.RandSeed != after.RandSeed)
            {
                // The before seed is stepped forward up to a million draws looking for the after
                // seed. The report shows "?" when the search does not reach it.
                long? steps = TurboPascalRandom.StepsBetween(before.RandSeed, after.RandSeed, 1_000_000);
                rep.HostOwned.Add($"RandSeed advanced {steps?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?"} draws");
            }
            rep.Outcome = at.Sink.Steps.Count == 0 && before.Pc == after.Pc ? CaptureOutcome.Skip : CaptureOutcome.Diverged;
            return rep;
        }

        // Every captured address is compared, and both the capture and VM memory are expected to
        // hold a value for each one.
        foreach (ushort a in DosboxVmState.Addresses())
        {
            ushort dosboxValue = after.Cell(a)!.Value;
            ushort vmValue = vm.Memory.Cell(a)!.Value;
            if (dosboxValue == vmValue) continue;
            // A cell inside one of the scenario's host cell ranges is host-owned output, not a divergence.
            var hostRange = s.HostCells.FirstOrDefault(h => a >= h.Low && a <= h.High);
            string line = $"${a:X4} VM {vmValue}, DOSBox {dosboxValue} ({WhoWrote(at, a)})";
            if (hostRange.Why is not null) rep.HostOwned.Add(line + " — " + hostRange.Why);
            else rep.Divergences.Add(line);
        }
        Check("PC", vm.Pc.ToString("X4", CultureInfo.InvariantCulture), after.Pc.ToString("X4", CultureInfo.InvariantCulture));
        Check("opcode", vm.Opcode.ToString("X2", CultureInfo.InvariantCulture), after.Opcode.ToString("X2", CultureInfo.InvariantCulture));
        Check(
            "previous opcode",
            vm.PreviousOpcode.ToString("X2", CultureInfo.InvariantCulture),
            after.PreviousOpcode.ToString("X2", CultureInfo.InvariantCulture)
        );
        Check("flags", JsonlTraceWriter.FlagString(vm.Flags), JsonlTraceWriter.FlagString(after.Flags));
        // Only whether the GOSUB stack is empty is compared, not its depth.
        Check("GOSUB stack", vm.StackDepth == 0 ? "empty" : "non-empty", after.GosubStackEmpty ? "empty" : "non-empty");
        Check("disk", vm.Memory.Disk.ToString(CultureInfo.InvariantCulture), after.Disk.ToString(CultureInfo.InvariantCulture));
        Check("script", vm.CurrentScript.ToString(CultureInfo.InvariantCulture), after.Script_.ToString(CultureInfo.InvariantCulture));

        // Position: the VM's party record against the one the captured state holds.
        var p = after.Position;
        var me = vm.Memory.Position;
        Check(
            "position",
            $"{me.X},{me.Y} f{me.Facing}",
            $"{p.X},{p.Y} f{p.Facing}"
        );
        Check("wall ahead / event byte ($C04E/$C04F)", $"{me.WallAhead}/{me.EventByte}", $"{p.WallAhead}/{p.EventByte}");

        // When seeds differ, the VM's seed is stepped forward up to 100000 draws to tell how many
        // draws the VM fell short. The generator is null whenever no before state seeded it.
        var rng = at.Host.Rng;
        if (rng is not null)
        {
            if (rng.Seed != after.RandSeed)
            {
                long? extra = TurboPascalRandom.StepsBetween(rng.Seed, after.RandSeed, 100_000);
                rep.Divergences.Add($"RandSeed: VM {rng.Seed:X8} after {rng.Draws} draws, DOSBox {after.RandSeed:X8}" +
                    (extra is null ? "" : $" ({extra} more draws)"));
            }
        }
        else rep.Notes.Add("no RandSeed in the starting state (save load): rolls not checked");

        rep.FirstDivergence = rep.Divergences.FirstOrDefault();
        // A run with no divergences but no VM steps is reported as Skip, not Match.
        rep.Outcome = rep.Divergences.Count == 0 ? (at.Sink.Steps.Count == 0 ? CaptureOutcome.Skip : CaptureOutcome.Match) : CaptureOutcome.Diverged;
        return rep;
    }

    /// <summary>Where an address was last written by the emulated code, for a divergence report.</summary>
    private static string WhoWrote(Attempt at, ushort a)
    {
        for (int i = at.Sink.Steps.Count - 1; i >= 0; i--)
        {
            var st = at.Sink.Steps[i];
            if (st.Writes.Any(w => w.Address == a && w.Region != "char"))
                return $"last written by {EclOpcodes.Name(st.Op)} at {st.Pc:X4}";
        }
        return "not written by the VM";
    }

    // ---- trace comparison ---------------------------------------------------------------------

    private CaptureReport CompareTrace(CaptureScenario s)
    {
        // Trace files are read in the listed order and joined into one instruction sequence.
        var trace = s.TraceFiles.SelectMany(f => E9TraceLine.ReadFile(Path.Combine(FixturesDir, f))).ToList();

        int attempts = 0;
        // The deepest match among the attempts, with the values that reached it.
        (List<ushort> Prefix, Attempt At, int Matched)? best = null;
        List<int> viableCounts = [];

        // Counts the run's steps before it first leaves the DOSBox line.
        int Matched(Attempt at, out bool mismatch)
        {
            int matched = 0;
            mismatch = false;
            foreach (var step in at.Sink.Steps)
            {
                if (matched >= trace.Count) { mismatch = true; break; }
                var l = trace[matched];
                if (l.Pc != step.Pc || l.Op != step.Op || l.Flags != E9TraceLine.PackFlags(step.FlagsIn))
                { mismatch = true; break; }
                matched++;
            }
            return matched;
        }

        // A depth-first search over roll values. Each call replays its prefix and records the
        // deepest run seen. It fails on a mismatch, and succeeds only when the run needs no more
        // rolls and matched exactly the whole trace. Both the call itself and each candidate add
        // to attempts.
        bool Walk(List<ushort> prefix)
        {
            if (++attempts > MaxAttempts) return false;
            var at = Run(s, 0, prefix);

            int matched = Matched(at, out bool mismatch);
            if (best is null || matched > best.Value.Matched)
                best = ([.. prefix], at, matched);
            if (mismatch) return false;

            var need = at.RollNeeded;
            if (need is null) return matched == trace.Count;

            int found = 0;
            // Candidates are tried from 0 up to the needed range. A survivor is recursed into at
            // once, and the first one that reaches the end ends the search.
            for (ushort v = 0; v < (ushort)need; v++)
            {
                prefix.Add(v);
                var sub = Run(s, 0, prefix);
                attempts++;
                int subMatched = Matched(sub, out bool subMismatch);
                if (best is null || subMatched > best.Value.Matched)
                    best = ([.. prefix], sub, subMatched);
                // The count of values that survive up to and through the next roll.
                if (!subMismatch) found++;
                // found counts survivors only up to the value that succeeded. With range 6 and
                // survivors 0, 2 and 4, where only 4 reaches the end, it records 3. Insert(0)
                // while unwinding lists the counts in roll order.
                if (!subMismatch && Walk(prefix)) { viableCounts.Insert(0, found); return true; }
                prefix.RemoveAt(prefix.Count - 1);
                if (attempts > MaxAttempts) return false;
            }
            return false;
        }

        // The empty prefix makes the first draw throw at once, which reveals the first roll's
        // range.
        bool matchedAll = Walk([]);
        var b = best!.Value;
        var report = new CaptureReport
        {
            Name = s.Name,
            VmSteps = b.At.Sink.Steps.Count,
            StopReason = b.At.RollNeeded is { } r ? $"needs a roll (range {r})" : b.At.Stop.ToString(),
            TraceMatched = b.Matched,
            TraceTotal = trace.Count,
        };
        report.Notes.AddRange(b.At.Notes);
        foreach (var (range, value) in b.At.Rolls) report.Rolls.Add($"{range}→{value}");
        if (matchedAll && viableCounts.Count > 0)
            report.Notes.Add("values that stay on the trace up to the next roll, per roll: " + string.Join(", ", viableCounts));
        if (attempts > MaxAttempts) report.Notes.Add($"roll search stopped after {MaxAttempts} replays");

        if (matchedAll)
        {
            report.Outcome = CaptureOutcome.Match;
        }
        else
        {
            report.Outcome = CaptureOutcome.Diverged;
            report.FirstDivergence = DescribeTraceDivergence(trace, b.At.Sink.Steps, b.Matched);
            report.Divergences.Add(report.FirstDivergence);
        }

        // The best prefix is replayed once more to stream its trace.
        if (TraceOut is not null) Run(s, 0, b.Prefix, new JsonlTraceWriter(TraceOut));
        return report;
    }

    /// <summary>One line per step as the trace recorded it, under the run that disagrees.</summary>
    private static string DescribeTraceDivergence(List<E9TraceLine> trace, List<EclTraceStep> steps, int n)
    {
        var sb = new StringBuilder();
        // Three cases: both sides have instruction n, the VM ran out first, or the trace ran out
        // first while the VM went on.
        if (n < steps.Count && n < trace.Count)
        {
            var st = steps[n];
            sb.Append(CultureInfo.InvariantCulture, $"instruction {n}: VM {st.Pc:X4} {st.Op:X2} {JsonlTraceWriter.FlagString(st.FlagsIn)} ({EclOpcodes.Name(st.Op)}), " +
                $"DOSBox {trace[n].Pc:X4} {trace[n].Op:X2} {trace[n].FlagString}");
        }
        else if (n >= steps.Count)
        {
            sb.Append(CultureInfo.InvariantCulture, $"VM stopped after {steps.Count} instructions; DOSBox continues with {(n < trace.Count ? trace[n].ToString() : "(end)")}");
        }
        else sb.Append(CultureInfo.InvariantCulture, $"trace ends after {trace.Count} instructions; VM continues at {steps[n].Pc:X4}");

        sb.Append("; context:");
        // The context runs from five rows before n to three after, clipped at zero, with "-" where
        // a side has no row and '>' marking n. For n=2 it shows rows 0 to 5.
        for (int i = Math.Max(0, n - 5); i <= n + 3; i++)
        {
            string d = i < trace.Count ? $"{trace[i].Pc:X4} {trace[i].Op:X2} {trace[i].FlagString}" : "-";
            string v = i < steps.Count ? $"{steps[i].Pc:X4} {steps[i].Op:X2} {JsonlTraceWriter.FlagString(steps[i].FlagsIn)} {EclOpcodes.Name(steps[i].Op)}" : "-";
            sb.Append(CultureInfo.InvariantCulture, $"\n    {(i == n ? '>' : ' ')}{i,4}  DOSBox {d,-16} VM {v}");
        }
        return sb.ToString();
    }
}
