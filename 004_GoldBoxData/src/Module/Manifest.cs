using System.Text.Json.Serialization;
using GoldBox.Core;

namespace GoldBox.Data.Module;

/// <summary>Provenance: which disk and block a payload was taken from.</summary>
public sealed record SourceRef
{
    /// <summary>The disk's base name, `curse.dsk`.</summary>
    [JsonPropertyName("container")] public required string Container { get; init; }

    /// <summary>
    /// Logical block of the payload; omitted for container-level payloads that begin
    /// mid-block (the Atari `amid_loc` and its disk-B twin).
    /// </summary>
    [JsonPropertyName("block")] public int? Block { get; init; }
}

/// <summary>What a resource says about itself — provenance only.</summary>
public sealed record ResourceMeta
{
    /// <summary>Which medium the resource was taken from (1 = side A, 2 = side B).</summary>
    [JsonPropertyName("disk")] public int? Disk { get; init; }
}

/// <summary>
/// A key in its logical form — kind, bank, id — wherever a library names one
/// outside <c>resources</c> (a dependency, or in amendments/version.json). The
/// packed 16-bit number that also appears on the wire is a runtime storage
/// decision and never comes from a file.
/// </summary>
public sealed record KeyRef
{
    [JsonPropertyName("kind")] public required string Kind { get; init; }
    [JsonPropertyName("bank")] public int Bank { get; init; }
    [JsonPropertyName("id")] public int Id { get; init; }

    /// <summary>
    /// Stores the kind by name, so the file stays readable and never carries the packed 16-bit
    /// form.
    /// </summary>
    public static KeyRef Of(ResourceKey k) => new() { Kind = ResourceKey.KindName(k.Kind), Bank = k.Bank, Id = k.Id };

    /// <summary>
    /// Inverts Of, rebuilding the key from the kind name, bank and id.
    /// </summary>
    public ResourceKey ToKey() => new(ResourceKey.ParseKind(Kind), Bank, Id);
}

/// <summary>
/// The Amiga text-rendering palette recovered from <c>game.exe</c> — the pen arrays the
/// text layer hands to a rasterising call (<c>art-externalisation.md</c>, <c>5.6</c>). Read
/// for overlay mastering rather than for any one interface, which is why they live with the
/// module's Amiga-shared data and not with a screen player.
///
/// The program declares one array per call, but the tables come out packed: in
/// <c>game.exe</c> the suffix <c>A171,8</c> contains the ordinary modal array entirely —
/// six pairs ascending from 2, overlapping it — so one byte string serves both as a modal
/// array and as the two-pen highlight array without a single extra byte. A table
/// extraction that copied each declaration would ship that twelve bytes twice; what is kept
/// is what the game actually needs in memory. Each array's length and first pen are
/// recorded once, because they are an 8-cell interface contract rather than data — the same
/// rule the grid layout, the offset-table reference and the border pens follow.
/// </summary>
public sealed record AmigaTextPensDocument
{
    public const string RelativePath = "art/amiga/text-pens.json";

    /// <summary>The modal array — also every string's <i>start</i> palette.</summary>
    [JsonPropertyName("pens")] public required int[] Pens { get; init; }

    /// <summary>
    /// The two-pen highlight array (<c>A178</c>). Strings neither quoted nor formatted are
    /// never handed this array, and <c>render_text</c> offers it neither colour — the
    /// bracket built from it is the stock reverse underline, so an unformatted highlight
    /// string such as <c>"CONTINUE?"</c> and the bare <c>" "</c> draw as a reverse-video
    /// block rather than in site blue.
    /// </summary>
    [JsonPropertyName("highlight")] public int[] Highlight { get; init; }

    /// <summary>The row-24 highlighter's two-pen array (<c>A11D</c>), recorded for completeness.</summary>
    [JsonPropertyName("row24")] public int[] Row24 { get; init; }

    /// <summary>
    /// Which pen array each caller hands to <c>render_text</c>, by pc_rel line as in the
    /// disassembly. Sites share arrays by design, so it is the requirement that differs and
    /// not the pen a string gets — the disk-ejection handshake and the encounter header can
    /// agree pen-for-pen besides.
    /// </summary>
    [JsonPropertyName("callPens")] public Dictionary<string, int> CallPens { get; init; }

    /// <summary>
    /// Every string the program hands a palette to, keyed by its <c>module_cache</c> offset
    /// as the hex string the game declares it by — the offsets are declarations, identical
    /// on every platform, so no string here is positional.
    /// </summary>
    [JsonPropertyName("strings")] public Dictionary<string, string> Strings { get; init; }

    /// <summary>
    /// Optional, unlike the tables, so a document without provenance still loads.
    /// </summary>
    [JsonPropertyName("source")] public SourceRef Source { get; init; }
}

/// <summary>
/// The outdoor-viewpoint recovery tables (<c>game.exe</c> <c>$7F84</c> sideways map words,
/// <c>$7F2A</c> bounding list words, <c>$7EB0</c> first/last 2×Int16, <c>$7F3E</c> pan
/// pairs, generator high/low via <c>$198B3</c> indices into the code segment).
/// </summary>
public sealed record AmigaOverlandRecoveryDocument
{
    public const string RelativePath = "art/amiga/overland-recovery.json";

    [JsonPropertyName("listA")] public required int[] ListA { get; init; }
    [JsonPropertyName("listB")] public required int[] ListB { get; init; }
    [JsonPropertyName("map")] public required int[] Map { get; init; }
    /// <summary>
    /// Holds the two components of the First tuple in order; Last follows the same layout.
    /// </summary>
    [JsonPropertyName("first")] public required int[] First { get; init; }
    [JsonPropertyName("last")] public required int[] Last { get; init; }
    /// <summary>
    /// A jagged array, one two-element array per pan pair, so it can only convert when every inner
    /// array has length 2.
    /// </summary>
    [JsonPropertyName("pan")] public required int[][] Pan { get; init; }
    [JsonPropertyName("generatorHigh")] public required int[] GeneratorHigh { get; init; }
    [JsonPropertyName("generatorLow")] public required int[] GeneratorLow { get; init; }
    [JsonPropertyName("source")] public SourceRef Source { get; init; }

    /// <summary>
    /// Bytes widen to int so the document holds plain numbers. ToTables narrows them back only
    /// after checking the range, so a round trip keeps every value.
    /// </summary>
    public static AmigaOverlandRecoveryDocument From(GoldBox.Core.Explore.AmigaOverlandRecoveryTables t) => new()
    {
        ListA = t.ListA.Select(b => (int)b).ToArray(),
        ListB = t.ListB.Select(b => (int)b).ToArray(),
        Map = t.Map.Select(b => (int)b).ToArray(),
        First = [t.First.Item1, t.First.Item2],
        Last = [t.Last.Item1, t.Last.Item2],
        Pan = t.Pan.Select(p => new[] { p.Item1, p.Item2 }).ToArray(),
        GeneratorHigh = t.High.Select(b => (int)b).ToArray(),
        GeneratorLow = t.Low.Select(b => (int)b).ToArray(),
        Source = new SourceRef { Container = "program" },
    };

    /// <summary>
    /// Returns null instead of throwing on any failure. The shape checks run first, so no narrowing
    /// cast ever sees an out-of-range value.
    /// </summary>
    public GoldBox.Core.Explore.AmigaOverlandRecoveryTables? ToTables()
    {
        // Each value must fit a byte before the (byte) casts below, because an unchecked cast
        // would wrap silently: 256 would become 0 and -1 would become 255.
        bool Bytes(int[] h) => h.All(v => v is >= 0 and <= 255);
        if (!Bytes(ListA) || !Bytes(ListB) || !Bytes(Map) || !Bytes(GeneratorHigh) || !Bytes(GeneratorLow))
            return null;
        // The pattern also rejects a null array, so a missing or wrong-sized pair returns null
        // instead of throwing when indexed as First[0] or Last[1].
        if (First is not { Length: 2 } || Last is not { Length: 2 })
            return null;
        // Every pan entry must be exactly two values, because it becomes one (int, int) tuple
        // below.
        if (Pan.Any(p => p.Length != 2))
            return null;
        var tables = new GoldBox.Core.Explore.AmigaOverlandRecoveryTables(
            new GoldBox.Data.EquatableList<byte>([.. ListA.Select(v => (byte)v)]),
            new GoldBox.Data.EquatableList<byte>([.. ListB.Select(v => (byte)v)]),
            new GoldBox.Data.EquatableList<byte>([.. Map.Select(v => (byte)v)]),
            (First[0], First[1]),
            (Last[0], Last[1]),
            new GoldBox.Data.EquatableList<(int, int)>([.. Pan.Select(p => (p[0], p[1]))]),
            new GoldBox.Data.EquatableList<byte>([.. GeneratorHigh.Select(v => (byte)v)]),
            new GoldBox.Data.EquatableList<byte>([.. GeneratorLow.Select(v => (byte)v)]));
        // The tables' own Problem check runs last, so a caller gets either tables that pass it or
        // null.
        return tables.Problem() is null ? tables : null;
    }
}

/// <summary>
/// Offset-keyed Amiga overland icon colour registers (<c>art-externalisation.md</c>,
/// <c>5.3</c>): two bytes per icon index 0–54. The annotated palette pen write is blocked
/// (<c>PROBABLY-FALSE</c> on colour writes); these are the countersigned wall colours only.
/// </summary>
public sealed record AmigaIconColoursDocument
{
    public const string RelativePath = "art/amiga/icon-colours.json";

    /// <summary>
    /// Icon indices 0–54 at two bytes each give 55 × 2 = 110 entries. Nothing here checks that
    /// count or the byte range.
    /// </summary>
    [JsonPropertyName("pairs")] public required int[] Pairs { get; init; }
    [JsonPropertyName("source")] public SourceRef Source { get; init; }
}
