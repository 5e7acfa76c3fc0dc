/*
 * Immutable records for rule tables: spell attributes, per-class experience thresholds and
 * per-level stat tables. Each document record carries a relative JSON path, a profile name and an
 * optional source reference, and its nested tables key a fixed-length level array by class.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GoldBox.Core;

namespace GoldBox.Data.Module;

/// <summary>
/// Only Id is required; any other field left unset keeps the int default of 0.
/// </summary>
public sealed record SpellEntry
{
    public required int Id { get; init; }
    public int CastClass { get; init; }
    public int Level { get; init; }
    public int RangeFixed { get; init; }
    public int RangePerLevel { get; init; }
    public int DurationFixed { get; init; }
    public int DurationPerLevel { get; init; }
    public int Area { get; init; }
    public int Target { get; init; }
    public int Save { get; init; }
    public int SaveType { get; init; }
    public int Effect { get; init; }
    public int WhenCast { get; init; }
    public int CastTime { get; init; }
    public int AiPriority { get; init; }
    public int Offensive { get; init; }
    public int AiRadius { get; init; }
}

public sealed record ExperienceDocument : IRulesDocument
{
    public const string RelativePath = "rules/experience.json";
    /// <summary>
    /// FirstLevel and LastLevel bound ExperienceClass.Levels, so level L sits at index L -
    /// FirstLevel; level 5 gives index 3, and levels 2 through 9 give 8 entries.
    /// </summary>
    public const int FirstLevel = 2;
    public const int LastLevel = 9;

    public required string Profile { get; init; }
    public required int DsOffset { get; init; }
    public required List<ExperienceClass> Classes { get; init; }
    public SourceRef? Source { get; init; }
}

public sealed record ExperienceClass
{
    public required int Class { get; init; }
    public required int[] Levels { get; init; } // 8 thresholds, from level 2 to 9
}

public sealed record LevelStatsDocument : IRulesDocument
{
    public const string RelativePath = "rules/levelStats.json";

    public required string Profile { get; init; }
    public required Thac0Table Thac0 { get; init; }
    /// <summary>
    /// The slot tables are nullable while the other tables are required, so a document may omit
    /// them and readers must allow for null.
    /// </summary>
    public SpellSlotTable? ClericSlots { get; init; }
    public SpellSlotTable? MageSlots { get; init; }
    public required SaveTable Saves { get; init; }
    public required ThiefLevelTable ThiefBase { get; init; }
    public required ThiefRaceTable ThiefRace { get; init; }
    public required ThiefDexTable ThiefDex { get; init; }
    public SourceRef? Source { get; init; }
}

public sealed record Thac0Table
{
    public required int DsOffset { get; init; }
    public required List<Thac0Class> Classes { get; init; }
    /// <summary>
    /// Levels matches the 11 entries of Thac0Class.Levels, which start at level 1, so level L is at
    /// index L - 1.
    /// </summary>
    public const int Levels = 11;
}

public sealed record Thac0Class
{
    public required int Class { get; init; }
    public required int[] Levels { get; init; } // 11 probable-Thac0 values, levels 1-11
}
