using System.Collections.Generic;
using System.Linq;
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The turn-undead chart: 111 bytes from its base, read ten to a row.
/// </summary>
public sealed class TurnUndeadTable
{
    /// <summary>
    /// Rows are ten bytes apart, so byte 110 is row 11, column 0.
    /// </summary>
    public const int Length = 111;
    readonly byte[] _bytes;

    public TurnUndeadTable(byte[] fromBase)
    {
        if (fromBase.Length < Length)
        {
            throw new System.ArgumentException($"turn-undead table needs {Length} bytes from its base", nameof(fromBase));
        }
        // The array is kept by reference, so the caller's later changes show through.
        _bytes = fromBase;
    }

    public sbyte Value(int row, int column)
    {
        // Only the flat index is checked, so a column of 10 or more reads into the next row.
        int at = row * 10 + column;
        if (at < 0 || at >= _bytes.Length)
        {
            throw new System.ArgumentOutOfRangeException(nameof(row), $"[?] row {row} column {column} lies outside the bytes read");
        }
        // Bytes are read as signed, so 255 gives -1.
        return (sbyte)_bytes[at];
    }
}

/// <summary>
/// The result of a turn-undead attempt. It holds the count, the roll, and whether the
/// attempt worked. It also lists the undead turned and the undead destroyed.
/// </summary>
public readonly record struct TurnUndeadResult(
    byte Count,
    byte Roll,
    bool Affected,
    IReadOnlyList<EclCharacter> Turned,
    IReadOnlyList<EclCharacter> Destroyed);
