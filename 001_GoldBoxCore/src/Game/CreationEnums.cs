namespace GoldBox.Core.Game;

/// <summary>
/// The keys of the ability editor (<see cref="CharacterModify.Press"/>): the cursor moves
/// between the seven fields, the value goes down or up, Exit puts the old values back and
/// Keep keeps the new ones. The later names are the screens' names for the same keys.
/// </summary>
public enum ModifyKey
{
    Down,
    Up,
    Left,
    Right,
    Exit,
    Keep,
    Next = Down,
    Step = Down,
    StepBack = Up,
    Less = Left,
    More = Right,
    Done = Keep,
    Ok = Keep,
}

/// <summary>Why a character may not train (<see cref="TrainingOffer"/>).</summary>
public enum TrainingRefusal
{
    None,
    NotConscious,
    NoMoney,
    WrongClass,
    NotEnoughExperience,
    Unconscious = NotConscious,
    BrokePockets = NoMoney,
}

/// <summary>The title sequence's steps (<see cref="Intro"/>).</summary>
public enum IntroStep { Logo, Title, Credits, Done }

/// <summary>Where the Amiga title pages stand (<see cref="AmigaIntroSequence"/>).</summary>
public enum AmigaIntroPhase { Gap, Setup, FadeIn, Hold, FadeOut, Closing, Done }
