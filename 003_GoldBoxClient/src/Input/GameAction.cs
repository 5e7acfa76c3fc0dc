namespace GoldBox.Client.Input;

/// <summary>
/// What the player asks for, whatever key, button or click asked. The screens read these; the
/// bindings say which keys and buttons stand for each, and a click is turned into one by the
/// screen it lands on. Saved bindings name them, so a name is never reused for another meaning.
/// </summary>
public enum GameAction
{
    // Exploring: the step and turns, and the command line's commands.
    Forward,
    TurnLeft,
    TurnRight,
    TurnAround,
    AreaMap,
    Search,
    Look,
    Encamp,
    View,
    Cast,
    Automap,
    Controls,

    // Menus, lists and pages.
    MenuUp,
    MenuDown,
    MenuLeft,
    MenuRight,
    Confirm,
    Cancel,
    PreviousMember,
    NextMember,

    // A fight: the four diagonal steps and the fight keys.
    StepUpLeft,
    StepUpRight,
    StepDownLeft,
    StepDownRight,
    FightManual,
    FightQuickMagic,
    FightAllQuick,
    FightAltX,
    FightFire,

    // The training hall's J, the info pages and the client's own additions.
    HallJ,
    CombatInfo,
    PartyInfo,
    SaveAnywhere,
    Journal,

    // The testing tools.
    DebugMonitor,
    DebugEnemiesOneHp,
    DebugTeleport,
    DebugSetEvent,
    DebugFacing,
}
