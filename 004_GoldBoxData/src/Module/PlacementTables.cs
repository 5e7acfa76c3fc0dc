namespace GoldBox.Data.Module;

// =====================================================================
// Spatial data tables (placement_tables / cell_deltas).
// =====================================================================

/// <summary>One (dx,dy) cell offset, used to decode a placement path.</summary>
public sealed record CellDelta
{
    public int Dx { get; init; }
    public int Dy { get; init; }
}

/// <summary>
/// The typed spatial tables (direction/start-magnitude/etc.) consulted when
/// re-placing a script. Each is a data-segment byte grid plus its offset
/// there.
/// </summary>
public sealed record PlacementTables
{
    /// <summary>
    /// All six grids are required, so an initializer that leaves one out fails to compile.
    /// </summary>
    public required ByteGrid RingDirection { get; init; }
    public required ByteGrid RingStart { get; init; }
    public required ByteGrid QuadDirection { get; init; }
    public required ByteGrid StartQuadX { get; init; }
    public required ByteGrid StartQuadY { get; init; }
    public required ByteGrid RowBand { get; init; }
}

/// <summary>A grid of byte values located at a data-segment offset.</summary>
public sealed record ByteGrid
{
    public required int DsOffset { get; init; }
    public bool Signed { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two grids with identical rows are
    /// unequal, and row lengths are never checked to match.
    /// </summary>
    public required List<int[]> Rows { get; init; }
}
