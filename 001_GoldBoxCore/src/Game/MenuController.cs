/*
 * Routes a player-side creature's turn: automatic turns go to the AI controller, and all others to
 * a new FightMenu built for that turn, with the game speed carried from one turn to the next.
 */
using GoldBox.Core.Ecl;
using GoldBox.Core.Sound;

namespace GoldBox.Core.Game;

/// <summary>
/// The player-controlled fighter. Automatic turns are handed to the AI; all others run the fight menu.
/// </summary>
public sealed class MenuController : IFightController
{
    /// <summary>
    /// If no AI is given, automatic turns use an EndActionsController; if no screens are given, the
    /// empty item-screen set is used; the turn table may stay null.
    /// </summary>
    public MenuController(
        IFightMenuChooser chooser, IFightController? ai = null,
        IFightItemScreens? screens = null,
        TurnUndeadTable? turnTable = null)
    {
        Chooser = chooser;
        Ai = ai ?? new EndActionsController();
        Screens = screens ?? NoFightItemScreens.Instance;
        TurnTable = turnTable;
    }

    public IFightMenuChooser Chooser { get; }
    public IFightController Ai { get; }

    public IFightItemScreens Screens { get; }

    public TurnUndeadTable? TurnTable { get; }

    public bool CheatEnabled { get; init; }

    public byte GameSpeed { get; set; }

    public Func<Game.WeaponSets>? WeaponSets { get; set; }

    public void Act(Fight fight, EclCharacter creature, bool auto)
    {
        if (auto)
        {
            Ai.Act(fight, creature, auto: true);
            return;
        }

        // Each turn gets a fresh menu with the current speed, the cheat flag and a weapon-set list
        // from the factory, which is invoked once per turn.
        FightMenu menu = new(fight, creature, Chooser, Ai, Screens, TurnTable)
        {
            CheatEnabled = CheatEnabled,
            GameSpeed = GameSpeed,
            WeaponSets = WeaponSets?.Invoke()
        };
        menu.Run();
        // Copied back so that a speed change made in the menu holds for the next turn.
        GameSpeed = menu.GameSpeed;
    }

    public bool ContinueBattle() => Chooser.ContinueBattle();
}
