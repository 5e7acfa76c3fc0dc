using System.Collections.Generic;

namespace GoldBox.Data.Module;

/// <summary>
/// Thief skills table: 9 levels x 8 skills + 7 race modifiers.
/// Skill values are percentage (0-95). Per-race modifier added.
/// </summary>
public sealed record ThiefSkills
{
  /// <summary>Pick pockets (%).</summary>
  public int PickPockets { get; init; }

  /// <summary>Open locks (%).</summary>
  public int OpenLocks { get; init; }

  /// <summary>Find or remove traps (%).</summary>
  public int FindTraps { get; init; }

  /// <summary>Move silently (%).</summary>
  public int MoveSilently { get; init; }

  /// <summary>Hide in shadows (%).</summary>
  public int HideInShadows { get; init; }

  /// <summary>Hear noise (%).</summary>
  public int HearNoise { get; init; }

  /// <summary>Climb walls (%).</summary>
  public int ClimbWalls { get; init; }

  /// <summary>Read languages (%).</summary>
  public int ReadLanguages { get; init; }
}

/// <summary>
/// Per-level thief skill table, entries [1..9].
/// Each entry: [0] = level number, [1..8] = 8 skill values.
/// </summary>
public sealed record ThiefLevelTable
{
  /// <summary>Thief level range (1-9).</summary>
  public const int FirstLevel = 1;
  /// <summary>
  /// Inclusive bound: levels 1 through 9 give nine entries.
  /// </summary>
  public const int LastLevel  = 9;

  public required int DsOffset { get; init; }

  public required List<ThiefLevel> Levels { get; init; }
}

/// <summary>One thief level's skill values.</summary>
public sealed record ThiefLevel
{
  /// <summary>Character level (1-9).</summary>
  public required int Level { get; init; }

  /// <summary>
  /// Values are the base percentages for this level, before the race modifier is added.
  /// </summary>
  public required ThiefSkills Skills { get; init; }
}

/// <summary>
/// Per-race modifiers for thief skills.
/// 7 races x 8 modifier bytes.
/// Races [1..7]: Human, Dwarf, Elf, Half-Elf, Goblin, Hobgoblin, Orc.
/// </summary>
public sealed record ThiefRaceTable
{
  /// <summary>Race range (1-7), index 0 unused.</summary>
  public const int FirstRace = 1;
  /// <summary>
  /// Inclusive bound: race codes 1 through 7 give seven entries.
  /// </summary>
  public const int LastRace  = 7;

  public required int DsOffset { get; init; }

  public required List<ThiefRace> Races { get; init; }
}
