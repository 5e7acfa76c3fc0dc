using GoldBox.Core.Game;

namespace GoldBox.Data.Por;

/// <summary>The training tables and menu texts read from a program's own data.</summary>
public static class PorTrainingTables
{
    /// <summary>8 class names, 27-byte padded Pascal strings.</summary>
    public const int ClassNames = 3384;

    /// <summary>The per-level tables; null when the program has none.</summary>
    public static TrainingTables? From(PorProgramData? p) =>
        p?.LevelTables() is { } l ? new TrainingTables { Data = p.Ds, Levels = l } : null;

    /// <summary>The training hall's menu text for an entry.</summary>
    public static string? MenuEntry(PorProgramData? p, TrainingHall.Entry e) =>
        p?.PascalString(TrainingHall.EntryString(e), 40);

    /// <summary>The marker byte after an entry's text, as set or not.</summary>
    public static bool? MenuDefault(PorProgramData? p, TrainingHall.Entry e)
    {
        // The entry text is a Pascal string of up to 40 characters after its length byte, so the
        // marker is the 41st byte after the entry's start.
        var at = TrainingHall.EntryString(e) + 41;
        return p is not null && at < p.Ds.Length ? p.Ds[at] != 0 : null;
    }

    /// <summary>
    /// Names are 27 bytes apart: class 2 starts at 3384 + 54 = 3438. Classes outside 0–7 give null.
    /// </summary>
    public static string? ClassName(PorProgramData? p, int cls) =>
        cls is < 0 or > 7 ? null : p?.PascalString(ClassNames + 27 * cls, 26);
}
