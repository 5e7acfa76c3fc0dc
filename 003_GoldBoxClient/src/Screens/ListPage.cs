/*
 * Runs one LIST screen: it keeps a cursor row, a window top and a selected action word for a
 * single ListRequest, and every public entry point calls Sync first, which rebuilds that state
 * only when a different request object arrives. Menu merges the request's actions with optional
 * Next/Prev paging words, and _map records which real action each shown word stands for. Update
 * turns keyboard and gamepad presses into cursor moves, paging or a ListAnswer. Click and Hover
 * map 8-pixel cells to rows or words through RowAt and ActionAt, and a click's answer waits in
 * _clicked until the next Update returns it. Draw renders either the plain list or a spell page,
 * placing words with ActionCells.
 */
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Screens;

/// <summary>Interactive LIST screen: scroll rows, cycle actions, confirm, cancel, or jump by letter.</summary>
public sealed class ListPage
{
    /// <summary>
    /// Bottom text row, where action words sit when they fit on one line.
    /// </summary>
    public const int ActionRow = 24;
    const byte LabelColour = 13;

    /// <summary>
    /// _words and _map are index-aligned: word i is drawn from _words[i] and answers with _map[i].
    /// </summary>
    List<string> _words = [];
    List<int> _map = []; // per visible word: real action index, or < 0 for Next/Prev
    const int NextWord = -1, PrevWord = -2;
    ListRequest? _shown;
    /// <summary>
    /// _row is an index into r.Rows, _top is the first row index shown, and _action indexes _words,
    /// not the request's action list.
    /// </summary>
    int _row, _top, _action;
    /// <summary>
    /// Set only for spell pages in the Amiga view; otherwise null, and DrawCells then does nothing.
    /// </summary>
    TextWindow? _cells;
    ListAnswer? _clicked; // a click's answer, delivered on the next Update
    public MenuHighlight? Shared { get; set; }

    public int SelectedRow => _row;
    public int SelectedAction => _action;
    public int Top => _top;
    public IReadOnlyList<string> ShownActions => _words;

    /// <summary>
    /// With a start column, every word goes on ActionRow one space apart with no wrapping.
    /// Otherwise a menu wider than 40 starts on row 23 and wraps to ActionRow. Example: four
    /// 10-letter words need 43 columns, so they start on row 23 at columns 0, 11 and 22; the fourth
    /// would end at 43, so it goes to row 24, column 0.
    /// </summary>
    static List<(int Column, int Row)> ActionCells(IReadOnlyList<string> actions, int start = 0)
    {
        List<(int, int)> cells = [];
        if (start > 0)
        {
            int column = start;
            foreach (string w in actions) { cells.Add((column, ActionRow)); column += w.Length + 1; }
            return cells;
        }
        int row = actions.Sum(a => a.Length + 1) - 1 > 40 ? 23 : ActionRow;
        int col = 0;
        foreach (string w in actions)
        {
            if (col + w.Length > 40) { row = ActionRow; col = 0; }
            cells.Add((col, row));
            col += w.Length + 1;
        }
        return cells;
    }

    /// <summary>Whether a LIST's own menu starts above the action row.</summary>
    bool TwoLines(ListRequest r)
    {
        // Spell lists and empty menus count as one line; otherwise the first word's row shows
        // whether the menu wrapped.
        if (r.Spell != null || ActionCells(Menu(r, _top).Item1) is not [(_, var lead), ..])
            return false;
        return lead != ActionRow;
    }

    /// <summary>
    /// A two-line menu pushes the hint up to row 22, and the list must end above the hint.
    /// </summary>
    int HintRow(ListRequest r) => TwoLines(r) ? 22 : 23;
    int LastListRow(ListRequest r) => HintRow(r) - 1;

    /// <summary>
    /// Paging words go in before the action at WordsAt, clamped to the action count. The loop runs
    /// to Count inclusive so that WordsAt == Count puts them last. Example: actions A, B with
    /// WordsAt 1 and both words shown give A, Next, Prev, B and map 0, -1, -2, 1.
    /// </summary>
    static (List<string>, List<int>) Menu(ListRequest r, int top)
    {
        List<string> words = [];
        List<int> map = [];
        ListPaging? paging = r.Paging;
        int at = paging == null ? r.Actions.Count : Math.Clamp(paging.WordsAt, 0, r.Actions.Count);
        for (int i = 0; i <= r.Actions.Count; i++)
        {
            if (i == at && paging != null)
            {
                var (next, prev) = ListWindowSteps.Words(top, paging.Rows, r.Rows.Count, LeadingLabels(r));
                if (next) { words.Add(paging.Next); map.Add(NextWord); }
                if (prev) { words.Add(paging.Prev); map.Add(PrevWord); }
            }
            if (i < r.Actions.Count) { words.Add(r.Actions[i]); map.Add(i); }
        }
        return (words, map);
    }

    /// <summary>
    /// Counts the label rows that run unbroken from index 0; this count is passed on to
    /// ListWindowSteps.Words.
    /// </summary>
    static int LeadingLabels(ListRequest r)
    {
        int n = 0;
        while (n < r.Rows.Count && r.Labels.Contains(n)) n++;
        return n;
    }

    void Remenu(ListRequest r)
    {
        (_words, _map) = Menu(r, _top);
        // Next/Prev can disappear when the window moves, so an out-of-range word choice falls back
        // to the first word.
        if (_action >= _words.Count) _action = 0;
    }

    void Step(ListRequest r, bool down)
    {
        Move(r, down);
        SkipWindowLabels(r, down);
    }

    /// <summary>
    /// Both window helpers dereference Paging, so they are only reached for paged lists.
    /// </summary>
    void Move(ListRequest r, bool down) => _row = ListWindowSteps.Step(_row, _top, r.Paging!.Rows, r.Rows.Count, down);

    void SkipWindowLabels(ListRequest r, bool down) =>
        _row = ListWindowSteps.SkipLabels(_row, _top, r.Paging!.Rows, r.Rows.Count, down, r.Labels.Contains);

    /// <summary>
    /// The order matters: the page move sets a new _top, which Shared and DrawCells need before
    /// labels are skipped. Remenu comes last because whether Next/Prev are offered depends on the
    /// new _top.
    /// </summary>
    void Page(ListRequest r, bool down)
    {
        (_row, _top) = ListWindowSteps.Page(_row, _top, r.Paging!.Rows, r.Rows.Count, down);
        Shared?.ListPaged(_top);
        DrawCells(r);
        SkipWindowLabels(r, down);
        Remenu(r);
    }

    public void Sync(ListRequest r)
    {
        // Identity, not equality, decides: an equal but new request object resets the cursor and
        // drops any pending click.
        if (ReferenceEquals(r, _shown)) return;
        _shown = r;
        _clicked = null;
        if (r.Paging != null)
        {
            _row = Math.Max(0, r.Selected);
            if (Shared != null && !r.SharedHighlight && r.Rows.Count > 0) _top = Shared.ListEntered(_row, r.Rows.Count);
            else _top = MenuHighlight.EnterList(Math.Max(0, r.Top), _row, r.Rows.Count);
            // The row is pushed one down and then stepped up, so ListWindowSteps settles the
            // starting row and skips labels upward.
            if (r.Rows.Count > 0) { _row++; Step(r, false); }
            _row = Math.Clamp(_row, 0, Math.Max(0, r.Rows.Count - 1));
            _action = Math.Max(0, r.SelectedAction);
            // The cell window spans from the spell's row column to column 38 over exactly the
            // page's rows.
            _cells = r.Spell is not { } s || !AmigaView.On || s.RowColumn > 38 ? null
                : new TextWindow(s.RowColumn, r.FirstRow, 38, r.FirstRow + r.Paging.Rows - 1) { KeepsFrameSpill = true };
            DrawCells(r);
            Remenu(r);
            return;
        }
        _cells = null;
        // Shared is told about the entry, but its returned top is ignored here; Scroll sets _top
        // instead.
        if (!r.SharedHighlight) Shared?.ListEntered(Math.Max(0, r.Selected), r.Rows.Count);
        _row = Math.Clamp(r.Selected, 0, Math.Max(0, r.Rows.Count - 1));
        _row = SkipLabels(r, _row, 1);
        // This clamp uses the action count; Remenu can still reset the choice afterwards.
        _action = Math.Clamp(r.SelectedAction, 0, Math.Max(0, r.Actions.Count - 1));
        _top = 0;
        Scroll(r);
        Remenu(r);
    }

    void DrawCells(ListRequest r)
    {
        if (_cells == null || r.Spell is not { } s) return;
        _cells.ListRows([.. r.Rows.Skip(_top).Take(r.Paging!.Rows)
            .Select((t, k) => (t, r.Labels.Contains(_top + k) ? s.LabelColour : (byte)10))]);
    }

    public void SetAction(ListRequest r, int action)
    {
        Sync(r);
        // Clamped against the shown words, so Next or Prev can be selected this way.
        _action = Math.Clamp(action, 0, Math.Max(0, _words.Count - 1));
    }

    /// <summary>
    /// Without paging, the list starts below the header lines. Example: FirstRow 2 with 3 lines
    /// gives row 4.
    /// </summary>
    static int FirstRow(ListRequest r) => r.Paging == null ? Math.Max(r.FirstRow, r.Lines.Count + 1) : r.FirstRow;
    /// <summary>
    /// Never less than one row. Unpaged lists also stop above the hint row and are limited to
    /// VisibleRows.
    /// </summary>
    int Visible(ListRequest r) => r.Paging != null ? Math.Max(1, r.Paging.Rows) : Math.Max(1, Math.Min(r.VisibleRows, LastListRow(r) - FirstRow(r) + 1));
    void Scroll(ListRequest r)
    {
        if (r.Paging != null) return; // the list is already only the page
        int visible = Visible(r);
        // Keeps the cursor inside the window, then clamps the window to the list. Example: visible
        // 5, 20 rows, row 12 and top 3; since 12 >= 8, top becomes 8.
        if (_row < _top) _top = _row;
        if (_row >= _top + visible) _top = _row - visible + 1;
        _top = Math.Clamp(_top, 0, Math.Max(0, r.Rows.Count - visible));
    }

    /// <summary>
    /// Row actions need at least one selectable row; other actions are always usable.
    /// </summary>
    static bool Usable(ListRequest r, int action) => Pickable(r) || !r.RowActions.Contains(action);

    /// <summary>
    /// Next/Prev words are always usable; an index outside the menu is not.
    /// </summary>
    bool UsableWord(ListRequest r, int word) => word >= 0 && word < _map.Count && (_map[word] < 0 || Usable(r, _map[word]));

    /// <summary>
    /// Paging words turn the page and return no answer, and the word stays selected; a real word
    /// answers with its action index and the cursor row.
    /// </summary>
    ListAnswer? Choose(ListRequest r, int word)
    {
        _action = word;
        switch (_map[word])
        {
            case NextWord: Page(r, true); return null;
            case PrevWord: Page(r, false); return null;
            default: return Answer(_map[word], _row);
        }
    }

    bool PageKeys(ListRequest r, ActionInput input)
    {
        bool pad = input.LastDevice == InputDevice.Gamepad;
        byte? digit = ListWindowRoutine.DigitRowKey(input);
        // Only a gamepad uses the member buttons for paging. A press does nothing unless the
        // matching word is currently offered.
        bool down = input.Pressed(GameAction.StepDownRight) || (pad && input.Pressed(GameAction.NextMember)) || digit == 81;
        bool up = input.Pressed(GameAction.StepUpRight) || (pad && input.Pressed(GameAction.PreviousMember)) || digit == 73;
        if (down && _map.Contains(NextWord)) { Page(r, true); return true; }
        if (up && _map.Contains(PrevWord)) { Page(r, false); return true; }
        return false;
    }

    /// <summary>
    /// Top is reported only for paged lists; unpaged answers carry 0.
    /// </summary>
    ListAnswer Answer(int action, int row) => new(action, row, _shown?.Paging == null ? 0 : _top);
    /// <summary>
    /// A list has a pickable row only when it has more rows than labels.
    /// </summary>
    static bool Pickable(ListRequest r) => r.Rows.Count > r.Labels.Count;
    static int SkipLabels(ListRequest r, int row, int step)
    {
        int n = r.Rows.Count;
        if (n == 0 || !Pickable(r)) return Math.Clamp(row, 0, Math.Max(0, n - 1));
        // The walk wraps both ways and stops after n steps; the double modulo keeps it
        // non-negative, so row 0 with step -1 becomes n-1.
        for (int i = 0; i < n && r.Labels.Contains(row); i++) row = ((row + step) % n + n) % n;
        return row;
    }

    public ListAnswer? Update(ListRequest r, ActionInput input)
    {
        Sync(r);
        // A pending click is returned before any input is read in this frame.
        if (_clicked is { } c) { _clicked = null; return c; }
        int n = r.Rows.Count, actions = _words.Count;
        int? digit = ListWindowRoutine.DigitRowKey(input);
        if (r.Paging != null)
        {
            // The keyboard step keys move the cursor only outside party selection.
            bool kb = input.LastDevice == InputDevice.Keyboard && !r.PartySelect;
            if (input.Pressed(GameAction.MenuUp) || (kb && input.Pressed(GameAction.StepUpLeft)) || digit == 71) { if (n > 0) Step(r, false); }
            if (input.Pressed(GameAction.MenuDown) || (kb && input.Pressed(GameAction.StepDownLeft)) || digit == 79) { if (n > 0) Step(r, true); }
        }
        else
        {
            // Unpaged moves wrap: up from row 0 goes to the last row, skipping labels in the
            // direction of travel.
            if (input.Pressed(GameAction.MenuUp) || digit == 71) { if (n > 0) _row = SkipLabels(r, (_row + n - 1) % n, -1); }
            if (input.Pressed(GameAction.MenuDown) || digit == 79) { if (n > 0) _row = SkipLabels(r, (_row + 1) % n, 1); }
        }
        if (actions > 0 && input.Pressed(GameAction.MenuLeft)) _action = (_action + actions - 1) % actions;
        if (actions > 0 && input.Pressed(GameAction.MenuRight)) _action = (_action + 1) % actions;
        Scroll(r);
        // Party selection answers -2 and -3, the same values the PREV and NEXT hint clicks give.
        if (r.PartySelect && input.Pressed(GameAction.PreviousMember)) return Answer(-2, _row);
        if (r.PartySelect && input.Pressed(GameAction.NextMember)) return Answer(-3, _row);
        // A page turn uses up the frame, so Confirm is not also handled.
        if (r.Paging != null && PageKeys(r, input)) return null;
        if (r.EnterPicks && r.Paging != null && input.Pressed(GameAction.Confirm)
            && input.LastDevice != InputDevice.Mouse && Pickable(r)) return Answer(-20, _row);
        // When Next or Prev is the selected word, a non-mouse Confirm runs the first real action
        // instead, or does nothing if that action cannot be used.
        if (input.Pressed(GameAction.Confirm) && input.LastDevice != InputDevice.Mouse && r.Paging != null && _action < _map.Count && _map[_action] < 0)
        {
            int row = _map.FindIndex(a => a >= 0);
            if (row < 0 || !UsableWord(r, row)) return null;
            return Choose(r, row);
        }
        // In keyboard mode, a request with ReturnRunsFirstAction sends Return to the first real
        // action, whatever word is selected.
        if (input.Pressed(GameAction.Confirm) && r.ReturnRunsFirstAction && input.LastDevice == InputDevice.Keyboard
            && _map.FindIndex(a => a >= 0) is var first and >= 0 && UsableWord(r, first)) return Choose(r, first);
        if (input.Pressed(GameAction.Confirm) && UsableWord(r, _action)) return Choose(r, _action);
        int? cancel = r.CancelAction;
        if (input.Pressed(GameAction.Cancel) && cancel is { } cancelAction)
            return Answer(cancelAction, _row);
        // A letter shortcut picks the first usable word whose first character exactly matches the
        // key, and that includes Next and Prev.
        if (input.NewInput is (InputDevice.Keyboard, { Length: 1 } key))
            for (int i = 0; i < actions; i++)
                if (_words[i].Length > 0 && _words[i][0] == key[0] && UsableWord(r, i)) return Choose(r, i);
        return null;
    }

    public void Hover(ListRequest r, int col, int row)
    {
        Sync(r);
        // A row wins over a word; hovering a label row changes nothing.
        if (RowAt(r, row) is { } k && !r.Labels.Contains(k)) _row = k; else if (ActionAt(col, row) is { } action) _action = action;
    }

    /// <summary>A right click asks for Cancel when the list has a cancel action; a row or word click
    /// leaves its answer for the next Update.</summary>
    public GameAction? Click(ListRequest r, ScreenClick click)
    {
        Sync(r);
        // Screen pixels map to 8x8 text cells.
        int col = click.X / 8, row = click.Y / 8;
        if (click.Right) return r.CancelAction.HasValue ? GameAction.Cancel : null;
        if (RowAt(r, row) is { } k)
        {
            if (r.Labels.Contains(k)) return null;
            // Second tap on the selected row runs its action.
            if (k == _row && r.EnterPicks) _clicked = Answer(-20, k);
            else if (k == _row && Usable(r, 0)) _clicked = Answer(0, k);
            // A first tap only moves the cursor; only a second tap on the same row leaves an
            // answer.
            _row = k;
            return null;
        }
        // Choose turns the page at once for Next/Prev and leaves _clicked null.
        if (ActionAt(col, row) is { } word && UsableWord(r, word)) _clicked = Choose(r, word);
        else if (row == HintRow(r) && r.PartySelect && col < 6) _clicked = Answer(-2, _row); // PREV
        else if (row == HintRow(r) && r.PartySelect && col is >= 7 and < 13) _clicked = Answer(-3, _row); // NEXT
        return null;
    }
    public bool HasClick => _clicked != null;

    int? RowAt(ListRequest r, int row)
    {
        // Maps a screen row to a list index through the first row and window top; rows outside the
        // window or the list give null.
        int first = FirstRow(r), visible = Visible(r), i = _top + row - first;
        return row < first || row >= first + visible || i < 0 || i >= r.Rows.Count ? null : i;
    }

    int? ActionAt(int col, int row)
    {
        // Uses the spell's menu start when there is one, matching the layout DrawSpellPage uses.
        var cells = ActionCells(_words, _shown?.Spell?.MenuStart ?? 0);
        for (int i = 0; i < cells.Count; i++)
            if (cells[i].Row == row && col >= cells[i].Column && col < cells[i].Column + _words[i].Length) return i;
        return null;
    }

    public void Draw(IndexedFrame f, TextFont font, ListRequest r, ActionInput input, bool highlight = true)
    {
        Sync(r);
        if (r.Spell is { } s && r.Paging is { } p) { DrawSpellPage(f, font, r, s, p, input, highlight); return; }
        f.Clear(0);
        // Header lines are drawn only up to this index, so they never cover list rows.
        int keep = r.Paging != null ? FirstRow(r) - 1 : LastListRow(r); // rows above FirstRow still on screen
        for (int i = 0; i < r.Lines.Count && i <= keep; i++) { var line = r.Lines[i]; Chrome.Text(f, font, line.Column, i, Fit(line.Text, 40 - line.Column), line.Colour); }
        int first = FirstRow(r), visible = Visible(r);
        for (int k = 0; k < visible && _top + k < r.Rows.Count; k++)
        {
            int i = _top + k;
            // Labels get no cursor or highlight; the current row is lit and marked with ">" in
            // column 0.
            if (r.Labels.Contains(i)) Chrome.Text(f, font, 1, first + k, Fit(r.Rows[i], 38), LabelColour);
            else { bool current = i == _row && highlight; if (current) Chrome.Lit(f, font, 1, first + k, Fit(r.Rows[i], 38), 15, true); else Chrome.Text(f, font, 1, first + k, Fit(r.Rows[i], 38), 10); if (current) Chrome.Text(f, font, 0, first + k, ">", 14); }
        }
        // Scroll arrows in column 39 appear only on unpaged lists, marking rows above or below the
        // window.
        if (r.Paging == null && _top > 0) Chrome.Text(f, font, 39, first, "^", 14);
        if (r.Paging == null && _top + visible < r.Rows.Count) Chrome.Text(f, font, 39, first + visible - 1, "V", 14);
        var cells = ActionCells(_words);
        for (int i = 0; i < _words.Count; i++)
        {
            string w = _words[i];
            if (w.Length == 0) continue;
            var (cx, cy) = cells[i];
            bool usable = UsableWord(r, i);
            // The first letter is bright whenever the word is usable, marking its shortcut. The
            // rest is bright for the selected word only when no Amiga gadget draws the selection.
            byte rest = !usable ? (byte)7 : i == _action && Chrome.AmigaGadget == null ? (byte)15 : (byte)10;
            Chrome.Text(f, font, cx, cy, w[..1], usable ? (byte)15 : (byte)7);
            Chrome.Text(f, font, cx + 1, cy, w[1..], rest);
            if (i == _action && usable) Chrome.AmigaGadget?.Entry(f, cx, cy, w);
        }
        Chrome.Text(f, font, 0, HintRow(r), Fit(Hint(r, input), 40), 7);
    }

    void DrawSpellPage(IndexedFrame f, TextFont font, ListRequest r, SpellPageLayout s, ListPaging p, ActionInput input, bool highlight)
    {
        f.Clear(0);
        int first = FirstRow(r), last = first + p.Rows - 1;
        // Falls back to Chrome text on row 1 when there is no Amiga pen or the font reports it did
        // not draw.
        void Title(int col, string t) { if (s.AmigaTitlePen is not { } pen || !font.DrawString(f, col * 8, 8, t, pen, 0)) Chrome.Text(f, font, col, 1, t, 15); }
        if (s.CentredTitle)
        {
            Chrome.Box(f, 0, 0, 39, 23);
            var t = Fit(s.Title, 38);
            // Example: a 20-character title starts at column (39 - 20) / 2 = 9.
            Title(Math.Max(1, (39 - t.Length) / 2), t);
        }
        else if (s.WholeTitle)
        {
            Chrome.Box(f, 0, 0, 39, 23);
            Chrome.Box(f, 0, 0, 39, 2);
            if (s.Box == null) Chrome.Box(f, 0, 2, 39, last + 1);
            Title(1, Fit(s.Title, 38));
        }
        else
        {
            Chrome.Box(f, 0, 0, 39, 2); // condensed top box: two rows
            Chrome.Box(f, 0, 2, 39, last + 1); // the window ends where its table ends
            Chrome.Text(f, font, 1, 1, Fit(s.Name + "'S", 38), s.NameColour);
            // Leaves room for the name, its "'S" and one space. Example: a 5-letter name puts the
            // title at column 9.
            int column = 1 + s.Name.Length + 3;
            if (column < 39) Chrome.Text(f, font, column, 1, Fit(s.Title, 39 - column), 10);
        }
        // Draws the text the cell window let spill outside its frame.
        foreach (var run in _cells?.FrameSpill ?? [])
            font.DrawPassTwoFrom(f, run.Column * 8, run.Row * 8, run.Text, run.Colour, 312);
        if (s.Box is { } window)
        {
            Chrome.Box(f, 0, 16, 39, 23);
            foreach (var line in window)
                if (line.Glyphs) Chrome.Glyphs(f, font, line.Column, line.Row, Fit(line.Text, Math.Max(0, 39 - line.Column)), line.Colour);
                else Chrome.Text(f, font, line.Column, line.Row, Fit(line.Text, Math.Max(0, 39 - line.Column)), line.Colour);
        }
        for (int k = 0; k < p.Rows && _top + k < r.Rows.Count; k++)
        {
            int i = _top + k;
            int cx = s.RowColumn, cw = 39 - cx;
            if (!r.Labels.Contains(i) && i == _row && highlight) Chrome.Lit(f, font, cx, first + k, Fit(r.Rows[i], cw), 15, true); else Chrome.Text(f, font, cx, first + k, Fit(r.Rows[i], cw), r.Labels.Contains(i) ? s.LabelColour : (byte)10);
        }
        if (s.Prompt is { Length: > 0 } sp)
        {
            if (AmigaView.On) Chrome.MenuPrompt(f, font, 0, ActionRow, Fit(sp, 40), 13);
            else Chrome.Text(f, font, 0, ActionRow, Fit(sp, 40), 13);
        }
        var cells = ActionCells(_words, s.MenuStart);
        for (int i = 0; i < _words.Count; i++)
        {
            string w = _words[i];
            var (cx, cy) = cells[i];
            if (w.Length == 0 || cx + w.Length > 40) continue; // a word past the edge prints nothing
            bool usable = UsableWord(r, i);
            byte rest = !usable ? (byte)7 : i == _action && Chrome.AmigaGadget == null ? (byte)15 : (byte)10;
            Chrome.Text(f, font, cx, cy, w[..1], usable ? (byte)15 : (byte)7);
            Chrome.Text(f, font, cx + 1, cy, w[1..], rest);
            if (i == _action && usable) Chrome.AmigaGadget?.Entry(f, cx, cy, w);
        }
        // The hint row is drawn only for mouse and gamepad users.
        if (input.LastDevice != InputDevice.Keyboard) Chrome.Text(f, font, 0, 23, Fit(Hint(r, input), 40), 7);
    }

    /// <summary>
    /// The mouse gets fixed text; keys and buttons get labels from the current bindings, with
    /// paging buttons named only on a gamepad.
    /// </summary>
    static string Hint(ListRequest r, ActionInput input)
    {
        InputDevice device = input.LastDevice;
        if (device == InputDevice.Mouse)
        {
            if (!r.PartySelect) return "CLICK A ROW, THEN AN ACTION";
            return "<PREV  NEXT> CLICK ROW / ACTION";
        }
        InputBindings b = input.Bindings;
        string L(GameAction a) => PromptLabels.For(b, a, device);
        string pad = device == InputDevice.Gamepad ? "DPAD" : "ARROWS";
        string hint = $"{pad} {L(GameAction.Confirm)} OK {L(GameAction.Cancel)} BACK";
        if (r.PartySelect) hint += $" {L(GameAction.PreviousMember)}/{L(GameAction.NextMember)} WHO";
        else if (r.Paging != null && device == InputDevice.Gamepad) hint += $" {L(GameAction.PreviousMember)}/{L(GameAction.NextMember)} PAGE";
        return hint;
    }

    /// <summary>
    /// Cuts text to n characters; shorter text is returned unchanged.
    /// </summary>
    static string Fit(string s, int n) => s.Length <= n ? s : s[..n];
}
