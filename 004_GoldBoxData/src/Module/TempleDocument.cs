
namespace GoldBox.Data.Module;

/// <summary>
/// Temple healing-option table from the sample module's EXEC segment.
/// </summary>
public sealed record TempleDocument : IRulesDocument
{
    public const string RelativePath = "rules/temple.json";

    /// <summary>Fixed count of options.</summary>
    public const int Count = 10;

    /// <summary>
    /// Slot width of one 0x29-byte option block.
    /// </summary>
    public const int SlotSize = 41;

    public required string Profile { get; init; }
    /// <summary>
    /// Offset of the first option slot. Slots are SlotSize (41) bytes wide, so the ten options span
    /// 410 bytes and slot i starts at DsOffset + 41 * i.
    /// </summary>
    public required int DsOffset { get; init; }
    public required List<TempleEntry> Heals { get; init; }
    public SourceRef? Source { get; init; }
}

/// <summary>
/// One row of the temple table.
/// </summary>
public sealed record TempleEntry
{
    public required int Index { get; init; }
    public required string Name { get; init; }

    /// <summary>Raw bytes that follow the name.</summary>
    public byte[]? Padding { get; init; }
}
