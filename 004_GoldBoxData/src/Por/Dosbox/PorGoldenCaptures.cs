using System.Collections.Generic;
using System.Linq;

namespace GoldBox.Data.Por.Dosbox;

/// <summary>
/// The DOSBox capture scenarios the conformance suite checks against, each with
/// the program that replays it, the trace files it yields, and the scoreboard
/// addresses the program is allowed to change.
/// </summary>
public static class PorGoldenCaptures
{
    /// <summary>
    /// Names match exactly and case-sensitively, and an unknown name gives null rather than
    /// throwing. The names in All are all distinct, so no earlier entry can shadow a later one.
    /// </summary>
    public static CaptureScenario? Find(string name) => All.FirstOrDefault(s => s.Name == name);

    /// <summary>
    /// The conformance fixtures: walks up from <paramref name="start"/> to the first
    /// directory holding tests/fixtures-private/por/dosbox-v1.3, or null if none does.
    /// </summary>
    public static string? FindFixtures(string start)
    {
        // A relative start resolves against the process's current directory, so the walk begins
        // wherever the run was launched.
        DirectoryInfo? d = new(start);
        while (d is not null)
        {
            // The fixture path is probed at every level, so the nearest ancestor holding it wins
            // over any farther one.
            string candidate = Path.Combine(d.FullName, "tests", "fixtures-private", "por", "dosbox-v1.3");
            // Directory.Exists returns false, rather than throwing, for a path it cannot read, so
            // an unreadable level is passed over like a missing one.
            if (Directory.Exists(candidate))
            {
                return candidate;
            }

            // Parent is null at the filesystem root, which ends the walk.
            d = d.Parent;
        }

        // The walk reached the root without finding the fixture folder at any level.
        return null;
    }


    // The address scoreboards a scenario may change (mean_steps.md section 5).

    private static readonly (ushort Segment, ushort Offset, string Reason) Clock =
        (0x49C6, 0x49CC, "game clock, advanced by the program");
    /// <summary>
    /// These are value tuples, so each scenario's array below holds its own copy of the segment,
    /// offset and reason.
    /// </summary>
    private static readonly (ushort Segment, ushort Offset, string Reason) WallSlot =
        (0x4AFF, 0x4AFF, "wall-set slot, program bookkeeping");

    /// <summary>
    /// Static initializers run in textual order, so Clock and WallSlot must stay declared above
    /// this property. If they moved after it, every array here would copy segment 0, offset 0 and a
    /// null reason. An empty allowedScoreboards means the program may change no scoreboard address
    /// at all. Across the entries, host draws and answers always come ahead of the RunVectorAction
    /// they precede. ForwardKeyAction always comes right before RunVectorAction(0), and StepAction
    /// right before RunVectorAction(1). Booted entries never carry a LoadSaveAction, while every
    /// unbooted one does. Each trace entry names its own folder's trace.txt. trace_camp_rest also
    /// lists trace_load_step's file, because its program replays that run first. Every entry with
    /// trace files allows no scoreboard change.
    /// </summary>
    public static IReadOnlyList<CaptureScenario> All { get; } = new[]
    {
        new CaptureScenario(
            Name: "load_saveA",
            Input: "main menu → Load → A",
            StartFromBefore: false,
            Actions: new CaptureAction[] { new LoadSaveAction("SAVGAMA.DAT") },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: []),

        new CaptureScenario(
            Name: "step_west",
            Input: "Up (one step west)",
            StartFromBefore: true,
            Actions: new CaptureAction[]
            {
                new ForwardKeyAction(),
                new RunVectorAction(0),
                new StepAction(),
                new RunVectorAction(1),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock, WallSlot }),

        new CaptureScenario(
            Name: "turn_left",
            Input: "Left (turn)",
            StartFromBefore: true,
            Actions: new CaptureAction[] { new MoveAction() },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: []),

        new CaptureScenario(
            Name: "encamp",
            Input: "E (encamp)",
            StartFromBefore: true,
            Actions: new CaptureAction[] { new RunVectorAction(2) },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { WallSlot }),

        new CaptureScenario(
            Name: "rest_interrupted",
            Input: "in camp: R, H, I×8, R (rest interrupted)",
            StartFromBefore: true,
            Actions: new CaptureAction[]
            {
                // One twelfth of an hour per roll; the random encounter is a
                // one in twenty roll (mean_steps.md §6.13, §7.3, §10). The wake
                // vector's dispatch is search_decision_8588, which forks on
                // DS:0x1CA2: in camp it asks for one of 81 wake reasons and
                // enters the ECL engine at CS:2350 with the answer
                // (search_decision_8588_outcome_851b). This rest's roll fired,
                // so the rest card is what the two sides agree on.
                new HostDrawsAction(0, 5, "rest loop 1d100 per interval"),
                new RunVectorAction(3),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock }),

        new CaptureScenario(
            Name: "door_pick_fail",
            Input: "P at the door menu (pick fails), then the search vector",
            StartFromBefore: true,
            Actions: new CaptureAction[]
            {
                // One pick point, so the same roll of seven fails
                new HostDrawsAction(0, 7, "pick-lock roll"),
                // The failed pick is a relock, the same wake the search vector
                // runs (mean_steps.md sections 6.8, 10)
                new RunVectorAction(1),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock, WallSlot }),

        new CaptureScenario(
            Name: "door_bash",
            Input: "Up, B (bash opens the door, step, event)",
            StartFromBefore: true,
            Actions: new CaptureAction[]
            {
                new ForwardKeyAction(),
                new RunVectorAction(0),
                // One of three bash points makes the door stuck: the 7th
                // percentile class (group 4, values 0-8 at 0a07), save 9. >9
                // is a relock before the wall test runs; <=9 lets the step
                // run and then the relock. The wake vector's dispatch is
                // search_decision_8588, which forks on DS:0x1CA2: >9 is the
                // relock, <=9 is the step path (search_decision_8588_outcome_851b).
                new HostDrawsAction(0, 3, "bash roll"),
                new StepAction(),
                new RunVectorAction(1),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock, WallSlot }),

        new CaptureScenario(
            Name: "combat_win",
            Input: "Enter, Q per character, N (fight won)",
            StartFromBefore: true,
            // Notching needs the combat rules, which do not exist yet; the
            // row's cache side is captured already
            Actions: System.Array.Empty<CaptureAction>(),
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: [],
            true),

        new CaptureScenario(
            Name: "edge_exit_east",
            Input: "save A: Down (face E), then Up off the east edge (CALL $C01E, NEWECL)",
            StartFromBefore: true,
            Actions: new CaptureAction[]
            {
                // Down faces the party east (map_area_map_edge_facing_tables),
                // Up steps off the east edge. The move vector's dispatch is
                // move_dispatch_middle_8393, which forks on DS:0x1C9C:
                //   move_dispatch_middle_8393_outcome_85fa: area 0 event 51
                // The party ends up back at 13,4 west edge, so the game
                // clock is the only scoreboard change.
                new ForwardKeyAction(),
                new RunVectorAction(0),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock, WallSlot }),

        new CaptureScenario(
            Name: "load_saveB",
            Input: "restart, main menu → Load → B (in-game save after the fight)",
            StartFromBefore: false,
            Actions: new CaptureAction[] { new LoadSaveAction("SAVGAMB.DAT") },
            Party: CaptureParty.SaveB,
            TraceFiles: [],
            HostCells: []),

        new CaptureScenario(
            Name: "edge_wrap_patched",
            Input: "patched save C: Up off the east edge",
            StartFromBefore: true,
            // The patched save's party starts one step west of the east edge
            // facing east; one forward step stands off the wall and fires
            // the east-edge NEWECL (mean_steps.md section 6.5)
            Actions: new CaptureAction[]
            {
                new ForwardKeyAction(),
                new RunVectorAction(0),
                new StepAction(),
                new RunVectorAction(1),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock, WallSlot }),

        // The remembered distance must never exceed the item's live option
        // count (the program's checked range, mean_steps.md section 7.8), or
        // the terminal's loop faults before it tests keys. With two char
        // slots and empty pools that count is 2, so the survey's last row
        // drags the clamped answer ('B') into the recovery path and then
        // exits when that recovery spins dry (mean_steps.md section 7.9).

        new CaptureScenario(
            Name: "encmenu_clamp",
            Input: "in camp: R, H, I×8, R (rest interrupted, encounter menu at distance 2, view 1)",
            StartFromBefore: true,
            Actions: new CaptureAction[]
            {
                // Same rest the encounter row uses (0x7A22: camp+1, party-age
                // bump every 2nd interval, caller gate §7.3), so both probe
                // sites run at clock 0x710D on this save (mean_steps.md §8).
                new HostDrawsAction(0, 5, "rest loop 1d100 per interval"),
                new RunVectorAction(3),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock }),

        new CaptureScenario(
            Name: "encmenu_advance",
            Input: "same, then A (advance) at the encounter menu",
            StartFromBefore: true,
            Actions: new CaptureAction[]
            {
                new HostDrawsAction(0, 5, "rest loop 1d100 per interval"),
                // 0x1A88 reason 3: the encounter-advance item, the sharp reset
                // shape (mean_steps.md §10). 0x1A88 reason 2 is the flee item,
                // whose twelfth tick recomputes the party height so its
                // opponent count starts from 1 (0x8610).
                new AnswersAction(new ushort[] { 3 }),
                new RunVectorAction(3),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock }),

        new CaptureScenario(
            Name: "encmenu_flee",
            Input: "same, then A (advance) and F (flee) at the encounter menu",
            StartFromBefore: true,
            Actions: new CaptureAction[]
            {
                new HostDrawsAction(0, 5, "rest loop 1d100 per interval"),
                new AnswersAction(new ushort[] { 3, 2 }),
                new RunVectorAction(3),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock },
            false,
            "encmenu_clamp"),

        // The E9 trace harness (mean_steps.md section 17), end to end. Each
        // program line captures its own trace.txt before the next replaces
        // it, so a scenario yields one file per file-reading program; here
        // the encounter-menu trace is the scenario trace.txt itself
        // (Load A, then vector 2's encamp step and vector 3's rest step).
        new CaptureScenario(
            Name: "trace_encmenu",
            Input: "boot, Load A, E, R, H, I×8, R, A (advance), F (flee) (E9 trace)",
            StartFromBefore: false,
            Actions: new CaptureAction[]
            {
                new LoadSaveAction("SAVGAMA.DAT"),
                new RunVectorAction(2),
                new AnswersAction(new ushort[] { 3, 2 }),
                new RunVectorAction(3),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: new[] { "trace_encmenu/trace.txt" },
            HostCells: []),

        // The step trace's two halves end to end: the load's pulls, then the
        // step's own, marked STEP in the same file (mean_steps.md section 17).
        new CaptureScenario(
            Name: "trace_load_step",
            Input: "boot, Load A, Up once (E9 trace)",
            StartFromBefore: false,
            Actions: new CaptureAction[]
            {
                new LoadSaveAction("SAVGAMA.DAT"),
                new ForwardKeyAction(),
                new RunVectorAction(0),
                // The wake dispatch's fork: Enter commits through mode 0x10,
                // whose step test runs the event and redraws (mean_steps.md
                // sections 6.7, 10, 17)
                new StepAction("step_west"),
                new RunVectorAction(1),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: new[] { "trace_load_step/trace.txt" },
            HostCells: []),

        // The camp half of the step trace: the rest's file pulls (mean_steps.md
        // section 17). Its save snapshot restores the step trace's game
        // state, so its own program re-enters and re-steps: the same file
        // then carries both harness reports, the step's section first.
        new CaptureScenario(
            Name: "trace_camp_rest",
            Input: "same boot, then E, R, H, I×8, R (E9 trace)",
            StartFromBefore: false,
            Actions: new CaptureAction[]
            {
                new LoadSaveAction("SAVGAMA.DAT"),
                new ForwardKeyAction(),
                new RunVectorAction(0),
                new StepAction("step_west"),
                new RunVectorAction(1),
                new RunVectorAction(2),
                new RunVectorAction(3),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: new[] { "trace_load_step/trace.txt", "trace_camp_rest/trace.txt" },
            HostCells: []),

        // The one-way byte's axis is the wall's sense, covered here on both
        // sheets: a byte marking the near face's side is crossed from its own
        // side and refused from the other, with nothing else changed
        // (mean_steps.md sections 3, 5.1, 6.4, 15).
        new CaptureScenario(
            Name: "oneway_through",
            Input: "patched save E: Up from 5,3 S (wall-less face) into 5,4",
            StartFromBefore: true,
            Actions: new CaptureAction[]
            {
                // Down faces the party south (map_area_map_edge_facing_tables);
                // the wall at 5,3 faces north, so the near face is clear
                new ForwardKeyAction(),
                new RunVectorAction(0),
                // The wake dispatch's fork: mode $10 commits through the step
                // test, and the wall-less face takes the dispatch's open
                // branch straight to the destination event (mean_steps.md
                // sections 6.7, 17), which redraws the party at the new
                // square without re-entering the move loop
                new StepAction(),
                new RunVectorAction(1),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock, WallSlot }),

        new CaptureScenario(
            Name: "oneway_blocked",
            Input: "then Down (turn), Up from 5,4 N (wall, barrier 0): refused",
            StartFromBefore: true,
            Actions: new CaptureAction[]
            {
                // Turn 1 (first appearance) then turn back (probe row:
                // "turns"). The scenario trace's opening vector dispatch is
                // the outcome-seeding shape: a clean dispatch is search_8520_atd_hit, whose
                // confirm takes the open branch, and move_dispatch_middle_8393_outcome_851b is
                // the pending one.
                new ForwardKeyAction(),
                new RunVectorAction(0),
                // The wake finishes through the step test, whose wall branch
                // forks on encounter_gate_enable_8d44: gate-on stays put and
                // redraws (move_dispatch_middle_8393_outcome_851b), which is what this face does
                // (mean_steps.md sections 6.7, 10, 17)
                new StepAction(),
                new RunVectorAction(1),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock, WallSlot }),

        new CaptureScenario(
            Name: "oneway_barrier_through",
            Input: "patched save F: Up from 4,5 S (wall, barrier 1) into 4,6",
            StartFromBefore: true,
            Actions: new CaptureAction[]
            {
                new ForwardKeyAction(),
                new RunVectorAction(0),
                new StepAction(),
                new RunVectorAction(1),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock, WallSlot }),

        new CaptureScenario(
            Name: "oneway_barrier_blocked",
            Input: "then Down (turn), Up from 4,6 N (wall, barrier 0): refused",
            StartFromBefore: true,
            Actions: new CaptureAction[]
            {
                new ForwardKeyAction(),
                new RunVectorAction(0),
                new StepAction(),
                new RunVectorAction(1),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock, WallSlot }),

        // The 0x1F override at the HMENU. The run hangs every clock presented
        // (mean_steps.md section 10 state 3, FULL_GAME.md section 26.1), so
        // the capture is taken at the key branch's entry: a press of Enter on
        // the HMENU draw itself (program line 0), then load D, which starts
        // the UI at that same fresh HMENU state, then Up into the key handler
        // ES:182A (the first CF 1F together with the FUNCALL's RETF at
        // ES:17E6), hung on every reading. The cache side needs nothing from
        // the game and is also unverifiable: the DS block is ~17 KB with
        // several pointers and byte sets in it (mean_steps.md sections 2.4,
        // 16), and neither side is wired.
        new CaptureScenario(
            Name: "ecl_open_items",
            Input: "patched save D: Load D, state at the HMENU of vector 4",
            StartFromBefore: false,
            Actions: new CaptureAction[] { new LoadSaveAction("SAVGAMD.DAT") },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock }),

        // The scenario trace shows both legs against the one block: the
        // opening Enter's FUNCALL and RETF (ECL-DISPATCH) and the Up's key
        // handler entry and the 0x1F sequence (MENU-OPEN-ITEMS), so one
        // builder run proves the named shapes match the instructions.
        new CaptureScenario(
            Name: "trace_ecl_open_items",
            Input: "boot, Load D, Enter at the HMENU, Up (0x1F hang; E9 trace)",
            StartFromBefore: false,
            Actions: new CaptureAction[]
            {
                // Enter at the HMENU, the probe's step 4 applied on the boot
                // (a divergent Up is a HANG, which conforms nothing)
                new AnswersAction(new ushort[] { 0 }),
                new LoadSaveAction("SAVGAMD.DAT"),
                new ForwardKeyAction(),
                new RunVectorAction(0),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: new[] { "trace_ecl_open_items/trace.txt" },
            HostCells: []),

        // The forest hedge is special content, not geometry: a special-
        // adjacent step tests the bit at CS:0x4F11, and a set bit fires the
        // event id at DS:0x666E+index (mean_steps.md section 7.3). The gate
        // row is the patched save's one south-gate square entered from the
        // open north: the player sees the open gate (event 38) and the move
        // steps into 4,14 (map 6 at 4,15 S carries 0x40000).
        new CaptureScenario(
            Name: "hedge_gate",
            Input: "patched save (map 6 at 4,15 S): Up through the south gate",
            StartFromBefore: true,
            Actions: new CaptureAction[]
            {
                new ForwardKeyAction(),
                new RunVectorAction(0),
                new StepAction(),
                new RunVectorAction(1),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock, WallSlot }),

        // The disorient square is the patched save's other special: map 6 at
        // 9,6 N (0x80000) fires index 2, event cell 0x06, which the event
        // interpreter reads as op 6 arg 7 arg 16 — set a random party facing
        // and redraw (ecl_event_interpreter_source). The capture stamps one
        // event record at the move's destination, so the step lands on the
        // disorient cell with nothing else changed; the scoreboard entry is
        // the clock the step advances plus the program's wrapped random
        // facing draws (port_chain_worksheet).
        new CaptureScenario(
            Name: "hedge_disorient",
            Input: "patched save (map 6 at 9,6 N): Up onto 9,5 (event 7)",
            StartFromBefore: true,
            Actions: new CaptureAction[]
            {
                new ForwardKeyAction(),
                new RunVectorAction(0),
                new StepAction(
                    To: new byte[] { 9, 5, 0, 7, 71 }),
                new RunVectorAction(1),
            },
            Party: CaptureParty.SaveA,
            TraceFiles: [],
            HostCells: new[] { Clock, WallSlot }),
    };
}
