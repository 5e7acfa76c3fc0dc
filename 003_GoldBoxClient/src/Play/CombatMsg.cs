/*
 * Lists every combat message as a plain enum, so the members take the numbers 0, 1, 2 and on in
 * the order written (MenuMove is 0, MenuViewAim 1), while the text lookup goes by the member's
 * name rather than its number.
 */
namespace GoldBox.Client.Play;

/// <summary>
/// The fight's messages. Each name is also the key the game's text files use for it
/// ("CombatMsg." + name), so CombatText finds a file line under the same word.
/// </summary>
public enum CombatMsg
{
    /// <summary>
    /// Inserting or moving a member renumbers every member after it, and renaming one changes the
    /// key its text line must be filed under.
    /// </summary>
    MenuMove, MenuViewAim, MenuUse, MenuCast, MenuTurn, MenuQuickDone, MagicOn, MagicOff, DoesNotWork,
    GodsIntervene, TeammateDying, ContinueBattle, Guarding, MoveLeft, Flee, Blocked, NotWithThatWeapon, DoneGuard,
    DoneDelayQuit, DoneBandage, DoneSpeedExit, IsBandaged, GameSpeed, Slower, Faster, SpeedExit, Backstabs,
    SlaysHelpless, Attacks, FromBehind, HittingFor, Point, Points, OfDamage, AndMisses, LostSpell, GoesDown,
    AndIsDying, IsKilled, GotAway, EscapeBlocked, Sweeps, TurnsUndead, IsTurned, IsDestroyed, NothingHappens,
    CampOnlySpell, BeginsCasting, AttackAlly, Range, Target, AimNextPrevManual, AimCenterExit, AimPrompt,
    UseCursorKeys, Casts, CastsASpell, SpellLabel, YesNo, AlreadyTargeted, AbortSpell, SpellAborted, ViewItems,
    ViewSpells, ViewTrade, ViewDrop, ViewExit, ViewPrompt, ItemsReady, ItemsUse, ItemsTrade, ItemsDrop, ItemsHalve,
    ItemsJoin, ItemsSell, ItemsId, ItemsTitle, ItemsHeading, MustBeReadied, Your, GoneForever, DropIt,
    MustBeUnreadied, ScribeWarning, OkayToLose, Cursed, WrongClass, AlreadyUsing, HandsFull, CannotHalve,
    UsesAnItem, ItemLabel, SelectCoin, HowMuch, WillYouDrop, FleesInPanic, AiMagicOn, AiMagicOff, ForcedToFlee,
    Surrenders, CruelBlow, AiMoveLeft, Takes, PointsOfDamage, TakesOnePoint, FromFire, FromCold, FromElectricity,
    /// <summary>
    /// Names that share a prefix (Handler, Spell, Status, Panel) form families, and a name may
    /// repeat one from Msg, such as Faster or SelectCoin, because the two prefixes keep the keys
    /// apart: CombatMsg.Faster and Msg.Faster are separate lines.
    /// </summary>
    FromAcid, FromMagic, SpellLostSpell, SpellGoesDown, SpellAndIsDying, SpellIsKilled, Unaffected, HandlerGazes,
    HandlerGazeReflected, HandlerStoned, HandlerCharmGazes, HandlerBreathes, HandlerSpitsAcid, BattleBegins,
    StatusPoisonDeath, StatusCollapses, StatusRotsAway, StatusPoisonKilled, StatusDeadForever, StatusDrainKilled,
    StatusFallsDead, Poisoned, Rots, Drained, DrainedOneLevel, DrainedLevels, StatusRevivedEnemy, StatusRevived,
    StatusEscapes, FullyHealed, PartiallyHealed, HandlerDiseased, HandlerRakes, HandlerHeldFast, HandlerSucksBlood,
    HandlerStronger, HandlerAirClears, HandlerNeedsGiantStrength, HandlerStartsTraining, HandlerHardier,
    HandlerSilenced, HandlerGainsItem, HandlerLostImage, HandlerCoughing, HandlerAges, HandlerAvoids,
    HandlerWeakened, HandlerParalyzed, SpellReduced, SpellEffectRemoved, SpellCloudFormed, SpellBlindnessCured,
    SpellMagicDispelled, SpellCurseLifted, SpellItemUncursed, SpellLevelRestored, PanelHitpoints, PanelAc,
    /// <summary>
    /// New members added after PanelHelpless leave every existing number as it is.
    /// </summary>
    PanelHelpless,
}
