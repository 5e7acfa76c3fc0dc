namespace GoldBox.Data.Por;

/// <summary>
/// StayInMenu is zero, so a default HallLoad stays in the menu.
/// </summary>
public enum HallLoad
{
    StayInMenu = 0,
    CarryOn = 1,
    EnterArea = 2,
}
