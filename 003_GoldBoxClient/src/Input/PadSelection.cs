using System;
using System.Collections.Generic;
using System.Linq;

namespace GoldBox.Client.Input;

/// <summary>A gamepad as the environment reports it: its slot, whether it is connected,
/// and the name and product code its driver gives.</summary>
public readonly record struct PadInfo(int Slot, bool Connected, string Name, string Identifier);

/// <summary>Identity for a controller: the same physical pad comes back under the same
/// Name and product code however Windows hands out the slot, so the choice saved in
/// settings names the pad rather than a number that moves with the order each pad
/// was switched on in.</summary>
public sealed record PadChoice(string Name, string Identifier, int Slot)
{
    /// <summary>
    /// Derived from Name and Identifier, so it is kept out of the saved settings; only Name,
    /// Identifier and Slot are written.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Empty => string.IsNullOrEmpty(Name) && string.IsNullOrEmpty(Identifier);
    public static PadChoice Of(PadInfo pad) => new(pad.Name, pad.Identifier, pad.Slot);
    /// <summary>
    /// Slot takes no part, so the same pad switched on in another slot still matches.
    /// </summary>
    public bool Matches(PadInfo pad) => pad.Name == Name && pad.Identifier == Identifier;
}

/// <summary>
/// Which of the environment's connected gamepads a player means: matched by the identity
/// and slot saved in <see cref="PadChoice"/>, by the identity alone when exactly one
/// connected pad carries it, and failing both - a controller that has never been named,
/// or no pad carrying its identity - by the first connected one found.
/// </summary>
public static class PadSelection
{
    /// <summary>The connected pad the player means, or null when none is connected: the
    /// named pad in its saved slot, else the named pad when exactly one connected pad
    /// matches it, else the first connected pad.</summary>
    public static int? Select(IReadOnlyList<PadInfo> pads, PadChoice? choice)
    {
        // first is the first connected pad in list order, not necessarily the lowest slot. alone
        // is the last identity match seen outside the saved slot.
        int? first = null, alone = null;
        int count = 0;
        foreach (var p in pads)
        {
            if (!p.Connected) continue;
            // Recorded before the choice is checked, so the fallback exists even when nothing is
            // chosen.
            first ??= p.Slot;
            if (choice is null || choice.Empty || !choice.Matches(p)) continue;
            // A match in the saved slot wins at once, even if other matches were counted before
            // it.
            if (p.Slot == choice.Slot) return p.Slot;
            count++;
            alone = p.Slot;
        }
        // One match elsewhere is taken: with slot 2 saved and the pad now alone in slot 0, this
        // gives 0. Two matches elsewhere, or none, fall back to the first connected pad. No
        // connected pad gives null.
        return count == 1 ? alone : first;
    }

    /// <summary>The connected pads in slot order, each with its player number: the list the
    /// settings screen offers, so the pad to go back to is picked by number.</summary>
    public static IReadOnlyList<(int Number, PadInfo Pad)> Numbered(IReadOnlyList<PadInfo> pads)
    {
        var list = new List<(int, PadInfo)>();
        // Numbers count connected pads only, so they run on without gaps: pads in slots 0 and 2
        // become 1 and 2.
        list.AddRange(pads.Where(p => p.Connected).OrderBy(p => p.Slot)
                          .Select((p, i) => (i + 1, p)));
        return list;
    }

    /// <summary>The pad's name as the settings screen shows it: upper-cased, with every
    /// character outside printable ASCII folded to a space, trimmed at both ends - a name
    /// that folds to nothing falls back to "PAD" rather than showing as no name at all.
    /// Folding rather than dropping means a character the font cannot draw keeps its place
    /// as a space.</summary>
    public static string Label(string name)
    {
        // Upper-casing comes first, so a letter that upper-cases to something outside ASCII still
        // folds. Runs of spaces inside the name are kept: "Pad™ One" gives "PAD  ONE".
        string folded = new(name.ToUpperInvariant().Select(c => (c >= ' ' && c <= '~') ? c : ' ').ToArray());
        string trimmed = folded.Trim();
        return trimmed.Length == 0 ? "PAD" : trimmed;
    }

    /// <summary>What the settings screen shows his gamepad choice as: AUTO when nothing is
    /// chosen; the pad's own number and name when the pad he named is the one in use; and
    /// otherwise that name and <c>(NOT CONNECTED)</c>.</summary>
    public static string Shown(IReadOnlyList<PadInfo> pads, PadChoice? choice)
    {
        if (choice is null || choice.Empty) return "AUTO";
        // The pad is shown by number only when Select picked it and it carries the saved identity.
        // When Select falls back to some other pad, the name shows as not connected.
        int? chosen = Select(pads, choice);
        foreach (var (number, pad) in Numbered(pads))
            if (chosen == pad.Slot && choice.Matches(pad)) return Label(number, pad);
        // The saved name goes through the same folding, so one that folds to nothing shows as "PAD
        // (NOT CONNECTED)".
        return Label(choice.Name) + " (NOT CONNECTED)";
    }

    /// <summary>
    /// For example, number 1 and "Xbox Controller" give "1 XBOX CONTROLLER".
    /// </summary>
    public static string Label(int number, PadInfo pad) => $"{number} {Label(pad.Name)}";
}

/// <summary>How a bindable key, button or mouse action is named in the controls text,
/// kept to what the settings font can draw (ASCII only). The button names are
/// MonoGame's, shortened - "LSTICK UP" is the left stick, "L3" is pressing it in.</summary>
public static class PromptLabels
{
    /// <summary>
    /// Exact names are tried before the prefixes. The modifier arms recurse on the rest, so
    /// "Ctrl+Alt+PageUp" gives "CTRL-ALT-PGUP". "NumPad5" gives "PAD 5". "D5" is the digit-row key
    /// and shows as "5"; the length check keeps longer names that start with D out of that arm.
    /// </summary>
    public static string Key(string name) => name switch
    {
        "Up" => "UP", "Down" => "DOWN", "Left" => "LEFT", "Right" => "RIGHT",
        "Enter" => "ENTER", "Escape" => "ESC", "Space" => "SPACE", "Back" => "BKSP", "Tab" => "TAB",
        "PageUp" => "PGUP", "PageDown" => "PGDN", "Home" => "HOME", "End" => "END",
        _ when name.StartsWith("Alt+", StringComparison.Ordinal) => "ALT-" + Key(name[4..]),
        _ when name.StartsWith("Ctrl+", StringComparison.Ordinal) => "CTRL-" + Key(name[5..]),
        _ when name.StartsWith("NumPad", StringComparison.Ordinal) => "PAD " + name[6..],
        _ when name.Length == 2 && name[0] == 'D' && char.IsDigit(name[1]) => name[1..],
        _ => name.ToUpperInvariant()
    };

    /// <summary>
    /// Any button not listed, such as "A" or "Start", is shown upper-cased.
    /// </summary>
    public static string Button(string name) => name switch
    {
        "DPadUp" => "DPAD UP", "DPadDown" => "DPAD DOWN", "DPadLeft" => "DPAD LEFT", "DPadRight" => "DPAD RIGHT",
        "LeftThumbstickUp" => "LSTICK UP", "LeftThumbstickDown" => "LSTICK DOWN",
        "LeftThumbstickLeft" => "LSTICK LEFT", "LeftThumbstickRight" => "LSTICK RIGHT",
        "RightThumbstickUp" => "RSTICK UP", "RightThumbstickDown" => "RSTICK DOWN",
        "RightThumbstickLeft" => "RSTICK LEFT", "RightThumbstickRight" => "RSTICK RIGHT",
        "LeftShoulder" => "LB", "RightShoulder" => "RB",
        "LeftTrigger" => "LT", "RightTrigger" => "RT",
        "LeftStick" => "L3", "RightStick" => "R3",
        "BigButton" => "GUIDE",
        _ => name.ToUpperInvariant()
    };

    /// <summary>What the mouse does for an action, or "" where the mouse has nothing
    /// for it.</summary>
    public static string Mouse(GameAction a) => a switch
    {
        GameAction.Forward => "CLICK VIEW CENTRE",
        GameAction.TurnLeft => "CLICK VIEW LEFT",
        GameAction.TurnRight => "CLICK VIEW RIGHT",
        GameAction.TurnAround => "CLICK VIEW BOTTOM",
        GameAction.AreaMap => "CLICK AREA",
        GameAction.Controls => "CLICK CONTROLS",
        GameAction.Confirm => "CLICK",
        GameAction.Cancel => "RIGHT CLICK",
        GameAction.MenuUp or GameAction.MenuDown or GameAction.MenuLeft or GameAction.MenuRight => "POINT",
        GameAction.Search => "CLICK SEARCH", GameAction.Look => "CLICK LOOK", GameAction.Encamp => "CLICK ENCAMP",
        GameAction.View => "CLICK VIEW", GameAction.Cast => "CLICK CAST",
        GameAction.PreviousMember or GameAction.NextMember => "CLICK A NAME",
        GameAction.StepUpLeft or GameAction.StepUpRight or GameAction.StepDownLeft or GameAction.StepDownRight => "CLICK A SQUARE",
        GameAction.HallJ => "CLICK THE PROMPT", GameAction.CombatInfo => "CLICK THE PANEL NAME",
        GameAction.PartyInfo => "RIGHT CLICK THE PARTY", GameAction.Automap => "RIGHT CLICK VIEW",
        GameAction.Journal => "CLICK CONTROLS",
        _ => ""
    };

    /// <summary>
    /// Only the first binding is shown, and "" when the action has none on that device. Any device
    /// other than keyboard or gamepad gets the mouse text.
    /// </summary>
    public static string For(InputBindings b, GameAction a, InputDevice device) => device switch
    {
        InputDevice.Keyboard => b.Keys(a) is { Count: >= 1 } k ? Key(k[0]) : "",
        InputDevice.Gamepad => b.Buttons(a) is { Count: >= 1 } g ? Button(g[0]) : "",
        _ => Mouse(a)
    };
}

/// <summary>
/// One action told apart as a tap or a hold: while it stays down past <see cref="Delay"/>
/// it is a long press until something takes it, and on release <see cref="Update"/>
/// reports a tap when the press was not taken as a hold.
/// </summary>
public sealed class TapHold
{
    /// <summary>
    /// Null while the action is up; set on the first down frame.
    /// </summary>
    private TimeSpan? _since;
    private bool _taken;

    /// <summary>How long an action must stay down before it has been held rather than
    /// tapped - the same delay as the client's key repeat.</summary>
    public static TimeSpan Delay => ActionInput.RepeatDelay;

    /// <summary>Whether the action has been held past <see cref="Delay"/> and not yet
    /// taken.</summary>
    public bool LongPress { get; private set; }

    /// <summary>Whether the action is down now: from its first down frame until its release.</summary>
    public bool Down => _since.HasValue;

    /// <summary>True on the release of a press that was not taken as a hold.</summary>
    public bool Update(bool down, TimeSpan now)
    {
        if (down)
        {
            // Timing starts on the first down frame only, and a new press clears any earlier take.
            if (_since is null) { _since = now; _taken = false; }
            // Recomputed on every down frame, with exactly Delay counting as held. Once taken, it
            // stays false until release.
            LongPress = !_taken && now - _since >= Delay;
            return false;
        }
        // A hold that nothing took still reports a tap on release. A release with no press seen
        // before it reports nothing.
        bool tapped = _since.HasValue && !_taken;
        _since = null; _taken = false; LongPress = false;
        return tapped;
    }

    /// <summary>Consumed by whatever acted on the hold, so the same one is not acted on
    /// twice - once here and again when the button is finally released. True only when a
    /// hold was there to consume.</summary>
    public bool Take()
    {
        // Taking before Delay has passed does nothing and leaves the press free to report its tap.
        if (!LongPress) return false;
        _taken = true; LongPress = false;
        return true;
    }
}
