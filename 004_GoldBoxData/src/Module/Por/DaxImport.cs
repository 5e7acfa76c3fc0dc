/*
 * Imports a game directory's DAX containers into a new module folder and keeps a tally of the
 * results. Begin checks the output folder and returns the import object. Each step method then
 * walks the numbered disks or the directory listing, decodes the blocks, writes .ecl and JSON
 * files at ResourceKey paths, and adds counts and notes to the shared PorImportReport. Every
 * container opened through Dax is recorded in Read, so Inputs must run last to list and hash all
 * of them. PorAmigaReport is a separate holder of counts, flags and lists for another importer.
 */
using GoldBox.Data.Dax;
using GoldBox.Data.Por;

namespace GoldBox.Data.Module.Por;

/// <summary>
/// Shared bookkeeping for one DAX import run: the files read, and the disk
/// that already claimed each script and map block id.
/// </summary>
internal sealed class DaxImport
{
    public DaxGameDirectory Game { get; }
    public string OutDir { get; }
    public PorImportReport Report { get; } = new();
    /// <summary>
    /// Upper-cased file names in ordinal order. The set keeps only one entry when the same
    /// container is opened twice, as Art can do after the earlier steps.
    /// </summary>
    public SortedSet<string> Read { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each script block id to the disk that first wrote it, so a later disk with the same id
    /// is caught.
    /// </summary>
    public Dictionary<int, int> ScriptDisk { get; } = [];
    /// <summary>
    /// Holds the decoded bytes of each script block before SplitScript, keyed by block id.
    /// </summary>
    public Dictionary<int, byte[]> ScriptBlocks { get; } = [];
    /// <summary>
    /// Maps each map block id to its disk, for the same duplicate check that Scripts uses.
    /// </summary>
    public Dictionary<int, int> MapDisk { get; } = [];

    private DaxImport(DaxGameDirectory game, string outDir)
    {
        Game = game;
        OutDir = outDir;
    }

    /// <summary>
    /// Throws IOException if the folder exists and holds any file or subfolder. A missing folder is
    /// created, so the output never mixes with files from an earlier run.
    /// </summary>
    public static DaxImport Begin(DaxGameDirectory game, string outDir)
    {
        if (Directory.Exists(outDir) &&
            Directory.EnumerateFileSystemEntries(outDir).Any())
        {
            throw new IOException(outDir +
                " is not empty; the importer writes only into a new or empty folder");
        }
        Directory.CreateDirectory(outDir);
        return new DaxImport(game, outDir);
    }

    /// <summary>
    /// Nothing is recorded when Game.Dax returns null. The recorded name comes from the path
    /// Game.Find returns, upper-cased, so a file on disk named ecl1.dax is listed as ECL1.DAX.
    /// </summary>
    public DaxFile? Dax(string name)
    {
        var file = Game.Dax(name);
        if (file != null)
            Read.Add(Path.GetFileName(Game.Find(name))!.ToUpperInvariant());
        return file;
    }

    /// <summary>
    /// Relative keys use forward slashes. These are swapped for the platform separator, so on
    /// Windows "a/b.json" becomes OutDir\a\b.json.
    /// </summary>
    public string Out(string rel) =>
        Path.Combine(OutDir, rel.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>ECL block ids are unique game-wide (bank 0).</summary>
    public void Scripts()
    {
        // Disks are numbered from 1 to Disks inclusive, and a disk without this container is
        // skipped.
        for (int disk = 1; disk <= Game.Game.Disks; disk++)
        {
            var ecl = Dax($"ECL{disk}.DAX");
            if (ecl == null)
                continue;
            foreach (var entry in ecl.Entries)
            {
                // A repeated id aborts the whole import. Files already written for earlier blocks
                // stay in the output folder.
                if (ScriptDisk.TryGetValue(entry.Id, out var claimed))
                {
                    throw new FormatException(
                        $"ECL block {entry.Id} is on disk {claimed} and disk {disk}: " +
                        "script ids must be unique (bank 0)");
                }
                byte[] raw = ecl.Decode(entry);
                // SplitScript turns the decoded block into the code bytes written as .ecl and a
                // sidecar object written as JSON.
                var (code, sidecar) = PorModuleCodec.SplitScript(raw, disk, entry.Id);
                var key = ResourceKey.Script(entry.Id);
                // WriteAllBytes does not create missing folders, so the key's folder is made
                // first.
                Directory.CreateDirectory(Path.GetDirectoryName(Out(key.RelativePath(".ecl")))!);
                File.WriteAllBytes(Out(key.RelativePath(".ecl")), code);
                ModuleJson.Write(Out(key.RelativePath(".json")), sidecar);
                // The claim is recorded only after both files are written.
                ScriptDisk[entry.Id] = disk;
                ScriptBlocks[entry.Id] = raw;
                Report.Scripts++;
            }
        }
    }

    /// <summary>GEO block ids are unique game-wide (bank 0).</summary>
    public void Maps()
    {
        for (int disk = 1; disk <= Game.Game.Disks; disk++)
        {
            var geo = Dax($"GEO{disk}.DAX");
            if (geo == null)
                continue;
            foreach (var entry in geo.Entries)
            {
                if (MapDisk.TryGetValue(entry.Id, out var claimed))
                {
                    throw new FormatException(
                        $"GEO block {entry.Id} is on disk {claimed} and disk {disk}: " +
                        "map ids must be unique (bank 0)");
                }
                ModuleJson.Write(Out(ResourceKey.Map(entry.Id).RelativePath(".json")),
                    PorModuleCodec.MapFromGeo(geo.Decode(entry), disk, entry.Id));
                MapDisk[entry.Id] = disk;
                Report.Maps++;
            }
        }
    }

    /// <summary>
    /// The creature tables of each disk, with their item and effect lists,
    /// and the disk's treasure lists.
    /// </summary>
    public void Records(RecordFieldCodec? creature)
    {
        // Counts monsters kept raw because no creature codec was passed, which leads to one
        // summary note at the end.
        int NoFields = 0;
        for (int disk = 1; disk <= Game.Game.Disks; disk++)
        {
            var cha = Dax($"MON{disk}CHA.DAX");
            var itm = Dax($"MON{disk}ITM.DAX");
            var spc = Dax($"MON{disk}SPC.DAX");
            var trs = Dax($"ITEM{disk}.DAX");
            // These id sets link a creature block to the item and effect list blocks with the same
            // id on the same disk. Each set is empty when its container is missing.
            var itemIds = itm != null ? itm.Entries.Select(e => e.Id).ToHashSet() : [];
            var effIds = spc != null ? spc.Entries.Select(e => e.Id).ToHashSet() : [];

            if (itm != null)
                foreach (var entry in itm.Entries)
                {
                    ModuleJson.Write(Out(ResourceKey.ItemList(disk, entry.Id).RelativePath(".json")),
                        PorModuleCodec.RecordList(itm.Decode(entry), PorRecordFields.Item,
                            new SourceRef { Container = $"MON{disk}ITM.DAX", Block = entry.Id }));
                    Report.ItemLists++;
                }
            if (spc != null)
                foreach (var entry in spc.Entries)
                {
                    ModuleJson.Write(Out(ResourceKey.EffectList(disk, entry.Id).RelativePath(".json")),
                        PorModuleCodec.RecordList(spc.Decode(entry), PorRecordFields.Effect,
                            new SourceRef { Container = $"MON{disk}SPC.DAX", Block = entry.Id }));
                    Report.EffectLists++;
                }
            if (cha != null)
                foreach (var entry in cha.Entries)
                {
                    byte[] raw = cha.Decode(entry);
                    var doc = new MonsterDocument
                    {
                        Fields = creature != null && raw.Length == creature.RecordSize
                            ? creature.Decode(raw) : null,
                        Raw = raw,
                        Items = itemIds.Contains(entry.Id)
                            ? KeyRef.Of(ResourceKey.ItemList(disk, entry.Id)) : null,
                        Effects = effIds.Contains(entry.Id)
                            ? KeyRef.Of(ResourceKey.EffectList(disk, entry.Id)) : null,
                        Source = new SourceRef { Container = $"MON{disk}CHA.DAX", Block = entry.Id }
                    };
                    // The two null cases are reported apart. A wrong-sized block gets its own
                    // note, while a missing codec only adds to NoFields.
                    if (doc.Fields == null && creature != null)
                    {
                        Report.Notes.Add($"MON{disk}CHA block {entry.Id} is {raw.Length} bytes, " +
                            $"not a {creature.RecordSize}-byte record: raw only");
                    }
                    else if (doc.Fields == null)
                    {
                        NoFields++;
                    }
                    ModuleJson.Write(Out(ResourceKey.Monster(disk, entry.Id).RelativePath(".json")), doc);
                    Report.Monsters++;
                }

            if (trs != null)
                foreach (var entry in trs.Entries)
                {
                    byte[] raw = trs.Decode(entry);
                    ModuleJson.Write(Out(ResourceKey.TreasureList(disk, entry.Id).RelativePath(".json")),
                        PorModuleCodec.RecordList(raw, PorRecordFields.Item,
                            new SourceRef { Container = $"ITEM{disk}.DAX", Block = entry.Id }));
                    Report.TreasureLists++;
                    // A treasure block whose id also appears in this disk's item lists is noted
                    // per disk. itemIds is empty when itm is null, so itm is present here. The
                    // pair is also counted when the two blocks' bytes differ.
                    if (itemIds.Contains(entry.Id))
                    {
                        if (!Report.ItemIdCollisions.TryGetValue(disk, out var list))
                            Report.ItemIdCollisions[disk] = list = [];
                        list.Add(entry.Id);
                        if (!itm!.Block(entry.Id).SequenceEqual(raw))
                            Report.CollisionsWithDifferentContent++;
                    }
                }
        }
        // The summary note names Game.Game.RecordSize, because in this case no codec exists to
        // take the size from.
        if (NoFields > 0)
            Report.Notes.Add($"{NoFields} monsters kept raw only: no " +
                $"{Game.Game.RecordSize}-byte creature field set yet");
    }

    public void Art()
    {
        // Ordinal order keeps the processing order the same across runs.
        foreach (var file in Directory.EnumerateFiles(Game.Root).
            OrderBy(p => p, StringComparer.Ordinal))
        {
            string name = Path.GetFileName(file).ToUpperInvariant();
            if (!name.EndsWith(".DAX", StringComparison.Ordinal))
                continue;
            // Drops the four-character ".DAX" suffix, so "WALLDEF1.DAX" gives the stem "WALLDEF1".
            string stem = name[..^4];
            if (PorImporter.IsNotArt(stem))
                continue;
            var dax = Dax(name)!;
            // Containers whose stem starts with WALLDEF are passed to the codec with recognise set
            // to false.
            bool noDefs = stem.StartsWith("WALLDEF", StringComparison.Ordinal);
            foreach (var entry in dax.Entries)
            {
                // A true result from PorArtCodec.Write is counted as a picture, and false as other
                // art data.
                if (PorArtCodec.Write(OutDir, "dos", stem, entry.Id,
                        dax.Decode(entry), recognise: !noDefs))
                {
                    Report.Pictures++;
                }
                else
                {
                    Report.ArtData++;
                }
            }
        }
    }

    public void Inputs()
    {
        // Hashes each file at the path Game.Find resolves from its recorded upper-case name.
        foreach (var read in Read)
        {
            Report.Inputs.Add(new ModuleInput
            {
                File = read,
                Sha256 = PorImporter.Sha256(Game.Find(read))
            });
        }
    }
}

/// <summary>
/// What one run of <see cref="PorAmigaImporter"/> did, and what it deliberately
/// left behind.
/// </summary>
public sealed class PorAmigaReport
{
    /// <summary>
    /// All counts start at zero and all flags at false until the code that fills the report sets
    /// them.
    /// </summary>
    public int Pictures { get; set; }
    public bool Title { get; set; }
    public int IntroPanels { get; set; }
    public bool IconColours { get; set; }
    public bool Sound { get; set; }
    public bool OverlandRecovery { get; set; }
    public bool RuneFont { get; set; }
    public bool TextFont { get; set; }
    public bool Frame { get; set; }

    public List<string> Skipped { get; } = [];
    public List<string> NotPictures { get; } = [];
    public List<ModuleInput> Inputs { get; } = [];
}
