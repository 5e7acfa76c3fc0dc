using GoldBox.Client.Input;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Screens;

/// <summary>
/// One row of the quick menu: its label, the action whose key is shown beside
/// it, and what it opens. An entry whose Open is null is shown greyed out and
/// cannot be chosen.
/// </summary>
public sealed record QuickMenuEntry(string Label, GameAction Shortcut, Func<IScreen?> Open);

public sealed class QuickMenuScreen(TextFont font, IScreenHost host, IReadOnlyList<QuickMenuEntry> entries) : IScreen
{
    // Each entry takes two text rows from FirstRow on; the help line sits at HelpRow.
    private const int FirstRow = 4;
    private const int Step = 2;
    private const int HelpRow = 22;

    /// <summary>
    /// -1 when no entry has anything to open; Move and Confirm then do nothing.
    /// </summary>
    private int _selected = entries.ToList().FindIndex(e => e.Open is not null);

    /// <summary>The entries, in the order they are listed.</summary>
    public IReadOnlyList<QuickMenuEntry> Entries => entries;

    /// <summary>The one the cursor is on, or -1 when none has anything to open.</summary>
    public int Selected => _selected;

    /// <summary>Whether any entry opens anything, so the menu is never built empty.</summary>
    public static bool Any(IEnumerable<QuickMenuEntry> entries) => entries.Any(e => e.Open is not null);

    private int? EntryAt(int y)
    {
        // Pixels become text rows of 8, counted from FirstRow. Only even offsets are entries; odd
        // ones are the gaps between them. For example, y = 52 gives row 6, offset 2, entry 1.
        var i = y / 8 - FirstRow;
        return i >= 0 && i % Step == 0 && i / Step < entries.Count ? i / Step : null;
    }

    public GameAction? MapClick(ScreenClick click)
    {
        if (click.Right) { return GameAction.Cancel; }
        if (EntryAt(click.Y) is { } i && entries[i].Open is not null)
        {
            _selected = i;
            return GameAction.Confirm;
        }

        return null;
    }

    public void Hover(int x, int y)
    {
        if (EntryAt(y) is { } i && entries[i].Open is not null) { _selected = i; }
    }

    private void Move(bool down)
    {
        if (_selected < 0) { return; } // nothing here opens: there is nothing to move over

        for (var step = 1; step <= entries.Count; step++)
        {
            // C# % keeps the sign, so Count is added before the second % to keep the index
            // non-negative. From entry 0 going up with 5 entries, -1 % 5 is -1, and (-1 + 5) % 5
            // is 4. Greyed entries are stepped over, and after at most Count steps the loop is
            // back on the current one.
            var i = (((_selected + (down ? step : -step)) % entries.Count) + entries.Count) % entries.Count;
            if (entries[i].Open is null) { continue; }

            _selected = i;
            return;
        }
    }

    public void Update(ActionInput input)
    {
        // Closing: Cancel, or the key that opens the list
        if (input.Pressed(GameAction.Cancel) || input.Pressed(GameAction.Controls)) { host.Pop(); return; }

        if (input.Pressed(GameAction.MenuUp)) { Move(down: false); }
        if (input.Pressed(GameAction.MenuDown)) { Move(down: true); }

        if (input.Pressed(GameAction.Confirm) && _selected >= 0)
        {
            var open = entries[_selected].Open;
            if (open is not null)
            {
                // closed first: opening what was chosen on top of this screen
                // would leave this menu underneath it
                host.Pop();
                // open may give no screen, in which case the menu only closes.
                var next = open();
                if (next is not null) { host.Push(next); }
            }
        }
    }

    public void Draw(IndexedFrame f, ActionInput input)
    {
        f.Clear(0);
        Chrome.Box(f, 0, 0, 39, 24);
        Chrome.Text(f, font, 2, 1, "QUICK MENU", 15);

        // Each row shows the current device's name for its key, read from the bindings.
        var b = input.Bindings;
        // Mouse or keyboard use shows keyboard keys.
        var device = input.LastDevice == InputDevice.Gamepad ? InputDevice.Gamepad : InputDevice.Keyboard;

        // when the debug monitor has its own entry, no other row repeats its key
        var hintReminder = entries.Any(e => e.Shortcut == GameAction.DebugMonitor)
            ? PromptLabels.For(b, GameAction.DebugMonitor, device)
            : null;

        for (var i = 0; i < entries.Count; i++)
        {
            var y = FirstRow + i * Step;
            var here = entries[i].Open is not null;

            Chrome.Text(f, font, 3, y, entries[i].Label, here
                ? (byte)(i == _selected ? 15 : 11)
                : (byte)7);

            // the key, right-aligned on the same row
            var prompt = PromptLabels.For(b, entries[i].Shortcut, device);

            // hintReminder is set only when a debug monitor row exists; any other row showing the
            // same key text is left blank.
            if (entries[i].Shortcut != GameAction.DebugMonitor && prompt == hintReminder) { prompt = ""; }

            if (prompt.Length > 0)
            {
                // Long key names are cut to 14 characters.
                Chrome.TextRight(f, font, 37, y, prompt.Length > 14 ? prompt[..14] : prompt, here ? (byte)10 : (byte)7);
            }

            if (here && i == _selected) { Chrome.Text(f, font, 1, y, ">", 14); }
        }

        var action = input.LastDevice == InputDevice.Mouse ? "CLICK TO OPEN  RIGHT CLICK: BACK"
            : input.LastDevice == InputDevice.Gamepad
                ? PromptLabels.For(b, GameAction.Confirm, InputDevice.Gamepad) + " OPEN  "
                    + PromptLabels.For(b, GameAction.Cancel, InputDevice.Gamepad) + " BACK"
                : PromptLabels.For(b, GameAction.Confirm, InputDevice.Keyboard) + " OPEN  "
                    + PromptLabels.For(b, GameAction.Cancel, InputDevice.Keyboard) + " BACK";
        Chrome.Text(f, font, 2, HelpRow, action, 7);
        Chrome.Text(f, font, 2, 23, "GREY: NOT HERE OR OPTION OFF", 7);
    }

}
