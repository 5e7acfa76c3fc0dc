
namespace GoldBox.Data.Module;

/// <summary>
/// Combat-map terrain movement table plus icon cell geometry from the
/// sample module's ED1 segment.
/// </summary>
public sealed record CombatMapDocument : IRulesDocument
{
    public const string RelativePath = "rules/combatMap.json";

    public required string Profile { get; init; }
    public required TerrainTable Terrain { get; init; }
    public required IconCellTable IconCells { get; init; }
    public required PlacementTables Placement { get; init; }
    public SourceRef? Source { get; init; }
}

/// <summary>
/// 64-entry terrain movement-cost table. Terrain IDs 0..15
/// map 1:1 to search-chart codes; 16..63 are building/wall/arch markers.
/// </summary>
public sealed record TerrainTable
{
    /// <summary>Fixed entry count.</summary>
    public const int Count = 64;

    public required int DsOffset { get; init; }
    /// <summary>
    /// Expected to hold Count (64) entries, each stored at the list position equal to its Terrain
    /// value, so a terrain ID can index the list directly.
    /// </summary>
    public required List<TerrainEntry> Entries { get; init; }
}

/// <summary>
/// One terrain-table entry.
/// </summary>
public sealed record TerrainEntry
{
    /// <summary>0..63; also the index into the table.</summary>
    public required int Terrain { get; init; }

    /// <summary>Movement cost.</summary>
    public int MoveCost { get; init; }

    /// <summary>Sight-height term.</summary>
    public int SightHeight { get; init; }

    /// <summary>Target-tile blocking term.</summary>
    public int BlockingHeight { get; init; }

    /// <summary>Icon tile index.</summary>
    public int Tile { get; init; }
}

/// <summary>
/// Icon cell geometry for combat-map scrolling and projectile targeting.
/// </summary>
public sealed record IconCellTable
{
    /// <summary>Inclusive lower bound on icon size.</summary>
    public const int FirstSize = 1;

    /// <summary>Inclusive upper bound on icon size.</summary>
    public const int LastSize = 7;

    /// <summary>Fixed cell count per icon size.</summary>
    public const int Cells = 4;

    public required int DsOffset { get; init; }
    /// <summary>
    /// One entry per icon size from FirstSize to LastSize inclusive, so seven entries. Each has
    /// Cells (4) deltas, for 28 deltas in all.
    /// </summary>
    public required List<IconSize> Sizes { get; init; }
}

/// <summary>
/// One icon size and its cell delta table.
/// </summary>
public sealed record IconSize
{
    /// <summary>Icon edge length.</summary>
    public required int Size { get; init; }

    /// <summary>Cell deltas for this icon size.</summary>
    public required List<CellDelta> Cells { get; init; }
}
