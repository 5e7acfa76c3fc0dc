using System.Collections.Generic;

namespace GoldBox.Data.Module;

/// <summary>
/// Per-character-level spell slot count.
/// </summary>
public sealed record SpellSlotTable
{
  /// <summary>Character level range (2-6).</summary>
  public const int FirstLevel = 2;
  /// <summary>
  /// Inclusive bound: levels 2 through 6 give 6 - 2 + 1 = 5 entries.
  /// </summary>
  public const int LastLevel  = 6;

  public required int DsOffset { get; init; }

  /// <summary>
  /// Record equality compares this list by reference, not by contents.
  /// </summary>
  public required List<SpellSlotLevel> Levels { get; init; }
}

/// <summary>One character level's spell slot counts by spell level.</summary>
public sealed record SpellSlotLevel
{
  /// <summary>Character level (2-6).</summary>
  public required int Level { get; init; }

  /// <summary>Spell slot count per spell level [1..5]. Index 0 = spell level 1.</summary>
  public required int[] Slots { get; init; }
}
