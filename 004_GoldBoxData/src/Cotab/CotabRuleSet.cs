namespace GoldBox.Data.Cotab;
/// <summary>
/// Where the rule tables lie inside a game program; an offset is null where the table is absent.
/// </summary>
public sealed record CotabProgramOffsets
{
public int? Spells { get; init; }
public int? SpellNames { get; init; }
/// <summary>
/// Counts are not nullable and stay 0 when not set.
/// </summary>
public int SpellCount { get; init; }
public int? AiSteps { get; init; }
public int? RandomItems { get; init; }
public int? TurnUndead { get; init; }
public int? ItemWords { get; init; }
public int? CampMenu { get; init; }
public int? Experience { get; init; }
public int ExperienceStride { get; init; }
public CotabLevelTables? LevelTables { get; init; }
}
/// <summary>Offsets of the level tables: to-hit, saves, thief skills and spell slots.</summary>
public sealed record CotabLevelTables(int Thac0, int Saves, int ThiefBase, int ThiefRace, int ThiefDex, int[] SlotTables);
