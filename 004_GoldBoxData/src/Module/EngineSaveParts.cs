namespace GoldBox.Data.Module;

// =====================================================================
// Engine-save parts
// =====================================================================

/// <summary>A module (PARTY/GAME/CONFIG/...) referenced by an imported save.</summary>
public sealed record SaveModuleRef
{
    /// <summary>
    /// Only Id is required; Version and ContentHash may stay null.
    /// </summary>
    public required string Id { get; init; }
    public string? Version { get; init; }
    public string? ContentHash { get; init; }
}

/// <summary>A named memory region captured raw (gap / free / region fallback).</summary>
public sealed record SavedRegion
{
    public required string Name { get; init; }
    public int Start { get; init; }
    public int CellBits { get; init; }
    /// <summary>
    /// Record equality and hashing use the array reference, not its bytes, so two regions built
    /// from separate arrays with the same bytes compare unequal.
    /// </summary>
    public required byte[] Cells { get; init; }
}

/// <summary>The exploration position captured into the save overlay.</summary>
public sealed record SavedPosition
{
    public int X { get; init; }
    public int Y { get; init; }
    public int Facing { get; init; }
    public int WallAhead { get; init; }
    public int EventByte { get; init; }
}

/// <summary>A captured script dispatch referent.</summary>
public sealed record SavedScript
{
    public required KeyRef Key { get; init; }
    public int Disk { get; init; }
    /// <summary>
    /// Nullable, so null stays distinct from false.
    /// </summary>
    public bool? MatchesModule { get; init; }
}

/// <summary>The in-game clock captured into the save overlay.</summary>
public sealed record SaveClock
{
    /// <summary>
    /// No range is enforced here, and any field left out of an initializer is zero.
    /// </summary>
    public int Year { get; init; }
    public int Month { get; init; }
    public int Day { get; init; }
    public int Hour { get; init; }
    public int Minute { get; init; }
}
