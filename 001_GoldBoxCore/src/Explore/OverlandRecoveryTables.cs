namespace GoldBox.Core.Explore;

/// <summary>
/// Colour maps and day/night pan frames for the overland view.
/// </summary>
/// <param name="From">The source colours; <paramref name="ToA"/> and <paramref name="ToB"/> are the targets in the same order.</param>
/// <param name="First">The first pan frame.</param>
/// <param name="Last">The last pan frame.</param>
/// <param name="Pan">The full pan sequence.</param>
public sealed record OverlandRecoveryTables(
    IReadOnlyList<byte> ListA,
    IReadOnlyList<byte> ListB,
    IReadOnlyList<byte> From,
    IReadOnlyList<byte> ToA,
    IReadOnlyList<byte> ToB,
    (int X, int Y) First,
    (int X, int Y) Last,
    IReadOnlyList<(int X, int Y)> Pan)
{
    /// <summary>Cheap sanity check of the table sizes.</summary>
    public string? Problem() =>
        From.Count != 16 || ToA.Count != 16 || ToB.Count != 16 ? "the colour maps need 16 entries each"
        : Pan.Count == 0 ? "no pan frame"
        : null;
}
