/*
 * Holds a fixed set of named replay scenarios for COTAB and two lookups over it. Find picks a
 * scenario from All by its exact name. FindFixtures searches upward from a starting path for the
 * directory that holds the private fixtures. Each scenario pairs a save file with an ordered
 * action list and the trace files it yields.
 */
using GoldBox.Data.Por.Dosbox;

namespace GoldBox.Data.Cotab.Dosbox;

/// <summary>
/// The scenarios COTAB's traces are replayed from. Each is a save file plus the actions
/// that walk it, and the trace files it yields.
/// </summary>
public static class CotabGoldenTraces
{
    /// <summary>
    /// The match uses string ==, so it is ordinal and case-sensitive. An unknown or differently
    /// cased name gives null instead of throwing. If two scenarios ever shared a name, the one
    /// listed earlier in All would win.
    /// </summary>
    public static CotabTraceScenario? Find(string name) =>
        All.FirstOrDefault(s => s.Name == name);

    /// <summary>
    /// Walks up from <paramref name="start"/> to the first directory holding
    /// tests/fixtures-private/cotab/dosbox-v1.3. Null when none does.
    /// </summary>
    public static string? FindFixtures(string start)
    {
        // The search starts at start itself, so a start directory that already contains the tests
        // folder matches at once. The loop ends after the filesystem root, whose Parent is null.
        // For example, start /a/b checks /a/b, then /a, then /.
        for (DirectoryInfo? dir = new(start); dir is not null; dir = dir.Parent)
        {
            // DirectoryInfo resolves a relative start against the current directory, and FullName
            // makes each candidate an absolute path.
            string candidate = Path.Combine(dir.FullName, "tests", "fixtures-private",
                                            "cotab", "dosbox-v1.3");
            if (Directory.Exists(candidate))
                return candidate;
        }

        // Reached only when no ancestor has the fixture path, so callers must handle null.
        return null;
    }

    /// <summary>
    /// The list is built once, when the type is first used. Trace paths are relative, and their
    /// folder need not match the scenario name: mapless_18 yields trace_m18. start_walk lists the
    /// start_load trace before its own, so one scenario can yield several traces. Some action lists
    /// begin with an AnswersAction before the load, while others start directly with
    /// LoadSaveAction.
    /// </summary>
    public static IReadOnlyList<CotabTraceScenario> All { get; } =
    [
        new CotabTraceScenario("start_load", "Load A, B (begin), Return, Return", "SAVGAMA.DAT",
            [
                new AnswersAction(0x0000, 0x0000), new LoadSaveAction("SAVGAMA.DAT"),
            ],
            ["trace_start_load/trace.txt"]),
        new CotabTraceScenario("start_walk", "then Up (refused), E, Escape, Down, Up (6,13 W: the inn)",
            "SAVGAMA.DAT",
            [
                new AnswersAction(0x0000, 0x0000), new LoadSaveAction("SAVGAMA.DAT"),
                new CotabStepAction(7, 13, 2),
                new RunVectorAction(2),
                new CotabTurnAction(6),                       // W: 6,13
                new CotabStepAction(6, 13, 6),
            ],
            ["trace_start_load/trace.txt", "trace_start_walk/trace.txt"]),
        new CotabTraceScenario("shop", "Load B, Up (1,3), Y, E (leave the shop), Return", "SAVGAMB.DAT",
            [
                new AnswersAction(0x0000, 0x0000), new LoadSaveAction("SAVGAMB.DAT"), new CotabStepAction(1, 3, 4),
            ],
            ["trace_shop/trace.txt"]),
        new CotabTraceScenario("refused_edge", "Load C, Up (refused at 3,15 S)", "SAVGAMC.DAT",
            [new LoadSaveAction("SAVGAMC.DAT"), new CotabStepAction(3, 15, 4)],
            ["trace_refused_edge/trace.txt"]),
        new CotabTraceScenario("disk_change",
            "Load J, Up (vector 0 = $8238: disk 1, script 80), E (enter city), Return", "SAVGAMJ.DAT",
            [
                new AnswersAction(0x0000, 0x0000), new LoadSaveAction("SAVGAMJ.DAT"), new CotabStepAction(3, 15, 4),
            ],
            ["trace_disk_change/trace.txt"]),
        new CotabTraceScenario("dungeon", "Load D, Up, Up (10,5 S), E, Escape", "SAVGAMD.DAT",
            [
                new LoadSaveAction("SAVGAMD.DAT"),
                new CotabStepAction(10, 4, 4),
                new CotabStepAction(10, 5, 4),
                new RunVectorAction(2),
            ],
            ["trace_dungeon/trace.txt"]),
        new CotabTraceScenario("mapless_18", "Load E, Up (NEWECL 18)", "SAVGAME.DAT",
            [new LoadSaveAction("SAVGAME.DAT"), new CotabStepAction(7, 7, 0)],
            ["trace_m18/trace.txt"]),
        new CotabTraceScenario("mapless_33", "Load F, Up (NEWECL 33)", "SAVGAMF.DAT",
            [new LoadSaveAction("SAVGAMF.DAT"), new CotabStepAction(7, 7, 0)],
            ["trace_m33/trace.txt"]),
        new CotabTraceScenario("mapless_35", "Load G, Up (NEWECL 35), N (nothing), N (no gamble)",
            "SAVGAMG.DAT",
            [
                new AnswersAction(0x0004, 0x0001), new LoadSaveAction("SAVGAMG.DAT"),
                new CotabStepAction(7, 7, 0),
            ],
            ["trace_m35/trace.txt"]),
        new CotabTraceScenario("mapless_48", "Load H, Up (NEWECL 48, then 80 on disk 1)", "SAVGAMH.DAT",
            [new LoadSaveAction("SAVGAMH.DAT"), new CotabStepAction(7, 7, 0)],
            ["trace_m48/trace.txt"]),
        new CotabTraceScenario("combat", "Load I, Up (fight: Q×6, N, Return, E, N)", "SAVGAMI.DAT",
            [
                new LoadSaveAction("SAVGAMI.DAT"), new CotabStepAction(1, 3, 4),
            ],
            ["trace_combat/trace.txt"]),
    ];
}
