namespace GoldBox.Client.Input;

/// <summary>
/// A recorded mouse click on the game viewport, with its pixel coordinates
/// and whether the click was on the right mouse button.
/// </summary>
public readonly record struct ScreenClick(int X, int Y, bool Right);
