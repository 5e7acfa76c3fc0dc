using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;

namespace GoldBox.Data.Por;

/// <summary>
/// The DS offsets of a Pool-of-Radiance program's data tables; each is null where the
/// build has no such table.
/// </summary>
public sealed record PorProgramOffsets
{
    /// <summary>The DS base of the spell table.</summary>
    public int? Spells { get; init; }

    /// <summary>The DS base of the player experience table.</summary>
    public int? Experience { get; init; }

    /// <summary>The DS bases of the three item-name tables (weapon / charm / item).</summary>
    public int[]? EffectNames { get; init; }

    /// <summary>The DS base of the per-step AI commands.</summary>
    public int? AiSteps { get; init; }

    /// <summary>The DS base of the random-item words.</summary>
    public int? RandomItems { get; init; }

    /// <summary>The DS base of the Turn Undead table.</summary>
    public int? TurnUndead { get; init; }

    /// <summary>The DS base of the item word tokens ('THE','SWORD',…).</summary>
    public int? ItemWords { get; init; }

    /// <summary>The DS base of the temple-town names.</summary>
    public int? TempleNames { get; init; }

    /// <summary>The DS offset of the camp menu string.</summary>
    public int? CampMenu { get; init; }

    /// <summary>The offsets of the character-creation level-stats tables.</summary>
    public LevelStatsOffsets? LevelStats { get; init; }

    /// <summary>The DS base of the NPC head-index table.</summary>
    public int? NpcHead { get; init; }

    /// <summary>The NPC body offsets that go with <see cref="NpcHead"/>.</summary>
    public int[]? NpcBodies { get; init; }
}

/// <summary>
/// Pool of Radiance's program-specific data, read from the two sources it ships in
/// (START.EXE and GAME.OVR).
/// </summary>
public sealed class PorProgramData
{
    /// <summary>
    /// A Pascal string in the data segment, at most <paramref name="max"/> bytes.
    /// </summary>
    public string PascalString(int ds, int max = 255) => PorDsTables.PascalString(Ds, ds, max);

    /// <summary>
    /// The raw DS image; every table offset is valid against it.
    /// </summary>
    public required byte[] Ds { get; init; }

    /// <summary>
    /// Where each table sits in Ds. A null entry makes the matching accessor below return null.
    /// </summary>
    public required PorProgramOffsets Offsets { get; init; }

    /// <summary>
    /// The gnome tribe's three defense names, as found by PorSpellData.
    /// </summary>
    public IReadOnlyList<byte[]>? GnomeDefenseNames { get; init; }

    /// <summary>The view tables START.EXE carries, or null when it couldn't be read.</summary>
    public PorViewTables? View { get; init; }

    /// <summary>The spell names found by <see cref="PorSpellNames"/>, or null when none.</summary>
    public IReadOnlyList<string>? SpellNames { get; init; }

    /// <summary>The program's page prompt.</summary>
    public string? PagePrompt { get; init; }

    /// <summary>The overland map, when GAME.OVR holds one, with its recovery overlay
    /// where that is found too.</summary>
    public OverlandMap? Overland { get; init; }

    /// <summary>Where the overland map was found, or null.</summary>
    public PorOverlandOffsets? OverlandOffsets { get; init; }

    /// <summary>Where the overland recovery data was found, or null.</summary>
    public PorOverlandRecoveryOffsets? RecoveryOffsets { get; init; }

    /// <summary>
    /// The v1.3 decoded string table read by PorTextCatalog.Por13 when GAME.OVR is the
    /// v1.3 overlay; empty on other builds.
    /// </summary>
    public IReadOnlyDictionary<string, string> Texts { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// Finds the Pool directory's two program sources and unpacks them. Returns null when
    /// START.EXE isn't among the files.
    /// </summary>
    public static PorProgramData? Open(PorGameDirectory dir)
    {
        var startPath = dir.Find("START.EXE");
        // A missing START.EXE is the only case that gives null. GAME.OVR is optional, so overlay
        // may be null when passed on to PorProgram.
        if (startPath is null) return null;
        var start = File.ReadAllBytes(startPath);
        var overlayPath = dir.Find("GAME.OVR");
        var overlay = overlayPath is null ? null : File.ReadAllBytes(overlayPath);
        PorViewTables? view = null;
        // If the view tables can't be parsed, the rest of the data still loads and only View stays
        // null. Only FormatException is caught; anything else propagates.
        try
        {
            var exe = new PorStartExe(start);
            view = new PorViewTables(exe.Layout, exe.SkyColours, exe.ExploreCommands);
        }
        catch (FormatException) { }
        var data = FromProgram(new PorProgram(start, overlay), view);
        return data;
    }

    /// <summary>
    /// Unpacks the program data from an already-loaded program. <paramref name="view"/>
    /// becomes <see cref="View"/>.
    /// </summary>
    public static PorProgramData FromProgram(PorProgram p, PorViewTables? view)
    {
        var gnomeDefenseNames = PorSpellData.GnomeDefenseNames(p);
        var portrait = p.NpcPortraitBases();
        // Only an overlay of exactly 206105 bytes is read as the v1.3 string table. Any other
        // length, or no overlay, gives an empty dictionary with ordinal keys.
        var texts = p.Overlay is { Length: 206105 }
            ? PorTextCatalog.Por13.Read(p)
            : (IReadOnlyDictionary<string, string>)
            new Dictionary<string, string>(StringComparer.Ordinal);
        // The map and its recovery data are located separately. Recovery is attached only when the
        // map itself was found and read.
        var overlandOffsets = PorOverland.Locate(p.Overlay);
        var recovery = PorOverlandRecovery.Locate(p.Overlay);
        var overland = overlandOffsets is null ? null : PorOverland.Read(p.Ds, overlandOffsets);
        // An empty scan result is stored as null, not as an empty list.
        var spellNames = PorSpellNames.Scan(p.Image);
        // Ds is copied with ToArray, so the returned data holds its own buffer rather than the
        // program's.
        var result = new PorProgramData
        {
            Ds = p.Ds.ToArray(),
            OverlandOffsets = overlandOffsets,
            RecoveryOffsets = recovery,
            Overland = overland is null
                ? null
                : new OverlandMap(overland.Width, overland.Height,
                    overland.Tiles, overland.Sites)
                {
                    Recovery = recovery is null ? null
                        : PorOverlandRecovery.Read(p.Ds, recovery),
                },
            Offsets = new PorProgramOffsets
            {
                Spells = PorSpellData.SpellTableBase(p),
                Experience = PorSpellData.ExperienceBase(p),
                EffectNames = PorSpellData.NameTableBases(p),
                AiSteps = p.AiStepOffsetsBase(),
                RandomItems = p.RandomItemBase(),
                TurnUndead = p.TurnUndeadBase(),
                ItemWords = p.ItemWordsBase(),
                TempleNames = p.TempleNamesBase(),
                CampMenu = p.CampMenuDs(),
                LevelStats = PorSpellData.LevelTableOffsets(p),
                NpcHead = portrait?.head,
                NpcBodies = portrait?.bodies,
            },
            GnomeDefenseNames = gnomeDefenseNames,
            View = view,
            Texts = texts,
            SpellNames = spellNames.Count > 0 ? spellNames : null,
            PagePrompt = p.PagePrompt(),
        };
        return result;
    }

    /// <summary>The spell table at its DS base, or null when that build has none.</summary>
    public SpellTable? Spells()
    {
        if (Offsets.Spells is not { } at) return null;
        return PorDsTables.Spells(Ds, at);
    }

    /// <summary>The player experience table at its DS base, or null when none.</summary>
    public int[]? ExperienceTable()
    {
        if (Offsets.Experience is not { } at) return null;
        return PorDsTables.Experience(Ds, at);
    }

    /// <summary>All three item-name tables, or null when this build doesn't have all three.</summary>
    public EffectNameTables? EffectNames()
    {
        // Exactly three bases are required; any other count gives null rather than a partial set.
        if (Offsets.EffectNames is not { Length: 3 } at) return null;
        return PorDsTables.EffectNames(Ds, at, GnomeDefenseNames);
    }

    /// <summary>The level-stats tables, or null when this build has none.</summary>
    public LevelStatsTables? LevelTables() => Offsets.LevelStats?.Tables(Ds);

    /// <summary>The character-creation tables over the data segment, or null unless this
    /// build's level-stats tables sit at the expected Thac0 and spell-table offsets.</summary>
    public CreationTables? CreationTables()
    {
        var levels = LevelTables();
        // Both offsets must match exactly. A build whose level tables sit elsewhere gets null even
        // though LevelTables found them.
        return levels is { Thac0: 0x3c7c, SpellTable: 0x31fa }
            ? new CreationTables { Data = Ds, Levels = levels }
            : null;
    }

    /// <summary>The per-step AI commands at its DS base, or null when this build has none.</summary>
    public byte[]? AiSteps(int count = 40)
    {
        if (Offsets.AiSteps is not { } at) return null;
        // The default of 40 bytes is read from the base unless the caller asks for another count.
        return PorDsTables.Bytes(Ds, at, count);
    }

    /// <summary>The random-item table at its DS base, or null when this build has none.</summary>
    public ushort[]? RandomItemTable(int words = 153)
    {
        if (Offsets.RandomItems is not { } at) return null;
        // The default count is 153 16-bit words.
        return PorDsTables.Words(Ds, at, words);
    }

    /// <summary>The Turn Undead table at its DS base, or null when this build has none.</summary>
    public TurnUndeadTable? TurnUndeadTable()
    {
        if (Offsets.TurnUndead is not { } at) return null;
        return PorDsTables.TurnUndead(Ds, at);
    }

    /// <summary>The byte at <paramref name="ds"/> — null when this build has no NPC head
    /// and body tables or they aren't v1.3's portrait layout.</summary>
    public byte? NpcPortraitByte(int ds)
    {
        // Both the head and body offsets must exist and pass the v1.3 layout check. The byte
        // itself is read at the caller's ds, which need not lie inside those tables.
        if (Offsets.NpcHead is not { } head || Offsets.NpcBodies is not { } bodies
            || !PorDsTables.IsV13NpcPortraits(head, bodies)) return null;
        return PorDsTables.Byte(Ds, ds);
    }

    /// <summary>The item-word token for <paramref name="w"/>, or null when this
    /// build has no word table.</summary>
    public string? ItemWord(int w)
    {
        if (Offsets.ItemWords is not { } at) return null;
        return PorDsTables.ItemWord(Ds, at, w);
    }

    /// <summary>The camp menu string, or null when this build has none.</summary>
    public string? CampMenu()
    {
        if (Offsets.CampMenu is not { } at) return null;
        return PascalString(at);
    }

    /// <summary>
    /// The temple-town names in data order, or null when this build has none.
    /// </summary>
    public IReadOnlyList<string>? TempleNames()
    {
        if (Offsets.TempleNames is not { } at) return null;
        return PorDsTables.TempleNames(Ds, at);
    }

    /// <summary>
    /// The combat text-generation tables (probability scales, few-many, effect
    /// qualifiers, required form, numbers), or null when this build's data doesn't match.
    /// </summary>
    public CombatTables? CombatTables() => PorCombatTables.Load(Ds, Overland?.Tiles);

    /// <summary>The v1.3 decoded string by name, or null.</summary>
    public string? Text(string key) => Texts.GetValueOrDefault(key);

    /// <summary>
    /// The combat data surface as one object. Null without the spell table or the AI
    /// steps.
    /// </summary>
    public FightKit? FightKit(BaseItemTable items)
    {
        var spells = Spells();
        // Only the spell table and the AI steps are required. The other members are filled from
        // their own accessors and may each be null.
        if (spells is null || AiSteps() is not { } steps) return null;
        return new FightKit
        {
            Tables = CombatTables(), Spells = spells, Items = items, AiSteps = steps,
            Names = EffectNames(), Experience = ExperienceTable(),
            TurnUndead = TurnUndeadTable(), LevelTables = LevelTables(),
        };
    }
}
