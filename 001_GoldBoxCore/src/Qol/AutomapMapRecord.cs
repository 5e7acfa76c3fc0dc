using System.Collections.Generic;
using System.Linq;

namespace GoldBox.Core.Qol;

/// <summary>
/// One square's note in the book: a short id for the map and its text.
/// </summary>
public sealed record AutomapNote(string Id, string Text);

/// <summary>
/// What the party has seen of one 16 x 16 map, and its notes. Squares are
/// row-major, sixteen to a row: (x, y) is y * 16 + x. Guarded by the
/// <see cref="AutomapState"/> that owns it.
/// </summary>
public sealed class AutomapMapRecord
{
    private const int Squares = 256;

    /// <summary>
    /// Some sighting on this map allowed the area map.
    /// </summary>
    public bool AreaMapAllowed { get; set; }

    /// <summary>The squares seen, stood on or looked at.</summary>
    public bool[] SeenBits { get; } = new bool[Squares];

    /// <summary>The squares the party stood on.</summary>
    public bool[] VisitedBits { get; } = new bool[Squares];

    /// <summary>The notes by square index.</summary>
    public SortedDictionary<int, AutomapNote> NoteMap { get; } = new();

    /// <summary>
    /// Nothing seen, nothing visited and no note: the area-map switch alone
    /// is no evidence of exploring.
    /// </summary>
    public bool Empty => NoteMap.Count == 0 && !SeenBits.Contains(true) && !VisitedBits.Contains(true);

    /// <summary>The note on (x, y), or null.</summary>
    public AutomapNote? Note(int x, int y) => NoteMap.GetValueOrDefault(y * 16 + x);

    /// <summary>The notes with their squares, in square order.</summary>
    public IEnumerable<(int X, int Y, AutomapNote Note)> Notes =>
        NoteMap.Select(p => (p.Key % 16, p.Key / 16, p.Value));
}
