using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Data.Cotab;
using GoldBox.Data.Games;
using GoldBox.Data.Module.Por;

namespace GoldBox.Data.Module.Cotab;

/// <summary>
/// Curse of the Azure Bonds, DOS: its DAX containers made a module of the kind "game": the roster,
/// scripts, areas, records and art as PoR's import does them, plus the item types, what the game's
/// own program holds (<c>text/en.json</c> and <c>rules/</c>), the PC speaker sound and the saved games.
/// </summary>
public static class CotabImporter
{
    /// <summary>Curse's ECL interpreter: the v1.3 program's addresses and dispatch.</summary>
    private static GoldBox.Core.Ecl.Profiles.EclProfile Vm => GoldBox.Core.Ecl.Profiles.EclProfiles.Cotab13;

    /// <summary>Scripts 0 and 10 keep the map their predecessor loaded across a wrap off the map.</summary>
    private static readonly int[] NoWrapScripts = [0, 10];

    /// <summary>
    /// The order matters: save files are added to the read list before Inputs() at 47, the manifest
    /// is saved at 50 before ModuleResolver.Open reads it at 51, and only then are the saves
    /// converted.
    /// </summary>
    public static PorImportReport Import(string gameDir, string outDir)
    {
        GoldBox.Data.Games.GameDetection gameDetection = GameDetector.Require(gameDir, GameProfiles.Cotab);
        CotabGameDirectory game = new(gameDir);
        var im = DaxImport.Begin(game, outDir); var report = im.Report;
        im.Scripts(); im.Maps();
        // Areas are written in ascending script id, so the output order does not depend on
        // dictionary order.
        foreach (var (id, block) in im.ScriptBlocks.OrderBy(kv => kv.Key))
        {
            ModuleJson.Write(im.Out(ResourceKey.Area(id).RelativePath(".json")), Area(id, block, im.ScriptDisk[id], im.MapDisk));
            report.Areas++;
        }
        im.Records(PorRecordFields.CotabCreature); im.Art();
        ItemTypes(im, game);
        CotabProgramImport.Run(game, im);
        Sound(game, im, report);
        foreach (var path in Directory.EnumerateFiles(gameDir).Order(StringComparer.Ordinal))
        {
            string name = Path.GetFileName(path).ToUpperInvariant();
            // Names are upper-cased first, so the match ignores the case on disk. Every
            // SAVGAM*.DAT and every CHRDAT* file counts as a save and as an input.
            if ((name.StartsWith("SAVGAM", StringComparison.Ordinal) && name.EndsWith(".DAT", StringComparison.Ordinal)) || name.StartsWith("CHRDAT", StringComparison.Ordinal))
            { im.Read.Add(name); report.Saves++; }
        }
        // This must follow every Read.Add, because the manifest copies report.Inputs.
        im.Inputs();
        var manifest = new ModuleManifest { FormatVersion = "0.1", Id = GameProfiles.Cotab.Id, Title = GameProfiles.Cotab.Title, Kind = "game", Game = GameProfiles.Cotab.Id, Rules = GameProfiles.Cotab.Rules, Vm = Vm.Name, Art = new ModuleArt { Variants = ["dos"] },
            Source = new ModuleSource { Importer = "GoldBox.Importer 0.7.46", Game = GameProfiles.Cotab.Id, Platform = "dos", Release = gameDetection.Release, Inputs = report.Inputs } };
        manifest.Save(outDir);
        SaveModuleRef saveLayout = PorEngineSave.Identity(ModuleResolver.Open(outDir));
        foreach (var path in Directory.EnumerateFiles(gameDir).Order(StringComparer.Ordinal))
        {
            string name = Path.GetFileName(path).ToUpperInvariant();
            // Only SAVGAMA.DAT to SAVGAMJ.DAT pass: the name must be exactly 11 characters, with
            // its slot letter at index 6 between A and J.
            if (!name.StartsWith("SAVGAM", StringComparison.Ordinal) || !name.EndsWith(".DAT", StringComparison.Ordinal) || name.Length != "SAVGAMA.DAT".Length || name[6] is < 'A' or > 'J') continue;
            EngineSaveDocument engineSaveDocument = CotabEngineSave.FromFolders(File.ReadAllBytes(path), name, saveLayout,
                (disk, id) => im.ScriptDisk.GetValueOrDefault(id) == disk ? im.ScriptBlocks.GetValueOrDefault(id) : null, gameDir);
            ModuleJson.Write(im.Out($"saves/{PorEngineSave.FileName(name[6])}"), engineSaveDocument);
            report.EngineSaves++;
            // A note is added only for an explicit false.
            if (engineSaveDocument.Script.MatchesModule == false)
                report.Notes.Add($"{name}: its script {engineSaveDocument.Script.Key.Id} differs from scripts/0/{engineSaveDocument.Script.Key.Id}.ecl (the saved copy wins on load)");
        }
        return report;
    }

    /// <summary>Curse START.EXE's PC speaker driver and cue table as a <see cref="PcSoundDocument"/> at audio/dos/pcsound.json.</summary>
    private static void Sound(CotabGameDirectory game, DaxImport im, PorImportReport report)
    {
        string? exe = game.Find("START.EXE");
        (GoldBox.Data.Por.PorSound Sound, int CueTable)? sound = exe == null ? null : CotabSound.FromProgram(File.ReadAllBytes(exe));
        // A missing START.EXE and one that does not hold the driver both end here with the same
        // note.
        if (sound == null) report.Notes.Add("the sound driver or its cue table was not found in START.EXE: audio/dos/pcsound.json not written");
        else { ModuleJson.Write(im.Out("audio/dos/pcsound.json"), CotabSound.Document(sound.Value.Sound, sound.Value.CueTable)); report.Sound = true; }
    }

    /// <summary>records/itemTypes.json from the ITEMS file, with START.EXE's per-class identification bits where it reads as Curse v1.3's.</summary>
    private static void ItemTypes(DaxImport im, CotabGameDirectory game)
    {
        string? path = game.Find("ITEMS");
        if (path == null) { im.Report.Notes.Add("no ITEMS file: records/itemTypes.json not written"); return; }
        // classBits is null when START.EXE is absent or not recognised. itemTypes.json is still
        // written, just without classBits.
        ItemClassBitsDocument? classBits = game.Find("START.EXE") is { } exe ? CotabItemClassBits.Read(File.ReadAllBytes(exe)) : null;
        if (classBits == null) im.Report.Notes.Add("START.EXE not read as Curse v1.3's: records/itemTypes.json has no classBits");
        else im.Read.Add(Path.GetFileName(game.Find("START.EXE")).ToUpperInvariant());
        ItemTypesDocument it = PorModuleCodec.ItemTypes(File.ReadAllBytes(path)) with { ClassBits = classBits };
        ModuleJson.Write(im.Out("records/itemTypes.json"), it);
        im.Report.ItemTypes = it.Types.Count; im.Read.Add(Path.GetFileName(path).ToUpperInvariant());
    }

    /// <summary>One compiled script as an area: its views, the maps it loads, and notes on maps that depend on computed LOADFILES operands, flagged [?] rather than guessed.</summary>
    private static AreaDocument Area(int id, byte[] block, int disk, Dictionary<int, int> mapDisk)
    {
        EclAnalysis analysis = new(block, Vm);
        var (maps, unresolved, unfixed) = PorImporter.LoadedMaps(analysis, disk, mapDisk, Vm.DiskCell!.Value);
        var views = new List<string>();
        // Any loaded map, or a computed operand that could not be fully resolved, gives the area a
        // 3d view.
        if (maps.Count > 0 || unresolved) views.Add("3d");
        // Overland picture needs both: an 0x21 instruction whose third operand is an immediate
        // other than 0xFF, and an immediate write of 0 to the view flag cell.
        if (analysis.Instructions.Values.Any(i => i.Op == 0x21 && i.Operands.Count > 2 && !i.Operands[2].IsMemory && (i.Operands[2].Word ?? i.Operands[2].Lo) != 0xFF)
            && EclValueSets.ImmediateWrites(analysis, Vm.Cells.ViewFlag).Contains(0)) views.Add("overland-picture");
        var notes = new List<string>();
        // Unfixed operands take precedence, so at most one of these two notes is written.
        if (unfixed.Count > 0) notes.Add("LOADFILES with a computed map operand not fixed by the code before it (" + string.Join(", ", unfixed.Select(i => $"${i.Address:X4} [${i.Operands[0].Word:X4}]")) + "): " + "maps may miss what it loads [?]");
        else if (unresolved) notes.Add("maps includes the values of computed LOADFILES operands, found from the code before them");
        // No views means the script loads no map and shows no overland picture.
        if (views.Count == 0) notes.Add("loads no map: keeps the map of the script that started it");
        return new AreaDocument { Id = id, Views = views, Script = KeyRef.Of(ResourceKey.Script(id)), Maps = maps, NoWrapOffMap = NoWrapScripts.Contains(id), Name = CotabAreaNames.Area(id), Notes = notes.Count > 0 ? string.Join("; ", notes) : null };
    }
}
