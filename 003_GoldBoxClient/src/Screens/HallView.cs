using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Data.Por;

namespace GoldBox.Client.Screens;

/// <summary>The Hall of Heroes scene. The party's roster runs down the left and the hall's menu
/// lines sit below it. The bottom row holds the prompt the game is waiting on, or the line the Hall
/// last printed.</summary>
public sealed class HallView
{
    // The menu sits two columns in from the left edge, just below the roster's last possible row.
    // The prompt goes on the bottom row.
    public const int MenuRow = 12;
    /// <summary>
    /// The roster takes rows 4 to 11 (eight members at most). The menu starts on the row after.
    /// </summary>
    public const int MenuColumn = 2;
    /// <summary>
    /// The bottom row lies below the box, which ends on row 23.
    /// </summary>
    public const int BottomRow = 24;

    /// <summary>The request whose entry is highlighted. The highlight is reset when a different
    /// menu arrives.</summary>
    private HallMenuRequest? _shown;
    private int _selected;

    public int Selected => _selected;

    private void Sync(HallMenuRequest r)
    {
        // Requests are compared by reference. The same request keeps its highlight, and any new
        // request object resets it to the first entry.
        if (ReferenceEquals(r, _shown)) return;
        _shown = r;
        _selected = 0;
    }

    HallState? _hall;                                   // the one Draw last drew
    HallMenuRequest? _lastMenu;                         // the last menu asked for in that Hall

    public void Draw(IndexedFrame f, TextFont font, HallState hall, EclParty? party,
                     PlayerRequest? pending, int choiceSelected, ActionInput input)
    {
        f.Clear(0);
        Chrome.Box(f, 0, 0, 39, 23);

        if (!ReferenceEquals(hall, _hall)) { _hall = hall; _lastMenu = null; }   // a new Hall: a new prompt
        if (pending is HallMenuRequest m) _lastMenu = m;      // the menu stays drawn until the next one

        // A page replaces both the roster and the menu. Each text is cut so it ends by column 39.
        if (hall.Page is { } page) foreach (var (x, y, text, pen) in page) Chrome.Text(f, font, x, y, Fit(text, 39 - x), pen);
        else
        {
            DrawRoster(f, font, party);
            if (_lastMenu is { } menu)
            {
                Sync(menu);
                for (int i = 0; i < menu.Entries.Count; i++)
                {
                    var entry = menu.Entries[i];
                    int row = MenuRow + i;
                    // The marker shows only while this menu is still waiting and the last input
                    // came from something other than the keyboard.
                    if (i == _selected && pending is HallMenuRequest && input.LastDevice != InputDevice.Keyboard) Chrome.Text(f, font, 1, row, ">", 14);
                    // each entry's first letter is the key that picks it, so it is drawn brighter than
                    // the rest of the line
                    var line = Fit(entry.Text, 37);
                    if (line.Length > 0) { Chrome.Text(f, font, 2, row, line[..1], 15); Chrome.Whole(f, font, 3, row, line[1..], 10); }
                }
            }
        }

        // The bottom row shows the prompt of whatever the game is waiting on. The line the Hall last
        // printed is then drawn over it.
        switch (pending)
        {
            case HallMenuRequest menu: Chrome.MenuPrompt(f, font, 0, BottomRow, Fit(menu.Prompt, 40), PromptColour); break;
            case ChoiceRequest { Vertical: false } choice:
                // The Hall's own pick line: its items run in a line after the prompt, and each item's hotkey is highlighted.
                int col = 0;
                // The items start one column after the prompt.
                if (choice.MenuPrompt is { Length: > 0 } vp) { Chrome.MenuPrompt(f, font, 0, BottomRow, vp, choice.MenuPromptColour ?? PromptColour); col = vp.Length + 1; }
                if (AmigaView.On) ExploreScreen.DrawLine(f, font, choice.Items, choiceSelected, col, choice.HotkeyOf,
                                                         null, choice.ScriptText);
                else for (int i = 0; i < choice.Items.Count; i++)
                {
                    var item = choice.Items[i];
                    // An item that would pass column 40 is dropped, along with every item after
                    // it.
                    if (col + item.Length > 40) break;
                    // When the hotkey is not found in the item, its first character is
                    // highlighted.
                    int hot = Math.Max(0, item.IndexOf(choice.HotkeyOf(i)));
                    Chrome.Text(f, font, col, BottomRow, item, i == choiceSelected ? (byte)15 : (byte)10);
                    if (item.Length > 0) Chrome.Text(f, font, col + hot, BottomRow, item.Substring(hot, 1), 15);
                    col += item.Length + 1;
                }
                break;
            case KeyRequest key: Chrome.Text(f, font, 0, BottomRow, Fit(key.Prompt ?? "PRESS A KEY", 40), PromptColour); break;
        }
        // The message is drawn last, so it covers the prompt. When the Amiga drawing succeeds at y
        // 192 (row 24), the plain text is skipped.
        if (hall.Message is { } said)
            if (AmigaView.TimedPen(said.Pen) is { } pen && font.DrawAmiga(f, 0, 192, Fit(said.Text, 40), pen)) { }
            else Chrome.Text(f, font, 0, BottomRow, Fit(said.Text, 40), said.Pen);
    }

    /// <summary>The party's roster down the left. Nothing is drawn for a party with no one in it.</summary>
    private static void DrawRoster(IndexedFrame f, TextFont font, EclParty? party)
    {
        if (party?.Members is { Count: > 0 }) Chrome.PartyList(f, font, party);
    }

    /// <summary>Clears the roster's rows and draws the party over them again.</summary>
    public static void DrawListOver(IndexedFrame f, TextFont font, EclParty? party)
    {
        int rows = party?.Members.Count ?? 0;
        // This clears one row past the members, so 3 members clear rows 4 to 7.
        for (int y = 4; y <= 4 + Math.Min(rows, 8); y++) Chrome.Clear(f, 1, y, 38);
        DrawRoster(f, font, party);
    }

    // --- keys, touch and marks ---

    public object? Answer(HallMenuRequest m, ActionInput input)
    {
        Sync(m);
        var n = m.Entries.Count;
        // An empty menu answers nothing, and that also avoids a modulo by zero.
        if (n == 0) return null;

        // Adding n - 1 instead of subtracting 1 keeps the value non-negative, so row 0 wraps to n
        // - 1.
        if (input.Pressed(GameAction.MenuUp)) _selected = (_selected + n - 1) % n;
        if (input.Pressed(GameAction.MenuDown)) _selected = (_selected + 1) % n;
        if (input.Pressed(GameAction.Confirm)) return m.Entries[_selected].Key;
        // the member keys cycle back or on
        if (input.Pressed(GameAction.PreviousMember)) return -2;
        if (input.Pressed(GameAction.NextMember)) return -3;

        // Home and End on the keypad do the same. HallJ answers J, a typed character answers itself,
        // and cancel answers with a zero character.
        if (DosKeys.KeypadFlagCode(input) is { } kp && kp is 71 or 79) return kp == 71 ? -2 : -3;
        if (input.Pressed(GameAction.HallJ)) return 'J';
        // Only a single character typed on the keyboard counts, and it is upper-cased.
        if (input.NewInput is { } typed && typed.Item1 == InputDevice.Keyboard && typed.Item2 is { Length: 1 } text)
            return char.ToUpperInvariant(text[0]);
        // Cancel is checked after a typed character, so that character wins in the same frame.
        if (input.Pressed(GameAction.Cancel)) return '\0';
        return null;
    }

    /// <summary>What a click answers. A menu line answers with its key. A roster row answers with
    /// -100 minus its index. A click on the prompt answers J.</summary>
    public object? Click(HallMenuRequest m, int col, int row, int partySize)
    {
        Sync(m);
        if (EntryAt(m, col, row) is { } i) { _selected = i; return m.Entries[i].Key; }
        // Roster rows begin at row 4, and only as many rows as there are members (eight at most)
        // count. A click on row 6 answers -102.
        if (col is >= 1 and <= 38 && row - 4 is { } idx and >= 0 && idx < Math.Min(partySize, 8)) return -100 - idx;
        // Only the part of the bottom row that the prompt's text covers answers.
        if (row == BottomRow && col < m.Prompt.Length) return 'J';    // the question itself
        return null;
    }

    /// <summary>A pointer resting on a menu line picks it, so the arrow keys carry on from it.</summary>
    public void Hover(HallMenuRequest m, int col, int row)
    {
        Sync(m);
        if (EntryAt(m, col, row) is { } i) _selected = i;
    }

    /// <summary>The line under a touch, or null off the menu's rows and columns.</summary>
    private static int? EntryAt(HallMenuRequest m, int col, int row)
    {
        int i = row - MenuRow;
        // The span runs from column 1, where the marker goes, to the last character of the entry.
        return i >= 0 && i < m.Entries.Count && col is >= 1 && col < MenuColumn + m.Entries[i].Text.Length ? i : null;
    }
    private static string Fit(string s, int n) => s.Length <= n ? s : s[..n];

    private const byte PromptColour = 13;            // a prompt

    public static void DrawScene(IndexedFrame f, EndScene scene, ViewPictures pictures)
    {
        foreach (var layer in scene.Layers)
        {
            var art = scene.Amiga ? pictures.Find("FINAL", layer.Block, scene.Disk, null, true)
                                  : pictures.Find("FINAL", layer.Block, scene.Disk, default(PorArtChoice), true);
            if (art?.Frames is not { Count: > 0 }) continue;
            // Amiga art is offset by its run base. Other art uses the indices as they are.
            var run = scene.Amiga ? pictures.RunBase(art) : 0;
            // Frame numbers out of range are clamped. Any frame past the first is composed over
            // frame 0.
            int frame = Math.Clamp(layer.Frame, 0, art.Frames.Count - 1);
            var pic = frame == 0 ? art.Frames[0] : ViewPictures.Composed(art.Frames[0], art.Frames[frame]);
            if (pic.Items.Count == 0) continue;
            var ix = pic.Items[0];
            // Column and row are in 8-pixel cells.
            int x0 = (layer.Column + pic.X) * 8, y0 = (layer.Row + pic.Y) * 8;
            for (int y = 0; y < pic.Height; y++) for (int x = 0; x < pic.Width; x++)
            {
                int px = x0 + x, py = y0 + y;
                // Pixels outside the frame are skipped, so a layer may hang off the edge.
                if (px >= 0 && py >= 0 && px < f.Width && py < f.Height) f[px, py] = (byte)(run + ix[y * pic.Width + x]);
            }
        }
    }
}
