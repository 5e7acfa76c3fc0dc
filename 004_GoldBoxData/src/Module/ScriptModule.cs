using System.Text.Json.Nodes;
using GoldBox.Core;

namespace GoldBox.Data.Module;

/// <summary>
/// A script preamble plus its resource metadata and source.
/// </summary>
public sealed record ScriptSidecar
{
    /// <summary>The preserved prefix bytes.</summary>
    public byte[] Prefix { get; init; } = Array.Empty<byte>();
    public ResourceMeta Meta { get; init; }
    public SourceRef Source { get; init; }
}

/// <summary>
/// Raw map data kept alongside a <see cref="MapDocument"/>.
/// </summary>
public sealed record MapRaw
{
    /// <summary>
    /// Has no initializer, so it stays null unless set.
    /// </summary>
    public byte[] Header { get; init; }
}

/// <summary>
/// A map unpack: one flat <c>width*height</c> layer per name, keys kept verbatim.
/// </summary>
public sealed record MapDocument
{
    public int Width { get; init; }
    public int Height { get; init; }
    /// <summary>
    /// Applies when the initializer leaves it unset.
    /// </summary>
    public string Edges { get; init; } = "wrap";
    /// <summary>
    /// Defaults to an empty dictionary. Init only fixes the reference, so layers can still be
    /// added, and their arrays edited, after construction.
    /// </summary>
    public Dictionary<string, int[]> Layers { get; init; } = new();
    public MapRaw Raw { get; init; }
    public ResourceMeta Meta { get; init; }
    public SourceRef Source { get; init; }
}

/// <summary>
/// A single materialized record.
/// </summary>
public sealed record RecordDocument
{
    public JsonObject Fields { get; init; }
    /// <summary>
    /// Required, so every initializer must set it. Record equality compares this array and Fields
    /// by reference, so two documents holding equal bytes still compare unequal.
    /// </summary>
    public required byte[] Raw { get; init; }
}

/// <summary>
/// A record module file in full: one record type per file.
/// </summary>
public sealed record RecordListDocument
{
    public int RecordSize { get; init; }
    public List<RecordDocument> Records { get; init; } = new();

    /// <summary>
    /// Bytes stored after the records. Callers must re-append them anywhere they
    /// reconstruct the file from <see cref="Records"/>.
    /// </summary>
    public byte[] Trailing { get; init; }
    public SourceRef Source { get; init; }
}

/// <summary>
/// A monster record.
/// </summary>
public sealed record MonsterDocument
{
    public JsonObject Fields { get; init; }
    public required byte[] Raw { get; init; }
    public KeyRef Items { get; init; }
    public KeyRef Effects { get; init; }
    public SourceRef Source { get; init; }
}

/// <summary>
/// An item type record.
/// </summary>
public sealed record ItemTypeDocument
{
    public int Type { get; init; }
    public JsonObject Fields { get; init; }
    public required byte[] Raw { get; init; }
}
