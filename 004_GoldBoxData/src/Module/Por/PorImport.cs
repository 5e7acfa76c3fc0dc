using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GoldBox.Core.Ecl;
using GoldBox.Data.Dax;
using GoldBox.Data.Games;
using GoldBox.Data.Por;

namespace GoldBox.Data.Module.Por;

/// <summary>What one game folder was turned into.</summary>
public sealed class PorImportReport
{
    public int Scripts { get; set; }
    public int Maps { get; set; }
    public int Areas { get; set; }
    public int Monsters { get; set; }
    public int ItemLists { get; set; }
    public int EffectLists { get; set; }
    public int TreasureLists { get; set; }
    public int ItemTypes { get; set; }
    public int Pictures { get; set; }
    public int ArtData { get; set; }
    public int Texts { get; set; }
    public int RulesTables { get; set; }
    public int Saves { get; set; }
    /// <summary>The engine-shaped saves written from <c>SAVGAM*.DAT</c>.</summary>
    public int EngineSaves { get; set; }
    public bool Overland { get; set; }
    public bool Sound { get; set; }

    /// <summary>Item-id collisions whose two forms do not decode to the same document.</summary>
    public int CollisionsWithDifferentContent { get; set; }

    public SortedDictionary<int, List<int>> ItemIdCollisions { get; } = new();
    /// <summary>The Amiga additions alongside DOS (null without an Amiga folder).</summary>
    public PorAmigaReport? Amiga { get; set; }
    public List<string> Notes { get; } = new();
    public List<ModuleInput> Inputs { get; } = new();
}

/// <summary>
/// Turns an unpacked Pool of Radiance DOS folder into the data tree: the DAX/SVG containers,
/// the scripts and maps, and the reressed monster, item and effect lists.
/// </summary>
public static class PorImporter
{
    public const string ImporterName = "GoldBox.Importer 0.7.46";

    /// <summary>The script memory cell whose value selects the map disk.</summary>
    private const ushort DiskCell = 0x6E12;

    /// <summary>Scripts whose areas do not wrap off the map edge.</summary>
    private static readonly int[] NoWrapScripts = { 0, 10 };

    /// <summary>Archive names that hold scripts, maps, items or monster records rather than pictures.</summary>
    private static readonly Regex NotArt = new("^(ECL[1-8]|GEO[1-8]|ITEM[1-8]|MON[1-8](CHA|ITM|SPC))$");

    /// <summary>Archive files that are data rather than pictures.</summary>
    public static bool IsNotArt(string name) => NotArt.IsMatch(name);

    /// <summary>
    /// Turns an unpacked Pool of Radiance folder into the module tree: DAX/SVG containers,
    /// scripts, maps, reressed lists. <paramref name="amigaDir"/> optionally adds the Amiga
    /// script variants and the Amiga-only wall-art ids alongside DOS.
    /// </summary>
    /// <exception cref="FileNotFoundException">The folder has no <c>ECL1..8.DAX</c> (not a Pool of Radiance folder).</exception>
    public static PorImportReport Import(string gameDir, string outDir, string? amigaDir = null)
    {
        var game = new PorGameDirectory(gameDir);
        // The folder check runs before anything is written, so a wrong folder leaves the output
        // directory untouched.
        if (!game.EclFiles().Any()) throw new FileNotFoundException(gameDir + " has no ECL1..8.DAX: not a Pool of Radiance (DOS) folder");
        var release = GameDetector.Require(gameDir, GameProfiles.Por);
        var im = DaxImport.Begin(game, outDir);
        var rep = im.Report; var read = im.Read;
        im.Scripts();
        im.Maps();
        var scriptDisk = im.ScriptDisk;
        var scriptBlocks = im.ScriptBlocks;
        var mapDisk = im.MapDisk;
        // The script block with this id, when it lies on the given disk.
        byte[]? Neighbour(int disk, int id) => scriptDisk.GetValueOrDefault(id) == disk ? scriptBlocks.GetValueOrDefault(id) : null;
        var program = PorProgramData.Open(game);
        // Areas are written in ascending id order so the output is the same on every run. Every id
        // in scriptBlocks must also be in scriptDisk, or the indexer below throws.
        foreach (var (id, block) in scriptBlocks.OrderBy(kv => kv.Key))
        {
            ModuleJson.Write(im.Out(ResourceKey.Area(id).RelativePath(".json")),
                Area(id, block, scriptDisk[id], mapDisk, program));
            rep.Areas++;
        }
        im.Records(PorRecordFields.Creature);
        var items = game.Find("ITEMS");
        if (items != null)
        {
            var itemTypes = PorModuleCodec.ItemTypes(File.ReadAllBytes(items));
            ModuleJson.Write(im.Out("records/itemTypes.json"), itemTypes);
            rep.ItemTypes = itemTypes.Types.Count;
            read.Add(Path.GetFileName(items).ToUpperInvariant());
        }
        else rep.Notes.Add("no ITEMS file: records/itemTypes.json not written");
        // The rules and texts, decoded from START.EXE.
        if (program != null)
        {
            var start = program;
            read.Add("START.EXE");
            if (game.Find("GAME.OVR") != null) read.Add("GAME.OVR");
            var pr = im.Out("rules/program.json");
            var rules = new ProgramRulesDocument
            {
                DataSegment = start.Ds,
                Offsets = start.Offsets,
                GnomeDefenseNames = start.GnomeDefenseNames?.ToList(),
                View = start.View is { } v ? new ViewTablesDocument
                {
                    Start = v.Layout.Start.ToArray(),
                    Width = v.Layout.Width.ToArray(),
                    Height = v.Layout.Height.ToArray(),
                    Column = v.Layout.Column.ToArray(),
                    Row = v.Layout.Row.ToArray(),
                    SkyColours = v.SkyColours.ToArray(),
                    ExploreCommands = v.ExploreCommands?.ToList()
                } : null,
                Source = new SourceRef { Container = "START.EXE" }
            };
            ModuleJson.Write(pr, rules);
            // The rules id passed here must match the manifest's Rules value. When a table is
            // missing, RulesTables stays 0.
            if (PorRulesTables.Write(outDir, start, "por-1.3")) rep.RulesTables = PorRulesTables.Files.Count;
            else rep.Notes.Add("a rules table was not found: no decoded rules/*.json (the engine reads rules/program.json)");
            var text = im.Out("text/en.json");
            var textDoc = new TextDocument
            {
                Strings = new Dictionary<string, string>(start.Texts.OrderBy(kv => kv.Key, StringComparer.Ordinal)),
                SpellNames = start.SpellNames?.ToList(),
                PagePrompt = start.PagePrompt
            };
            ModuleJson.Write(text, textDoc);
            // The party's land as data (rules/overland.json; absent without the overland code in GAME.OVR).
            if (start.Overland is { } map)
            {
                ModuleJson.Write(im.Out("rules/overland.json"),
                    PorModuleCodec.Overland(map, start.OverlandOffsets, start.RecoveryOffsets));
                rep.Overland = true;
                if (map.Recovery == null)
                    rep.Notes.Add("the land's recovery tables were not found in GAME.OVR's code: rules/overland.json has no \"recovery\" (the recovery after Yarash is skipped)");
            }
            else rep.Notes.Add("the overland tables were not found in GAME.OVR's code: rules/overland.json not written");
            // The PC-speaker sound driver as data, decoded from START.EXE, plus the cue table
            // found in its data segment.
            int? cues = PorSoundDriver.CueTable(start.Ds);
            // START.EXE is read again from disk to load the image the sound driver is found in.
            // The cue table must also be present, or no sound file is written.
            if (game.Find("START.EXE") is { } startExe &&
                PorSoundDriver.Read(PorProgram.LoadImage(File.ReadAllBytes(startExe)).Item1) is { } driver && cues != null)
            {
                ModuleJson.Write(im.Out("audio/dos/pcsound.json"), PcSoundDocument.From(driver, cues, null, default));
                rep.Sound = true;
            }
            else rep.Notes.Add("the sound driver or its cue table was not found in START.EXE: audio/dos/pcsound.json not written");
            rep.Texts = start.Texts.Count;
            // An empty text table is taken to mean a different overlay, so the Client supplies its
            // own wording.
            if (start.Texts.Count == 0)
                rep.Notes.Add("GAME.OVR is not the v1.3 overlay: no program texts (the Client uses its own wording)");
        }
        else rep.Notes.Add("no START.EXE: rules/program.json and text/en.json not written (no fights, no program texts)");
        // Pictures from the DAX containers.
        im.Art();
        // Amiga additions.
        if (amigaDir != null) rep.Amiga = PorAmigaArt.Import(amigaDir, outDir);
        // Ordinal order keeps the read list stable. Saves counts every SAVGAM*.DAT and CHRDAT*
        // file, whatever its length.
        foreach (var f in Directory.EnumerateFiles(gameDir).Order(StringComparer.Ordinal))
        {
            var name = Path.GetFileName(f).ToUpperInvariant();
            if (name.StartsWith("SAVGAM", StringComparison.Ordinal) && name.EndsWith(".DAT", StringComparison.Ordinal)
                || name.StartsWith("CHRDAT", StringComparison.Ordinal))
            {
                read.Add(name);
                rep.Saves++;
            }
        }
        // Input list
        im.Inputs();
        // Amiga inputs go after the DOS inputs that im.Inputs() has just collected.
        if (rep.Amiga != null) rep.Inputs.AddRange(rep.Amiga.Inputs);

        ModuleManifest manifest = new()
        {
            FormatVersion = "0.1",
            Id = "por",
            Title = "Pool of Radiance",
            Kind = "game",
            Game = GameProfiles.Por.Id,
            Rules = "por-1.3",
            Vm = "ecl-por-1.3",
            Art = rep.Amiga == null ? new() { Variants = ["dos"] } : new() { Variants = ["dos", "amiga"], Defaults = PorAmigaArt.BestDefaults() },
            Source = new()
            {
                Importer = ImporterName, Game = "por", Platform = "dos",
                Release = release.Release,
                Inputs = rep.Inputs
            }
        };
        // The manifest must be saved before the resolver below opens outDir, since the save
        // identity is read back from the written module.
        manifest.Save(outDir);
        // Engine saves written from the game's SAVGAM*.DAT files.
        var identity = PorEngineSave.Identity(ModuleResolver.Open(outDir));
        foreach (var f in Directory.EnumerateFiles(gameDir).Order(StringComparer.Ordinal))
        {
            var name = Path.GetFileName(f).ToUpperInvariant();
            // Only SAVGAMA.DAT to SAVGAMJ.DAT become engine saves. Names are upper-cased first, so
            // savgamb.dat is taken too, while SAVGAMK.DAT or SAVGAMA1.DAT are only counted in
            // Saves above.
            if (name.StartsWith("SAVGAM", StringComparison.Ordinal) && name.EndsWith(".DAT", StringComparison.Ordinal)
                && name.Length == "SAVGAMA.DAT".Length && name[6] is >= 'A' and <= 'J')
            {
                var engine = PorEngineSave.FromFolders(File.ReadAllBytes(f), name, identity,
                    (disk, id) => Neighbour(disk, id), [gameDir]);
                PorEngineSave.Write(im.Out("saves/" + PorEngineSave.FileName(name[6])), engine);
                rep.EngineSaves++;
                // A null result means the match is unknown, so only a known mismatch adds a note.
                if (engine.Script.MatchesModule is false)
                    rep.Notes.Add($"{name}: its script {engine.Script.Key.Id} differs from scripts/0/{engine.Script.Key.Id}.ecl (the saved copy wins on load)");
            }
        }
        // A manifest note is always added, with or without an Amiga folder.
        rep.Notes.Add(rep.Amiga == null ? "no Amiga folder given: DOS art only; manifest start [?]" : "manifest start [?]");
        return rep;
    }
    internal static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        // This gives 64 lowercase hex characters.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// The maps this disk's <c>LOADFILES</c> commands load: the immediate operands, plus the values
    /// a computed operand is known to hold from the code before it. <c>Partial</c> says computed
    /// operands were seen; <c>Computed</c> lists those whose values could not be found.
    /// </summary>
    internal static (List<int> Maps, bool Partial, List<EclInstruction> Computed) LoadedMaps(
        EclAnalysis an, int disk, Dictionary<int, int> mapDisk, ushort diskCell)
    {
        // Op 0x21 with an immediate first operand: the word is used when present, otherwise the
        // low byte. Values 0x7F and 0xFF are dropped, and so is any map not on this disk.
        List<int> maps = an.Instructions.Values
            .Where(i => i.Op == 0x21 && i.Operands.Count > 0 && !i.Operands[0].IsMemory)
            .Select(i => (int)(i.Operands[0].Word ?? i.Operands[0].Lo))
            .Where(m => m is not (0x7F or 0xFF) && mapDisk.TryGetValue(m, out var d) && d == disk)
            .Distinct().Order().ToList();
        var computed = an.Instructions.Values
            .Where(i => i.Op == 0x21 && i.Operands.Count > 0 && i.Operands[0].IsMemory)
            .OrderBy(i => i.Offset).ToList();
        // This is true whenever a computed operand exists, even if every one of them is later
        // resolved.
        var partial = computed.Count > 0;
        // A computed operand adds the values the code before it stores, when their maps lie on
        // this disk or on one the code before it selects.
        var unresolved = new List<EclInstruction>();
        foreach (var instr in computed)
        {
            // A memory operand is assumed to carry its address in Word. A null value set means the
            // values could not be found, so the instruction is reported rather than guessed.
            var values = EclValueSets.Before(an, instr.Offset, instr.Operands[0].Word!.Value);
            if (values == null)
            {
                unresolved.Add(instr);
                continue;
            }
            // Maps are accepted from this disk or from any disk number written to the disk cell
            // before the instruction. For example, if disk 2 writes 3 to the cell, maps on disks 2
            // and 3 both count.
            var disks = new HashSet<int>(EclValueSets.ImmediateWritesBefore(an, instr.Offset, diskCell)) { disk };
            maps.AddRange(values.Where(m => m is not (0x7F or 0xFF)
                && mapDisk.TryGetValue(m, out var d) && disks.Contains(d)));
        }
        // Sorting and removing duplicates again is needed because resolved values may repeat
        // immediate operands or each other.
        maps = maps.Distinct().Order().ToList();
        return (maps, partial, unresolved);
    }

    private static AreaDocument Area(int id, byte[] block, int disk, Dictionary<int, int> mapDisk,
        PorProgramData? program)
    {
        var an = new EclAnalysis(block);
        var (loaded, partial, computed) = LoadedMaps(an, disk, mapDisk, DiskCell);
        var notes = new List<string>();
        // Unresolved operands take the place of the "found" note, so an area never carries both.
        if (computed.Count > 0)
            notes.Add("LOADFILES with a computed map operand not fixed by the code before it ("
                + string.Join(", ", computed.Select(i => $"${i.Address:X4} [${i.Operands[0].Word:X4}]")) + "): maps may miss what it loads [?]");
        else if (partial) notes.Add("maps includes the values of computed LOADFILES operands, found from the code before them");

        var views = new List<string>();
        // A 3D view is kept when computed operands were seen, even if none of them resolved to a
        // map.
        if (loaded.Count > 0 || partial) views.Add("3d");
        AreaOverland? overlandMap = null;
        // The overland view is listed whenever the id has a view mode. Overland stays null if the
        // program or its column is not found.
        if (PorOverland.ViewMode(id) != null)
        {
            views.Add("overland-tiles");
            if (program?.OverlandOffsets is { } offsets && PorOverland.Column(program.Ds, offsets, id) is { } column)
            {
                overlandMap = new AreaOverland
                {
                    Column = column,
                    Name = PorAreaNames.Wilderness.GetValueOrDefault(id)
                };
            }
        }
        var name = PorAreaNames.Area(id, loaded);
        return new AreaDocument
        {
            Id = id, Name = name, MapNames = PorAreaNames.MapsOf(name, loaded), Views = views,
            Script = KeyRef.Of(ResourceKey.Script(id)), Maps = loaded,
            NoWrapOffMap = NoWrapScripts.Contains(id),
            Overland = overlandMap,
            Notes = notes.Count > 0 ? string.Join("; ", notes) : null
        };
    }

}
/// <summary>
/// A module that exists but has no runtime (<c>scripts/</c> without <c>vm</c>), as opposed to
/// one that is not there at all: the client names it on screen instead of falling back to a
/// wilderness greeting.
/// </summary>
public sealed class ModuleHasNoVmException(string moduleId)
    : Exception($"module '{moduleId}' has no vm and no manifest \"start\": it is data only (importer alpha1-1') and cannot run")
{
    public string ModuleId { get; } = moduleId;
}
