namespace GoldBox.Data.Module;

/// <summary>
/// Explicit user-visible start location.
/// </summary>
public sealed record ModuleStart
{
    /// <summary>
    /// All five fields are optional in JSON and read as zero when absent.
    /// </summary>
    public int Area   { get; init; }
    public int Map    { get; init; }
    public int X      { get; init; }
    public int Y      { get; init; }
    public int Facing { get; init; }
}
