namespace GoldBox.Data.Module;

/// <summary>
/// Overland seed naming the source container and optional counts.
/// </summary>
public sealed record OverlandSource
{
    public required string Container { get; init; }
    /// <summary>
    /// Null means the count was not given; nulls are omitted on write, unlike zero.
    /// </summary>
    public int?            Tiles     { get; init; }
    public int?            SpecialLocations { get; init; }
}
