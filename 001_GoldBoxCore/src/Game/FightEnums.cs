using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The fight menu's commands (<see cref="FightMenu.Entries"/>). The rows come first; from
/// <see cref="ToggleQuickMagic"/> on are the hidden keyboard commands, which
/// <see cref="FightMenu"/> accepts whether the menu shows them or not, so the order matters.
/// </summary>
public enum FightCommand
{
    Move,
    View,
    Aim,
    Fire,
    Use,
    Cast,
    Turn,
    Quick,
    Done,
    /// <summary>The first hidden command: quick magic on or off.</summary>
    ToggleQuickMagic,
    PartyToManual,
    AllQuick,
    GodsIntervene,
    /// <summary>The chooser's name for <see cref="ToggleQuickMagic"/>.</summary>
    QuickMagic = ToggleQuickMagic,
    /// <summary>The chooser's name for <see cref="GodsIntervene"/> (the ALT-X key).</summary>
    AltX = GodsIntervene,
}

/// <summary>
/// What the fight menu tells the player (<see cref="IFightMenuChooser.Notice"/>). The second
/// name of a value is the one the screens read.
/// </summary>
public enum FightNotice
{
    QuickMagic,
    NoQuickMagic,
    DoesNotWork,
    GodsIntervene,
    Bandaged,
    Blocked,
    NotWithThatWeapon,
    BeginsCasting,
    CampOnlySpell,
    AlreadyTargeted,
    Sweeps,
    TurnsUndead,
    Turned,
    Destroyed,
    NothingHappens,
    MagicOn = QuickMagic,
    MagicOff = NoQuickMagic,
    NoEffect = DoesNotWork,
    GodIntervenes = GodsIntervene,
    AlreadyBandaged = Bandaged,
    AlreadyBlocked = Blocked,
    WeaponRequired = NotWithThatWeapon,
    Prepare = BeginsCasting,
    CampOnly = CampOnlySpell,
    AttackSweeps = Sweeps,
    Turning = TurnsUndead,
    AlreadyTurned = Turned,
    AlreadyDestroyed = Destroyed,
}

/// <summary>The Done submenu's rows (<see cref="FightMenu.DoneEntries"/>).</summary>
public enum DoneCommand { Guard, Delay, Quit, Bandage, Speed, Exit }

/// <summary>The speed submenu's rows: a slower or faster game, or back.</summary>
public enum SpeedCommand { Slower, Faster, Exit }

/// <summary>The aim cursor's keys (<see cref="IFightMenuChooser.ChooseAim"/>).</summary>
public enum AimKey { Next, Prev, Target, Manual, Exit }

/// <summary>
/// What a monster's turn tells the player (<see cref="MonsterAi"/>). The second name of a
/// value is the one the screens read.
/// </summary>
public enum AiMessage
{
    FleesInPanic,
    GodsIntervene,
    QuickMagicOn,
    QuickMagicOff,
    ForcedToFlee,
    Surrenders,
    Flee = FleesInPanic,
    ForcedFlee = ForcedToFlee,
    Surrender = Surrenders,
    AllowMagic = QuickMagicOn,
    DenyMagic = QuickMagicOff,
}

/// <summary>What one combat step did (<see cref="IFightMoves.Step"/>).</summary>
public enum StepResult { Blocked, Fled, Dropped, Done }

/// <summary>
/// A creature's status byte as the character record stores it: 3 keeps its hit points,
/// 5 bleeds a point a round, 6 to 8 are out for good.
/// </summary>
public enum CreatureStatus : byte
{
    Okay = 0,
    Animated = 1,
    Fled = 3,
    Unconscious = 4,
    Dying = 5,
    Dead = 6,
}

/// <summary>What a combat cast does with the turn (<see cref="FightSpells.CombatCastStep"/>).</summary>
public enum CombatCastOutcome { None, CastNow, Begun, CampOnly }

/// <summary>The part a weapon set gives an item (<see cref="WeaponSetMarks"/>).</summary>
public enum WeaponRole { None, Melee, Shield, Missile, Versatile }

/// <summary>The aura test a fight offers its effect handlers.</summary>
public interface IFightAuraRange
{
    /// <summary>Whether <paramref name="creature"/> is within <paramref name="range"/> of the
    /// aura's <paramref name="carrier"/>.</summary>
    bool InAuraRange(EclCharacter carrier, EclCharacter creature, int range);
}

/// <summary>The ground a creature stands on.</summary>
public interface IFightTerrain
{
    int TerrainUnder(EclCharacter c);
}

/// <summary>The creatures within a radius of a square or of a creature.</summary>
public interface IFightTargetList
{
    IReadOnlyList<EclCharacter> Around(int x, int y, int radius);
    IReadOnlyList<EclCharacter> AroundCreature(EclCharacter c, int radius);
}
