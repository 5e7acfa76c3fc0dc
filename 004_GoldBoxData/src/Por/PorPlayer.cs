using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Data.Games;

namespace GoldBox.Data.Por;

/// <summary>Everything a played Pool session is made of: the engine's
/// interpreter host, the encounter, combat and area layers, and the optional
/// fight menu, camp, save sections and difficulty.</summary>
public sealed record PorPlayer(
    IEclHost Host,
    IEncounterUi Encounter,
    ICombatRunner Combat,
    IAreaUi Area,
    IFightMenuChooser? FightMenu = null,
    bool QuickFight = false,
    CampState? Camp = null,
    GoldBox.Data.Module.QolSaveSections? Qol = null,
    System.Func<DifficultyLevel?>? Difficulty = null);
