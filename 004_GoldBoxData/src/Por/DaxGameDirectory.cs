/*
 * Serves a game's scripts, maps, monsters, items and pictures out of DAX containers, with file
 * names matched without regard to case. The constructor takes one snapshot of the directory's file
 * list, and Find resolves names against it. Dax and Ecl open each container on first use and cache
 * the result, null included, so later calls get the same DaxFile. Disk lookups scan disks 1
 * through Game.Disks in order and return the first disk that holds the id.
 */
using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Data.Dax;
using GoldBox.Data.Games;

namespace GoldBox.Data.Por;

/// <summary>
/// A game that keeps its scripts, maps and tables in DAX containers. The piece that differs between titles is the
/// <see cref="Program"/>; everything here is shared.
/// </summary>
public abstract class DaxGameDirectory : IGameContent, IEclScriptSource, IAreaMapSource
{
    public string Root { get; }
    public string Origin => Root;
    public GameProfile Game { get; }
    public virtual EclProfile VmProfile => Game.VmProfile;

    public abstract PorProgramData Program();
    public abstract bool NoWrapOffMap(int script);

    private readonly Dictionary<string, string> _files;
    private readonly Dictionary<int, DaxFile> _ecl = new();
    private readonly Dictionary<string, DaxFile> _dax = new();

    protected DaxGameDirectory(string root, GameProfile game)
    {
        Root = root;
        Game = game;
        // If two files differ only in case, the first one enumerated wins. Files added after
        // construction are never seen.
        _files = Directory.EnumerateFiles(root).GroupBy(f => Path.GetFileName(f).ToUpperInvariant()).ToDictionary(g => g.Key, g => g.First());
    }

    // DOS names are case-insensitive, while the directories are not consistent about it.
    public string? Find(string name) => _files.TryGetValue(name.ToUpperInvariant(), out var path) ? path : null;

    public DaxFile? Dax(string name)
    {
        name = name.ToUpperInvariant();
        // Misses are cached as null and never retried. Upper-casing first makes "geo1.dax" and
        // "GEO1.DAX" share one entry.
        if (!_dax.TryGetValue(name, out var d)) _dax[name] = d = Find(name) is { } p ? DaxFile.Open(p) : null;
        return d;
    }

    public IEnumerable<(int Disk, DaxFile File)> EclFiles()
    {
        for (int disk = 1; disk <= Game.Disks; disk++)
            if (Ecl(disk) is { } f) yield return (disk, f);
    }

    public DaxFile? Ecl(int disk)
    {
        if (!_ecl.TryGetValue(disk, out var e)) _ecl[disk] = e = Find($"ECL{disk}.DAX") is { } p ? DaxFile.Open(p) : null;
        return e;
    }

    public byte[]? LoadBlock(int disk, int script) => Ecl(disk)?.Block(script);

    /// <summary>
    /// Returns null when no ECL file on any disk contains the script.
    /// </summary>
    public int? DiskOf(int script) => EclFiles().Where(x => x.File.Contains(script)).Select(x => (int?)x.Disk).FirstOrDefault();

    public int? ScriptDisk(int script) => DiskOf(script);

    /// <summary>
    /// A block of any other length gives null. A block of the right length whose header is wrong
    /// still makes Parse throw.
    /// </summary>
    public AreaMap? LoadMap(int disk, int id) =>
        Dax($"GEO{disk}.DAX")?.Block(id) is { Length: PorGeo.BlockSize } block ? PorGeo.Parse(block, id) : null;

    public int? MapDisk(int id) => PorGeo.DiskOf(this, id);

    private static List<byte[]> Records(byte[]? block, int size)
    {
        var records = new List<byte[]>();
        if (block is null) return records;
        // Any tail shorter than one record is dropped: 130 bytes with size 63 give two records,
        // and 4 bytes are left over.
        for (int at = 0; at + size <= block.Length; at += size) records.Add(block[at..(at + size)]);
        return records;
    }

    /// <summary>
    /// Only the CHA block is required. If the ITM or SPC file or block is missing, that list is
    /// empty.
    /// </summary>
    public MonsterData? Monster(int disk, int id) =>
        Dax($"MON{disk}CHA.DAX")?.Block(id) is { } data
            ? new MonsterData(data, Records(Dax($"MON{disk}ITM.DAX")?.Block(id), 63), Records(Dax($"MON{disk}SPC.DAX")?.Block(id), 9))
            : null;

    public IReadOnlyList<byte[]>? TreasureList(int disk, int id) =>
        Dax($"ITEM{disk}.DAX")?.Block(id) is { } data ? Records(data, 63) : null;

    public BaseItemTable? ItemTypes() =>
        Find("ITEMS") is { } p && File.ReadAllBytes(p) is { Length: > 2 } bytes ? BaseItemTable.FromItemsFile(bytes) : null;

    public IReadOnlyList<DaxPicture>? Picture(string file, int id)
    {
        var block = Dax(file + ".DAX")?.Block(id);
        if (block is null) return null;
        try
        {
            return DaxPicture.DecodeFrames(block);
        }
        catch (DaxFormatException)
        {
            // A block that cannot be decoded reads as missing. Other exceptions still propagate.
            return null;
        }
    }

    public byte[]? ArtData(string file, int id) => Dax(file + ".DAX")?.Block(id);

    public string SaveFolder => Root;
}
