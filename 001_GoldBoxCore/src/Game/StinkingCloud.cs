using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// One pending stinking cloud. The cloud covers five cells: the cell
/// under the target plus four neighbours, with per-cell ground,
/// coverage and render state.
/// </summary>
public sealed class StinkingCloud
{
    /// <summary>Spell caster.</summary>
    public required EclCharacter Caster { get; init; }

    /// <summary>Effect-list index of this cloud.</summary>
    public int Index { get; init; }

    /// <summary>Centre cell (target's position at cast time).</summary>
    public int X { get; init; }

    /// <summary>Centre cell (target's position at cast time).</summary>
    public int Y { get; init; }

    /// <summary>Per-cell ground byte.</summary>
    public byte[] Under { get; } = new byte[5];

    /// <summary>Per-cell coverage flags.</summary>
    public bool[] Used { get; } = new bool[5];

    /// <summary>Per-cell render snapshot.</summary>
    public byte[] Shown { get; } = new byte[5];

    /// <summary>Direction indices for the five cells, in iteration order; cell 0 is the centre.</summary>
    public static readonly int[] CellDirections =
    [
        0,
        8,
        2,
        3,
        4,
    ];

    /// <summary>Returns the absolute (x, y) for the i-th cell of this cloud.</summary>
    public (int X, int Y) Cell(int i)
    {
        // i must be 0 to 4, the same index used for Under, Used and Shown; any other value throws
        // IndexOutOfRangeException.
        int dir = CellDirections[i];
        // The offsets are added without clamping, so a cloud centred at a map edge can yield cells
        // outside the map; nothing here range-checks the result.
        return (X + CombatTables.DirDx[dir], Y + CombatTables.DirDy[dir]);
    }
}
