/*
 * Turns the script runner's pending request into an answer and draws the fight screen around it.
 * MapClick, Hover, Update and Draw each call Sync first, and Sync resets the per-request state
 * whenever the pending request is a different object. A pointer click stores its answer through
 * Answer, and Update hands that answer to the runner on its next call. Otherwise Update asks
 * Decide and its per-request helpers to read keys or the gamepad, and FollowHighlight then keeps
 * the shared MenuHighlight in step. Draw picks a list, a page or the map view. During a pause it
 * shows again the menu it recorded last, but only while row 24 has had no writes since.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;

namespace GoldBox.Client.Screens;

/// <summary>The fight screen: a 7x7 map of 24-pixel squares at (8,8), the panel for the shown
/// creature at column 23, the status line on row 23 and the menu on row 24. It answers whatever
/// the script is waiting for, from the keys, the gamepad or the pointer.</summary>
public sealed class CombatScreen
{
    /// <summary>
    /// Pixel origin of the map. Seven squares of 24 pixels span 168 pixels, so the map covers x and
    /// y from 8 up to 176. The column and row constants are 8-pixel text cells.
    /// </summary>
    public const int MapX = 8;
    public const int MapY = 8;
    public const int Square = 24;
    public const int Squares = 7;
    public const int PanelCol = 23;
    public const int StatusRow = 23;
    public const int MenuRow = 24;
    public const int MessageRow = 10;

    /// <summary>
    /// Palette index used for menu prompts when a request gives no colour of its own.
    /// </summary>
    private const byte PromptColour = 13;

    /// <summary>The row the number buttons sit on when the page gives none.</summary>
    private const int NumberButtonRow = 22;

    /// <summary>Where the text field's letters sit.</summary>
    private const int LettersRow = 14;

    private readonly CombatView _view;
    private readonly CombatArt _art;
    private readonly TextFont _font;
    private readonly ScriptRunner _runner;
    private readonly CombatText _text;
    private readonly Func<int, string> _itemWord;

    /// <summary>
    /// The request Sync last saw, compared by reference, so a new request object resets the state
    /// even if it equals the old one.
    /// </summary>
    private PlayerRequest _shown;
    /// <summary>
    /// Index of the highlighted word in the current menu. Sync resets it to 0 for each new request
    /// and then sets it from the shared highlight.
    /// </summary>
    private int _selected;
    /// <summary>
    /// Clock time at which the current pause ends. It is kept after the pause so that a chained
    /// pause can start from it.
    /// </summary>
    private TimeSpan _delayEnd;
    /// <summary>
    /// Set by Draw. A pause cannot end on time until it has been drawn at least once.
    /// </summary>
    private bool _drawn;
    /// <summary>
    /// An answer from the pointer waiting for Update. The flag, not the stored value, tells whether
    /// one is waiting.
    /// </summary>
    private object _clickAnswer;
    private bool _hasClickAnswer;
    /// <summary>
    /// True when TARGET was taken by Confirm or by clicking the cursor's own square.
    /// FollowHighlight then leaves the cursor menu's highlight where it was.
    /// </summary>
    private bool _cursorReturn;

    /// <summary>The page menu on row 24 last drawn, kept so it can be drawn again under a pause.</summary>
    private PageRequest _pageMenu;
    /// <summary>
    /// The highlighted entry of _pageMenu, used when that menu is drawn again.
    /// </summary>
    private int _pageEntry;

    /// <summary>The request last drawn on a page, and the entry highlighted in its menu.</summary>
    private PlayerRequest _pageLast;
    /// <summary>
    /// The highlight of the choice menu in _pageLast, kept in step by FollowHighlight and used to
    /// draw it under a pause.
    /// </summary>
    private int _pageChoiceEntry;
    /// <summary>
    /// Monotonic timer that pause ends are measured against.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly ListPage _list = new();
    /// <summary>The menu last drawn on row 24, with its highlight and the row 24 writes at the
    /// time, so a pause can show it again while nothing else has written there.</summary>
    private (ChoiceRequest Menu, int Selected, int Row24Writes)? _staleMenu;
    /// <summary>The same, for the cursor's menu.</summary>
    private (CombatCursorRequest Menu, int Selected, int Row24Writes)? _staleCursor;
    /// <summary>
    /// Digits typed for a number question. Without a maximum this string is the answer itself.
    /// </summary>
    private string _typed = "";
    /// <summary>
    /// Created lazily for a number question that has a Maximum, and dropped by Sync. While it
    /// exists it owns the number, and _typed copies it.
    /// </summary>
    private MoneyInput _money;

    /// <summary>The grid of keys for a text question, made when the request first arrives
    /// (<see cref="Sync"/>) and dropped when another arrives.</summary>
    private CharGrid _letters;
    /// <summary>
    /// Turns a status code into the panel's status text. The default returns null, so no status
    /// line is drawn.
    /// </summary>
    public Func<int, string> StatusName { get; init; } = _ => null;

    private readonly MenuHighlight _highlight = new();

    public CombatScreen(CombatView view, CombatArt art, TextFont font, ScriptRunner runner, CombatText text, Func<int, string> itemWord)
    {
        _view = view;
        _art = art;
        _font = font;
        _runner = runner;
        _text = text;
        _itemWord = itemWord;
        // The list page moves the same highlight as the menus, so an entry chosen in one is still
        // highlighted in the other.
        _list.Shared = _highlight;
    }

    public bool Active => _view.Active;

    /// <summary>A shared highlight to read and follow: set once by whoever built this screen.
    /// Its own when never given.</summary>
    public MenuHighlight Highlight
    {
        get => _highlight;
        // Replacing the highlight also hands the new one to the list page, as the constructor did
        // with the screen's own.
        init => _list.Shared = _highlight = value;
    }

    /// <summary>
    /// Receives the runner's fault, if any, after each answer Update hands over.
    /// </summary>
    public Action<Exception> Report { get; init; }

    /// <summary>The Amiga's pictures for the page extras.</summary>
    public ViewPictures Pictures { get; init; }

    /// <summary>The map cell under a pixel, or null off the map.</summary>
    public (int X, int Y)? SquareAt(int px, int py) =>
        px >= MapX && py >= MapY && px < MapX + Squares * Square && py < MapY + Squares * Square
            ? (_view.ViewX + (px - MapX) / Square, _view.ViewY + (py - MapY) / Square)
            : null;

    /// <summary>The direction of one cell from a neighbouring one, in the order
    /// <see cref="FightMenu.Steps"/> moves by.</summary>
    public static int? DirectionTo((int X, int Y) from, (int X, int Y) to)
    {
        // For example, from (3,3) to (4,2) gives dx 1 and dy -1, and the result is the index of
        // the step equal to (1,-1). The same cell, or one more than a step away, matches no step
        // and gives null.
        int dx = to.X - from.X, dy = to.Y - from.Y;
        for (int i = 0; i < 8; i++)
        {
            var (sx, sy) = FightMenu.Steps[i];
            if (sx == dx && sy == dy) return i;
        }
        return null;
    }

    /// <summary>
    /// Null when there is no character, no combat map, or the character is not on the map.
    /// </summary>
    private (int X, int Y)? Position(EclCharacter c) =>
        c is not null && _view.Fight?.Map is CombatMap m && m.OnMap(c) ? m.Position(c) : null;

    /// <summary>A left click on a neighbouring cell moves that way, and on the character in play
    /// ends the move; a right click undoes. Clicks on menu words take them.</summary>
    public GameAction? MapClick(ScreenClick click)
    {
        // Sync first, so the click is read against the current request's state rather than the
        // previous one's.
        Sync();
        // The text cell under the pointer, at 8 pixels per cell. Menu hit tests use this cell.
        int px = click.X / 8, py = click.Y / 8;
        switch (_runner.Pending)
        {
            case ListRequest l:
                // The list page does its own hit testing and returns its own action.
                return _list.Click(l, click);
            case KeyRequest:
            case DelayRequest:
                // Any click ends a key wait or a pause, just as Confirm would.
                return GameAction.Confirm;
            case CombatMoveRequest:
                if (click.Right) return GameAction.Cancel;
                // A click on the mover's own square ends the move. A click on a neighbouring
                // square queues one step that way. Squares farther off, or clicks with no mover on
                // the map, do nothing.
                if (SquareAt(click.X, click.Y) is { } target)
                {
                    // The else pairs with the inner if: a step is only tried when the click missed
                    // the mover's square.
                    if (Position(_view.Current) is (int ux, int uy))
                        if (target == (ux, uy)) return GameAction.Confirm;
                        else if (DirectionTo((ux, uy), target) is int d) Answer(new MoveInput(d));
                }
                return null;
            // Clicking the cursor's own square takes TARGET, but only when TARGET is offered.
            // Clicking any other map square walks the cursor there.
            case CombatCursorRequest cr:
                if (click.Right) return GameAction.Cancel;
                if (SquareAt(click.X, click.Y) is (int tx, int ty))
                {
                    if ((tx, ty) == (cr.View.X, cr.View.Y))
                    {
                        // Marked as a return so the cursor menu's highlight is not moved to
                        // TARGET.
                        if (cr.View.TargetOffered) { _cursorReturn = true; Answer(ManualInput.Target); }
                    }
                    else Answer(new CursorWalk(tx, ty));
                }
                // Click a cursor command to take it, as the same entry's key would.
                else if (py == MenuRow && CursorItemAt(cr, px) is int item) CursorItem(cr, item);
                return null;
            case PageRequest pr:
                return PageClick(pr, click);
            // The letter grid reports true once its OK or end key is clicked, and the whole typed
            // text becomes the answer.
            case TextRequest { Numeric: false }:
                if (_letters?.Click(click) is true) Answer(_letters.Typed);
                return null;
            case TextRequest { Numeric: true }:
                return NumberClick(click);
            case ChoiceRequest c:
                // A right click backs out only if the menu has a cancel entry. Otherwise it is
                // ignored.
                if (click.Right) return c.CancelIndex is not null ? GameAction.Cancel : null;
                // A word on row 24 is located after the prompt. For the prompt "GO:" and items
                // "FIRE" and "MOVE", FIRE covers columns 3 to 6 and MOVE 8 to 11. The word is
                // selected and Confirm is returned.
                if (py == MenuRow && WordAt(c.Items, px - MenuStart(c)) is int w)
                { _selected = w; return GameAction.Confirm; }
                // On the main menu, the extra words on row 23 answer with their negative codes
                // (MAGIC -10, ALL-QUICK -11, ALT-X -12).
                if (py == StatusRow && IsMainMenu(c) && WordAt(AltWords, px - AltWordsStart) is int word)
                { Answer(AltAnswers[word]); return null; }
                // While aiming, a click on an occupied square answers with that square. A click on
                // an empty square is ignored.
                if (_view.Mode == CombatMode.Aim && SquareAt(click.X, click.Y) is (int sx, int sy)
                    && _view.Fight?.Map?.At(sx, sy) is not null)
                    Answer(new AimPick(sx, sy));
                return null;
            default:
                return null;
        }
    }

    /// <summary>Highlight the word or row the pointer is over, without answering.</summary>
    public void Hover(int x, int y)
    {
        // Hover only moves highlights, so it never queues an answer.
        Sync();
        switch (_runner.Pending)
        {
            case ListRequest l:
                _list.Hover(l, x / 8, y / 8);
                return;
            case PageRequest p:
                // A page row under the pointer becomes the selected row. Otherwise a pointer on
                // row 24 highlights the page word there, counted after the prompt.
                if (_view.Page is { } hp && PageRowAt(hp, y / 8) is int hr) hp.Selected = hr;
                else if (_view.Page is not null && y / 8 == MenuRow
                         && WordAt(p.Entries, x / 8 - (p.Prompt?.Length ?? 0)) is { } ha)
                    _selected = ha;
                return;
            // Vertical menus do not follow the pointer.
            case ChoiceRequest c when c.Vertical:
                return;
            case ChoiceRequest c when y / 8 == MenuRow && WordAt(c.Items, x / 8 - MenuStart(c)) is int h:
                _selected = h;
                return;
            default:
                return;
        }
    }

    /// <summary>An answer from the pointer, handed to the script on the next update.</summary>
    private void Answer(object value)
    {
        // Overwrites any earlier click answer that Update has not yet taken.
        _clickAnswer = value;
        _hasClickAnswer = true;
    }

    private static int? IndexOfWord(IReadOnlyList<string> words, string word)
    {
        // Exact, case-sensitive match. The first match wins.
        for (int i = 0; i < words.Count; i++) if (words[i] == word) return i;
        return null;
    }

    /// <summary>
    /// Words are laid out from column 0 with one blank between them. For "FIRE" and "MOVE", columns
    /// 0 to 3 give 0, column 4 (the blank) gives null, and columns 5 to 8 give 1. Negative columns
    /// and columns past the end give null. An empty word still uses up one column.
    /// </summary>
    private static int? WordAt(IReadOnlyList<string> words, int col)
    {
        int at = 0;
        for (int i = 0; i < words.Count; i++)
        {
            if (col >= at && col < at + words[i].Length) return i;
            at += words[i].Length + 1;
        }
        return null;
    }

    /// <summary>
    /// Items start immediately after the prompt, with no gap.
    /// </summary>
    private static int MenuStart(ChoiceRequest c) => c.MenuPrompt?.Length ?? 0;

    private void Sync()
    {
        var pending = _runner.Pending;
        // The same request is still pending, so nothing is reset. This keeps Sync cheap enough to
        // call on every entry.
        if (ReferenceEquals(pending, _shown)) return;
        _shown = pending;
        _selected = 0;
        _typed = "";
        _money = null;
        // A text question gets a fresh letter grid. Any other request drops the grid.
        _letters = pending is TextRequest t && !t.Numeric
            ? new CharGrid("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 -.", LettersRow, t.MaxLength)
                { KeepsCase = t.KeepsCase, Takes = t.Takes }
            : null;
        // A horizontal menu kept for redrawing survives pauses and the next horizontal menu. Any
        // other request forgets it.
        if (pending is not (null or DelayRequest or ChoiceRequest { Vertical: false })) _staleMenu = null;
        // The cursor menu kept for redrawing survives only pauses.
        if (pending is not (null or DelayRequest)) _staleCursor = null;
        // A click answer meant for the previous request is thrown away.
        _hasClickAnswer = false;
        _drawn = false;
        switch (pending)
        {
            case ChoiceRequest { Vertical: false } c:
                // A menu that names a starting entry (non-zero, or always) forces the highlight
                // there. Start then gives the index to use for this many items.
                if (c.Selected != 0 || c.SelectedAlways) Highlight.Index = c.Selected;
                _selected = Highlight.Start(c.Items.Count);
                break;
            case ChoiceRequest { Vertical: true } c:
                Highlight.ItemList();
                // Clamped into range. For example, 3 items with Selected 5 give 2, and an empty
                // list gives 0.
                _selected = Math.Clamp(c.Selected, 0, Math.Max(0, c.Items.Count - 1));
                break;
            case PageRequest p:
                // A page that does not share the menu highlight switches it to item-list use and
                // tells it which of the page's rows is selected.
                if (!p.SharedHighlight)
                {
                    Highlight.ItemList();
                    if (_view.Page is { } page) Highlight.ListEntered(page.Selected, page.Rows.Count);
                }
                _selected = Highlight.Start(p.Entries.Count);
                break;
            case KeyRequest { AsMenu: true } m:
                Highlight.Start(m.MenuEntries);
                break;
            case CombatCursorRequest cr:
                _selected = Highlight.Start(CursorItems(cr).Count);
                break;
            case ListRequest l:
                _list.Sync(l);
                // With a shared highlight the list takes its action from the highlight. Otherwise
                // the highlight takes the list's own action.
                if (l.SharedHighlight) _list.SetAction(l, Highlight.Start(l.Actions.Count));
                else Highlight.Index = _list.SelectedAction;
                break;
        }
        // A chained delay starts where the previous one ended, if that was less than one
        // delay ago, rather than from now.
        if (pending is DelayRequest d)
        {
            var now = _clock.Elapsed;
            // For example, with a 500 ms duration, a previous end at 10.0 s and now at 10.2 s, the
            // pause runs from 10.0 s to 10.5 s. At 10.6 s the gap is not shorter than the
            // duration, so it runs to 11.1 s. An end still in the future is never used.
            if (d.Chained && _delayEnd <= now && now - _delayEnd < d.Duration) now = _delayEnd;
            _delayEnd = now + d.Duration;
        }
    }

    public void Update(ActionInput input)
    {
        Sync();
        // Nothing to answer, so input is not read.
        if (_runner.Pending is not { } request) return;
        // Tells the input what this request reads. The first flag is off only for a pause that
        // does not report input. The second is off for a plain key wait and for a text question.
        input.ReadingKeys(request is not DelayRequest { ReportInput: false },
            request is not (KeyRequest { AsMenu: false } or TextRequest));
        bool answered;
        object answer;
        // A queued pointer answer wins over anything pressed in the same update.
        if (_hasClickAnswer) { _hasClickAnswer = false; answered = true; answer = _clickAnswer; }
        else answered = Decide(request, input, out answer);
        // Runs even without an answer, so highlight moves made with the keys are kept in the
        // shared highlight.
        FollowHighlight(request, answered, answer, input.Pressed(GameAction.Cancel));
        if (!answered) return;
        _runner.Answer(answer);
        // The runner keeps any fault from handling the answer, and it is passed to Report.
        if (_runner.Fault is { } e) Report?.Invoke(e);
    }

    /// <summary>The direction pressed: 0 up, clockwise to 7 up-left, null for none. A diagonal
    /// comes from its own key or from two held directions.</summary>
    public static int? Direction(ActionInput input)
    {
        // Each direction counts a menu key or the matching movement key as pressed.
        bool up = input.Pressed(GameAction.MenuUp) || input.Pressed(GameAction.Forward);
        bool down = input.Pressed(GameAction.MenuDown) || input.Pressed(GameAction.TurnAround);
        bool left = input.Pressed(GameAction.MenuLeft) || input.Pressed(GameAction.TurnLeft);
        bool right = input.Pressed(GameAction.MenuRight) || input.Pressed(GameAction.TurnRight);
        // The dedicated diagonal keys win over everything else.
        if (input.Pressed(GameAction.StepUpRight)) return 1;
        if (input.Pressed(GameAction.StepDownRight)) return 3;
        if (input.Pressed(GameAction.StepDownLeft)) return 5;
        if (input.Pressed(GameAction.StepUpLeft)) return 7;
        // A new press is required. A direction that is only held never produces a step on its own.
        if (!(up || down || left || right)) return null;
        // A new press combines with directions already held. For example, holding up and then
        // pressing right gives 1, up-right.
        bool u = up || input.Held(GameAction.MenuUp);
        bool d = down || input.Held(GameAction.MenuDown);
        bool l = left || input.Held(GameAction.MenuLeft);
        bool r = right || input.Held(GameAction.MenuRight);
        if (u && r) return 1;
        if (d && r) return 3;
        if (d && l) return 5;
        if (u && l) return 7;
        // A single direction is checked in the order up, right, down, with left (6) as the
        // fallback.
        if (up) return 0;
        if (right) return 2;
        if (down) return 4;
        return 6;
    }

    private bool Decide(PlayerRequest request, ActionInput input, out object answer)
    {
        answer = null;
        switch (request)
        {
            case DelayRequest:
                // The && binds first: the pause ends once it has been drawn and its time has
                // passed, or at once when the input skips it.
                return _drawn && _clock.Elapsed >= _delayEnd || input.SkipsPause;
            case KeyRequest:
                // Any new input, Confirm or Cancel ends a key wait. The answer stays null.
                return input.NewInput is not null || input.Pressed(GameAction.Confirm)
                    || input.Pressed(GameAction.Cancel);
            case ListRequest l:
                if (_list.Update(l, input) is { } picked) { answer = picked; return true; }
                return false;
            case CombatMoveRequest:
                if (Direction(input) is int d) { answer = new MoveInput(d); return true; }
                // Confirm and Cancel give the move's Return and Escape answers instead of a
                // direction.
                if (input.Pressed(GameAction.Confirm)) { answer = MoveInput.Return; return true; }
                if (input.Pressed(GameAction.Cancel)) { answer = MoveInput.Escape; return true; }
                return false;
            case CombatCursorRequest cr:
                return DecideCursor(cr, input, out answer);
            case PageRequest pr:
                return DecidePage(pr, input, out answer);
            case TextRequest t when !t.Numeric && _letters is not null:
                // Null means still typing. True answers with the typed text, and false answers
                // null.
                if (_letters.Edit(input) is not bool done) return false;
                answer = done ? _letters.Typed : null;
                return true;
            case TextRequest t:
                return DecideNumber(t, input, out answer);
            case ChoiceRequest c:
                return DecideChoice(c, input, out answer);
            default:
                // Requests with no handler here are answered with null at once.
                return true;
        }
    }

    private bool DecideChoice(ChoiceRequest c, ActionInput input, out object answer)
    {
        answer = null;
        int n = c.Items.Count;
        // Left and right wrap around. With 4 items, left from 0 goes to 3 and right from 3 goes to
        // 0.
        if (input.Pressed(GameAction.MenuLeft)) _selected = (_selected + n - 1) % n;
        if (input.Pressed(GameAction.MenuRight)) _selected = (_selected + 1) % n;
        if (input.Pressed(GameAction.Confirm)) { answer = _selected; return true; }
        // Cancel answers only when the menu has a cancel entry.
        if (input.Pressed(GameAction.Cancel) && c.CancelIndex is int back) { answer = back; return true; }
        if (IsMainMenu(c))
        {
            // These negative codes are the same ones AltKeys lists for row 23. ALT-X gives nothing
            // while the Amiga view is on.
            int? alt = input.Pressed(GameAction.FightQuickMagic) ? -10
                : input.Pressed(GameAction.FightAllQuick) ? -11
                : input.Pressed(GameAction.FightAltX) && !AmigaView.On ? -12
                : null;
            if (alt is int key) { answer = key; return true; }
            // The fire key answers with whichever item reads exactly "FIRE", if there is one.
            if (input.Pressed(GameAction.FightFire) && IndexOfWord(c.Items, "FIRE") is int fire)
            { answer = fire; return true; }
        }
        // While aiming with at least two items, next and previous member answer with items 0 and
        // 1.
        if (_view.Mode == CombatMode.Aim && n >= 2)
        {
            if (input.Pressed(GameAction.NextMember)) { answer = 0; return true; }
            if (input.Pressed(GameAction.PreviousMember)) { answer = 1; return true; }
        }
        // A typed single-character key takes the first item whose upper-cased first letter equals
        // it.
        if (input.NewInput is (InputDevice.Keyboard, { Length: 1 } letter))
            for (int i = 0; i < n; i++)
                if (c.Items[i].Length > 0 && char.ToUpperInvariant(c.Items[i][0]) == letter[0])
                { answer = i; return true; }
        return false;
    }

    /// <summary>Keeps the shared highlight on the entry just taken, or on the one the keys left.</summary>
    private void FollowHighlight(PlayerRequest request, bool answered, object answer, bool cancelled)
    {
        // An answer given by Cancel does not count as taking an entry.
        bool taken = answered && !cancelled;
        switch (request)
        {
            case ChoiceRequest { Vertical: true }:
                return;
            case ChoiceRequest c:
                // A taken index within range becomes the highlight. Negative alt codes and cancels
                // fall back to the keys' selection.
                Highlight.Index = taken && answer is int i && i >= 0 && i < c.Items.Count ? i : _selected;
                // The kept copy of this menu gets the new highlight but keeps its row-24 write
                // count, so it still counts as undisturbed.
                if (_staleMenu is { } stale && ReferenceEquals(stale.Menu, c))
                    _staleMenu = (c, Highlight.Index, stale.Row24Writes);
                // Keeps the highlight of a choice menu shown on a page in step for redrawing under
                // a pause.
                if (ReferenceEquals(_pageLast, c)) _pageChoiceEntry = Highlight.Index;
                return;
            case PageRequest p:
                Highlight.Index = taken && answer is ListAnswer pa && pa.Action >= 0 && pa.Action < p.Entries.Count
                    ? pa.Action : _selected;
                return;
            case CombatCursorRequest cr:
                // Only the named commands move the cursor menu's highlight. Direction steps and
                // other answers leave it alone.
                if (!answered || answer is not ManualInput m || m.IsDirection) return;
                var items = CursorItems(cr);
                // Maps the command to its entry number: TARGET 0, CENTER 1, anything else 2
                // (EXIT).
                int entry = m == ManualInput.Target ? 0 : m == ManualInput.Center ? 1 : 2;
                // A return leaves the highlight where it was. FindIndex also gives -1 when TARGET
                // is not offered and TARGET was answered.
                int at = _cursorReturn ? -1 : items.FindIndex(it => it.Entry == entry);
                if (taken && at >= 0) Highlight.Index = at;
                // Kept so a following pause can show this menu again while row 24 has had no
                // writes since.
                _staleCursor = (cr, taken && at >= 0 ? at : _selected, _view.Row24Writes);
                return;
            case ListRequest l:
                // A list that is paging keeps the list's own action instead of the answered one.
                Highlight.Index = taken && l.Paging is null && answer is ListAnswer la
                    && la.Action >= 0 && la.Action < l.Actions.Count
                    ? la.Action : _list.SelectedAction;
                return;
        }
    }

    /// <summary>The cursor's commands: TARGET when offered, then CENTER and EXIT.</summary>
    private List<(string Text, int Entry)> CursorItems(CombatCursorRequest cr)
    {
        var items = new List<(string Text, int Entry)>();
        // TARGET comes first only when the view offers it, so the index of CENTER and EXIT shifts
        // by one.
        if (cr.View.TargetOffered) items.Add((_text[CombatMsg.Target].Trim(), 0));
        var words = _text.Words(CombatMsg.AimCenterExit);
        // Fixed words stand in when the message has fewer than two words.
        items.Add((words.ElementAtOrDefault(0) ?? "CENTER", 1));
        items.Add((words.ElementAtOrDefault(1) ?? "EXIT", 2));
        return items;
    }

    private int? CursorItemAt(CombatCursorRequest cr, int col)
    {
        var items = CursorItems(cr);
        // The commands start right after the prompt. The result is the entry number, not the
        // position, so with TARGET absent the first word gives 1.
        int start = _text[CombatMsg.UseCursorKeys].Length;
        return WordAt(items.Select(it => it.Text).ToList(), col - start) is int word ? items[word].Entry : null;
    }

    private ManualInput CursorEntry(CombatCursorRequest cr, int item)
    {
        switch (item)
        {
            case 0:
                return ManualInput.Target;
            case 1:
                // Choosing CENTER also recentres the view on the cursor before the answer is
                // given.
                _view.Center(cr.View.X, cr.View.Y);
                return ManualInput.Center;
            default:
                return ManualInput.Exit;
        }
    }

    private void CursorItem(CombatCursorRequest cr, int item)
    {
        // A click on a command is not a return, so FollowHighlight moves the highlight onto it.
        _cursorReturn = false;
        Answer(CursorEntry(cr, item));
    }

    private bool DecideCursor(CombatCursorRequest cr, ActionInput input, out object answer)
    {
        answer = null;
        _cursorReturn = false;
        // Directions walk the cursor and come before every other key.
        if (Direction(input) is int d) { answer = new ManualInput(d); return true; }
        if (input.Pressed(GameAction.Confirm))
        {
            _cursorReturn = true;
            answer = ManualInput.Target;
            return true;
        }
        int n = CursorItems(cr).Count;
        // Comma and period cycle the highlight through the commands without answering. For
        // example, with 3 commands, comma from 0 goes to 2.
        if (input.NewInput is (InputDevice.Keyboard, var name) && name is "OemComma" or "OemPeriod")
        {
            _selected = name == "OemComma" ? (_selected + n - 1) % n : (_selected + 1) % n;
            Highlight.Index = _selected;
            return false;
        }
        if (input.Pressed(GameAction.Cancel)) { answer = ManualInput.Exit; return true; }
        // Next or previous member acts as CENTER.
        if (input.Pressed(GameAction.NextMember) || input.Pressed(GameAction.PreviousMember))
        {
            answer = CursorEntry(cr, 1);
            return true;
        }
        // Here the first letter must match exactly, with no case folding. The command's entry
        // number is passed on, not its position.
        if (input.NewInput is (InputDevice.Keyboard, { Length: 1 } key))
            foreach (var (text, entry) in CursorItems(cr))
                if (text.Length > 0 && text[0] == key[0])
                {
                    answer = CursorEntry(cr, entry);
                    return true;
                }
        return false;
    }

    private static int PageTop(CombatPage p) => PageChrome.PageTop(p);
    private static int? PageRowAt(CombatPage p, int row) => PageChrome.RowAt(p, row);

    /// <summary>A click on a page: a word on row 24 answers with it, SETS answers -32 on a
    /// weapon page, and a row is highlighted by the first click and answered by the second.</summary>
    private GameAction? PageClick(PageRequest pr, ScreenClick click)
    {
        // Without a page on view, clicks do nothing.
        var page = _view.Page;
        if (page is null) return null;
        if (click.Right) return GameAction.Cancel;
        int col = click.X / 8, row = click.Y / 8;
        // A word on row 24, counted after the prompt, answers with that entry and the selected
        // row.
        if (row == MenuRow && WordAt(pr.Entries, col - (pr.Prompt?.Length ?? 0)) is int button)
        {
            Answer(new ListAnswer(button, page.Selected));
            return null;
        }
        // SETS sits on row 3 at columns 24 to 27. It answers -32 only on a weapon page that has
        // rows.
        if (pr.WeaponMarks && row == 3 && col >= 24 && col < 24 + "SETS".Length
            && page.Rows.Count > 0)
        { Answer(new ListAnswer(-32, page.Selected)); return null; }
        if (PageRowAt(page, row) is int r)
        {
            // The first click selects a row. A second click on the already selected row answers:
            // -10 when the page picks rows, otherwise the highlighted word.
            if (r == page.Selected) Answer(new ListAnswer(pr.PickRows ? -10 : _selected, r));
            page.Selected = r;
        }
        return null;
    }

    /// <summary>A page's keys: up and down move the row, left and right the word on row 24,
    /// confirm and cancel answer, and an entry's first letter takes it.</summary>
    private bool DecidePage(PageRequest pr, ActionInput input, out object answer)
    {
        answer = null;
        var page = _view.Page;
        // With no page to show, the request backs out at once with its cancel entry and row 0.
        if (page is null) { answer = new ListAnswer(pr.CancelEntry, 0); return true; }
        int n = page.Rows.Count;
        int m = pr.Entries.Count;
        // The diagonal step keys also move rows, but only when the keyboard was the last device
        // used.
        bool pc = input.LastDevice == InputDevice.Keyboard;
        var digitKey = ListWindowRoutine.DigitRowKey(input);
        // Rows wrap. With 5 rows, up from 0 goes to 4.
        if (n > 0 && (input.Pressed(GameAction.MenuUp) || input.Pressed(GameAction.PreviousMember)
            || (pc && input.Pressed(GameAction.StepUpLeft)) || digitKey is (byte)'G'))
            page.Selected = (page.Selected + n - 1) % n;
        if (n > 0 && (input.Pressed(GameAction.MenuDown) || input.Pressed(GameAction.NextMember)
            || (pc && input.Pressed(GameAction.StepDownLeft)) || digitKey is (byte)'O'))
            page.Selected = (page.Selected + 1) % n;
        if (m > 0 && (input.Pressed(GameAction.MenuLeft) || input.NewInput == (InputDevice.Keyboard, "OemComma")))
            _selected = (_selected + m - 1) % m;
        if (m > 0 && (input.Pressed(GameAction.MenuRight) || input.NewInput == (InputDevice.Keyboard, "OemPeriod")))
            _selected = (_selected + 1) % m;
        // When rows are not picked, a Confirm that came from a keyboard key is not taken here.
        // Confirm from other devices still answers.
        if (!pr.PickRows && input.Pressed(GameAction.Confirm) && input.NewInput is (InputDevice.Keyboard, _)) return false;
        // On a page that picks rows and has any, Confirm answers -10 with the row. Otherwise it
        // answers with the highlighted word.
        if (input.Pressed(GameAction.Confirm)) { answer = new ListAnswer(pr.PickRows && n > 0 ? -10 : _selected, page.Selected); return true; }
        if (input.Pressed(GameAction.Cancel)) { answer = new ListAnswer(pr.CancelEntry, page.Selected); return true; }
        // On a weapon page with rows, the marking keys answer with the action WeaponSetQol gives.
        if (pr.WeaponMarks && n > 0)
            if (WeaponSetQol.MarkAction(input) is { } yours)
                { answer = new ListAnswer(yours, page.Selected); return true; }
        // The first entry whose first letter matches the typed key exactly is taken, and it is
        // remembered as the page menu's highlight.
        if (input.NewInput is (InputDevice.Keyboard, { Length: 1 } key))
            for (int i = 0; i < m; i++)
                if (pr.Entries[i].Length > 0 && pr.Entries[i][0] == key[0]) { _pageEntry = i; answer = new ListAnswer(i, page.Selected); return true; }
        return false;
    }

    /// <summary>The row the hint and the number buttons sit on: the page's own, else row 22.</summary>
    private int HintRow => _view.Page?.HintRow ?? NumberButtonRow;

    /// <summary>A printable key's digit, or null.</summary>
    private static char? Digit(string name, bool shift) =>
        DosKeys.Printable(name, shift) is { } c && char.IsAsciiDigit(c) ? c : null;

    /// <summary>One nudge of a step key, kept between zero and the most the request can hold.</summary>
    private void Step(TextRequest t, int delta)
    {
        // An empty or unparsable field counts as 0. NumberStyles.None accepts digits only.
        long typed = long.TryParse(_typed, NumberStyles.None, CultureInfo.InvariantCulture, out long v) ? v : 0;
        // Without a maximum the ceiling is the largest number of MaxLength digits. For example,
        // MaxLength 3 gives 999.
        long ceiling = t.Maximum ?? (long)Math.Pow(10, t.MaxLength) - 1;
        // Clamped to the range. With a ceiling of 999, 995 + 10 gives 999 and 3 - 10 gives 0.
        typed = Math.Clamp(typed + delta, 0, ceiling);
        _typed = typed.ToString(CultureInfo.InvariantCulture);
        // With a maximum, the money field is set to the stepped value so the two stay in
        // agreement.
        if (t.Maximum is { } max) (_money ??= new MoneyInput(max, t.MaxLength)).Set(_typed);
    }

    private bool DecideNumber(TextRequest t, ActionInput input, out object answer)
    {
        answer = null;
        if (input.NewInput is (InputDevice.Keyboard, { } key)
            && Digit(key, input.NewShiftHeld) is { } d)
        {
            // With a maximum the money field keeps the number; otherwise the digits are appended.
            if (t.Maximum is { } typed)
            {
                (_money ??= new MoneyInput(typed, t.MaxLength)).Key(d);
                // The money field decides how the digit changes the number, and the text copies
                // its result.
                _typed = _money.Typed;
            }
            else if (_typed.Length < t.MaxLength) _typed += d;
            // Digits and Backspace only edit. Only Confirm or Cancel answers.
            return false;
        }
        if (input.NewInput is (InputDevice.Keyboard, "Back"))
        {
            if (_money is not null) { _money.Backspace(); _typed = _money.Typed; }
            else if (_typed.Length > 0) _typed = _typed[..^1];
            return false;
        }
        // Confirm answers with the text as typed, which may be empty.
        if (input.Pressed(GameAction.Confirm)) { answer = _typed; return true; }
        // Cancel answers with an empty string.
        if (input.Pressed(GameAction.Cancel)) { answer = ""; return true; }
        if (input.Pressed(GameAction.MenuUp)) Step(t, +1);
        if (input.Pressed(GameAction.MenuDown)) Step(t, -1);
        if (input.Pressed(GameAction.MenuRight)) Step(t, +10);
        if (input.Pressed(GameAction.MenuLeft)) Step(t, -10);
        return false;
    }

    private GameAction? NumberClick(ScreenClick click)
    {
        if (click.Right) return GameAction.Cancel;
        // Only clicks on the hint row, where the buttons are drawn, count.
        if (_runner.Pending is not TextRequest t || click.Y / 8 != HintRow) return null;
        // The buttons start at column 1: -10 covers columns 1 to 3, -1 covers 5 to 6, +1 covers 8
        // to 9, +10 covers 11 to 13, and OK covers 15 to 16.
        if (WordAt(NumberButtons, click.X / 8 - 1) is { } c) switch (c)
            {
                case 0: Step(t, -10); break;
                case 1: Step(t, -1); break;
                case 2: Step(t, +1); break;
                case 3: Step(t, +10); break;
                // OK answers with the current text, just as Confirm does.
                case 4: Answer(_typed); break;
            }
        return null;
    }

    private void DrawPage(IndexedFrame f, CombatPage p, ActionInput input)
    {
        // The final flag is off while item-effect text is shown or a text question is pending.
        PageChrome.DrawBody(f, _font, p, _view.ItemEffectText is null && _runner.Pending is not TextRequest);
        AmigaView.DrawExtras(f, _font, p, Pictures);
        switch (_runner.Pending)
        {
            case PageRequest pr:
                if (pr.Prompt is { Length: > 0 }) Chrome.MenuPrompt(f, _font, 0, MenuRow, pr.Prompt, PromptColour);
                DrawEntries(f, pr.Entries, pr.Prompt?.Length ?? 0, _selected);
                // Recorded so a following pause can draw this menu again with its highlight.
                _pageMenu = pr;
                _pageEntry = _selected;
                _pageLast = pr;
                // The key hint on the page's hint row is shown only to pointer and gamepad users.
                if (input.LastDevice != InputDevice.Keyboard)
                    Text(f, 1, HintRow, Fit(PageHint(input, p.Rows.Count > 0), 38), 7);
                return;
            case DelayRequest:
                // Under a pause the last menu stays on row 24 while a box covers the page.
                bool covered = _view.ItemEffectText is not null || p.Box is not null;
                // A choice menu last drawn on a page takes precedence over the page's own menu.
                if (covered && _pageLast is ChoiceRequest last && !AmigaView.On)
                {
                    if (last.MenuPrompt is { Length: > 0 })
                        Chrome.MenuPrompt(f, _font, 0, MenuRow, last.MenuPrompt, last.MenuPromptColour ?? PromptColour);
                    DrawEntries(f, last.Items, MenuStart(last), _pageChoiceEntry);
                    return;
                }
                if (covered && _pageMenu is { } menu && !AmigaView.On)
                {
                    if (menu.Prompt is { Length: > 0 }) Chrome.MenuPrompt(f, _font, 0, MenuRow, menu.Prompt, PromptColour);
                    DrawEntries(f, menu.Entries, menu.Prompt?.Length ?? 0, _pageEntry);
                    return;
                }
                // When nothing covers the page, the page's message goes on row 24 instead.
                if (_view.PageMessage is { } message) Text(f, 0, MenuRow, Fit(message, 40), 10);
                return;
            case ChoiceRequest { Vertical: true }:
                return;
            case ChoiceRequest c:
                if (c.MenuPrompt is { Length: > 0 })
                    Chrome.MenuPrompt(f, _font, 0, MenuRow, c.MenuPrompt, c.MenuPromptColour ?? PromptColour);
                DrawEntries(f, c.Items, MenuStart(c), _selected);
                // Recorded so a pause that covers the page can draw this menu again.
                _pageLast = c;
                _pageChoiceEntry = _selected;
                return;
            case TextRequest t when !t.Numeric && _letters is not null:
                // Row 24 is cleared, then shows the prompt, the typed text and an underscore
                // caret.
                Chrome.Clear(f, 0, MenuRow, 40);
                if (AmigaView.On && Chrome.AmigaGadget is { } gadget)
                    gadget.Requester(f, _font, t.Prompt.ToUpperInvariant(), _letters.Typed, t.MaxLength + 1);
                else
                    Text(f, 0, MenuRow, Fit(t.Prompt.ToUpperInvariant() + " " + _letters.Typed + "_", 40), 15);
                // Keyboard users type directly, so the letter grid is not drawn for them.
                if (input.LastDevice == InputDevice.Keyboard) return;
                // Rows 13 to 18 are cleared first so page text does not show through the grid.
                for (int row = 13; row <= 18; row++) Chrome.Clear(f, 1, row, 38);
                _letters.Draw(f, _font);
                return;
            case TextRequest t:
                if (AmigaView.On && Chrome.AmigaGadget is { } numberGadget)
                {
                    Chrome.Clear(f, 0, MenuRow, 40);
                    numberGadget.Requester(f, _font, AmigaView.Case(t.Prompt), _money?.Shown ?? _typed, t.MaxLength + 1);
                }
                else
                {
                    // The prompt is drawn in colour 10, and the number follows straight after it
                    // in colour 15.
                    string prompt = Fit(t.Prompt + " ", 40);
                    Text(f, 0, MenuRow, prompt, 10);
                    Text(f, prompt.Length, MenuRow, Fit(_money?.Shown ?? _typed, 40 - prompt.Length), 15);
                }
                // The clickable step buttons are drawn only when the last device was not the
                // keyboard.
                if (input.LastDevice != InputDevice.Keyboard)
                {
                    int col = 1;
                    foreach (string button in NumberButtons)
                    {
                        Text(f, col, HintRow, button, 15);
                        col += button.Length + 1;
                    }
                }
                return;
        }
    }

    private void DrawEntries(IndexedFrame f, IReadOnlyList<string> words, int start, int selected)
    {
        int col = start;
        for (int i = 0; i < words.Count; i++)
        {
            string s = words[i];
            // Drawing stops at the first empty word, or at the first word that would run past
            // column 40.
            if (s.Length == 0 || col + s.Length > 40) break;
            // The first letter, the entry's key, is always drawn bright.
            Text(f, col, MenuRow, s[..1], 15);
            // The highlighted word is drawn bright unless an Amiga gadget draws the highlight
            // instead.
            Text(f, col + 1, MenuRow, s[1..], i == selected && Chrome.AmigaGadget is null ? (byte)15 : (byte)10);
            if (i == selected) Chrome.AmigaGadget?.Entry(f, col, MenuRow, s);
            col += s.Length + 1;
        }
    }

    private static string PageHint(ActionInput input, bool rows)
    {
        // Mouse users get click instructions. Others get the gamepad labels of the bound actions.
        if (input.LastDevice == InputDevice.Mouse)
            return rows ? "CLICK A ROW, THEN A WORD BELOW" : "CLICK A WORD BELOW";
        string L(GameAction a) => PromptLabels.For(input.Bindings, a, InputDevice.Gamepad);
        // The row part is left out when the page has no rows.
        return (rows ? "UP/DOWN ROW " : "") + $"LEFT/RIGHT {L(GameAction.Confirm)} OK {L(GameAction.Cancel)} BACK";
    }

    public void Draw(IndexedFrame f, ActionInput input)
    {
        // Sync first, so a request that arrived since the last update is drawn with fresh state.
        Sync();
        // Marks that the current pause has been seen, so its timer may now end it.
        _drawn = true;
        // A pending list owns the whole screen.
        if (_runner.Pending is ListRequest list)
        {
            _list.Draw(f, _font, list, input, true);
            if (list.Grey) Palette(f);
            return;
        }
        // During a pause the kept list stays behind the page's message.
        if (_runner.Pending is DelayRequest && _view.KeptList is { } kept && _view.PageMessage is { } pm)
        {
            _list.Draw(f, _font, kept, input, false);
            Chrome.Clear(f, 0, 24, 40);
            Text(f, 0, 24, Fit(pm, 40), 10);
            if (kept.Grey) Palette(f);
            return;
        }
        // A page covers the map, the panel and the lines.
        if (_view.Page is { } page)
        {
            DrawPage(f, page, input);
            DrawItemEffectText(f);
            if (page.Grey) Palette(f);
            return;
        }
        // The plain fight screen: frame, map, panel, then the lines on rows 23 and 24.
        f.Clear(0);
        DrawFrame(f);
        DrawMap(f);
        DrawPanel(f);
        DrawLines(f, input);
        DrawItemEffectText(f);
        Palette(f);
    }

    /// <summary>Colours 0 and 8 trade places; with the Amiga's ground fill, 0 and the frame's
    /// zero become the fill instead.</summary>
    private void Palette(IndexedFrame f)
    {
        // Without an Amiga ground fill, colours 0 and 8 are simply swapped.
        if (_art.AmigaGround is not byte fill) { SwapGrey(f); return; }
        // -1 matches no pixel value, so without a frame zero only colours 0 and 8 change.
        int zero = Chrome.AmigaFrame?.Zero ?? -1;
        var p = f.Pixels;
        for (int i = 0; i < p.Length; i++)
            p[i] = p[i] switch { 0 => fill, 8 => (byte)0, _ when p[i] == zero => fill, _ => p[i] };
    }

    private void DrawItemEffectText(IndexedFrame f)
    {
        if (_view.ItemEffectText is not { } tw) return;
        // A box over rows 16 to 23, whose inside rows 17 to 22 are cleared before the text runs
        // are drawn there.
        Chrome.Box(f, 0, 16, 39, 23);
        for (int row = 17; row <= NumberButtonRow; row++) Chrome.Clear(f, 1, row, 38);
        Chrome.TextRuns(f, _font, tw.Runs(17, NumberButtonRow));
    }

    public static void SwapGrey(IndexedFrame f)
    {
        // Every pixel of colour 0 becomes 8, and every pixel of 8 becomes 0.
        var p = f.Pixels;
        for (int i = 0; i < p.Length; i++)
            p[i] = p[i] switch { 0 => (byte)8, 8 => (byte)0, _ => p[i] };
    }

    private static void DrawFrame(IndexedFrame f)
    {
        // With an Amiga frame, two boxes are drawn: the map side up to column 22 and the panel
        // side from 22 to 39.
        if (Chrome.AmigaFrame is not null) { Chrome.Box(f, 0, 0, 22, 22); Chrome.Box(f, 22, 0, 39, 22); return; }
        // Lines on rows 0 and 22 and on columns 0, 22 and 39 divide the map from the panel above
        // the text rows.
        Chrome.HLine(f, 0, 0, 39);
        Chrome.HLine(f, 22, 0, 39);
        Chrome.VLine(f, 0, 0, 22);
        Chrome.VLine(f, 22, 0, 22);
        Chrome.VLine(f, 39, 0, 22);
        // The corners get the frame's braid as well, so the edge doesn't end in a dashed stub.
        foreach (var (x, y) in new[] { (0, 0), (22, 0), (39, 0), (0, 22), (22, 22), (39, 22) })
            Chrome.BraidCell(f, x, y, true);
    }

    private void DrawMap(IndexedFrame f)
    {
        // Every drawing on the map is clipped to the 7x7 square area.
        var clip = (MapX, MapY, MapX + Squares * Square, MapY + Squares * Square);
        if (_view.Fight?.Map is not CombatMap map) return;
        var arena = map.Arena;
        for (int gy = 0; gy < Squares; gy++)
            for (int gx = 0; gx < Squares; gx++)
            {
                // Grid cell (gx,gy) shows arena cell (ViewX+gx, ViewY+gy). Cells outside the arena
                // stay black.
                int x = _view.ViewX + gx, y = _view.ViewY + gy;
                if (!CombatArena.InArena(x, y)) continue;
                // Ground held by the view overrides the arena's own code for that cell.
                byte code = _view.HeldGround is { } held && held.TryGetValue((x, y), out byte heldCode)
                    ? heldCode : arena[x, y];
                if (_art.Ground(map.Tables.Tile(code), _view.Dungeon) is { } tile)
                    CombatArt.Draw(f, tile, MapX + gx * Square, MapY + gy * Square, false, clip, true);
            }
        // A large cursor covers up to four cells. IconCell moves cx and cy by reference and
        // reports whether each cell is used. Only cells in view are drawn.
        if (_view.Cursor is { } mark)
        {
            int cx = 0, cy = 0;
            for (int c = 0; c < 4; c++)
                if (map.Tables.IconCell(_view.CursorSize, c, ref cx, ref cy)
                    && _view.InView(mark.X + cx, mark.Y + cy))
                    DrawCursor(f, (mark.X + cx, mark.Y + cy), clip);
        }
        // Creatures are drawn after the ground and cursor, so they sit on top of both.
        foreach (var c in _view.Fight.List)
        {
            if (!map.OnMap(c)) continue;
            var (x, y) = map.Position(c);
            if (Icon(c, _view.Attacking.Contains(c)) is not { } art) continue;
            // Screen pixel of the creature's cell relative to the view's top-left corner.
            int px = MapX + (x - _view.ViewX) * Square, py = MapY + (y - _view.ViewY) * Square;
            CombatArt.Draw(f, art, px, py, Mirrored(c), clip, false);
        }
        // The hit marker uses sprite 11 and can cover up to four cells, like the cursor.
        if (_view.HitMarker is { } hm && _art.Sprite(11) is { } star)
        {
            int mx = 0, my = 0;
            for (int c = 0; c < 4; c++)
                if (map.Tables.IconCell(_view.HitMarkerSize, c, ref mx, ref my)
                    && _view.InView(hm.X + mx, hm.Y + my))
                    CombatArt.Draw(f, star, MapX + (hm.X + mx - _view.ViewX) * Square,
                        MapY + (hm.Y + my - _view.ViewY) * Square, false, clip, true);
        }
        if (_view.Flash is (var fx, var fy, var fs, var fm) && _art.Sprite(fs) is { } spark)
            CombatArt.Draw(f, spark, MapX + (fx - _view.ViewX) * Square, MapY + (fy - _view.ViewY) * Square, fm, clip, false);
        // The flying shape's position is in 8-pixel steps from the map origin and is not offset by
        // the view.
        if (_view.Flying is (var tx, var ty, var ts, var tm) && _art.Sprite(ts) is { } shape)
            CombatArt.Draw(f, shape, MapX + tx * 8, MapY + ty * 8, tm, clip, false);
    }

    /// <summary>Whether a sprite is drawn facing the other way.</summary>
    private bool Mirrored(EclCharacter c)
    {
        var fight = _view.Fight;
        // Byte 9 of the creature's record, when between 4 and 7, flips the sprite.
        return fight is not null && fight.Record(c)[9] is >= 4 and <= 7;
    }

    private CombatPicture Icon(EclCharacter c, bool attack)
    {
        // Creatures whose Npc value is 128 or more, other than 179, and whose record byte 19 is
        // non-zero (or when there is no fight), are drawn as monsters. The others use the party's
        // art.
        if (c[CombatRules.Npc] >= 128 && c[CombatRules.Npc] != 179
            && (_view.Fight is not { } fight || fight.Record(c)[19] != 0))
            return _view.IconPictures.TryGetValue(c[191], out int icv)
                ? _art.Monster(icv & 255, attack, icv >> 8) ?? _art.Monster(icv & 255, false, icv >> 8)
                : null;
        return _art.Party(c, attack);
    }

    private void DrawCursor(IndexedFrame f, (int X, int Y) sq, (int X1, int Y1, int X2, int Y2) clip)
    {
        int ox = MapX + (sq.X - _view.ViewX) * Square, oy = MapY + (sq.Y - _view.ViewY) * Square;
        for (int y = 0; y < Square; y++)
            for (int x = 0; x < Square; x++)
            {
                int px = ox + x, py = oy + y;
                if (px < clip.X1 || py < clip.Y1 || px >= clip.X2 || py >= clip.Y2) continue;
                // The cursor is a bevelled square. The top row and the left two columns are colour
                // 15, the bottom row and the right two columns are 8, and the inside is 7.
                byte c = y == 0 ? (x == 23 ? (byte)8 : (byte)15)
                    : y == 23 ? (x == 0 ? (byte)15 : (byte)8)
                    : x < 2 ? (byte)15 : x >= 22 ? (byte)8 : (byte)7;
                f[px, py] = c;
            }
    }

    /// <summary>The creature the panel shows: the one under the cursor while aiming, the
    /// shown character otherwise.</summary>
    public EclCharacter PanelCreature() =>
        _runner.Pending is CombatCursorRequest cr ? cr.View.Creature : _view.Shown;

    private void DrawPanel(IndexedFrame f)
    {
        // While aiming, the panel shows the creature under the cursor.
        var me = PanelCreature();
        if (me is not null)
        {
            // Name, hit points and armour as last shown for this creature, else as they are now.
            var lines = _view.ShownLines is { } shownLines && ReferenceEquals(shownLines.Item1, me)
                ? shownLines : (me, CombatChooser.NameColour(me), me[FightRules.Hp]);
            var (_, nameColour, hitsWas) = lines;
            // The armour value and weapon are likewise those last shown for this creature, else
            // read now.
            var gear = _view.ShownGear is { } shownGear && ReferenceEquals(shownGear.Item1, me)
                ? shownGear
                : (me, me[FightRules.Ac], _view.Fight is { } g ? FightRules.Equipment(me, g.Items)[0] : null);
            var (_, armourWas, gearWas) = gear;
            // Name on row 1, cut to the panel's 16 columns.
            Whole(f, PanelCol, 1, Fit(AmigaView.Case(me.Name), 16), nameColour);
            string hp = _text[CombatMsg.PanelHitpoints].Trim() + " ";
            Whole(f, PanelCol, 3, Fit(hp.TrimEnd(), 16), 10);
            // The hit points follow the label. They use a different colour when below the
            // creature's value in slot 50. The Amiga font is tried first, and the standard glyphs
            // are used if it does not draw.
            if (hp.Length < 16
                && !_font.DrawAmiga(f, (PanelCol + hp.Length) * 8, 3 * 8,
                    Fit(hitsWas.ToString(CultureInfo.InvariantCulture), 16 - hp.Length),
                    hitsWas < me[50] ? 8 : 10))
                Text(f, PanelCol + hp.Length, 3, Fit(hitsWas.ToString(CultureInfo.InvariantCulture), 16 - hp.Length),
                    hitsWas < me[50] ? (byte)14 : (byte)10);
            string acl = _text[CombatMsg.PanelAc].Trim();
            Whole(f, PanelCol, 5, Fit(acl, 16), 10);
            // AC is shown as 60 minus the stored value. For example, a stored 50 is shown as 10.
            if (acl.Length + 1 < 16)
                Whole(f, PanelCol + acl.Length + 1, 5,
                    Fit((60 - armourWas).ToString(CultureInfo.InvariantCulture), 15 - acl.Length),
                    10);
            // The weapon's name on rows 7-9, typed out up to the view's count.
            int row = 5;
            if (gearWas is not null)
            {
                var w = new TextWindow(PanelCol, 7, 38, 9);
                w.PrintIn(PanelCol, 7, 38, 9, ItemNames.Compose(gearWas, _itemWord), true, 10);
                row = w.Row;
                // Only the first WeaponTyped characters of the name are drawn, and all of them
                // when the view gives no count.
                int shown = _view.WeaponTyped ?? int.MaxValue;
                for (int y = 7; y <= 9; y++) for (int x = PanelCol; x <= 38; x++)
                {
                    var (c, color) = w.Cell(y, x);
                    if (c == '\0') continue;
                    if (shown-- > 0) Chrome.Glyphs(f, _font, x, y, c.ToString(), color);
                }
            }
            // The status line goes two rows below the last row used, so it goes on row 7 when
            // there is no weapon.
            int status = row + 2;
            // While the cursor is up, the status is always read live rather than from the view's
            // record.
            var statusWas = _runner.Pending is not CombatCursorRequest
                && _view.ShownStatus is { } shownStatus && ReferenceEquals(shownStatus.Item1, me)
                ? shownStatus : default;
            // The line is skipped when the panel row has been cleared a different number of times
            // than when the status was recorded.
            bool retained = statusWas.Item1 is not null && status < statusWas.Item5.Length
                && _view.Panel.RowClears(status) != statusWas.Item5[status];
            var (inPlay, statusCode, helpless) = statusWas.Item1 is null
                ? (me[FightRules.InPlay], me[FightRules.Status], FightRules.IsHelpless(me))
                : (statusWas.Item2, statusWas.Item3, statusWas.Item4);
            // A creature in play shows the helpless text or nothing. One out of play shows its
            // status name, if StatusName gives one.
            string line = retained ? null
                : inPlay != 0 ? (helpless ? _text[CombatMsg.PanelHelpless] : null)
                : StatusName(statusCode) is { } name ? AmigaView.Case(name) : null;
            // The status is drawn only if it still fits above row 22.
            if (line != null && status <= 21)
                Text(f, PanelCol, status, Fit(line, 16), 15);
        }
        // The panel's own text runs on rows 1 to 21 are drawn over whatever was drawn above.
        Chrome.TextRuns(f, _font, _view.Panel.Runs(1, 21));
    }

    /// <summary>Text in the font's own glyphs, and where that does not draw, in the standard ones.</summary>
    private void Whole(IndexedFrame f, int col, int row, string s, byte colour)
    {
        // DrawString reports false when the font cannot draw the text, and the standard glyphs
        // draw it instead.
        if (!_font.DrawString(f, col * 8, row * 8, s, colour, 0)) Text(f, col, row, s, colour);
    }

    private void DrawLines(IndexedFrame frame, ActionInput input)
    {
        // The status line on row 23 appears only while watching, aiming or moving by hand.
        if (_view.StatusLine is { } status
            && _view.Mode is CombatMode.Watch or CombatMode.Aim or CombatMode.Manual)
            Text(frame, 0, StatusRow, Fit(status, 40), 10);
        // The move prompt takes row 24 only when no request is pending or during a pause.
        if (_view.MovePrompt is { } move && _runner.Pending is null or DelayRequest)
            Text(frame, 0, MenuRow, Fit(move, 40), 10);
        switch (_runner.Pending)
        {
            case DelayRequest:
                // During a pause the page's message, or else the last menu if nothing has written row 24 since.
                if (_view.PageMessage is { } message)
                {
                    Text(frame, 0, MenuRow, Fit(message, 40), 10);
                    return;
                }
                // The last horizontal menu is drawn again only if there is no move prompt and row
                // 24 has had no writes since it was recorded.
                if (_view.MovePrompt is null && _staleMenu is { } menu
                    && menu.Row24Writes == _view.Row24Writes && !AmigaView.On)
                {
                    DrawMenu(frame, menu.Menu, menu.Selected);
                    return;
                }
                // The cursor menu is redrawn under the same conditions as the horizontal menu.
                if (_view.MovePrompt is null && _staleCursor is { } cursor
                    && cursor.Row24Writes == _view.Row24Writes && !AmigaView.On)
                    DrawCursorMenu(frame, cursor.Menu, cursor.Selected);
                break;
            case CombatMoveRequest m:
                // Row 24 shows the movement left. Pointer and gamepad users also get the move hint
                // on row 23.
                Text(frame, 0, MenuRow, Fit(_text[CombatMsg.MoveLeft] + m.MovementLeft.ToString(CultureInfo.InvariantCulture), 40), 10);
                if (input.LastDevice != InputDevice.Keyboard)
                    Text(frame, 0, StatusRow, Fit(MoveHint(input), 40), 7);
                break;
            case CombatCursorRequest cr:
                DrawCursorMenu(frame, cr, _selected);
                break;
            case ChoiceRequest c when !c.Vertical:
                DrawMenu(frame, c, _selected);
                // Recorded with the current row-24 write count, for redrawing during a later
                // pause.
                _staleMenu = (c, _selected, _view.Row24Writes);
                // While aiming, gamepad users see the bumper hint at the panel's foot.
                if (_view.Mode == CombatMode.Aim && input.LastDevice == InputDevice.Gamepad)
                    Text(frame, 23, 23, Fit("LB/RB: PREV/NEXT", 17), 7);
                if (IsMainMenu(c) && input.LastDevice != InputDevice.Keyboard)
                    Text(frame, 0, StatusRow, Fit(AltHint(input), 40), 7);
                break;
            case KeyRequest:
                // The prompt names the gamepad's A button or any key, depending on the last device
                // used.
                Text(frame, 0, MenuRow, input.LastDevice == InputDevice.Gamepad ? "PRESS A" : "PRESS A KEY", PromptColour);
                break;
        }
    }

    private void DrawCursorMenu(IndexedFrame f, CombatCursorRequest cr, int selected)
    {
        string prompt = _text[CombatMsg.UseCursorKeys];
        Chrome.MenuPrompt(f, _font, 0, MenuRow, prompt, PromptColour);
        int col = prompt.Length;
        var items = CursorItems(cr);
        if (AmigaView.On)
        {
            // The Amiga view draws the commands with the exploring screen's menu line.
            ExploreScreen.DrawLine(f, _font, [.. items.Select(it => it.Text)], selected, col);
            return;
        }
        for (int i = 0; i < items.Count; i++)
        {
            string s = items[i].Text;
            // Commands that would pass column 40 are left off.
            if (col + s.Length > 40) break;
            Text(f, col, MenuRow, s[..1], 15);
            Text(f, col + 1, MenuRow, s[1..], i == selected && Chrome.AmigaGadget is null ? (byte)15 : (byte)10);
            if (i == selected) Chrome.AmigaGadget?.Entry(f, col, MenuRow, s);
            col += s.Length + 1;
        }
    }

    private void DrawMenu(IndexedFrame f, ChoiceRequest c, int selected)
    {
        int col = MenuStart(c);
        if (c.MenuPrompt is { Length: > 0 })
            Chrome.MenuPrompt(f, _font, 0, MenuRow, c.MenuPrompt, c.MenuPromptColour ?? PromptColour);
        if (AmigaView.On)
        {
            ExploreScreen.DrawLine(f, _font, c.Items, selected, col, null, null, c.ScriptText);
            return;
        }
        for (int i = 0; i < c.Items.Count; i++)
        {
            string s = c.Items[i];
            if (col + s.Length > 40) break;
            // An empty item draws nothing but keeps its column, as WordAt counts it.
            if (s.Length == 0) { col++; continue; }
            Text(f, col, MenuRow, s[..1], 15);
            Text(f, col + 1, MenuRow, s[1..], i == selected && Chrome.AmigaGadget is null ? (byte)15 : (byte)10);
            if (i == selected) Chrome.AmigaGadget?.Entry(f, col, MenuRow, s);
            col += s.Length + 1;
        }
    }

    /// <summary>The fight's main command menu, the one the extra keys on row 23 belong to.</summary>
    private bool IsMainMenu(ChoiceRequest c) => _view.Mode == CombatMode.Menu && c.MenuPrompt is null;
    /// <summary>
    /// The words and answers come from AltKeys, so clicks and hints follow the Amiga setting.
    /// </summary>
    private static string[] AltWords => AltKeys(AmigaView.On).Words;
    /// <summary>
    /// The prefix's length is where the clickable words begin on row 23.
    /// </summary>
    private static string AltPrefix => AmigaView.On ? "KEYS: " : "ALT: ";
    private static int AltWordsStart => AltPrefix.Length;
    private static int[] AltAnswers => AltKeys(AmigaView.On).Answers;

    /// <summary>The extra fight keys and their answers: MAGIC and ALL-QUICK, and ALT-X except on
    /// the Amiga.</summary>
    internal static (string[] Words, int[] Answers) AltKeys(bool amiga) => amiga
        ? (["MAGIC", "ALL-QUICK"], [-10, -11])
        : (["MAGIC", "ALL-QUICK", "ALT-X"], [-10, -11, -12]);

    private static string AltHint(ActionInput input)
    {
        string L(GameAction a) => PromptLabels.For(input.Bindings, a, InputDevice.Gamepad);
        // Mouse users see the clickable words. Others see the buttons bound to each extra key.
        if (input.LastDevice == InputDevice.Mouse)
            return AltPrefix + string.Join(' ', AltWords);
        string hint = L(GameAction.FightQuickMagic) + " MAGIC " + L(GameAction.FightAllQuick) + " ALL QUICK";
        return AmigaView.On ? hint : hint + " " + L(GameAction.FightAltX) + " ALT-X";
    }

    private static string MoveHint(ActionInput input)
    {
        // Mouse users get click instructions. Others get the gamepad labels for ending, undoing
        // and the diagonal stick.
        if (input.LastDevice == InputDevice.Mouse)
            return "CLICK A SQUARE BESIDE IT. RIGHT: UNDO";
        string C(GameAction a) => PromptLabels.For(input.Bindings, a, InputDevice.Gamepad);
        return C(GameAction.Confirm) + " END " + C(GameAction.Cancel) + " UNDO RSTICK DIAGONAL";
    }

    private void Text(IndexedFrame f, int col, int row, string s, byte colour) =>
        Chrome.Text(f, _font, col, row, s, colour);

    /// <summary>
    /// Cuts text to n characters. For example, Fit("ABCDEF", 4) gives "ABCD", and shorter text is
    /// left as it is.
    /// </summary>
    private static string Fit(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>The number buttons: the step keys' nudges and OK.</summary>
    private static readonly string[] NumberButtons = ["-10", "-1", "+1", "+10", "OK"];
}
