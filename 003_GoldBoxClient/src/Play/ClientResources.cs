using GoldBox.Core.Game;
using GoldBox.Data.Games;
using GoldBox.Data.Por;

namespace GoldBox.Client.Play;

public sealed class ClientResources
{
    /// <summary>
    /// These are offsets into the PROGRAM data. Strings there are read through PascalString.
    /// </summary>
    private const int CampMenuDs = 1288, MagicMenuDs = 1329, AlterMenuDs = 1370, OrderMenuDs = 1412,
        SpellNamesDs = 10514, LevelNamesDs = 2681,
        GenderDs = 4076, RaceDs = 3843, AlignmentDs = 3923, ClassDs = 3384, StatusDs = 4167, SheetCoinDs = 4090,
        PartyMenuDs = 1561;
    public GameText Texts { get; init; } = new();
    public CombatText CombatTexts { get; init; } = new();
    public Func<int, string?> ItemWord { get; init; } = _ => null;
    public Func<byte, bool> IsScroll { get; init; } = _ => false;
    public BaseItemTable? ItemTypes { get; init; }
    public IReadOnlyList<string> MenuLines { get; init; } = Array.Empty<string>();
    /// <summary>p85 <c>GTable_SpNames_r1</c>: in-game spell `n` (1..56).</summary>
    public Func<int, string?> SpellName { get; init; } = _ => null;

    /// <summary>p85 <c>GTable_MLevels_r1</c>: in-game level `l` (1..9).</summary>
    public Func<int, string?> LevelName { get; init; } = _ => null;

    /// <summary>
    /// The generation tables behind character creation: gender i4076, race i3843, alignment i3923,
    /// class i3384, status i4167 — each on its own record stride. Null off v13.
    /// </summary>
    public Func<int, string?> Gender { get; init; } = _ => null;
    public Func<int, string?> Race { get; init; } = _ => null;
    public Func<int, string?> Alignment { get; init; } = _ => null;
    public Func<int, string?> ClassName { get; init; } = _ => null;
    public Func<int, string?> StatusName { get; init; } = _ => null;
    public Func<int, string?> SheetCoin { get; init; } = _ => null;
    /// <summary>Spell registry read from the program data.</summary>
    public SpellTable? Spells { get; init; }
    public HallText HallTexts { get; init; } = new(null);
    /// <summary>The training hall tables read from the program data.</summary>
    public TrainingTables? Training { get; init; }
    /// <summary>Menu default of each training hall entry; true where the program data gives none.</summary>
    public bool[]? HallDefaults { get; init; }
    public IReadOnlyList<string>? TempleNames { get; init; }
    /// <summary>Inventory slot an item occupies, taken from the item type table.</summary>
    public Func<byte[], int> ItemSlot { get; init; } = _ => -1;
    public string? CampMenu { get; init; }
    /// <summary>The view-bar choosers; null off v13.</summary>
    public string? MagicMenu { get; init; }
    public string? AlterMenu { get; init; }
    public string? PagePrompt { get; init; }
    /// <summary>The two order choosers; null off v13 or when either is missing.</summary>
    public IReadOnlyList<string>? OrderMenus { get; init; }
    /// <summary>
    /// The target menus: "Pick.Select" followed by "Pick.Exit", and "Pick.Select" alone.
    /// </summary>
    public string? TargetMenu { get; init; }
    public string? SelectMenu { get; init; }

    /// <summary>
    /// Keys are matched by ordinal prefix, so "Menu." takes in every key that starts with it.
    /// </summary>
    public static readonly IReadOnlyList<string> MenuKeyPrefixes =
        [ "CombatMsg.Menu", "CombatMsg.Done", "CombatMsg.SpeedExit", "CombatMsg.Aim",
          "CombatMsg.YesNo", "CombatMsg.View", "CombatMsg.Items", "Msg.EncounterMenu", "Msg.ParleyAttitudes",
          "Msg.RestMenu", "Msg.Monsters", "Msg.Portraits", "Msg.Faster", "Msg.Slower", "Msg.SpeedExit",
          "PartyMsg.KeepExit", "PartyMsg.AddExit", "PartyMsg.PortraitMenu", "PartyMsg.Icon",
          "Menu." ];

    /// <summary>
    /// Every menu label the renderer may draw: the PROGRAM choosers, the explore commands, the
    /// menu texts selected by <see cref="MenuKeyPrefixes"/>, the party menu and the Amiga strings.
    /// </summary>
    private static List<string> MenuLinesOf(PorProgramData? program,
        Func<int, string?> ds, IGameContent dir)
    {
        var lines = new List<string?>
        {
            ds(CampMenuDs),
            ds(MagicMenuDs),
            ds(AlterMenuDs),
            ds(OrderMenuDs),
            ds(0x5AD),
            program?.View?.ExploreCommands is { } explore ? string.Join(' ', explore) : null,
        };
        if (program is not null)
        {
            // Ordinal key ordering keeps the menu lines in the same order no matter what order the
            // dictionary enumerates in.
            lines.AddRange(program.Texts.Where(kv => MenuKeyPrefixes.Any(p => kv.Key.StartsWith(p, StringComparison.Ordinal)))
                                        .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                                        .Select(kv => kv.Value));
        }
        // The party menu is read even when the build is not v13. For example, label i=10 sits at
        // 1561+42*10=1981.
        if (program is not null)
            // PartyMenu: eleven party-selection labels on a 42-byte stride.
            for (var i = 0; i < 11; i++)
                lines.Add(program.PascalString(PartyMenuDs + 42 * i, 40));
        // A missing Amiga string table adds nothing. Prompts and keys starting with Msg., Camp. or
        // Creation.Developer. are never treated as menu labels.
        lines.AddRange(dir.AmigaStrings()?.Where(kv => !kv.Key.Contains("Prompt", StringComparison.Ordinal)
                                                    && !kv.Key.StartsWith("Msg.", StringComparison.Ordinal)
                                                    && !kv.Key.StartsWith("Camp.", StringComparison.Ordinal)
                                                    && !kv.Key.StartsWith("Creation.Developer.", StringComparison.Ordinal)).Select(kv => kv.Value) ?? []);
        return lines.OfType<string>().ToList();
    }
    /// <summary>
    /// Every table that is absent or not v13 is left as null or as a resolver that returns null or
    /// -1, so callers must handle those values.
    /// </summary>
    public static ClientResources Load(IGameContent dir)
    {
        var program = dir.Program();
        var items = dir.ItemTypes();
        // Only builds whose PROGRAM table holds the camp menu at CampMenuDs are read as v13.
        var camp = program?.CampMenu();
        // The build counts as v13 only when the camp menu equals the 40-character Pascal string at
        // CampMenuDs; every other table read below depends on this check.
        var v13 = camp != null && program!.PascalString(CampMenuDs, 40) == camp;
        string? Pascal(int off) => v13 ? program!.PascalString(off, 40) : null;
        // Each record is one stride wide, and a name may be at most stride-1 characters long. For
        // example, Race k=2 reads at 3843+10*2=3863 and may be up to 9 characters. Any k outside
        // 0..255 returns null.
        Func<int, string?> Stride(int b, int stride) => k => v13 && k is >= 0 and <= 255
            ? program!.PascalString(b + stride * k, stride - 1) : null;
        // A type counts as a scroll when its first item-type column is 11, 12 or 13.
        Func<byte, bool> isScroll = items is null ? _ => false : t => items[t, 0] is >= 11 and <= 13;
        return new ClientResources
        { Texts = new(program), CombatTexts = new(program), ItemWord = program is null ? _ => null : program.ItemWord, IsScroll = isScroll, ItemTypes = items,
          TempleNames = program?.TempleNames(), CampMenu = camp, MagicMenu = Pascal(MagicMenuDs), AlterMenu = Pascal(AlterMenuDs),
          OrderMenus = v13 && Pascal(OrderMenuDs) is { } order && Pascal(0x5AD) is { } specif ? [order, specif] : null,
          SpellName = id => id is >= 1 and <= 56 ? Pascal(SpellNamesDs + 41 * (id - 1)) : null,
          LevelName = l => l is >= 1 and <= 9 ? Pascal(LevelNamesDs + 41 * l) : null,
          // p84: GTable_Gender_0(i4076)/GTable_Race_0(i3843)/GTable_HoroAlgn_0(i3923)/GTable_Job_0(i3384)/GTable_Special_0(i4167).
          Gender = Stride(GenderDs, 7), Race = Stride(RaceDs, 10), Alignment = Stride(AlignmentDs, 17),
          ClassName = Stride(ClassDs, 27), StatusName = Stride(StatusDs, 13), SheetCoin = Stride(SheetCoinDs, 11), Spells = program?.Spells(),
          HallTexts = new(program), Training = PorTrainingTables.From(program), HallDefaults = program is null ? null
          : [.. Enum.GetValues<TrainingHall.Entry>().Select(e => PorTrainingTables.MenuDefault(program, e) ?? true)],
          ItemSlot = items is null ? _ => -1 : it => items[it[0x2E], 0],
          PagePrompt = program?.PagePrompt,
          TargetMenu = program?.Text("Pick.Select") is { } sel && program.Text("Pick.Exit") is { } exit ? sel + exit : null,
          SelectMenu = program?.Text("Pick.Select"),
          MenuLines = MenuLinesOf(program, v13 ? Pascal : _ => null, dir) };
    }
}
