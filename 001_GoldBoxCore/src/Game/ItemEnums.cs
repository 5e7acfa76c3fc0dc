namespace GoldBox.Core.Game;

/// <summary>
/// The view page's rows (<see cref="FightItemScreens.ViewEntries"/>). The later names are the
/// screens' names for the same rows.
/// </summary>
public enum ViewEntry
{
    Items,
    Spells,
    Trade,
    Drop,
    Exit,
    Rename,
    Exp = Drop,
    Gold = Trade,
    Icon = Rename,
    Name = Rename,
}

/// <summary>The items page's rows (<see cref="FightItemScreens.ItemsEntries"/>).</summary>
public enum ItemsEntry
{
    Ready,
    Use,
    Trade,
    Drop,
    Halve,
    Join,
    Sell,
    Id,
    Exit,
    Identify = Id,
}

/// <summary>What the item screens tell the player.</summary>
public enum ItemNotice
{
    NotModelled,
    CannotHalve,
    WrongClass,
    SlotTaken,
    HandsFull,
    Cursed,
    MustBeReadied,
    MustBeUnreadied,
    AlreadyUsing,
}

/// <summary>Why an item could not be readied (<see cref="ReadyResult"/>).</summary>
public enum ReadyRefusal { None, SlotTaken, WrongClass, HandsFull, Cursed }
