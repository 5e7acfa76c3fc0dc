using System.Text.Json;
using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Core.Sound;
using GoldBox.Data.Dax;
using GoldBox.Data.Games;
using GoldBox.Data.Por;

namespace GoldBox.Data.Module.Por;

/// <summary>Game content read from a module folder. Opening with <c>playable</c> applies the VM profile's
/// running gate; <see cref="OpenContent"/> opens the content for inspection only.</summary>
public sealed class PorModule : IGameContent
{
    /// <summary>
    /// Every cache stores null for an absent resource as well, so a missing file is probed only
    /// once per module instance.
    /// </summary>
    private readonly Dictionary<int, (byte[] File, ScriptSidecar Meta)?> _scripts = [];
    private readonly Dictionary<int, MapDocument?> _maps = [];
    private readonly Dictionary<ResourceKey, RecordListDocument?> _lists = [];
    private readonly Dictionary<ResourceKey, MonsterDocument?> _monsters = [];
    private readonly Dictionary<(string Container, int Id), (ArtDocument Doc, string Path)?> _art = [];
    private readonly Dictionary<(string Container, int Id), PorArtImage?> _amiga = [];
    private readonly Dictionary<int, AreaDocument?> _areas = [];
    private byte[]? _itemsFile;
    private bool _itemTypesRead;
    private PorProgramData? _program;          // rules/program.json, lazily
    private bool _programRead;
    private PorSound? _sound;                  // audio/dos/pcsound.json, lazily
    private bool _soundRead;
    private AmigaSoundImage? _amigaSound;      // audio/amiga/sound.json, lazily
    private bool _amigaSoundRead;
    private AmigaOverlandRecoveryTables? _amigaRecovery; // art/amiga/overland-recovery.json
    private bool _amigaRecoveryRead;
    private byte[]? _iconPairs;               // art/amiga/icon-colours.json
    private bool _iconPairsRead;
    private int[]? _textPens;                 // art/amiga/text-pens.json, lazily
    private int[]? _textHighlight;
    private int[]? _row24;
    private Dictionary<string, int>? _callPens;
    private Dictionary<string, string>? _amigaStrings;
    private bool _textPensRead;

    public ModuleResolver Modules { get; }
    public string Origin => Modules.Main.Root;            // this module's own folder
    public EclProfile VmProfile { get; }
    public GameProfile Game { get; }                      // from the module manifest's game id

    public PorModule(ModuleResolver modules, bool playable = true)
    {
        Modules = modules;
        VmProfile = EclProfiles.ForVm(modules.Vm) ?? throw new ModuleHasNoVmException(modules.Main.Manifest.Id);
        // A playable open refuses any profile whose handler set is not None; OpenContent skips
        // this check.
        if (playable && VmProfile.Handlers != EclHandlerSet.None) throw new EclProfileNotRunnableException(VmProfile);
        // An unknown or missing game id falls back to the Por profile.
        Game = GameProfiles.ById(modules.Main.Manifest.Game) ?? GameProfiles.Por;
    }

    public static PorModule Open(string moduleRoot, IEnumerable<string>? searchFolders = null)
        => new(ModuleResolver.Open(moduleRoot, searchFolders));

    /// <summary>Open for inventory/export work: resource files and programmed tables, without the running gate.</summary>
    public static PorModule OpenContent(string moduleRoot, IEnumerable<string>? searchFolders = null)
        => new(ModuleResolver.Open(moduleRoot, searchFolders), playable: false);

    /// <summary>
    /// Kinds the profile does not bank collapse the disk to 0, so for example monster 5 asked for
    /// on disk 3 is keyed as disk 0, id 5, and all disks share one file and one cache entry.
    /// </summary>
    private int Bank(ResourceKind kind, int disk) => VmProfile.BankedKinds.Contains(ResourceKey.KindName(kind)) ? disk : 0;

    // Disk residency: only the kinds the profile checks are matched against their recorded disk; a resource
    // without a recorded disk matches any.
    private bool DiskMatches(ResourceKind kind, ResourceMeta? meta, int disk)
        => !VmProfile.DiskCheckedKinds.Contains(ResourceKey.KindName(kind)) || meta?.Disk is not { } d || d == disk;

    private (byte[] File, ScriptSidecar Meta)? Script(int id)
    {
        if (!_scripts.TryGetValue(id, out var loaded))
        {
            var key = ResourceKey.Script(id);
            if (Modules.Find(key, ".ecl") is { } hit)
            {
                // The sidecar is looked up only in the module that supplied the .ecl; without one
                // an empty sidecar is used, so Meta is never null.
                var meta = hit.Module.Find(key, ".json") is { } p ? ModuleJson.Read<ScriptSidecar>(p) : new ScriptSidecar();
                loaded = (File.ReadAllBytes(hit.Path), meta);
            }
            _scripts[id] = loaded;
        }
        return loaded;
    }

    // --- IGameContent ---

    public byte[]? LoadBlock(int disk, int script)
        => Script(script) is { } s && DiskMatches(ResourceKind.Script, s.Meta.Meta, disk) ? PorModuleCodec.ScriptBlock(s.File, s.Meta) : null;

    /// <summary>
    /// Null means no script; 0 means the script has no recorded disk.
    /// </summary>
    public int? ScriptDisk(int script) => Script(script) is { } s ? s.Meta.Meta?.Disk ?? 0 : null;

    public MapDocument? MapDocument(int id)
    {
        if (!_maps.TryGetValue(id, out var m))
            _maps[id] = m = Modules.Find(ResourceKey.Map(id), ".json") is { } hit ? ModuleJson.Read<MapDocument>(hit.Path) : null;
        return m;
    }

    public AreaMap? LoadMap(int disk, int id)
        => MapDocument(id) is { } m && DiskMatches(ResourceKind.Map, m.Meta, disk) ? new(PorModuleCodec.MapPlanes(m), id) : null;

    public int? MapDisk(int id) => MapDocument(id) is { } m ? m.Meta?.Disk ?? 0 : null;

    public RecordListDocument? RecordList(ResourceKey key)
    {
        if (!_lists.TryGetValue(key, out var l))
            _lists[key] = l = Modules.Find(key, ".json") is { } hit ? ModuleJson.Read<RecordListDocument>(hit.Path) : null;
        return l;
    }

    public MonsterDocument? MonsterDocument(int disk, int id)
    {
        var key = ResourceKey.Monster(Bank(ResourceKind.Monster, disk), id);
        if (!_monsters.TryGetValue(key, out var m))
            _monsters[key] = m = Modules.Find(key, ".json") is { } hit ? ModuleJson.Read<MonsterDocument>(hit.Path) : null;
        return m;
    }

    public MonsterData? Monster(int disk, int id)
        => MonsterDocument(disk, id) is { } m ? new(m.Raw.ToArray(), RecordsOf(m.Items), RecordsOf(m.Effects)) : null;

    public IReadOnlyList<byte[]>? TreasureList(int disk, int id)
        => RecordList(ResourceKey.TreasureList(Bank(ResourceKind.TreasureList, disk), id)) is { } l ? PorModuleCodec.Records(l) : null;

    /// <summary>records/itemTypes.json as read from disk, or null when absent.</summary>
    public ItemTypesDocument? ItemTypesDocument()
        => Modules.File("records/itemTypes.json") is { } path ? ModuleJson.Read<ItemTypesDocument>(path) : null;

    public BaseItemTable? ItemTypes()
    {
        if (!_itemTypesRead)
        {
            // The flag is set before reading, so a read that throws is not retried and later calls
            // return null.
            _itemTypesRead = true;
            if (ItemTypesDocument() is { } doc) _itemsFile = PorModuleCodec.ItemsFile(doc);
        }
        // A table needs more than two bytes; it is rebuilt from the cached bytes on every call.
        return _itemsFile is { Length: > 2 } f ? BaseItemTable.FromItemsFile(f) : null;
    }

    /// <summary>rules/program.json as read from disk: the data segment plus its offset table, the gnome-defence
    /// display strings, the view tables, the text strings and the overland table; null when absent.</summary>
    public PorProgramData? Program()
    {
        if (!_programRead)
        {
            _programRead = true;
            if (Modules.File("rules/program.json") is { } path)
            {
                var doc = ModuleJson.Read<ProgramRulesDocument>(path);
                // Without text/en.json the text, spell-name and prompt fields come from an empty
                // TextDocument.
                var texts = Modules.File("text/en.json") is { } tp ? ModuleJson.Read<TextDocument>(tp) : new TextDocument();
                var (ds, ro) = PorRulesTables.Load(Modules, doc.DataSegment, doc.Offsets);
                _program = new PorProgramData
                {
                    Ds = ds,
                    Offsets = ro,
                    GnomeDefenseNames = doc.GnomeDefenseNames,
                    // The view layout geometry, sky colours and explore commands, when the document carries them.
                    View = doc.View is { } v ? new PorViewTables(new ViewLayout(v.Start, v.Width, v.Height, v.Column, v.Row),
                        v.SkyColours, v.ExploreCommands) : null,
                    Texts = texts.Strings,
                    SpellNames = texts.SpellNames,
                    PagePrompt = texts.PagePrompt,
                    Overland = Modules.File("rules/overland.json") is { } op
                        ? PorModuleCodec.Overland(ModuleJson.Read<OverlandDocument>(op)) : null
                };
            }
        }
        return _program;
    }

    /// <summary>audio/dos/pcsound.json as read from disk: the DOS PC-speaker image with its sixteen cue words,
    /// either inline or read from the program's data segment; null when absent.</summary>
    public PorSound? Sound()
    {
        if (!_soundRead)
        {
            _soundRead = true;
            if (Modules.File("audio/dos/pcsound.json") is { } path)
            {
                var d = ModuleJson.Read<PcSoundDocument>(path);
                // Inline cue words are used only when there are exactly sixteen; otherwise the cue
                // table is tried.
                if (d.CueWords is { Length: 16 } inline) _sound = new(d.ToImage(), inline, d.CommandUnit());
                // cueTable: the cue words are read from the program's data segment instead.
                else if (d.CueTable is { } at && Program() is { } prog
                    && PorSound.CueWordsAt(prog.Ds, at) is { } cues)
                    _sound = new(d.ToImage(), cues, d.CommandUnit());
            }
        }
        return _sound;
    }

    /// <summary>audio/amiga/sound.json as read from disk: the Amiga sound image, or null when absent.</summary>
    public AmigaSoundImage? AmigaSound()
    {
        if (!_amigaSoundRead)
        {
            _amigaSoundRead = true;
            if (Modules.File("audio/amiga/sound.json") is { } path) _amigaSound = ModuleJson.Read<AmigaSoundDocument>(path).ToImage();
        }
        return _amigaSound;
    }

    /// <summary>art/amiga/overland-recovery.json as read from disk: the Amiga overland recovery tables, or null
    /// when absent.</summary>
    public AmigaOverlandRecoveryTables? AmigaOverlandRecovery()
    {
        if (!_amigaRecoveryRead)
        {
            _amigaRecoveryRead = true;
            if (Modules.File("art/amiga/overland-recovery.json") is { } path)
                _amigaRecovery = ModuleJson.Read<AmigaOverlandRecoveryDocument>(path).ToTables();
        }
        return _amigaRecovery;
    }

    /// <summary>art/amiga/icon-colours.json as read from disk: the six icon colour bytes, or null when absent or
    /// out of range.</summary>
    public byte[]? AmigaIconPairs()
    {
        if (!_iconPairsRead)
        {
            _iconPairsRead = true;
            if (Modules.File("art/amiga/icon-colours.json") is { } path
                && ModuleJson.Read<AmigaIconColoursDocument>(path).Pairs is { Length: 6 } pairs
                && pairs.All(b => b is >= 0 and <= 0xFF))
                _iconPairs = pairs.Select(b => (byte)b).ToArray();
        }
        return _iconPairs is null ? null : _iconPairs;
    }

    /// <summary>The call-site pens from art/amiga/text-pens.json, or null.</summary>
    public IReadOnlyDictionary<string, int>? AmigaCallPens()
    {
        // These tables are filled only as a side effect of AmigaTextPens, and only when the
        // sixteen main pens are valid; otherwise all of them stay null.
        AmigaTextPens();
        return _callPens;
    }

    /// <summary>The run-time strings from art/amiga/text-pens.json, or null.</summary>
    public IReadOnlyDictionary<string, string>? AmigaStrings()
    {
        AmigaTextPens();
        return _amigaStrings;
    }

    /// <summary>The row-24 pairs from art/amiga/text-pens.json, or null.</summary>
    public int[]? AmigaRow24()
    {
        AmigaTextPens();
        return _row24;
    }

    /// <summary>The three highlight pens from art/amiga/text-pens.json, or null.</summary>
    public int[]? AmigaTextHighlight()
    {
        AmigaTextPens();
        return _textHighlight;
    }

    /// <summary>art/amiga/text-pens.json: the sixteen text pens, or null when absent or out of range. Loading
    /// them also loads the highlight, row-24, call-pen and string tables the file carries.</summary>
    public int[]? AmigaTextPens()
    {
        if (!_textPensRead)
        {
            _textPensRead = true;
            if (Modules.File("art/amiga/text-pens.json") is { } path
                && ModuleJson.Read<AmigaTextPensDocument>(path) is { } doc
                && doc.Pens is { Length: 16 } pens && pens.All(v => v is >= 16 and < 31))
            {
                _textPens = pens;
                // The first highlight pen must be in 16..31 and the other two in 0..15; a bad
                // highlight leaves the main pens in place.
                if (doc.Highlight is { Length: 3 } h && h[0] is >= 16 and < 32 && h[1] is >= 0 and < 16 && h[2] is >= 0 and < 16)
                    _textHighlight = h;
                // Row 24: pairs of a pen below 32 and a value up to 4095.
                if (doc.Row24 is { Length: > 0 } e && e.Length % 2 == 0 && e.Select((v, i) => (v, i)).All(t => t.i % 2 == 0 ? t.v is >= 0 and < 32 : t.v is >= 0 and <= 4095))
                    _row24 = e;
                // Call-site pens, each at most 30.
                if (doc.CallPens is { Count: > 0 } cp && cp.Values.All(v => v is >= 0 and <= 30)) _callPens = cp;
                // Run-time strings.
                if (doc.Strings is { Count: > 0 } st) _amigaStrings = st;
            }
        }
        return _textPens;
    }

    /// <summary>The DOS art document for <paramref name="file"/> and <paramref name="id"/>, read from
    /// art/dos/&lt;container&gt;/... and cached together with its path; null when absent.</summary>
    private (ArtDocument Doc, string Path)? Art(string file, int id)
    {
        // Upper-casing makes differently cased names share one cache entry and one path.
        file = file.ToUpperInvariant();
        if (!_art.TryGetValue((file, id), out var a))
        {
            var (container, fileId) = ArtDocument.SplitName(file);
            _art[(file, id)] = a = Modules.File(ArtDocument.PathOf("dos", container, fileId, id) + ".json") is { } path
                ? (ModuleJson.Read<ArtDocument>(path), path) : null;
        }
        return a;
    }

    public IReadOnlyList<DaxPicture>? Picture(string file, int id)
        => Art(file, id) is { } a ? PorArtCodec.ReadFrames(a.Doc, a.Path) : null;

    public byte[]? ArtData(string file, int id)
        => Art(file, id) is { } a ? PorArtCodec.Block(a.Doc, a.Path) : null;

    public PorArtImage? Art(string file, int id, PorArtChoice choice)
    {
        // The container comes from the upper-cased name, matching the key used by the DOS lookup.
        file = file.ToUpperInvariant();
        var container = ArtDocument.SplitName(file).Container;
        // Amiga art is used when asked for, or under Best when the manifest's default for this
        // category is "amiga"; if no Amiga art exists, DOS art is returned instead.
        if ((choice == PorArtChoice.Amiga || (choice == PorArtChoice.Best
            && PorAmigaArt.Category(container) is { } cat && Modules.Main.Manifest.Art?.Defaults.GetValueOrDefault(cat) == "amiga"))
            && AmigaArt(container, id) is { } uplifted) return uplifted;
        return Picture(file, id) is { } dos ? new("dos", dos, IndexedPng.EgaPalette) : null;
    }

    private PorArtImage? AmigaArt(string container, int id)
    {
        if (!_amiga.TryGetValue((container, id), out var loaded))
        {
            // A document with no frames or unreadable frames is cached as null, so DOS art is used
            // for it.
            loaded = null;
            if (Modules.File(ArtDocument.PathOf("amiga", container, 0, id) + ".json") is { } path &&
                ModuleJson.Read<ArtDocument>(path) is { Frames.Count: > 0 } doc &&
                PorArtCodec.ReadFrames(doc, path) is { } animation)
            {
                var basePath = path[..^".json".Length];
                // The palette comes from the first frame that has items; when none has any,
                // FirstOrDefault gives frame 0.
                var firstFrame = Enumerable.Range(0, doc.Frames.Count).FirstOrDefault(i => doc.Frames[i].Items > 0);
                var framePath = PorArtCodec.FramePath(basePath, doc.Animation, firstFrame);
                // A missing frame file or a PNG without a palette falls back to the EGA palette.
                var palette = File.Exists(framePath) ? IndexedPng.Palette(File.ReadAllBytes(framePath)) : null;
                loaded = new("amiga", animation, palette ?? IndexedPng.EgaPalette);
            }
            _amiga[(container, id)] = loaded;
        }
        return loaded;
    }

    public AreaDocument? AreaDocument(int id)
    {
        if (!_areas.TryGetValue(id, out var a))
            _areas[id] = a = Modules.Find(ResourceKey.Area(id), ".json") is { } hit ? ModuleJson.Read<AreaDocument>(hit.Path) : null;
        return a;
    }

    /// <summary>
    /// Area documents are keyed by the script id.
    /// </summary>
    public int? OverlandColumn(int script) => AreaDocument(script)?.Overland?.Column;

    public bool NoWrapOffMap(int script) => AreaDocument(script)?.NoWrapOffMap == true;

    /// <summary>The module's "saves" folder, or null when it does not exist.</summary>
    public string? SaveFolder => Directory.Exists(Path.Combine(Modules.Main.Root, "saves"))
        ? Path.Combine(Modules.Main.Root, "saves") : null;

    /// <summary>
    /// A missing reference or list yields an empty list, so MonsterData always receives lists.
    /// </summary>
    private List<byte[]> RecordsOf(KeyRef? k)
        => k is null || RecordList(k.ToKey()) is not { } l ? [] : PorModuleCodec.Records(l);
}

/// <summary>Imports a game folder into a module on demand, caching it by content key.</summary>
public static class PorModuleCache
{
    /// <summary>The module for this game, importing it into <paramref name="cacheRoot"/> first if needed.</summary>
    public static string Ensure(string gameDir, string cacheRoot, string? amigaDir = null)
    {
        var module = Path.Combine(cacheRoot, "por-" + Key(gameDir, amigaDir));
        // module.json is the completion marker; a folder without it is not treated as a usable
        // module.
        if (File.Exists(Path.Combine(module, "module.json")))
        {
            try { Directory.SetLastWriteTimeUtc(module, DateTime.UtcNow); }   // LRU touch; racing sweeps are benign
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return module;
        }

        Directory.CreateDirectory(cacheRoot);
        // The import is built under a unique name and moved into place whole, so module.json
        // appears at the final path only once the import is complete.
        var staging = Path.Combine(cacheRoot, $".import-{Guid.NewGuid():N}");    // process/thread unique
        PorImporter.Import(gameDir, staging, amigaDir);
        try
        {
            // Directory.Move fails when the target exists; only a target that already holds
            // module.json is accepted, and any other failure propagates.
            Directory.Move(staging, module);
        }
        catch (IOException) when (File.Exists(Path.Combine(module, "module.json")))
        {
            // another process won the race; its module is identically built, so a pre-existing folder is fine
        }
        return module;
    }

    /// <summary>A 16-hex-char key over the importer version and the names and contents of the files in the game
    /// folder, plus the Amiga input files when given. OS enumeration order is not stable, so the files are sorted.</summary>
    public static string Key(string gameDir, string? amigaDir = null)
    {
        using var h = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        // This prefix is hashed first, so changing it gives every game a new key and stops older
        // imports from being reused.
        h.AppendData(System.Text.Encoding.UTF8.GetBytes("GoldBox.Importer 0.7.46\n"));
        // Only top-level files are hashed; files in subfolders do not affect the key.
        foreach (var f in Directory.EnumerateFiles(gameDir).Order(StringComparer.Ordinal))
        {
            // The name ends with a newline before its bytes, so a different split between name and
            // content changes the hash.
            h.AppendData(System.Text.Encoding.UTF8.GetBytes(Path.GetFileName(f).ToUpperInvariant() + "\n"));
            h.AppendData(File.ReadAllBytes(f));
        }
        if (amigaDir is not null)
        {
            // This marker keeps a key built with Amiga input distinct from one built without it.
            h.AppendData("--amiga\n"u8);
            foreach (var f in PorAmigaArt.InputFiles(amigaDir))
            {
                h.AppendData(System.Text.Encoding.UTF8.GetBytes("amiga/" + Path.GetFileName(f).ToLowerInvariant() + "\n"));
                h.AppendData(File.ReadAllBytes(f));
            }
        }
        // The key is 16 hex characters, the first 64 bits of the SHA-256 digest.
        return Convert.ToHexStringLower(h.GetHashAndReset())[..16];
    }
}
