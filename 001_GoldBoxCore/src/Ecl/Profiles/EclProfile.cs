/*
 * Describes each supported script-VM dialect as an immutable EclProfile: where the script code
 * loads, how its memory regions are laid out, which opcode and handler tables apply, which fixed
 * cells a map load touches, and which call and program ids carry meaning. EclProfiles builds the
 * three known profiles once as static instances and looks them up by exact name through a private
 * dictionary. Any other name raises UnknownEclProfileException. The address helpers on EclProfile
 * use ScriptBase and ScriptPrefix together to convert between VM addresses and offsets into the
 * loaded script bytes.
 */
using System.Collections.Frozen;

namespace GoldBox.Core.Ecl.Profiles;

/// <summary>A memory region a script program reads or writes. <b>[?]</b></summary>
public sealed record EclMemoryRegion(string Name, ushort Start, ushort End, int CellBits, bool Saved)
{
    /// <summary>
    /// Both bounds are inclusive, so the count adds one. For example, the "4900" region
    /// 0x4900..0x4CFF holds 0x400 = 1024 cells, and the script region 0x9900..0xB6FF holds 0x1E00,
    /// the same as ScriptAreaSize.
    /// </summary>
    public int Cells => End - Start + 1;
}

/// <summary>
/// Fixed VM addresses the runtime reads or writes around a map load. Each profile fills every
/// member, and the values differ by profile: MapId is 0x49C5 in Por13 but 0x4BC5 in the other two.
/// </summary>
public sealed class EclCells
{
    public required ushort OldScriptId { get; init; }
    public required ushort ViewFlag { get; init; }
    public required ushort MapId { get; init; }
    public required ushort MapLoadedClear { get; init; }
    /// <summary>
    /// Holds two cells in Por13 and Cotab13 but three in Sotsb13, so code reading it must go by its
    /// Count.
    /// </summary>
    public required IReadOnlyList<ushort> WallFlags { get; init; }
    public required ushort PartySize { get; init; }
    public required ushort SurpriseResult { get; init; }
    /// <summary>The cells a map load resets, <i>in program order</i>.</summary>
    public required IReadOnlyList<(ushort Cell, ushort Value)> InitWrites { get; init; }
    /// <summary>
    /// True in Por13 and Cotab13, false in Sotsb13.
    /// </summary>
    public required bool InitSetsViewFlag { get; init; }
    public required IReadOnlyList<(ushort From, ushort To)> InitClears { get; init; }
    /// <summary>
    /// In each profile this equals the Start of a 16-bit region (0x6B00 or 0x7C00), the region
    /// named after that address.
    /// </summary>
    public required ushort CharacterView { get; init; }
}

/// <summary>
/// The complete set of dialect claims: one per disk revision.
/// </summary>
public sealed class EclProfile
{
    public required string Name { get; init; }
    /// <summary><c>scriptBase</c> of the code loaded.</summary>
    public required ushort ScriptBase { get; init; }
    /// <summary>
    /// The byte offset at which ScriptBase lands in the loaded script bytes:
    /// AddressToOffset(ScriptBase) yields ScriptPrefix, which is 2 in all three profiles.
    /// </summary>
    public required int ScriptPrefix { get; init; }
    /// <summary>$1E00 on all three claim sets.</summary>
    public required int ScriptAreaSize { get; init; }
    /// <summary>The entry vectors at code offset 0...vectorCount-1, four bytes each.</summary>
    public required int VectorCount { get; init; }
    public required int InitVector { get; init; }

    /// <summary>
    /// In each profile the region named "script" spans ScriptBase..ScriptEnd, and its Saved flag
    /// matches ScriptBytesSaved, so the two must change together.
    /// </summary>
    public required IReadOnlyList<EclMemoryRegion> Regions { get; init; }
    public required EclOperandWidthRule OperandWidth { get; init; }
    public required EclUnmappedRead UnmappedRead { get; init; }
    public required EclOpcodeTable Opcodes { get; init; }
    /// <summary>
    /// Por13 uses FallsThrough while Sotsb13 and Cotab13 use Exits; the operand width and unmapped
    /// read rules are the same in all three.
    /// </summary>
    public required EclReturnOnEmptyStack ReturnOnEmptyStack { get; init; }

    /// <summary>Call targets.</summary>
    public required IReadOnlyDictionary<ushort, string> CallIds { get; init; }
    /// <summary>
    /// In every profile here its keys include all of ProgramIdsThatExit. For example, Cotab13 names
    /// ids 0, 3, 8 and 9 and marks 3 and 9 as exiting.
    /// </summary>
    public required IReadOnlyDictionary<ushort, string> ProgramIds { get; init; }
    /// <summary>Which ids leave the script.</summary>
    public required IReadOnlySet<ushort> ProgramIdsThatExit { get; init; }
    /// <summary>
    /// Not required, so a profile that omits it, like Por13, gets null; only Sotsb13 sets a cell.
    /// </summary>
    public ushort? ProgramExitGuardCell { get; init; }

    /// <summary>
    /// Each profile picks a variant named after the address held in Cells.CharacterView: 0x6B00 for
    /// Por13, 0x7C00 for the other two.
    /// </summary>
    public required EclCharacterView CharacterView { get; init; }
    public required EclHandlerSet Handlers { get; init; }
    public required EclCells Cells { get; init; }
    /// <summary>The map record's size. PoR 285, SotSB 439, COTAB 422.</summary>
    public required int RecordSize { get; init; }
    /// <summary>Whether the running script's bytes are saved. PoR and COTAB yes; SotSB <b>no</b>.</summary>
    public required bool ScriptBytesSaved { get; init; }
    /// <summary>
    /// Required yet nullable, so every initializer must assign it, even if only to null; all three
    /// profiles here set a cell.
    /// </summary>
    public required ushort? DiskCell { get; init; }

    public required IReadOnlySet<string> BankedKinds { get; init; }
    /// <summary>
    /// Both sets use default string equality, which is ordinal and case-sensitive, so a kind must
    /// match exactly: "itemList" matches, "itemlist" does not.
    /// </summary>
    public required IReadOnlySet<string> DiskCheckedKinds { get; init; }

    /// <summary>
    /// The last address of the script area, inclusive: 0x9900 + 0x1E00 - 1 = 0xB6FF for Por13 and
    /// 0x9DFF for the other two. Each equals the End of that profile's script region.
    /// </summary>
    public ushort ScriptEnd => (ushort)(ScriptBase + ScriptAreaSize - 1);

    /// <summary>
    /// There is no range check. For Por13, 0x9900 maps to 2 and 0x9914 to 22, while an address
    /// below ScriptBase gives an offset under ScriptPrefix, which turns negative once the address
    /// is more than two below.
    /// </summary>
    public int AddressToOffset(int addr) => addr - ScriptBase + ScriptPrefix;
    /// <summary>
    /// The inverse of AddressToOffset. The ushort cast wraps modulo 65536, so an offset far outside
    /// the area comes back as an unrelated address instead of failing.
    /// </summary>
    public ushort OffsetToAddress(int off) => (ushort)(ScriptBase + off - ScriptPrefix);

    /// <summary>
    /// Skips the prefix and the four-byte vectors: 2 + 4 × 5 = 22 in every profile, which for Por13
    /// is address 0x9914.
    /// </summary>
    public int FirstCodeOffset => ScriptPrefix + (4 * VectorCount);

    /// <summary>
    /// Lets a profile print as its name in interpolated strings and logs.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Names the profile that couldn't be found, and the ones that could.</summary>
public sealed class UnknownEclProfileException(string name)
    : Exception($"no ECL claim set named '{name}' (known: {string.Join(", ", EclProfiles.Names)})")
{
    /// <summary>
    /// The requested name, exactly as passed, so callers can report it without parsing the message.
    /// </summary>
    public string Name { get; } = name;
}

/// <summary>
/// A claim set whose cell semantics haven't been written yet: selectable for a
/// disassembly, <i>not</i> for execution. It says so, instead of failing later
/// in half-wrong story logic.
/// </summary>
public sealed class EclProfileNotRunnableException(EclProfile profile)
    : NotSupportedException($"the '{profile.Name}' claim set has no execution semantics — disassembly only, for now")
{
    /// <summary>
    /// The selected profile, so a catcher can still use it for disassembly. As a
    /// NotSupportedException, it is also caught by handlers for that base type.
    /// </summary>
    public EclProfile Profile { get; } = profile;
}

/// <summary>The known ECL claim sets, keyed by name.</summary>
public static class EclProfiles
{
    /// <summary>
    /// These names are the lookup keys in All, compared ordinally, so Get("ECL-POR-1.3") throws.
    /// </summary>
    public const string Por13Name = "ecl-por-1.3";
    public const string Sotsb13Name = "ecl-sotsb-1.3";
    public const string Cotab13Name = "ecl-cotab-1.3";

    /// <summary>
    /// Loads its script at 0x9900, the only profile here not at 0x8000, and places three 16-bit
    /// regions below the script area.
    /// </summary>
    public static EclProfile Por13 { get; } = new()
    {
        Name = Por13Name,
        ScriptBase = 0x9900,
        ScriptPrefix = 2,
        ScriptAreaSize = 0x1E00,
        VectorCount = 5,
        InitVector = 4,
        Regions =
        [
            new("4900", 0x4900, 0x4D00 - 1, 16, true),
            new("6B00", 0x6B00, 0x6F00 - 1, 16, true),
            new("9700", 0x9700, 0x9900 - 1, 16, true),
            new("script", 0x9900, 0xB700 - 1, 8, true),
        ],
        OperandWidth = EclOperandWidthRule.FromAddressRegion,
        UnmappedRead = EclUnmappedRead.StackResidue,
        Opcodes = EclOpcodes.Por13,
        ReturnOnEmptyStack = EclReturnOnEmptyStack.FallsThrough,
        CallIds = new Dictionary<ushort, string>
        {
            [0x8000] = "mirror duel",
            [0x8001] = "solo fight",
            [0xBA03] = "sound",
            [0xC018] = "wall ahead read again",
            [0xC01E] = "one square forward",
            [0x2C90] = "event byte read again, redraw",
        }.ToFrozenDictionary(),
        ProgramIds = new Dictionary<ushort, string> { [0] = "training hall", [8] = "end game", [9] = "camp" }.ToFrozenDictionary(),
        ProgramIdsThatExit = new HashSet<ushort> { 9 }.ToFrozenSet(),
        CharacterView = EclCharacterView.Por6B00Redirection,
        Handlers = EclHandlerSet.Por13,
        Cells = new EclCells
        {
            OldScriptId = 0x49F2,
            ViewFlag = 0x49E6,
            MapId = 0x49C5,
            MapLoadedClear = 0x6DC9,
            WallFlags = [0x49E7, 0x49E8],
            PartySize = 0x6E3E,
            SurpriseResult = 0x6DCB,
            InitWrites =
            [
                (0x6DE1, 0xFF),
                (0x6DD2, 0x00),
                (0x6DD3, 0x00),
                (0x49E5, 0x00),
            ],
            InitSetsViewFlag = true,
            InitClears = [(0x4A00, 0x4A1F), (0x6E79, 0x6E82)],
            CharacterView = 0x6B00,
        },
        RecordSize = 285,
        ScriptBytesSaved = true,
        DiskCell = 0x6E12,
        BankedKinds = new HashSet<string> { "wallset", "monster", "itemList", "treasureList", "effectList" }.ToFrozenSet(),
        DiskCheckedKinds = new HashSet<string> { "script", "map" }.ToFrozenSet(),
    };

    /// <summary>
    /// Shares ScriptBase and region bounds with Cotab13, but marks its script region unsaved, exits
    /// on a return with an empty stack, has a guard cell for exiting programs, and lists three wall
    /// flag cells.
    /// </summary>
    public static EclProfile Sotsb13 { get; } = new()
    {
        Name = Sotsb13Name,
        ScriptBase = 0x8000,
        ScriptPrefix = 2,
        ScriptAreaSize = 0x1E00,
        VectorCount = 5,
        InitVector = 4,
        Regions =
        [
            new("4B00", 0x4B00, 0x4F00 - 1, 16, true),
            new("7A00", 0x7A00, 0x7C00 - 1, 16, true),
            new("7C00", 0x7C00, 0x8000 - 1, 16, true),
            new("script", 0x8000, 0x9E00 - 1, 8, false),
        ],
        OperandWidth = EclOperandWidthRule.FromAddressRegion,
        UnmappedRead = EclUnmappedRead.StackResidue,
        Opcodes = EclOpcodes.Sotsb,
        ReturnOnEmptyStack = EclReturnOnEmptyStack.Exits,
        CallIds = new Dictionary<ushort, string>
        {
            [0xB203] = "sound picked by $03DE (8 or 10)",
            [0xC018] = "wall ahead read again, only while $4BE6 = 0 (OVR 0x40C7)",
            [0xC01E] = "one square forward (OVR 0xAD2B)",
            [0x6803] = "next frame of an animation table (DS:89F2 / 89F4 / 89F5) [?]",
            [0x2DCB] = "view refresh (event byte and wall ahead read again, redraw when a flag is set)",
        }.ToFrozenDictionary(),
        ProgramIds = new Dictionary<ushort, string>
        {
            [0] = "program routine OVR 0x1D73D via 0x41EA (training hall as in PoR [?], not read)",
            [9] = "camp",
        }.ToFrozenDictionary(),
        ProgramIdsThatExit = new HashSet<ushort> { 9 }.ToFrozenSet(),
        ProgramExitGuardCell = 0x4C38,
        CharacterView = EclCharacterView.Sotsb7C00Redirection,
        Handlers = EclHandlerSet.Sotsb,
        Cells = new EclCells
        {
            OldScriptId = 0x4BF2,
            ViewFlag = 0x4BE6,
            MapId = 0x4BC5,
            MapLoadedClear = 0x7EC9,
            WallFlags = [0x4BE7, 0x4BE8, 0x4BE9],
            PartySize = 0x7F3E,
            SurpriseResult = 0x02CB,
            InitWrites =
            [
                (0x7EE1, 0xFF),
                (0x7ED2, 0x00),
                (0x7ED3, 0x00),
                (0x4BE5, 0x00),
            ],
            InitSetsViewFlag = false,
            InitClears = [(0x4C00, 0x4C1F), (0x7F79, 0x7F82)],
            CharacterView = 0x7C00,
        },
        RecordSize = 439,
        ScriptBytesSaved = false,
        DiskCell = 0x7F12,
        BankedKinds = new HashSet<string> { "wallset", "tile", "treasureList" }.ToFrozenSet(),
        DiskCheckedKinds = new HashSet<string> { "script", "map" }.ToFrozenSet(),
    };

    /// <summary>
    /// Shares the memory layout and most cells with Sotsb13. It differs in saving the script
    /// region, in treating program ids 3 and 9 as exiting with no guard cell, and in its record
    /// size and banked kinds.
    /// </summary>
    public static EclProfile Cotab13 { get; } = new()
    {
        Name = Cotab13Name,
        ScriptBase = 0x8000,
        ScriptPrefix = 2,
        ScriptAreaSize = 0x1E00,
        VectorCount = 5,
        InitVector = 4,
        Regions =
        [
            new("4B00", 0x4B00, 0x4F00 - 1, 16, true),
            new("7A00", 0x7A00, 0x7C00 - 1, 16, true),
            new("7C00", 0x7C00, 0x8000 - 1, 16, true),
            new("script", 0x8000, 0x9E00 - 1, 8, true),
        ],
        OperandWidth = EclOperandWidthRule.FromAddressRegion,
        UnmappedRead = EclUnmappedRead.StackResidue,
        Opcodes = EclOpcodes.Cotab,
        ReturnOnEmptyStack = EclReturnOnEmptyStack.Exits,
        CallIds = new Dictionary<ushort, string>
        {
            [0x8000] = "tpov_004c:1b9a(1) (PoR's $8000 mirror duel shape [?])",
            [0x8001] = "tpov_004c:1b9a(0) (PoR's $8001 solo fight shape [?])",
            [0xB200] = "sound picked by $03DE (10: DS:25C4, else DS:25C2)",
            [0xC018] = "wall ahead read again, only while $4BE6 = 0",
            [0xC01E] = "one square forward (tpov_004c:1b01)",
            [0x6803] = "next frame of the picture animation table DS:7244 / 7246 / 7247 [?]",
            [0x2E10] = "view refresh (event byte read again; redraw and wall ahead read again when DS:47FB and a redraw flag are set)",
        }.ToFrozenDictionary(),
        ProgramIds = new Dictionary<ushort, string>
        {
            [0] = "tpov_00a7:0000 and :01cc (training hall as in PoR [?]), then a redraw while $4BE6 = 0",
            [3] = "DS:4FE0 = 1 (the area loop OVR 0x4061 ends), then EXIT",
            [8] = "end game: party fields reset, then a question and the save (tpov_00a1:3f5e) [?]",
            [9] = "camp (tpov_009d:0000 with the PC saved), then EXIT",
        }.ToFrozenDictionary(),
        ProgramIdsThatExit = new HashSet<ushort> { 3, 9 }.ToFrozenSet(),
        ProgramExitGuardCell = null,
        CharacterView = EclCharacterView.Cotab7C00Redirection,
        Handlers = EclHandlerSet.Cotab,
        Cells = new EclCells
        {
            OldScriptId = 0x4BF2,
            ViewFlag = 0x4BE6,
            MapId = 0x4BC5,
            MapLoadedClear = 0x7EC9,
            WallFlags = [0x4BE7, 0x4BE8],
            PartySize = 0x7F3E,
            SurpriseResult = 0x02CB,
            InitWrites =
            [
                (0x7EE1, 0xFF),
                (0x7ED2, 0x00),
                (0x7ED3, 0x00),
                (0x4BE5, 0x00),
            ],
            InitSetsViewFlag = true,
            InitClears = [(0x4C00, 0x4C1F), (0x7F79, 0x7F82)],
            CharacterView = 0x7C00,
        },
        RecordSize = 422,
        ScriptBytesSaved = true,
        DiskCell = 0x7F12,
        BankedKinds = new HashSet<string> { "wallset", "monster", "itemList", "treasureList", "effectList" }.ToFrozenSet(),
        DiskCheckedKinds = new HashSet<string> { "script", "map" }.ToFrozenSet(),
    };

    /// <summary>
    /// Returns the same Por13 instance on every call.
    /// </summary>
    public static EclProfile Default => Por13;
    /// <summary>
    /// Enumerates the keys of All, the same names UnknownEclProfileException lists in its message.
    /// </summary>
    public static IEnumerable<string> Names => All.Keys;

    /// <summary>
    /// Returns false for an unknown name and leaves profile null, despite its non-null type.
    /// </summary>
    public static bool TryGet(string name, out EclProfile profile) => All.TryGetValue(name, out profile);

    /// <summary>
    /// Throws for an unknown name instead of returning null, so ForVm also throws for any non-null
    /// name that is not a key here.
    /// </summary>
    public static EclProfile Get(string name) =>
        All.TryGetValue(name, out var profile) ? profile : throw new UnknownEclProfileException(name);

    /// <summary>The ECL profile for a host's active VM contract, or null when the host has no ECL VM.</summary>
    public static EclProfile? ForVm(string? vm) => vm is null ? null : Get(vm);

    /// <summary>
    /// Must stay below the three profile properties, because static initializers run in textual
    /// order. Placed above them, it would read Por13.Name while Por13 is still null, and type
    /// initialization would fail. The indexer also overwrites silently, so two profiles sharing a
    /// name would leave only the last.
    /// </summary>
    private static readonly Dictionary<string, EclProfile> All = new(StringComparer.Ordinal)
    {
        [Por13.Name] = Por13,
        [Sotsb13.Name] = Sotsb13,
        [Cotab13.Name] = Cotab13,
    };
}
