/*
 * Holds one item's fields as init-only properties. Only Table is required, and NameWords, Props
 * and Raw default to empty rather than null.
 */
namespace GoldBox.Characters;

/// <summary>
/// An item as stored in a character save.
/// </summary>
public sealed record CharacterItem
{
    public required string Table { get; init; }
    public int Type { get; init; }
    public List<int> NameWords { get; init; } = new();
    public int Plus { get; init; }
    public int SaveBonus { get; init; }
    public bool Readied { get; init; }
    public int HiddenMask { get; init; }
    public bool Cursed { get; init; }
    public int Weight { get; init; }
    public int Count { get; init; }
    public int Value { get; init; }
    public List<int> Props { get; init; } = new();
    /// <summary>
    /// Record equality compares Raw and both lists by reference, not by content.
    /// </summary>
    public byte[] Raw { get; init; } = Array.Empty<byte>();
}
