namespace GoldBox.Characters;

/// <summary>
/// A class entry: current level plus prior-class history.
/// </summary>
public sealed record ClassLevel
{
    public required string Class { get; init; }
    public int Level { get; init; }
    /// <summary>
    /// Both stay null when unset, whereas Level defaults to zero.
    /// </summary>
    public int? FormerLevel { get; init; }
    public int? HighestLevel { get; init; }
}
