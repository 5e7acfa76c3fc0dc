namespace GoldBox.Core.Game;

/// <summary>The questions <see cref="Fight.Run"/> puts to the player (editor <c>_2054</c>/<c>_2155</c>).</summary>
public sealed record AimView(GoldBox.Core.Ecl.EclCharacter Candidate,
                             int Distance,
                             int Range,
                             bool TargetOffered)
{
    /// <summary>
    /// Captured attack-mode flag (<c>c_fight.Weapon_mode__CC3C_U4</c> bit 0) at chooser-entry time
    /// (editor <c>_2155</c>: <c>if (weapon_mode &amp; 1) puts("Attack ")</c> inside the SBin=0 branch).
    /// Lets the prompt render <c>Attack Target?</c> instead of the bare <c>Target?</c> when the player
    /// has engaged attack mode from the fight menu.
    /// </summary>
    public bool Attack { get; init; } = true;
}

/// <summary>
/// Everything <see cref="Command.Run"/> and the energy-attack menu ask while a battle is on.
/// <c>ChooseAim</c> returns <c>#</c> (<c>AimKey.Target</c>) when <see cref="AimView.TargetOffered"/>
/// - the editor's <c>Key_pad1 = '#'</c> if-branch at <c>fight._2155</c>.
/// </summary>
public interface IFightMenuChooser
{
    //<editor-fold desc="Fight menu (c.fight.md _1BC8)">
    FightCommand Choose(FightMenu menu, IReadOnlyList<FightCommand> entries);

    /// <summary>
    /// Cross-character end battle (editor E=0 idle-mode finisher at <c>fight._22F8</c>): the menu
    /// goes up once per ready living character in mode E=0, and the chosen answer flips the editor's
    /// <c>_19C0</c> exit flag for whichever character it lands on (<c>done_menu.md</c>
    /// §<c>_22F8</c>).
    /// </summary>
    DoneCommand ChooseDone(FightMenu menu, IReadOnlyList<DoneCommand> entries);

    /// <summary>
    /// Unlike the members further down, the members up to ChooseSpell have no default body, so
    /// every chooser, including test doubles, must implement them.
    /// </summary>
    MoveInput ChooseMove(FightMenu menu, int movementLeft);
    /// <summary>
    /// The chooser is expected to return AimKey.Target when view.TargetOffered is set. A view built
    /// without setting Attack keeps Attack true, so the prompt reads as an attack unless the flag
    /// was captured as clear.
    /// </summary>
    AimKey ChooseAim(FightMenu menu, AimView view);

    /// <summary>Is 'F' for real?  False is the editor's <c>(_0FF0_36CA==0)</c> (§<c>_2001</c>).</summary>
    bool ConfirmFlee(FightMenu menu);

    /// <summary>The AlwaysPC "Are you sure you want to attack <name>?" (§<c>_20A9</c>-<c>_20E8</c>).</summary>
    bool ConfirmAttackAlly(FightMenu menu, GoldBox.Core.Ecl.EclCharacter ally);

    /// <returns>Spell number, or null on ESC (§<c>_2FDF</c>-<c>_3093</c>).</returns>
    int? ChooseSpell(FightMenu menu, IReadOnlyList<int> castable);

    /// <summary>The speed '+'/'-' step and whether another step is possible (§<c>_2964</c>).
    /// Defaults to <see cref="SpeedCommand.Exit"/> so existing callers compile.</summary>
    SpeedCommand ChooseSpeed(FightMenu menu, byte speed, IReadOnlyList<SpeedCommand> entries)
        => SpeedCommand.Exit;

    /// <summary>The manual/tactical chooser's four keys (editor <c>tactical_chooser.md</c> §<c>_3605</c>);
    /// only the last three are asked.  Defaults to <see cref="ManualInput.Exit"/> so AI-under-test
    /// callers (no tactical chooser wired) compile.</summary>
    ManualInput ChooseManual(FightMenu menu, ManualView view) => ManualInput.Exit;

    /// <returns>
    /// True iff the player confirms aborting the in-progress spell (editor
    /// <c>fight._28F1_3989 / Are_you_sure_(y/n)__317E</c>).  Used by
    /// <see cref="FightMenu.RunSpellMenu"/> when the player picks
    /// <see cref="SpellMenuCommand.Abort"/>: a confirm-yes invokes
    /// <c>magic.md _3296</c> (<c>c_magic.abort_CAA6</c>) which refunds the spell point; a
    /// confirm-no returns to the spell list without refunding.  Defaults to <c>true</c> so
    /// AI-under-test callers compile and any production hosts that haven't wired the prompt yet
    /// keep the prior "abort immediately" behaviour.
    /// </returns>
    bool ConfirmAbortSpell(FightMenu menu) => true;

    /// <summary>A message the fight has to show (miss/dodge/kill/flee results, menu errors).</summary>
    void Notice(FightNotice notice, GoldBox.Core.Ecl.EclCharacter who) { }

    /// <summary>
    /// C128 fight.md §<c>_1BEE</c> (deo): after the per-character attack resolution
    /// final-larger-loop body finishes (editor <c>fight._1BEE</c> ?6=0 check, which
    /// falls out of the loop only after iteration (s+t) mod 6 == 5 - the first
    /// missing slot at-or-after last_attacked_slot+1), <c>delay_with_save_and_key_check</c> is invoked.
    /// The host's implementation runs its post-battle pager/Quit poll
    /// when the game is over and a pause otherwise.  Return true (or
    /// throw <c>QuitException</c>) to abort the remainder of the round.
    /// </summary>
    bool ContinueBattle() => false;
    //</editor-fold>
}

/// <summary>
/// The hand-held item screens that still use the normal format (editor <c>~inventory_without_character</c>,
/// <c>fight.md</c> §<c>_1C96</c>): the View and Use of the drawn items, here where the game loop
/// can answer at a keystroke.  <c>false</c> means the player came to a spell or left (ESC).
/// </summary>
public interface IFightItemScreens
{
    /// <summary>
    /// Both parent-less defaults return false, meaning the player came to a spell or left. The
    /// menu-taking overloads forward here, so a host that overrides only these two answers both
    /// call paths.
    /// </summary>
    bool View(Fight fight, GoldBox.Core.Ecl.EclCharacter c) => false;
    /// <summary>
    /// Overriding only the three-argument Use leaves this overload still returning false for
    /// callers that pass no menu.
    /// </summary>
    bool Use(Fight fight, GoldBox.Core.Ecl.EclCharacter c) => false;

    /// <summary>Parent-aware per-sprite View bridge.  Default forwards to the parent-less overload.</summary>
    bool View(Fight fight, GoldBox.Core.Ecl.EclCharacter c, FightMenu menu)
        => View(fight, c);

    /// <summary>Parent-aware per-sprite Use bridge.  Default forwards to the parent-less overload.</summary>
    bool Use(Fight fight, GoldBox.Core.Ecl.EclCharacter c, FightMenu menu)
        => Use(fight, c);
}

/// <summary>The headless default: every item screen is left at once.</summary>
public sealed class NoFightItemScreens : IFightItemScreens
{
    /// <summary>
    /// The class declares no members, so every call lands on the interface defaults and returns
    /// false, as if the player pressed ESC. Default interface members are reachable only through
    /// the interface type, so callers must hold Instance as IFightItemScreens; calling View or Use
    /// on a NoFightItemScreens-typed reference does not compile.
    /// </summary>
    public static readonly NoFightItemScreens Instance = new();
}
