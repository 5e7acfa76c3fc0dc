namespace GoldBox.Data.Module;

/// <summary>Thief skill modifiers for one race.</summary>
public sealed record ThiefRace
{
  /// <summary>Race code (1=Human, 2=Dwarf, 3=Elf, 4=Half-Elf, 5=Goblin, 6=Hobgoblin, 7=Orc).</summary>
  public required int Race { get; init; }

  /// <summary>
  /// Reuses ThiefSkills, but each field here is an adjustment added to the same skill's level
  /// value: a level value of 30 with a modifier of 5 gives 35.
  /// </summary>
  public required ThiefSkills Modifiers { get; init; }
}
