namespace GoldBox.Data.Module;

/// <summary>
/// Mirrors the sample module's <c>DATA_ITEMRND</c> entries plus
/// <c>DATA_ITEM</c> prototypes keyed only by magic <c>order ^ 0xE1C5</c>.
/// These are distinct from the compact normal item STRENDAT layout.
/// </summary>
public sealed record RandomItemEntry
{
    /// <summary>Item magic derived as <c>order ^ 0xE1C5</c>.</summary>
    public required int Magic { get; init; }

    /// <summary>First word inside the <c>DATA_ITEM</c> prototype block.</summary>
    public int Word3 { get; init; }

    /// <summary>Second word inside the <c>DATA_ITEM</c> prototype block.</summary>
    public int Word2 { get; init; }

    /// <summary>Third word inside the <c>DATA_ITEM</c> prototype block.</summary>
    public int Word1 { get; init; }

    /// <summary>Weight byte.</summary>
    public int Weight { get; init; }

    /// <summary>Base-value byte.</summary>
    public int Value { get; init; }

    /// <summary>Byte-sized property values in source order.</summary>
    public required int[] Props { get; init; }
}
