/*
 * Declares immutable records for module data documents: item type definitions with a table of
 * class bits, world area definitions with an optional overland entry, and single frames of
 * animated CGA art. Collection and byte-array properties default to empty, so unset lists are
 * never null. String properties without initializers stay null unless set.
 */
namespace GoldBox.Data.Module;

/// <summary>itemTypes.json — item definitions.</summary>
public sealed record ItemTypesDocument
{
    /// <summary>
    /// Fixed relative path of the JSON file this record models.
    /// </summary>
    public const string RelativePath = "records/itemTypes.json";

    public int EntrySize { get; init; }
    /// <summary>
    /// Raw bytes held before and after the type entries, kept unparsed.
    /// </summary>
    public byte[] Header { get; init; } = [];
    public List<ItemTypeDocument> Types { get; init; } = [];
    public byte[] Trailing { get; init; } = [];
    public SourceRef Source { get; init; }
    public ItemClassBitsDocument ClassBits { get; init; }
}

public sealed record ItemClassBitsDocument
{
    public List<ItemClassBitDocument> Classes { get; init; } = [];
    public List<int> Unowned { get; init; } = [];
    public ItemClassBitsSource Source { get; init; }
}

public sealed record ItemClassBitDocument
{
    public int Class { get; init; }
    public int Bit { get; init; }
    public string Name { get; init; }
}

public sealed record ItemClassBitsSource
{
    /// <summary>
    /// Marked required, so every object initializer must set it or compilation fails.
    /// </summary>
    public required string Container { get; init; }
    public int Bits { get; init; }
    public int Names { get; init; }
}

/// <summary>areas.json — world area definitions.</summary>
public sealed record AreaDocument
{
    public int Id { get; init; }
    public string Name { get; init; }
    public Dictionary<int, string> MapNames { get; init; } = [];   // display index → map name
    public List<string> Views { get; init; } = [];
    public KeyRef Script { get; init; }
    public List<int> Maps { get; init; } = [];                     // map ids
    public bool NoWrapOffMap { get; init; }
    public AreaOverland Overland { get; init; }
    public string Notes { get; init; }
}

public sealed record AreaOverland
{
    public int Column { get; init; }
    public string Name { get; init; }
}

/// <summary>One frame of an animated CGA record.</summary>
public sealed record ArtFrame
{
    public int Width { get; init; }
    public int Height { get; init; }
    public int Items { get; init; }
    public int X { get; init; }
    public int Y { get; init; }
    /// <summary>
    /// Nullable, so a missing delay stays distinct from a zero delay.
    /// </summary>
    public uint? Delay { get; init; }
    public byte[] Cga { get; init; }
}
