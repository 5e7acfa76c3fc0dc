namespace GoldBox.Data.Por;

/// <summary>
/// StayInMenu is zero, so a default HallLoad stays in the menu.
/// </summary>
public enum HallLoad
{
    StayInMenu = 0,
    CarryOn = 1,
    EnterArea = 2,

    /// <summary>The caller stays in the menu.</summary>
    Stay = StayInMenu,
    /// <summary>The save was applied in place and the hall is left for the area.</summary>
    Leave = CarryOn,
}
