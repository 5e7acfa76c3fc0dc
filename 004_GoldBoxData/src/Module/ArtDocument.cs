/*
 * Defines immutable records for module data documents: art frames with their storage path scheme,
 * program rules with data segment and view tables, text strings and the overland map. Three
 * records carry a constant relative path for where they are stored. ArtDocument's static helpers
 * build an art path and split a name into container and trailing variant digit.
 */
using System.Globalization;
using GoldBox.Core;
using GoldBox.Data.Por;

namespace GoldBox.Data.Module;

public sealed record ArtDocument
{
    public bool Animation { get; init; }
    public List<ArtFrame> Frames { get; init; }
    public byte[] Raw { get; init; }
    public int? PackedTiles { get; init; }
    public int? PaletteTable { get; init; }
    public SourceRef? Source { get; init; }

    /// <summary>
    /// Numbers use invariant culture so paths match on every machine; only the container is
    /// lowercased. For example ("a", "HALL", 2, 7) gives "art/a/hall/2/7".
    /// </summary>
    public static string PathOf(string variant, string container, int bank, int id) =>
        $"art/{variant}/{container.ToLowerInvariant()}/{bank.ToString(CultureInfo.InvariantCulture)}/{id.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Only one trailing ASCII digit is split off, and only if something precedes it: "PIC3" gives
    /// ("PIC", 3), "PIC12" gives ("PIC1", 2), and "7" gives ("7", 0).
    /// </summary>
    public static (string Container, int Variant) SplitName(string name)
    {
        if (name.Length > 1 && char.IsAsciiDigit(name[^1]))
            return (name[..^1], name[^1] - '0');
        return (name, 0);
    }
}

public sealed record ProgramRulesDocument
{
    public const string RelativePath = "rules/program.json";

    public string Profile { get; init; } = "por-1.3";
    public required byte[] DataSegment { get; init; }
    public required PorProgramOffsets Offsets { get; init; }
    public List<byte[]> GnomeDefenseNames { get; init; } = [];
    public ViewTablesDocument? View { get; init; }
    public SourceRef? Source { get; init; }
}

public sealed record ViewTablesDocument
{
    public required int[] Start { get; init; }
    public required int[] Width { get; init; }
    public required int[] Height { get; init; }
    public required int[] Column { get; init; }
    public required int[] Row { get; init; }
    public required byte[] SkyColours { get; init; }
    public List<string> ExploreCommands { get; init; }
}

public sealed record TextDocument
{
    public const string RelativePath = "text/en.json";

    public Dictionary<string, string> Strings { get; init; } = [];
    public List<string>? SpellNames { get; init; }
    public string? PagePrompt { get; init; }
}

public sealed record OverlandDocument
{
    public const string RelativePath = "rules/overland.json";

    public int Width { get; init; }
    public int Height { get; init; }
    public required int[] Tiles { get; init; }
    public List<OverlandSiteDocument> SpecialLocations { get; init; } = [];
    public OverlandRecoveryDocument? Recovery { get; init; }
    public OverlandSource? Source { get; init; }
}
