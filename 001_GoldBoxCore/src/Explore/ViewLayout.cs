using System;
using System.Collections.Generic;
using System.Linq;

namespace GoldBox.Core.Explore;

/// <summary>
/// The ten pieces a view is composed from and where each one draws. Every view routine
/// passes a piece number and offsets; the width, height, start and screen coordinates
/// of the pieces together fill one 156-byte wall record.
/// </summary>
public sealed class ViewLayout
{
    /// <summary>
    /// The ten pieces' width × height byte counts must add up to exactly 156.
    /// </summary>
    public const int Pieces = 10;
    public const int WallRecordSize = 156;

    /// <summary>The start of piece <c>n</c>'s bitmap, as an offset into the wall record.</summary>
    public IReadOnlyList<int> Start { get; }

    /// <summary>The width, in 8-pixel symbols, of piece <c>n</c>'s bitmap.</summary>
    public IReadOnlyList<int> Width { get; }

    /// <summary>The height, in 8-pixel symbols, of piece <c>n</c>'s bitmap.</summary>
    public IReadOnlyList<int> Height { get; }

    /// <summary>Piece <c>n</c>'s screen column, in symbols from the viewport origin.</summary>
    public IReadOnlyList<int> Column { get; }

    /// <summary>Piece <c>n</c>'s screen row.</summary>
    public IReadOnlyList<int> Row { get; }

    public ViewLayout(IReadOnlyList<int> start, IReadOnlyList<int> width, IReadOnlyList<int> height,
        IReadOnlyList<int> column, IReadOnlyList<int> row)
    {
        // Check copies each list, so later changes to the caller's lists do not reach the layout.
        Start  = Check(start, "start");
        Width  = Check(width, "width");
        Height = Check(height, "height");
        Column = Check(column, "column");
        Row    = Check(row, "row");

        // Pieces are packed back to back, so each Start must equal the total area of the earlier
        // pieces. For example, a 3×4 piece 0 forces piece 1 to start at 12.
        int expected = 0;
        for (int n = 0; n < Pieces; n++)
        {
            if (Start[n] != expected)
                throw new FormatException($"wall piece {n} starts at {Start[n]}, expected {expected}");
            // No piece may be larger than the 11-symbol viewport in either dimension.
            if (Width[n] is < 1 or > 11 || Height[n] is < 1 or > 11)
                throw new FormatException($"wall piece {n} is {Width[n]}×{Height[n]} cells");
            expected += Width[n] * Height[n];
        }
        if (expected != WallRecordSize)
            throw new FormatException($"wall pieces cover {expected} bytes, expected {WallRecordSize}");
    }

    static int[] Check(IReadOnlyList<int> v, string name)
    {
        // Each list must hold exactly one value per piece, and the exception names the offending
        // list.
        if (v.Count != Pieces) throw new ArgumentException($"{name}: {Pieces} values expected", name);
        return v.ToArray();
    }
}

/// <summary>
/// The backdrop strips behind the walls: sky, two horizon strips and ground.
/// </summary>
public readonly record struct Backdrop(byte Sky, byte Horizon1, byte Horizon2, byte Ground);
