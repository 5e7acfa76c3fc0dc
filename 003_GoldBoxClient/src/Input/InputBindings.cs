using System.Text.Json;
using System.Text.Json.Serialization;

namespace GoldBox.Client.Input;

/// <summary>What a binding is made of — and the list the Controls menu reads so it
/// never goes stale as the tables grow.</summary>
public sealed class InputBindings
{
    public static InputBindings Defaults()
    {
        // The first name in each list is the primary. Several actions share a name, such as Tab or
        // Left, so a lookup by key can return more than one action.
        InputBindings b = new();
        b.Set(GameAction.Forward, keys: ["Up", "NumPad8"], buttons: ["DPadUp", "LeftThumbstickUp"]);
        b.Set(GameAction.TurnLeft, keys: ["Left", "NumPad4"], buttons: ["DPadLeft", "LeftThumbstickLeft"]);
        b.Set(GameAction.TurnRight, keys: ["Right", "NumPad6"], buttons: ["DPadRight", "LeftThumbstickRight"]);
        b.Set(GameAction.TurnAround, keys: ["Down", "NumPad2"], buttons: ["DPadDown", "LeftThumbstickDown"]);
        b.Set(GameAction.AreaMap, keys: ["A"], buttons: ["Y"]);
        b.Set(GameAction.Controls, keys: ["F1"], buttons: ["Back"]);
        b.Set(GameAction.Search, keys: ["S"], buttons: ["X"]);
        b.Set(GameAction.Look, keys: ["L"], buttons: ["RightShoulder"]);
        b.Set(GameAction.Encamp, keys: ["E"], buttons: ["LeftShoulder"]);
        b.Set(GameAction.MenuLeft, keys: ["Left"], buttons: ["DPadLeft", "LeftThumbstickLeft"]);
        b.Set(GameAction.MenuRight, keys: ["Right"], buttons: ["DPadRight", "LeftThumbstickRight"]);
        b.Set(GameAction.MenuUp, keys: ["Up"], buttons: ["DPadUp", "LeftThumbstickUp"]);
        b.Set(GameAction.MenuDown, keys: ["Down"], buttons: ["DPadDown", "LeftThumbstickDown"]);
        b.Set(GameAction.Confirm, keys: ["Enter"], buttons: ["A"]);
        b.Set(GameAction.Cancel, keys: ["Escape"], buttons: ["B"]);
        b.Set(GameAction.PreviousMember, keys: ["Home"], buttons: ["LeftShoulder", "LeftTrigger"]);
        b.Set(GameAction.NextMember, keys: ["End"], buttons: ["RightShoulder", "RightTrigger"]);
        b.Set(GameAction.StepUpLeft, keys: ["Home", "NumPad7"], buttons: ["RightThumbstickLeft"]);
        b.Set(GameAction.StepUpRight, keys: ["PageUp", "NumPad9"], buttons: ["RightThumbstickUp"]);
        b.Set(GameAction.StepDownLeft, keys: ["End", "NumPad1"], buttons: ["RightThumbstickDown"]);
        b.Set(GameAction.StepDownRight, keys: ["PageDown", "NumPad3"], buttons: ["RightThumbstickRight"]);
        b.Set(GameAction.HallJ, keys: ["J"], buttons: ["LeftStick"]);
        b.Set(GameAction.FightManual, keys: ["Space"], buttons: ["RightStick"]);
        b.Set(GameAction.FightQuickMagic, keys: ["Alt+M"], buttons: ["LeftTrigger"]);
        b.Set(GameAction.FightAllQuick, keys: ["Alt+Q"], buttons: ["RightTrigger"]);
        b.Set(GameAction.FightAltX, keys: ["Alt+X"], buttons: ["LeftStick"]);
        b.Set(GameAction.View, keys: ["V"], buttons: ["Start"]);
        b.Set(GameAction.Cast, keys: ["C"], buttons: ["RightStick"]);
        b.Set(GameAction.CombatInfo, keys: ["Tab"], buttons: ["Y"]);
        b.Set(GameAction.PartyInfo, keys: ["Tab"], buttons: ["BigButton"]);
        b.Set(GameAction.Automap, keys: ["M"], buttons: ["LeftStick"]);
        b.Set(GameAction.SaveAnywhere, keys: ["F5"], buttons: ["RightThumbstickUp"]);
        b.Set(GameAction.Journal, keys: ["F2"], buttons: ["RightThumbstickDown"]);
        b.Set(GameAction.DebugMonitor, keys: ["Ctrl+D"], buttons: ["BigButton"]);
        b.Set(GameAction.DebugEnemiesOneHp, keys: ["Ctrl+W"], buttons: ["Y"]);
        b.Set(GameAction.DebugTeleport, keys: ["T"], buttons: ["Y"]);
        b.Set(GameAction.DebugSetEvent, keys: ["E"], buttons: ["RightStick"]);
        b.Set(GameAction.DebugFacing, keys: ["F"], buttons: ["RightThumbstickRight"]);
        b.Set(GameAction.FightFire, keys: ["F"], buttons: ["X"]);
        return b;
    }

    /// <summary>
    /// Replaces the whole binding for the action and stores the given lists as they are.
    /// </summary>
    private void Set(GameAction a, List<string> keys, List<string> buttons) =>
        Actions[a] = new Binding { Keys = keys, Buttons = buttons };

    /// <summary>
    /// Returns the stored list itself, so the caller sees later rebinds. An action with no entry
    /// gets a fresh empty list, not null.
    /// </summary>
    public IReadOnlyList<string> Keys(GameAction a) => Actions.TryGetValue(a, out Binding b) ? b.Keys : new List<string>();
    public IReadOnlyList<string> Buttons(GameAction a) => Actions.TryGetValue(a, out Binding b) ? b.Buttons : new List<string>();

    public void Rebind(GameAction a, InputDevice device, string name)
    {
        // An action with no binding yet gets an empty one, so rebinding always succeeds for
        // keyboard and gamepad.
        if (!Actions.TryGetValue(a, out Binding b)) { Actions[a] = b = new Binding(); }
        List<string> slot = device switch
        {
            InputDevice.Keyboard => b.Keys,
            InputDevice.Gamepad => b.Buttons,
            _ => throw new ArgumentException("the mouse has no rebindable bindings", nameof(device)),
        };
        // Primary-first: the name replaces the primary, and is not also left
        // behind as an alternate.
        slot.Remove(name);
        // Index 0 is the primary. An empty slot gets the name as its only entry; otherwise the
        // primary is overwritten and alternates stay. For example, ["Up", "NumPad8"] rebound to
        // "W" becomes ["W", "NumPad8"].
        if (slot.Count == 0) { slot.Add(name); }
        else { slot[0] = name; }
    }

    /// <summary>Append an alternate binding for the device, leaving the primary
    /// in place.</summary>
    public void Add(GameAction a, InputDevice device, string name)
    {
        if (!Actions.TryGetValue(a, out Binding b)) { Actions[a] = b = new Binding(); }
        List<string> slot = device switch
        {
            InputDevice.Keyboard => b.Keys,
            InputDevice.Gamepad => b.Buttons,
            _ => throw new ArgumentException("the mouse has no rebindable bindings", nameof(device)),
        };
        // Adding a name already in the list does nothing, so repeats never pile up.
        if (!slot.Contains(name)) { slot.Add(name); }
    }

    /// <summary>Strip any added alternates, leaving just the primary.</summary>
    public void DropExtras(GameAction a)
    {
        if (!Actions.TryGetValue(a, out Binding b)) { return; }
        // Keeps index 0, the primary. A list of zero or one entries is left as it is.
        if (b.Keys.Count > 1) { b.Keys.RemoveRange(1, b.Keys.Count - 1); }
        if (b.Buttons.Count > 1) { b.Buttons.RemoveRange(1, b.Buttons.Count - 1); }
    }

    /// <summary>Which actions sit on this key — what the Controls menu reads to
    /// refuse a second binding onto a key that already has one.</summary>
    public IEnumerable<GameAction> ActionsFor(InputDevice device, string name) =>
        Actions.Where(kv => (device == InputDevice.Keyboard ? kv.Value.Keys : kv.Value.Buttons).Contains(name))
               .Select(kv => kv.Key);

    /// <summary>Fill in whatever this copy is missing from `defaults` — so a save
    /// from before an action existed still gets that action, while a rebinding
    /// the player made is never overwritten.</summary>
    private void CompleteFrom(InputBindings defaults)
    {
        foreach ((GameAction a, Binding b) in defaults.Actions)
        {
            // Copied into new lists, so later edits to this copy never reach the defaults' lists.
            // Only absent actions are filled; an action saved with empty lists stays empty.
            if (!Actions.ContainsKey(a)) { Actions[a] = new Binding { Keys = [.. b.Keys], Buttons = [.. b.Buttons] }; }
        }
    }

    /// <summary>
    /// Needed because the setter is private; without it deserialisation would not fill the
    /// dictionary.
    /// </summary>
    [JsonInclude]
    public Dictionary<GameAction, Binding> Actions { get; private set; } = new();

    public sealed class Binding
    {
        /// <summary>
        /// A binding whose JSON lacks this property keeps the empty list rather than getting null.
        /// </summary>
        public List<string> Keys { get; set; } = [];
        public List<string> Buttons { get; set; } = [];
    }

    // Actions serialise as their names, not their numbers, so a reorder of the
    // actions never shifts a rebinding onto a different action.
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static InputBindings FromJson(string json)
    {
        // Built before parsing because it serves both as the fallback and as the source for
        // missing actions.
        InputBindings fallback = Defaults();
        // Empty or whitespace text returns the defaults without parsing.
        if (string.IsNullOrWhiteSpace(json)) { return fallback; }
        // Only JsonException is caught; any other failure propagates to the caller.
        try
        {
            // A file holding just the JSON literal null deserialises to null and falls back to the
            // defaults.
            InputBindings saved = JsonSerializer.Deserialize<InputBindings>(json, Json) ?? fallback;
            // A later version's new action is absent from the file — take the
            // default for it rather than leaving the player without a key.
            saved.CompleteFrom(fallback);
            return saved;
        }
        catch (JsonException)
        {
            // A damaged settings file must never cost the player their controls.
            return fallback;
        }
    }
}
