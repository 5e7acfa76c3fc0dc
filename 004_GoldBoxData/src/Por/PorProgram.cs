using System.Buffers.Binary;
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
            view = new PorViewTables(start);
        }
        catch (FormatException) { }
        return FromProgram(new PorProgram(start, overlay), view);
    }

    /// <summary>
    /// Unpacks the program data from an already-loaded program. <paramref name="view"/>
    /// becomes <see cref="View"/>.
    /// </summary>
    public static PorProgramData FromProgram(PorProgram p, PorViewTables? view = null)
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
        return new PorProgramData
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

/// <summary>
/// A game's DOS program: START.EXE's load image (the MZ file without its header), the data
/// segment its start-up code sets, and GAME.OVR, the overlay its code is swapped in from.
/// The table finders search the code for the instructions that index each table and return
/// null where a table is not found.
/// </summary>
public sealed class PorProgram
{
    /// <summary>START.EXE's load image and data segment, with the overlay beside it; throws
    /// FormatException when START.EXE is no MZ program or no data segment load is found.</summary>
    public PorProgram(byte[] start, byte[]? overlay)
    {
        var (image, load, entry) = LoadImage(start);
        Image = image;
        Overlay = overlay;
        DataSegment = FindDataSegment(image, load, entry)
            ?? throw new FormatException("START.EXE: no data segment found");
    }

    /// <summary>START.EXE's load image; segment values in it count from its first byte.</summary>
    public byte[] Image { get; }

    /// <summary>GAME.OVR's bytes, or null without an overlay.</summary>
    public byte[]? Overlay { get; }

    /// <summary>Where the data segment starts in <see cref="Image"/>.</summary>
    public int DataSegment { get; }

    /// <summary>The data segment: the image from <see cref="DataSegment"/> on, so DS offsets index it.</summary>
    public ReadOnlySpan<byte> Ds => Image.AsSpan(DataSegment);

    /// <summary>
    /// The MZ file's load image: the bytes after the header up to the size the header gives,
    /// the load module's length, and the entry point CS:IP as an offset in the image. Throws
    /// FormatException when the file is not an MZ program or is shorter than its header says.
    /// </summary>
    public static (byte[] Image, int Load, int Entry) LoadImage(byte[] exe)
    {
        if (exe.Length < 0x1C || !(exe[0] == 'M' && exe[1] == 'Z' || exe[0] == 'Z' && exe[1] == 'M'))
            throw new FormatException("not an MZ program");
        int U16(int at) => BinaryPrimitives.ReadUInt16LittleEndian(exe.AsSpan(at));
        // The file size is given in 512-byte pages, the last one holding only its low count of
        // bytes (0 meaning a full page): 3 pages with 100 in the last make 1124 bytes.
        var lastPage = U16(2);
        var size = U16(4) * 512 - (lastPage == 0 ? 0 : 512 - lastPage);
        var header = U16(8) * 16;
        if (header < 0x1C || size < header || size > exe.Length)
            throw new FormatException($"MZ program: header of {header} bytes and size {size} do not fit the {exe.Length}-byte file");
        var load = size - header;
        var entry = U16(0x16) * 16 + U16(0x14);
        if (entry >= load)
            throw new FormatException($"MZ program: entry {entry:X} lies past the {load}-byte load image");
        return (exe[header..size], load, entry);
    }

    /// <summary>
    /// The image offset of the data segment the start-up code loads: a <c>mov ax,seg /
    /// mov ds,ax</c> (or the same through DX) within 64 bytes of the entry, or of the routine
    /// a far call or jump at the entry leads to. The segment must lie inside the load image;
    /// null when no such load is found.
    /// </summary>
    public static int? FindDataSegment(byte[] image, int load, int entry)
    {
        var limit = Math.Min(load, image.Length);
        int? Scan(int from)
        {
            if (from < 0 || from >= limit) return null;
            var code = image.AsSpan(from, Math.Min(64, limit - from));
            for (var i = 0; i + 5 <= code.Length; i++)
            {
                // B8 = mov ax,imm then 8E D8 = mov ds,ax; BA = mov dx,imm then 8E DA = mov ds,dx.
                if (!(code[i] == 0xB8 && code[i + 3] == 0x8E && code[i + 4] == 0xD8
                      || code[i] == 0xBA && code[i + 3] == 0x8E && code[i + 4] == 0xDA)) continue;
                var ds = BinaryPrimitives.ReadUInt16LittleEndian(code[(i + 1)..]) * 16;
                if (ds < limit) return ds;
            }
            return null;
        }
        if (Scan(entry) is { } direct) return direct;
        // A far call (9A) or far jump (EA) at the entry hands over to a start-up routine given
        // as offset then segment: 9A 10 00 20 00 goes to 0x200 + 0x10.
        if (entry + 5 <= limit && image[entry] is 0x9A or 0xEA)
            return Scan(BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(entry + 3)) * 16
                        + BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(entry + 1)));
        return null;
    }

    /// <summary>A Pascal string in the data segment, at most <paramref name="max"/> bytes; null
    /// where it runs out of the segment or holds anything but printable ASCII.</summary>
    public string? PascalString(int at, int max) => PorDsTables.PascalString(Ds, at, max);

    /// <summary>A Pascal string in the overlay, at most <paramref name="max"/> bytes; null without
    /// an overlay or where the bytes are no clean string.</summary>
    public string? OverlayString(int at, int max) =>
        Overlay is { } ov ? PorDsTables.PascalString(ov, at, max) : null;

    /// <summary>
    /// The prompt shown when a page waits for a key: the first Pascal string of the data segment
    /// that starts with PRESS and names a KEY, or null when there is none.
    /// </summary>
    public string? PagePrompt()
    {
        // The length byte sits just before the P, so every P or p is tried as a string's start.
        for (var i = 1; i + 5 <= Ds.Length; i++)
            if (Ds[i] is (byte)'P' or (byte)'p' && PascalString(i - 1, 80) is { } s
                && s.StartsWith("PRESS", StringComparison.OrdinalIgnoreCase)
                && s.Contains("KEY", StringComparison.OrdinalIgnoreCase))
                return s;
        return null;
    }

    /// <summary>Every position of <paramref name="pat"/> in <paramref name="code"/>, overlapping ones included.</summary>
    private static IEnumerable<int> All(byte[] code, byte[] pat)
    {
        for (var i = code.AsSpan().IndexOf(pat); i >= 0;)
        {
            yield return i;
            var next = code.AsSpan(i + 1).IndexOf(pat);
            i = next < 0 ? -1 : i + 1 + next;
        }
    }

    /// <summary>The program's code: the load image, then the overlay when there is one.</summary>
    private IEnumerable<byte[]> Code => Overlay is { } ov ? [Image, ov] : [Image];

    /// <summary>
    /// The word operands that follow <paramref name="pat"/> anywhere in the code, in order of
    /// appearance, each kept once.
    /// </summary>
    private List<int> Operands(byte[] pat)
    {
        var found = new List<int>();
        foreach (var code in Code)
            foreach (var i in All(code, pat))
                if (i + pat.Length + 2 <= code.Length
                    && BinaryPrimitives.ReadUInt16LittleEndian(code.AsSpan(i + pat.Length)) is var v && !found.Contains(v))
                    found.Add(v);
        return found;
    }

    /// <summary>
    /// A byte table of fixed-size rows: <c>mov dx,stride / mul dx / mov di,ax / add di,cx /
    /// mov al,[di+base]</c>. Only a single distinct base whose <paramref name="size"/> bytes fit
    /// the data segment counts.
    /// </summary>
    private int? RowTableBase(byte stride, int size)
    {
        var hits = Operands([0xBA, stride, 0x00, 0xF7, 0xE2, 0x8B, 0xF8, 0x03, 0xF9, 0x8A, 0x85]);
        var fit = hits.Where(b => b + size <= Ds.Length).ToList();
        return fit.Count == 1 ? fit[0] : null;
    }

    /// <summary>
    /// The bases of string tables of <paramref name="stride"/>-byte records: <c>mov dx,stride /
    /// mul dx / mov di,ax / add di,base</c>.
    /// </summary>
    private List<int> StringTableBases(byte stride) =>
        Operands([0xBA, stride, 0x00, 0xF7, 0xE2, 0x8B, 0xF8, 0x81, 0xC7]);

    /// <summary>The per-step AI commands: six rows of five attempt counts (40 bytes with the
    /// lead-in) indexed by a 5-byte row stride; null unless a single base is found.</summary>
    public int? AiStepOffsetsBase() => RowTableBase(5, 40);

    /// <summary>The Turn Undead table: rows of ten (111 bytes) indexed by a 10-byte row stride;
    /// null unless a single base is found.</summary>
    public int? TurnUndeadBase() => RowTableBase(10, 111);

    /// <summary>
    /// The random-item table of 16-byte entries of eight words, the first at base+2: the entry
    /// index is shifted left by four (<c>mov cl,4 / shl di,cl</c>) and a word loaded with
    /// <c>mov ax,[di+imm]</c>. The lowest operand less 2 is the base, when the 153 words fit.
    /// </summary>
    public int? RandomItemBase()
    {
        var hits = Operands([0xB1, 0x04, 0xD3, 0xE7, 0x8B, 0x85]);
        if (hits.Count == 0) return null;
        var b = hits.Min() - 2;
        return b >= 0 && b + 2 * 153 <= Ds.Length ? b : null;
    }

    /// <summary>The item word tokens, 21-byte records (a length byte and 20 letters) from
    /// word 1 on; null unless a single base holds a readable first word.</summary>
    public int? ItemWordsBase()
    {
        var fit = StringTableBases(21).Where(b => PorDsTables.ItemWord(Image.AsSpan(DataSegment), b, 1) is { Length: > 0 }).ToList();
        return fit.Count == 1 ? fit[0] : null;
    }

    /// <summary>The temple-town names, 41-byte records; the base whose ten names read back
    /// (PorDsTables.TempleNames), or null unless exactly one does.</summary>
    public int? TempleNamesBase()
    {
        var fit = StringTableBases(41).Where(b => PorDsTables.TempleNames(Image.AsSpan(DataSegment), b) is not null).ToList();
        return fit.Count == 1 ? fit[0] : null;
    }

    /// <summary>
    /// The camp menu: the menus are printed by loading their DS offset into DI right before the
    /// line-printing sequence, and the camp menu is the first of the menus that follow one
    /// another 41 bytes apart (camp, magic, alter). Null unless such a menu is found.
    /// </summary>
    public int? CampMenuDs()
    {
        byte[] lines = [0x1E, 0x57, 0xB0, 0x0D, 0x50, 0xB0, 0x0A, 0x50, 0xB0, 0x0F, 0x50];
        var menus = new HashSet<int>();
        foreach (var code in Code)
            foreach (var i in All(code, lines))
                if (i >= 3 && code[i - 3] == 0xBF
                    && BinaryPrimitives.ReadUInt16LittleEndian(code.AsSpan(i - 2)) is var at && IsMenu(at))
                    menus.Add(at);
        // The lowest printed menu whose next two 41-byte slots hold menus too.
        var firsts = menus.Where(m => IsMenu(m + 41) && IsMenu(m + 82)).Order().ToList();
        return firsts.Count > 0 ? firsts[0] : null;
    }

    /// <summary>A menu line: a Pascal string of up to 40 characters holding at least three words.</summary>
    private bool IsMenu(int at) =>
        PascalString(at, 40) is { } s && s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 3;

    /// <summary>
    /// The NPC portrait tables: the head byte loaded with <c>mov al,[di+head]</c> and the body
    /// bytes by the next four such loads within 64 bytes, all above the head and evenly spaced.
    /// Null when no such run is found.
    /// </summary>
    public (int head, int[] bodies)? NpcPortraitBases()
    {
        byte[] pat = [0x8A, 0x85];
        foreach (var code in Code)
        {
            var loads = All(code, pat).Where(i => i + 4 <= code.Length).ToList();
            for (var k = 0; k + 4 < loads.Count; k++)
            {
                if (loads[k + 4] - loads[k] > 64) continue;
                int Op(int j) => BinaryPrimitives.ReadUInt16LittleEndian(code.AsSpan(loads[j] + 2));
                var head = Op(k);
                var bodies = Enumerable.Range(k + 1, 4).Select(Op).ToArray();
                var sorted = bodies.Order().ToArray();
                var step = sorted[1] - sorted[0];
                if (sorted[0] > head && step > 0 && sorted[2] - sorted[1] == step && sorted[3] - sorted[2] == step
                    && sorted[3] < Ds.Length)
                    return (head, bodies);
            }
        }
        return null;
    }
}
