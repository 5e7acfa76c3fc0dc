/*
 * Three plain hit point integers; nothing checks Current against Max.
 */
namespace GoldBox.Characters;

public sealed record HitPoints
{
    public int Max { get; init; }
    public int Current { get; init; }
    public int Rolled { get; init; }
}
