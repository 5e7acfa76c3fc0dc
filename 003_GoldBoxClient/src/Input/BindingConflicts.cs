namespace GoldBox.Client.Input;

/// <summary>
/// Binding collisions: other actions reachable in the same screen listing as a given
/// action that are bound to the same key or button name. A pair that shares the name
/// in the default bindings for both actions is not reported.
/// </summary>
public static class BindingConflicts
{
    /// <summary>The binding's table for the device being changed.</summary>
    private static IReadOnlyList<string> Of(InputBindings b, GameAction a, InputDevice d) =>
        d != InputDevice.Keyboard ? b.Buttons(a) : b.Keys(a);

    /// <summary>Actions whose binding lives in the same listing as this one and
    /// shares its value, ordered as the actions sit in the enum.</summary>
    public static IReadOnlyList<GameAction> With(InputBindings bindings, GameAction action, InputDevice device, string name) =>
        [.. Screens.Where(s => s.Contains(action)).SelectMany(s => s)
               .Distinct().Where(o => o != action && Of(bindings, o, device).Contains(name))
               .Order()
               .Where(o => !Of(Defaults, o, device).Contains(name) || !Of(Defaults, action, device).Contains(name))];

    /// <summary>
    /// One listing per screen. Actions such as Controls and the Menu keys sit in several, so With
    /// joins every listing that holds the action and removes repeats. An action in no listing never
    /// has conflicts.
    /// </summary>
    private static readonly GameAction[][] Screens =
    [
        [GameAction.Forward, GameAction.TurnLeft, GameAction.TurnRight,
         GameAction.TurnAround, GameAction.AreaMap, GameAction.Search, GameAction.Look,
         GameAction.Encamp, GameAction.View, GameAction.Cast, GameAction.Controls,
         GameAction.PreviousMember, GameAction.NextMember, GameAction.Journal],
        [GameAction.MenuUp, GameAction.MenuDown, GameAction.MenuLeft, GameAction.MenuRight,
         GameAction.Confirm, GameAction.Cancel, GameAction.PreviousMember, GameAction.NextMember,
         GameAction.Controls],
        [GameAction.MenuUp, GameAction.MenuDown, GameAction.MenuLeft, GameAction.MenuRight,
         GameAction.Confirm, GameAction.Cancel, GameAction.Controls, GameAction.StepUpLeft,
         GameAction.StepUpRight, GameAction.StepDownLeft, GameAction.StepDownRight,
         GameAction.FightManual, GameAction.FightQuickMagic, GameAction.FightAllQuick,
         GameAction.FightAltX, GameAction.FightFire],
        [GameAction.MenuUp, GameAction.MenuDown, GameAction.MenuLeft, GameAction.MenuRight,
         GameAction.Confirm, GameAction.Cancel, GameAction.Controls, GameAction.HallJ],
    ];

    /// <summary>
    /// Built once from the default bindings. A pair is dropped only when the name is a default of
    /// both actions, so a clash the defaults already have stays silent, while moving one action
    /// onto another's default key is still reported.
    /// </summary>
    private static readonly InputBindings Defaults = InputBindings.Defaults();
}
