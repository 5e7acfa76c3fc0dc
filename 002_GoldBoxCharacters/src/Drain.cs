namespace GoldBox.Characters;

/// <summary>
/// Both counts default to zero, and no range is checked here.
/// </summary>
public sealed record Drain
{
    public int Levels { get; init; }
    public int HitPoints { get; init; }
}
