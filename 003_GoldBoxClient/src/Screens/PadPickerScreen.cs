/*
 * Lists the gamepads that can drive the game and returns the chosen one through the pick callback
 * before popping itself from the host. Each entry point (MapClick, Hover, Update, Draw) calls
 * Rebuild first, so the rows follow pads being plugged or unplugged while _selected survives,
 * clamped into range. A choice comes from menu navigation, from a mouse click, or from a fresh A
 * or Start press on another connected pad, which Update checks before anything else.
 */
using GoldBox.Client.Input;
using GoldBox.Core.Explore;
using Microsoft.Xna.Framework.Input;

namespace GoldBox.Client.Screens;

public sealed class PadPickerScreen : IScreen
{
    private readonly TextFont _font;
    private readonly IScreenHost _host;
    private readonly Func<IReadOnlyList<PadInfo>> _pads;
    private readonly Func<int, GamePadState> _state;
    private readonly Func<int?> _active;
    private readonly PadChoice? _current;
    private readonly Action<PadChoice> _pick;

    private const int FirstRow = 3;
    /// <summary>
    /// MaxRows caps the list so it ends at text row 19, above the hint, help and note rows.
    /// </summary>
    private const int MaxRows = 17;
    private const int OtherPadRow = 21;
    private const int HelpRow = 22;
    private const int NoteRow = 23;

    private Row[] _rows;
    /// <summary>
    /// -1 until the first Rebuild places it on the row of the current choice; after that it keeps
    /// the user's position.
    /// </summary>
    private int _selected;
    /// <summary>
    /// Last seen state per pad slot, kept across frames so OtherPadPressed can spot a button going
    /// down.
    /// </summary>
    private readonly Dictionary<int, GamePadState> _prev;

    public PadPickerScreen(
        TextFont font, IScreenHost host,
        Func<IReadOnlyList<PadInfo>> pads,
        Func<int, GamePadState> state, Func<int?> active,
        PadChoice? current, Action<PadChoice> pick)
    {
        _font = font; _host = host; _pads = pads; _state = state; _active = active; _current = current; _pick = pick;
        _rows = [];
        _selected = -1;
        _prev = [];
    }

    private void Rebuild()
    {
        var pads = _pads();
        var numbered = PadSelection.Numbered(pads);
        // False only when a choice exists but no listed pad matches it; that missing pad then gets
        // its own not-connected row.
        var selected = _current is null || numbered.Any(n => _current.Matches(n.Pad));
        // Row 0 is always AUTO, so _rows is never empty after a rebuild and the wrap-around in
        // Update never divides by zero.
        var rows = new List<Row>
        {
            new(0, null, null),
        };
        rows.AddRange(numbered.Select(n => new Row(n.Number, n.Pad, null)));
        if (!selected)
        {
            rows.Add(new Row(0, null, _current));
        }
        _rows = [.. rows];

        if (_rows.Length > MaxRows)
        {
            _rows = _rows[..MaxRows];
        }
        if (_selected < 0)
        {
            // With no match, FindIndex gives -1 and Max falls back to the AUTO row.
            var at = _current is null ? 0
                : Array.FindIndex(_rows, r => r.Absent is not null || (r.Pad is { } p
                    && p.Slot == PadSelection.Select(pads, _current)));
            _selected = Math.Max(0, at);
        }
        _selected = Math.Clamp(_selected, 0, _rows.Length - 1);
    }

    /// <summary>
    /// The not-connected row is the current choice itself, so it is always marked; a pad is marked
    /// only when it matches the choice and is also the slot the choice resolves to.
    /// </summary>
    private bool IsSet(Row r) =>
        r.Absent is { } ? true
        : _current is null ? r.Pad is null
        : r.Pad is { } p && _current.Matches(p)
            && PadSelection.Select(_pads(), _current) == p.Slot;

    private int? RowAt(int y)
    {
        // Pixel y to list index at 8 pixels per text row: y = 40 gives 5 - 3 = 2, the third row.
        var r = y / 8 - FirstRow;
        if (r < 0 || r >= _rows.Length)
        {
            return null;
        }
        return r;
    }

    public GameAction? MapClick(ScreenClick click)
    {
        Rebuild();
        if (click.Right)
        {
            return GameAction.Cancel;
        }
        if (RowAt(click.Y) is { } r)
        {
            // Update reads _selected when Confirm is pressed, so pointing it here makes that
            // confirm pick the clicked row.
            _selected = r;
            return GameAction.Confirm;
        }
        return null;
    }

    public void Hover(int x, int y)
    {
        Rebuild();
        if (RowAt(y) is { } r)
        {
            _selected = r;
        }
    }

    public void Update(ActionInput input)
    {
        Rebuild();
        if (OtherPadPressed() is { } onOther)
        {
            Pick(PadChoice.Of(onOther));
            return;
        }

        if (input.Pressed(GameAction.Cancel) || input.Pressed(GameAction.Controls))
        {
            _host.Pop();
            return;
        }
        if (input.Pressed(GameAction.MenuUp))
        {
            // Adding Length before subtracting keeps the value non-negative: with 4 rows, up from
            // 0 gives 3.
            _selected = (_selected + _rows.Length - 1) % _rows.Length;
        }
        if (input.Pressed(GameAction.MenuDown))
        {
            _selected = (_selected + 1) % _rows.Length;
        }
        if (input.Pressed(GameAction.Confirm))
        {
            var r = _rows[_selected];
            // The AUTO and not-connected rows pass their own Absent value unchanged.
            Pick(r.Pad is { } p ? PadChoice.Of(p) : r.Absent!);
        }
    }

    private void Pick(PadChoice choice)
    {
        _pick(choice);
        _host.Pop();
    }

    // A pad that was silent a frame ago and now has A or Start down is
    // the one meant: the screen is shown to the pad in play, so that
    // pad is idle at its own baseline and never trips this.
    private PadInfo? OtherPadPressed()
    {
        PadInfo? found = null;
        var use = _active();
        foreach (var pad in _pads())
        {
            var now = _state(pad.Slot);
            var had = _prev.TryGetValue(pad.Slot, out var before);
            // Stored before any filtering, so a skipped pad still has a current baseline when it
            // becomes eligible.
            _prev[pad.Slot] = now;
            if (!pad.Connected || !now.IsConnected || pad.Slot == use)
            {
                continue;
            }
            // A pad seen for the first time or just reconnected cannot trigger on a button it was
            // already holding; only the first qualifying pad is returned.
            if (had && before.IsConnected && found is null
                && (New(now, before, Buttons.A) || New(now, before, Buttons.Start)))
            {
                found = pad;
            }
        }
        return found;
    }

    private static bool New(GamePadState now, GamePadState before, Buttons b) =>
        now.IsButtonDown(b) && !before.IsButtonDown(b);

    public void Draw(IndexedFrame f, ActionInput input)
    {
        Rebuild();
        f.Clear(0);
        Chrome.Box(f, 0, 0, 39, 24);
        Chrome.Text(f, _font, 2, 1, "PAD", 15);
        Chrome.Text(f, _font, 6, 1, "(WHICH PAD DRIVES THE GAME)", 7);

        var use = _active();
        for (var i = 0; i < _rows.Length; i++)
        {
            var r = _rows[i];
            var name = r.Pad is { } p ? PadSelection.Label(r.Number, p)
                : r.Absent is null ? "AUTO (FIRST CONNECTED)"
                : PadSelection.Label(r.Absent.Name) + " (NOT CONNECTED)";
            var mark = !IsSet(r) ? (r.Pad is { } q && q.Slot == use ? "IN USE" : "")
                : (r.Pad is { } b && b.Slot == use ? "SET,IN USE" : "SET");
            // The mark is right-aligned to end at column 37: with SET the name gets 32 columns (3
            // to 34) and the mark fills 35 to 37; with no mark the name gets 36.
            var room = mark.Length > 0 ? 35 - mark.Length
                : 36;
            Chrome.Text(f, _font, 3, FirstRow + i, Fit(name, room),
                i == _selected ? (byte)15 : (byte)11);
            if (mark.Length > 0)
            {
                Chrome.Text(f, _font, 38 - mark.Length, FirstRow + i,
                    mark, 10);
            }
            if (i == _selected)
            {
                Chrome.Text(f, _font, 1, FirstRow + i, ">", 14);
            }
        }
        if (_rows.Length == 1)
        {
            Chrome.Text(f, _font, 3, FirstRow + 1, "NO PAD CONNECTED", 7);
        }
        else if (_rows.Count(r => r.Absent is null) > 1)
        {
            // Shown once a numbered pad is listed beside AUTO; the not-connected row does not
            // count.
            Chrome.Text(f, _font, 2, OtherPadRow, "ON ANOTHER PAD: A OR START PICKS IT", 7);
        }

        var t = input.Bindings;
        var help = input.LastDevice switch
        {
            InputDevice.Mouse => "CLICK TO PICK  RIGHT CLICK: BACK",
            InputDevice.Gamepad =>
                $"{PromptLabels.For(t, GameAction.Confirm, InputDevice.Gamepad)} PICK  "
                + $"{PromptLabels.For(t, GameAction.Cancel, InputDevice.Gamepad)} BACK",
            _ => $"{PromptLabels.For(t, GameAction.Confirm, InputDevice.Keyboard)} PICK  "
                + $"{PromptLabels.For(t, GameAction.Cancel, InputDevice.Keyboard)} BACK",
        };
        Chrome.Text(f, _font, 2, HelpRow, Fit(help, 37), 7);
        Chrome.Text(f, _font, 2, NoteRow, Fit("NOW: " + (input.PadName ?? "NO PAD"),
            37), 14);
    }

    private static string Fit(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>
    /// Number is 0 for the AUTO and not-connected rows; Pad is set only for listed pads, Absent
    /// only for the missing current choice.
    /// </summary>
    private readonly record struct Row(int Number, PadInfo? Pad, PadChoice? Absent);
}
