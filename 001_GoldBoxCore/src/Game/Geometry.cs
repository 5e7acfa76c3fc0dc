using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// Lookups a creature's actions need from the field: the direction and
/// distance queries.
/// </summary>
public interface IFightGeometry
{
    int DirectionToward(EclCharacter from, EclCharacter to);

    /// <summary>Max field distance (Chebyshev on the grid) between the creatures.</summary>
    int Distance(EclCharacter a, EclCharacter b);
}

/// <summary>
/// A plain grid geometry: creatures registered with coordinates, direction by
/// raw sign difference (geometry.md's ComputeDirectionIndex table).
/// </summary>
public sealed class GridGeometry : IFightGeometry
{
    /// <summary>
    /// Reference equality keeps two characters with equal contents in separate cells.
    /// </summary>
    private readonly Dictionary<EclCharacter, (int X, int Y)> _at = new(ReferenceEqualityComparer.Instance);

    public void Place(EclCharacter c, int x, int y) => _at[c] = (x, y);

    /// <summary>
    /// An unplaced creature counts as standing at (0, 0).
    /// </summary>
    public (int X, int Y) At(EclCharacter c) => _at.TryGetValue(c, out var p) ? p : (0, 0);

    public int Distance(EclCharacter a, EclCharacter b)
    {
        var (ax, ay) = At(a);
        var (bx, by) = At(b);
        // A diagonal step counts as 1: (0, 0) to (3, 1) is 3.
        return Math.Max(Math.Abs(ax - bx), Math.Abs(ay - by));
    }

    public int DirectionToward(EclCharacter from, EclCharacter to)
    {
        var (ax, ay) = At(from);
        var (bx, by) = At(to);
        var sx = Math.Sign(bx - ax);
        var sy = Math.Sign(by - ay);
        // Only the signs count, so (5, 1) away reads as 3 like a true diagonal; 0 is y decreasing,
        // then clockwise, and 8 means the same cell.
        return (sx, sy) switch
        {
            (1, -1) => 1, (1, 0) => 2, (1, 1) => 3,
            (0, 1) => 4, (-1, 1) => 5, (-1, 0) => 6, (-1, -1) => 7,
            (0, -1) => 0, _ => 8,
        };
    }
}
