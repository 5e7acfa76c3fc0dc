namespace GoldBox.Client.Play;

/// <summary>What the combat screen is doing: watching, a page, a spell list, one of the menus, a prompt, moving or aiming.</summary>
public enum CombatMode
{
    Watch,
    Page,
    Spell,
    Menu,
    Prompt,
    DoneMenu,
    SpeedMenu,
    Move,
    Aim,
    Manual,
}
