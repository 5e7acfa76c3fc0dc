/*
 * Imports the invented DOS and Amiga folders with PorImporter and CotabImporter, then opens the
 * resulting module and compares it back against the source folder. Further tests check that a
 * changed script is reported and that the other game's folder is refused without writing a module.
 * Others place a save in an area or on the overland, and replay DOSBox dumps and traces through
 * the script VM. Each test instance works under its own temporary root, which Dispose removes.
 */
using System.Text.Json;
using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Data.Cotab.Dosbox;
using GoldBox.Data.Games;
using GoldBox.Data.Module.Cotab;
using GoldBox.Data.Module.Por;
using GoldBox.Data.Por;
using GoldBox.Data.Por.Dosbox;

namespace GoldBox.Tests.Data;

/// <summary>
/// The invented game folder of <see cref="InventedGame"/> imported into a module, checked back against
/// its bytes, refused when it is the other game's, and replayed against an invented DOSBox dump and trace.
/// </summary>
public class ImportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh folder and none sees
    /// another's files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "goldbox-import-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The folder may never have been made if a test failed early, hence the existence check.
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Writes the invented DOS folder and imports it, returning the module path for tests that only
    /// need a module.
    /// </summary>
    private string Imported()
    {
        var module = Path.Combine(_root, "module");
        PorImporter.Import(InventedGame.Write(Path.Combine(_root, "game")), module);
        return module;
    }

    [Fact]
    public void Import_makes_a_module_the_party_menu_can_open_and_the_round_trip_finds_equal()
    {
        var game = InventedGame.Write(Path.Combine(_root, "game"));
        var report = PorImporter.Import(game, Path.Combine(_root, "module"));

        // The expected counts are what the importer reports for the invented folder, including two
        // item types and eight rules tables.
        Assert.Equal((1, 1, 1, 2, 8, 1), (report.Scripts, report.Maps, report.Areas, report.ItemTypes, report.RulesTables, report.EngineSaves));
        // What the client's start reads: the view art, the creation tables and the fight kit.
        var module = PorModule.Open(Path.Combine(_root, "module"));
        // The three explore commands come from the "Area Cast View" string written into the
        // invented START.EXE.
        Assert.Equal(["Area", "Cast", "View"], PorViewArt.Load(module).Program.ExploreCommands);
        Assert.NotNull(module.Program()!.CreationTables());
        Assert.NotNull(PorFight.Kit(module));
        // The round trip rereads the source folder and the module content and lists any part that
        // differs.
        var check = PorRoundTrip.Check(new PorGameDirectory(game), PorModule.OpenContent(module.Origin));
        Assert.Empty(check.Mismatches);
        Assert.Equal(8, check.Checked["RULES"]);
        Assert.True(check.Checked["ENGINE SAVE"] > 0);
    }

    [Fact]
    public void An_amiga_folder_adds_its_pictures_and_they_check_back_equal()
    {
        var amiga = InventedGame.WriteAmiga(Path.Combine(_root, "amiga"));
        // The Amiga folder is passed as an extra argument to the same DOS import.
        var report = PorImporter.Import(InventedGame.Write(Path.Combine(_root, "game")), Path.Combine(_root, "module"), amiga);

        Assert.Equal(1, report.Amiga!.Pictures);
        var check = PorAmigaArt.Check(amiga, PorModule.OpenContent(Path.Combine(_root, "module")));
        Assert.Empty(check.Mismatches);
        Assert.Equal(1, check.Checked["AMIGA ART"]);
    }

    [Fact]
    public void A_script_changed_in_the_module_is_a_round_trip_mismatch()
    {
        var module = Imported();
        var ecl = Path.Combine(module, "scripts", "0", "0.ecl");
        // The script's last byte, its EXIT, is overwritten in the module copy only, so the source
        // folder still holds the original.
        File.WriteAllBytes(ecl, [.. File.ReadAllBytes(ecl)[..^1], 0x13]);

        // The changed byte has to show up as a mismatch on block 0 of ECL1.
        var check = PorRoundTrip.Check(new PorGameDirectory(Path.Combine(_root, "game")), PorModule.OpenContent(module));

        Assert.Contains(check.Mismatches, m => m.StartsWith("ECL1 block 0:", StringComparison.Ordinal));
    }

    [Fact]
    public void A_folder_of_the_other_game_is_refused_with_the_detectors_advice()
    {
        var cotab = InventedGame.WriteCotab(Path.Combine(_root, "cotab"));
        var module = Path.Combine(_root, "module");

        // The detector recognises the second game's folder, and the exception carries both its
        // advice and the detected game.
        var e = Assert.Throws<WrongGameFolderException>(() => PorImporter.Import(cotab, module));

        Assert.Contains("(import it with 'goldbox-import cotab')", e.Message);
        Assert.Same(GameProfiles.Cotab, e.Detection.Game);
        // A refused import leaves no module folder behind.
        Assert.False(Directory.Exists(module));
    }

    /// <summary>
    /// The first trace expects the VM at 991B after the first instruction, which it reaches. The
    /// second expects 991C, so replay diverges at instruction 1 after one matched line.
    /// </summary>
    [Theory]
    [InlineData("E 9914 21 00\nE 991B 00 00\n", null)]
    [InlineData("E 9914 21 00\nE 991C 00 00\n", "instruction 1: VM 991B 00")]
    public void A_capture_replay_follows_the_trace_from_the_dumped_state(string trace, string? divergence)
    {
        var content = PorModule.Open(Imported());
        // The fixtures folder as the conformance suite finds it, with one dump and one trace.
        var fixtures = Directory.CreateDirectory(Path.Combine(_root, "tests", "fixtures-private", "por", "dosbox-v1.3")).FullName;
        // FindFixtures is handed the folder two levels above the fixtures and must return the
        // dosbox-v1.3 folder itself.
        Assert.Equal(fixtures, PorGoldenCaptures.FindFixtures(Path.Combine(fixtures, "..", "..")));
        var before = Directory.CreateDirectory(Path.Combine(fixtures, "init", "before")).FullName;
        foreach (var area in new[] { "area_4900.bin", "area_6B00.bin", "area_9700.bin" })
            File.WriteAllBytes(Path.Combine(before, area), []);
        // The script dump drops the block's 2-byte prefix.
        File.WriteAllBytes(Path.Combine(before, "script_9900.bin"), InventedGame.Script()[2..]);
        // pc and all five vectors point at the script's first command; the named flags and party
        // cells start at 0.
        var vars = new Dictionary<string, long> { ["pc"] = InventedGame.Code(), ["randseed"] = 1, ["ecl_disk"] = 1, ["party_x"] = 3, ["party_y"] = 4 };
        foreach (var zero in new[] { "opcode", "prev_opcode", "current_ecl_block", "gosub_stack_head", "ds_49f8", "flag_eq", "flag_ne",
                     "flag_lt", "flag_gt", "flag_le", "flag_ge", "party_facing", "party_wall", "party_event" })
            vars[zero] = 0;
        foreach (var vector in new[] { "vector0_move", "vector1_search", "vector2_precamp", "vector3_camp_interrupted", "vector4_init" })
            vars[vector] = InventedGame.Code();
        File.WriteAllText(Path.Combine(before, "vars.json"), JsonSerializer.Serialize(new { vars }));
        Directory.CreateDirectory(Path.Combine(fixtures, "trace_init"));
        File.WriteAllText(Path.Combine(fixtures, "trace_init", "trace.txt"), trace);

        // The scenario starts from the "before" dump and runs only vector 4.
        var report = new EclCaptureComparer(fixtures, content).Compare(new CaptureScenario("init", "vector 4 from the dump",
            StartFromBefore: true, Actions: [new RunVectorAction(4)], Party: CaptureParty.SaveA,
            TraceFiles: ["trace_init/trace.txt"], HostCells: []));

        Assert.Equal(divergence == null ? CaptureOutcome.Match : CaptureOutcome.Diverged, report.Outcome);
        Assert.Equal(divergence == null ? 2 : 1, report.TraceMatched);
        if (divergence != null) Assert.StartsWith(divergence, report.FirstDivergence);
    }

    [Fact]
    public void A_save_is_placed_in_an_area_or_on_the_overland_of_a_wilderness_script_only()
    {
        var root = InventedGame.Write(Path.Combine(_root, "game"));
        // Scripts 0 and 25 are both present, so placement can be tried on each.
        File.WriteAllBytes(Path.Combine(root, "ECL1.DAX"), InventedGame.Dax((0, InventedGame.Script()), (25, InventedGame.Script())));
        var game = new PorGameDirectory(root);
        var save = File.ReadAllBytes(Path.Combine(root, PorSaveGame.FileName('a')));

        // Placing in an area sets the disk, script, X, Y and facing read back from the new save.
        var area = new PorSaveGame(PorSaveGame.PlaceInArea(save, game, 0, 3, 4, 2));
        Assert.Equal((1, 0, 3, 4, 2), (area.Disk, area.ScriptId, area.X, area.Y, area.Facing));
        // On the overland the square is held in cells 0x49C3/0x49C4 and the location type is the view mode.
        var land = new PorSaveGame(PorSaveGame.PlaceOnOverland(save, game, 25, 5, 6, 4));
        // On the overland, script 25 accepts placement, while script 0 is refused with an
        // ArgumentException.
        Assert.Equal((25, 5, 6, 2), (land.ScriptId, land.Area4900[0xC3], land.Area4900[0xC4], land.LocationType));
        Assert.Throws<ArgumentException>(() => PorSaveGame.PlaceOnOverland(save, game, 0, 5, 6, 4));
    }

    [Fact]
    public void A_second_game_script_that_copies_a_cell_into_the_view_flag_imports()
    {
        var cotab = InventedGame.WriteCotab(Path.Combine(_root, "cotab"));
        var flag = EclProfiles.Cotab13.Cells.ViewFlag;
        // SAVE [0x4B40] into the view flag, after the LOADFILES and before the EXIT.
        byte[] script = [.. InventedGame.Script(EclProfiles.Cotab13)[..^1], EclOpcodes.Save, 1, 0x40, 0x4B, 1, (byte)flag, (byte)(flag >> 8), EclOpcodes.Exit];
        // The volume holds only script 1, now with the SAVE into the view flag.
        File.WriteAllBytes(Path.Combine(cotab, "ECL1.DAX"), InventedGame.Dax((1, script)));

        // A script that writes the view flag from a cell still imports as one area.
        var report = CotabImporter.Import(cotab, Path.Combine(_root, "module"));

        Assert.Equal(1, report.Areas);
    }

    [Fact]
    public void The_second_games_trace_replay_runs_the_load_and_step_of_its_scenario()
    {
        var game = new PorGameDirectory(InventedGame.WriteCotab(Path.Combine(_root, "cotab")));
        var fixtures = Directory.CreateDirectory(Path.Combine(_root, "tests", "fixtures-private", "cotab", "dosbox-v1.3")).FullName;
        // Searching from the temporary root finds the cotab dosbox-v1.3 fixtures folder.
        Assert.Equal(fixtures, CotabGoldenTraces.FindFixtures(_root));
        // Save C: disk 1, no party, standing on (3,15) facing south; the load runs script 1's init.
        var save = new byte[13149];
        (save[0], save[12801], save[12802], save[12803]) = (1, 3, 15, 4);
        // The save is written as SAVGAMC.DAT under the fixtures' saves folder.
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(fixtures, "saves")).FullName, "SAVGAMC.DAT"), save);
        // The load's init vector, then the step's move vector and, on arrival, its search vector.
        Directory.CreateDirectory(Path.Combine(fixtures, "trace_refused_edge"));
        // The same two-line pair appears three times: the load's init vector, the step's move
        // vector, then the search vector on arrival.
        File.WriteAllText(Path.Combine(fixtures, "trace_refused_edge", "trace.txt"),
            string.Concat(Enumerable.Repeat("E 8014 21 00 01 01\nE 801B 00 00 01 01\n", 3)));

        var report = new CotabTraceReplay(fixtures, game).Compare(CotabGoldenTraces.Find("refused_edge")!);

        Assert.Equal(CaptureOutcome.Match, report.Outcome);
        // All six trace lines match.
        Assert.Equal((6, 6), (report.TraceMatched, report.TraceTotal));
    }
}
