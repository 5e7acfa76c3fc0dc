namespace GoldBox.Characters;

/// <summary>
/// NPC-only fields of a character.
/// </summary>
public sealed record NpcInfo
{
    /// <summary>
    /// Plain integers with no range check, zero when not set.
    /// </summary>
    public int Morale { get; init; }
    public int TreasureShare { get; init; }
}
