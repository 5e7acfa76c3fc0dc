namespace GoldBox.Characters;

/// <summary>
/// Per-table known/memorized/pending/slots spell state.
/// </summary>
public sealed record SpellBook
{
    public required string Table { get; init; }
    /// <summary>
    /// Record equality and with-copies go by these list references, not contents.
    /// </summary>
    public List<int> Known { get; init; } = new();
    public List<int> Memorized { get; init; } = new();
    public List<int> Pending { get; init; } = new();
    public List<int> Slots { get; init; } = new();

    /// <summary>
    /// No spell book: null, as a character that was never given one reads; the JSON leaves it out.
    /// </summary>
    public static SpellBook? Empty => null;
}
