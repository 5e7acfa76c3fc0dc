namespace GoldBox.Client.Input;

/// <summary>Where an input came from: what the labels drawn name and what a binding belongs to.</summary>
public enum InputDevice
{
    Mouse,
    Keyboard,
    Gamepad,
}
