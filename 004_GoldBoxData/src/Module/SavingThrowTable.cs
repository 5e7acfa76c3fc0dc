using System.Collections.Generic;

namespace GoldBox.Data.Module;

/// <summary>
/// Saving throw tables by class and level, five categories each.
/// Values are "roll this D20 or higher to save".
/// Categories: Paralyzation/Poison/Death, Petrification/Polymorph,
/// Rod/Staff/Wand, Breath Weapon, Spell.
/// </summary>
public sealed record SaveTable
{
  /// <summary>Character level range (1-9).</summary>
  public const int FirstLevel = 1;
  /// <summary>
  /// Inclusive bound: each class covers levels 1 through 9, nine SaveLevel entries.
  /// </summary>
  public const int LastLevel  = 9;

  /// <summary>
  /// Where this table's data sits in the original game's memory.
  /// </summary>
  public required int DsOffset { get; init; }

  /// <summary>
  /// Compared by reference under record equality.
  /// </summary>
  public required List<SaveClass> Classes { get; init; }
}

/// <summary>Saving throw values for one class at one level.</summary>
public sealed record SaveClass
{
  /// <summary>Class (1=Fighter, 2=Paladin, 3=Ranger, 4=Cleric, 5=Mage, 6=Thief).</summary>
  public required int Class { get; init; }

  /// <summary>
  /// With six classes of nine levels, a full table holds 54 entries of five values each.
  /// </summary>
  public required List<SaveLevel> Levels { get; init; }
}

/// <summary>Saving throws for one (class, level) pair.</summary>
public sealed record SaveLevel
{
  /// <summary>Character level (1-9).</summary>
  public required int Level { get; init; }

  /// <summary>Paralyzation/Poison/Death Magic. Roll this or higher to save.</summary>
  public int Paralyzation { get; init; }

  /// <summary>Petrification/Polymorph. Roll this or higher to save.</summary>
  public int Petrification { get; init; }

  /// <summary>Rod/Staff/Wand. Roll this or higher to save.</summary>
  public int RodStaffWand { get; init; }

  /// <summary>Breath Weapon. Roll this or higher to save.</summary>
  public int Breath { get; init; }

  /// <summary>Spell. Roll this or higher to save.</summary>
  public int Spell { get; init; }
}
