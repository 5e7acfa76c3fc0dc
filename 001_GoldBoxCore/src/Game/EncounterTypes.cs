namespace GoldBox.Core.Game;

/// <summary>
/// The player's answer on the encounter menu, numbered as the menu lists its items
/// (COMBAT WAIT FLEE ADVANCE); the parley menu's fourth item is read as <see cref="Parley"/>
/// (<see cref="EncounterRules.Choice"/>).
/// </summary>
public enum EncounterChoice { Combat, Wait, Flee, Advance, Parley }

/// <summary>Which encounter menu is shown (<see cref="EncounterRules.MenuKind"/>).</summary>
public enum EncounterMenuKind
{
    /// <summary>Adjacent or outdoors: the fourth item is PARLEY.</summary>
    CombatWaitFleeParley,
    /// <summary>At a distance indoors: the fourth item is ADVANCE.</summary>
    CombatWaitFleeAdvance,
    /// <summary>The screens' name for <see cref="CombatWaitFleeAdvance"/>.</summary>
    Distant = CombatWaitFleeAdvance,
}

/// <summary>The line an encounter step shows.</summary>
public enum EncounterMessage { BothSidesWait, MonstersFlee }

/// <summary>How an encounter ends (<see cref="EncounterStep"/>).</summary>
public enum EncounterResult
{
    Combat,
    Flee,
    Parley,
    /// <summary>The monsters act: they flee from the party.</summary>
    MonstersAgent,
}

/// <summary>The wall in a square's side, as the area map stores it.</summary>
public interface IWallMap
{
    int WallType(int x, int y, int face);
}

/// <summary>The difficulty the monsters are scaled to (<see cref="DifficultyRules.ScaleMonster"/>);
/// no level at all is the original game.</summary>
public enum DifficultyLevel { Novice, Squire, Veteran, Adept, Champion }
