using System.Diagnostics;
using GoldBox.Client.Audio;
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Data.Por;

namespace GoldBox.Client.Screens;

/// <summary>The start-up screens in place: menus and questions, with the character
/// sheets on the left and the party list above the menu. A choice is typed as its
/// letter as well as picked with the arrows; typed text (names, amounts) is keys
/// again. Fixed view, whatever size the window is.</summary>
public sealed class PartyMenuScreen(PartyMenuFlow flow, ScriptRunner runner, IScreenHost host,
    TextFont font, ClientResources resources, ClientArt art, Func<PorGame, IScreen> explore) : IScreen
{
    private readonly PartyMenuFlow _flow = flow;
    private readonly ScriptRunner _runner = runner;
    private readonly IScreenHost _host = host;
    private readonly TextFont _font = font;
    private readonly ClientResources _resources = resources;
    private readonly ClientArt _art = art;
    private readonly Func<PorGame, IScreen> _explore = explore;
    /// <summary>Text rows: the prompt row, the first menu item row and the first
    /// party row.</summary>
    private const int MenuRow = 24, ItemsRow = 12, RosterRow = 4;
    const byte PromptColour = 13;

    /// <summary>Where the portrait head and body ids start in the program's data.</summary>
    public const int HeadTable = 10351, BodyTable = 10365;

    /// <summary>The picture disk the portraits are read from.</summary>
    public const int PortraitDisk = 3;

    /// <summary>The request on screen, and the page a question is drawn over.</summary>
    private PlayerRequest? _shown, _background;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private TimeSpan _delayEnd;
    private readonly ListPage _list = new() { Shared = flow.Highlight };
    private int _selected;
    private int _word;
    private string _typed = "";
    private MoneyInput? _money;
    private object? _clickAnswer;
    private bool _hasClick;

    /// <summary>The name entry grid's characters, in cell order.</summary>
    private const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 -.";
    private const int GridCols = 13, GridRow = 14;

    /// <summary>The last answered choice over a talk page, shown while a delay follows it.</summary>
    private (ChoiceRequest, int)? _talkChoice;

    /// <summary>The menu's picture, handed to the exploration screen that follows.</summary>
    private byte[]? _menuPage;

    /// <summary>The game's program data: portrait ids and message texts.</summary>
    public PorProgramData? Program { get; init; }

    /// <summary>True when this screen is drawn over another screen and is popped
    /// once its requests are answered.</summary>
    public bool Overlay { get; init; }

    /// <summary>The option groups the control menu offers, if any.</summary>
    public IReadOnlyList<OptionGroup>? OptionGroups { get; init; }

    /// <summary>The sound settings handed to the control menu.</summary>
    public SoundSetting? Sound { get; init; }

    /// <summary>A request that draws a page of its own rather than a question.</summary>
    public static bool IsPage(PlayerRequest? r) => r is PickRequest or SheetRequest or IconRequest or ModifyRequest or CharacterPageRequest;

    /// <summary>Opens the character roster from the control menu.</summary>
    public Func<IScreen>? Characters { get; init; }

    /// <summary>The word setting handed to the control menu.</summary>
    public WordSetting? StartWord { get; init; }

    public string? Problem { get; private set; }

    public void Update(ActionInput input)
    {
        // The control menu opens whatever is on screen.
        if (input.Pressed(GameAction.Controls))
        {
            // Checked before anything else, so the control menu opens over any request and no
            // answer is taken this frame.
            _host.Push(new ControlsScreen(_font, _host, _art, StartWord, Sound) { Characters = Characters, Options = OptionGroups is { Count: > 0 } groups ? () => new OptionsScreen(_font, _host, groups) : null });
            return;
        }
        if (HandOver()) return;
        Sync();
        if (_runner.Pending is not { } r) return;
        input.ReadingKeys(r is not DelayRequest { ReportInput: false }, r is not (KeyRequest { AsMenu: true } or TextRequest));
        if (Answer(r, input) is { } reply)
        {
            // A choice answered over a talk page stays on the prompt row while a delay follows.
            if (r is ChoiceRequest { Vertical: false } ch && _flow.TextOverPage != null && reply.Value is int i && i >= 0 && i < ch.Items.Count)
                _talkChoice = (ch, i);
            else if (r is DelayRequest dr && dr.BottomLine.HasValue)
            { } // the delay's own bottom line keeps the choice
            else _talkChoice = null;
            // The talk choice is recorded before answering, because answering moves the runner on
            // to its next request.
            _runner.Answer(reply.Value);
            // A script fault stops the game and shows its message.
            if (_runner.Fault is { } gameEnded)
            {
                Console.Error.WriteLine($"party menu: {gameEnded}");
                Problem = "ERROR: " + gameEnded.Message.ToUpperInvariant();
            }
            // Checked again straight after answering, so a started game, a left overlay or an
            // ended script takes effect in this same frame.
            HandOver();
        }
    }

    /// <summary>True once this screen has handed over: an overlay pops when the
    /// script leaves its pages, a started game turns into its exploration screen,
    /// and a finished script quits.</summary>
    private bool _switched;

    private bool HandOver()
    {
        // After one hand-over every later call stops here, so the screen is never popped or
        // replaced twice.
        if (_switched) return true;
        if (Overlay)
        {
            // Pages, and questions asked over a page, keep the overlay up.
            var req = _runner.Pending;
            var over = _background is SheetRequest { IsView: true } or CharacterPageRequest;
            // The overlay stays while any of these holds. The `or` patterns bind inside each `is`,
            // so `over && req is KeyRequest {…} or TextRequest` needs over for both kinds.
            if (IsPage(req) || over && req is KeyRequest { Prompt.Length: > 0 } or TextRequest
                || _background is CharacterPageRequest { PickRows: true } && req is DelayRequest { BottomLine: { } }
                || _background is CharacterPageRequest && _flow.TextOverPage != null && req is ChoiceRequest { Vertical: false } or DelayRequest or KeyRequest
                || !over && req is TextRequest or ChoiceRequest or KeyRequest && _background is not null and not IconRequest
                || _flow.PickScreen && req is ChoiceRequest { PartySelect: true } or DelayRequest or KeyRequest) return false;
            _switched = true;
            _host.Pop();
            return true;
        }
        if (_flow.Started is { } game)
        {
            _switched = true;
            // The menu picture is passed on only when the next screen is an ExploreScreen.
            var next = _explore(game); // into the game, as its own screen
            if (next is ExploreScreen exploreScreen) exploreScreen.PartyMenuPage = _menuPage;
            _host.Replace(next);
            return true;
        }
        // While a fault message is shown the screen stays up instead of quitting, so the message
        // can be read.
        if (!_runner.Busy && Problem == null)
        {
            _switched = true;
            _host.Quit(); // the script has ended
            return true;
        }
        return false;
    }

    private static ListRequest? AsList(PlayerRequest? r) => r as ListRequest ?? (r as PickRequest)?.List;

    private void Sync()
    {
        var r = _runner.Pending;
        // Compared by reference, so only a new request object resets the cursors. Calling this
        // from Update, Hover, MapClick and Draw in one frame changes nothing after the first call.
        if (ReferenceEquals(r, _shown)) return;
        _shown = r;
        _selected = 0;
        _word = 0;
        _typed = "";
        _money = null;
        _hasClick = false;
        // A page is kept as the background of the questions that follow it.
        if (r is PartyMenuRequest or PickRequest or SheetRequest or IconRequest or ModifyRequest or CharacterPageRequest)
        {
            _background = r;
            // A new page ends the party pick screen.
            _flow.PickScreen = false;
        }
        // Page.Selected is written back on every PageKeys and lit draw, so the page's row survives
        // a question asked over it.
        if (r is CharacterPageRequest cpReq) _selected = cpReq.Page.Selected; // the page keeps its cursor row
        // The delay's end is fixed when the request is first seen, so the repeated Syncs never
        // stretch it.
        if (r is DelayRequest d) _delayEnd = _clock.Elapsed + d.Duration;
        if (AsList(r) is { } list)
        {
            _list.Sync(list);
            if (list.SharedHighlight) _list.SetAction(list, _flow.Highlight.Start(list.Actions.Count));
            else _flow.Highlight.Index = _list.SelectedAction;
        }
        // A choice with a preset Selected writes it into the shared highlight and takes the same
        // value as its word.
        _word = r switch
        {
            PartyMenuRequest => _flow.Highlight.Start(0),
            SheetRequest s => _flow.Highlight.Start(s.Actions.Count),
            CharacterPageRequest => _flow.Highlight.Start(0),
            IconRequest ic => _flow.Highlight.Start(ic.Actions.Count),
            ModifyRequest md => _flow.Highlight.Start(md.Actions.Count),
            ChoiceRequest { Selected: > 0 } cr => _flow.Highlight.Index = cr.Selected,
            ChoiceRequest cr => _flow.Highlight.Start(cr.Items.Count),
            _ => 0,
        };
    }

    /// <summary>A single character typed on the keyboard this frame.</summary>
    private static bool Key(ActionInput input, out char key)
    {
        key = '\0';
        // Only one-character key names count, such as "A". Names like "D2" or "Enter" do not.
        if (input.NewInput is (InputDevice.Keyboard, { Length: 1 } name)) { key = name[0]; return true; }
        return false;
    }

    /// <summary>The answer to the pending request, once the input gives one.</summary>
    private Reply? Answer(PlayerRequest request, ActionInput input)
    {
        // A click supplies its answer directly.
        if (_hasClick) { _hasClick = false; return new Reply(_clickAnswer); }
        var list = AsList(request) ?? request;
        if (list is PartyMenuRequest pm)
        {
            var n = pm.Items.Count;
            // Up/Down step the cursor without answering; the member keys step the party.
            if (input.Pressed(GameAction.MenuUp)) _selected = (_selected + n - 1) % n;
            if (input.Pressed(GameAction.MenuDown)) _selected = (_selected + 1) % n;
            // -2 steps to the previous member, -3 to the next.
            if (input.Pressed(GameAction.PreviousMember)) return new Reply(-2);
            if (input.Pressed(GameAction.NextMember)) return new Reply(-3);
            // Home and End on the keypad step between members too.
            if (DosKeys.KeypadFlagCode(input) is { } pk && pk is 0x47 or 0x4F)
                return new Reply(pk == 0x47 ? -2 : -3);
            if (input.Pressed(GameAction.Confirm)) return new Reply(_selected);
            if (input.Pressed(GameAction.Cancel)) return new Reply(PartyMenuFlow.OtherKey);
            if (input.Pressed(GameAction.HallJ)) return new Reply('J');
            if (Key(input, out var ch))
            {
                // A letter takes the item that starts with it; the other command letters
                // go to the script as a key.
                for (var i = 0; i < n; i++)
                    if (char.ToUpperInvariant(pm.Items[i].Item1[0]) == ch) return new Reply(i);
                // Command letters that match no item, and space, go to the script as OtherKey. Any
                // other letter is ignored.
                if ("CDMTVARLSBEJ".Contains(ch) || ch == ' ') return new Reply(PartyMenuFlow.OtherKey);
            }
            return null;
        }
        if (list is DelayRequest delay)
        {
            if (delay.ReportInput)
            {
                // Reporting delays answer true on any input and false once the time runs out.
                if (input.NewInput is not null || input.Pressed(GameAction.Confirm) || input.Pressed(GameAction.Cancel)) return new Reply(true);
                return _clock.Elapsed >= _delayEnd ? new Reply(false) : null;
            }
            if (_clock.Elapsed >= _delayEnd || input.SkipsPause) return new Reply(null);
            return null;
        }
        if (list is ListRequest br)
        {
            var lr = _list.Update(br, input);
            if (lr is null) return null;
            // An answered action inside the word range becomes the shared highlight. Anything
            // else, such as a negative action, keeps the list's own selected action lit.
            _flow.Highlight.Index = lr.Action is >= 0 && lr.Action < br.Actions.Count ? lr.Action : _list.SelectedAction;
            return new Reply(lr);
        }
        if (list is PickRequest p)
        {
            var rows = p.Rows.Count;
            var words = p.Actions.Count;
            var keyboard = input.LastDevice == InputDevice.Keyboard;
            var digit = ListWindowRoutine.DigitRowKey(input);
            if (rows > 0)
            {
                // The step keys and the digit-row G/O keys move the row cursor as well.
                if (input.Pressed(GameAction.MenuUp) || keyboard && input.Pressed(GameAction.StepUpLeft) || digit == 'G') _selected = (_selected + rows - 1) % rows;
            }
            if (rows > 0)
            {
                if (input.Pressed(GameAction.MenuDown) || keyboard && input.Pressed(GameAction.StepDownLeft) || digit == 'O') _selected = (_selected + 1) % rows;
            }
            if (words > 0)
            {
                if (input.Pressed(GameAction.MenuLeft)) _word = (_word + words - 1) % words;
                if (input.Pressed(GameAction.MenuRight)) _word = (_word + 1) % words;
            }
            if (input.Pressed(GameAction.Cancel)) return new Reply(new ListAnswer(p.CancelAction, _selected));
            // With rows, Confirm answers -1 (a row pick) with the cursor row. With no rows it
            // answers the cancel action.
            if (input.Pressed(GameAction.Confirm)) return new Reply(new ListAnswer(rows > 0 ? -1 : p.CancelAction, _selected));
            if (Key(input, out var ch))
                for (var i = 0; i < words; i++)
                    if (p.Actions[i].Length > 0 && p.Actions[i][0] == ch) return new Reply(new ListAnswer(i, _selected));
            return null;
        }
        if (list is SheetRequest sh)
        {
            if (sh.PartySelect && input.Pressed(GameAction.PreviousMember)) return new Reply(-2);
            if (sh.PartySelect && input.Pressed(GameAction.NextMember)) return new Reply(-3);
            // On a view page the keyboard's Confirm is taken and does nothing.
            if (sh.IsView && input.Pressed(GameAction.Confirm) && input.NewInput is (InputDevice.Keyboard, _)) return null;
            return Words(sh.Actions, sh.CancelAction, input);
        }
        if (list is CharacterPageRequest cp)
            return PageKeys(cp, input);
        if (list is IconRequest ic)
            return Words(ic.Actions, ic.CancelAction, input, hotkeys: ic.Hotkeys);
        if (list is ModifyRequest md)
            return ModifyKeys(md, input);
        if (list is ChoiceRequest choice)
        {
            if (choice.PartySelect && input.Pressed(GameAction.PreviousMember)) return new Reply(-2);
            if (choice.PartySelect && input.Pressed(GameAction.NextMember)) return new Reply(-3);
            // A choice with a fixed Confirm answer gives it on Confirm.
            if (choice.ConfirmAnswer is { } m && input.Pressed(GameAction.Confirm)) return new Reply(m);
            return Words(choice.Items, choice.CancelIndex, input, hotkeys: choice.Hotkeys);
        }
        if (list is TextRequest t) return TypeOrPick(t, input);
        if (list is KeyRequest)
        {
            if (input.NewInput is not null || input.Pressed(GameAction.Confirm)) return new Reply(null);
            return null;
        }
        // A request of any other kind is answered at once with null.
        return new Reply(null);
    }

    /// <summary>Cursor plus first-letter (or hotkey) access over a line of words,
    /// with Cancel answering the cancel word when there is one.</summary>
    private Reply? Words(IReadOnlyList<string> words, int? cancel, ActionInput input, string? hotkeys = null)
    {
        var n = words.Count;
        // With no words nothing answers, not even Cancel.
        if (n == 0) return null;
        if (input.Pressed(GameAction.MenuLeft) || input.NewInput is (InputDevice.Keyboard, "OemComma")) { _flow.Highlight.Index = _word = (_word + n - 1) % n; }
        if (input.Pressed(GameAction.MenuRight) || input.NewInput is (InputDevice.Keyboard, "OemPeriod")) { _flow.Highlight.Index = _word = (_word + 1) % n; }
        if (input.Pressed(GameAction.Confirm)) return Chosen(_word);
        if (input.Pressed(GameAction.Cancel) && cancel is { } c) return new Reply(c);
        // With hotkeys only the hotkey string is matched, not first letters. Words past the end of
        // the string cannot be typed.
        if (hotkeys != null)
        {
            if (input.NewInput is (InputDevice.Keyboard, var hot))
            {
                if (KeyChar(hot) is { } dc)
                    for (var i = 0; i < n && i < hotkeys.Length; i++)
                        if (hotkeys[i] == dc) return Chosen(i);
            }
            return null;
        }
        if (Key(input, out var ch))
            for (var i = 0; i < n; i++)
                if (words[i].Length > 0 && words[i][0] == ch) return Chosen(i);
        return null;
    }

    /// <summary>A character page's keys: Up/Down (and the member keys) step the
    /// page's cursor row, Left/Right its listed word.</summary>
    private Reply? PageKeys(CharacterPageRequest cp, ActionInput input)
    {
        var rows = cp.Page.Rows.Count;
        var words = cp.Entries.Count;
        var keyboard = input.LastDevice == InputDevice.Keyboard;
        // L on the keyboard or X on a pad asks for the cursor item's details.
        if (cp.ItemsPage && PartyQol.ItemDetails && rows > 0
            && input.NewInput is (InputDevice.Keyboard, "L") or (InputDevice.Gamepad, "X"))
            return new Reply(new ListAnswer(-20, _selected));
        // The weapon set keys answer for the cursor item.
        if (cp.ItemsPage && rows > 0 && WeaponSetQol.MarkAction(input) is int mark)
            return new Reply(new ListAnswer(mark, _selected));
        var digit = ListWindowRoutine.DigitRowKey(input);
        if (rows > 0 && (input.Pressed(GameAction.MenuUp) || input.Pressed(GameAction.PreviousMember) || keyboard && input.Pressed(GameAction.StepUpLeft) || digit == 'G'))
            _selected = (_selected + rows - 1) % rows;
        if (rows > 0 && (input.Pressed(GameAction.MenuDown) || input.Pressed(GameAction.NextMember) || keyboard && input.Pressed(GameAction.StepDownLeft) || digit == 'O'))
            _selected = (_selected + 1) % rows;
        // Kept on the page so a question asked over it can restore the row.
        cp.Page.Selected = _selected;
        if (words > 0)
        {
            if (input.Pressed(GameAction.MenuLeft) || input.NewInput is (InputDevice.Keyboard, "OemComma")) _flow.Highlight.Index = _word = (_word + words - 1) % words;
            if (input.Pressed(GameAction.MenuRight) || input.NewInput is (InputDevice.Keyboard, "OemPeriod")) _flow.Highlight.Index = _word = (_word + 1) % words;
        }
        if (input.Pressed(GameAction.Cancel)) return new Reply(new ListAnswer(cp.CancelEntry, _selected));
        if (input.Pressed(GameAction.Confirm))
        {
            if (cp.PickRows && rows > 0) return new Reply(new ListAnswer(-10, _selected)); // a page that picks a row answers with it
            // On a page that does not pick rows, a keyboard Confirm does nothing; a pad Confirm
            // answers the lit word.
            if (input.NewInput is (InputDevice.Keyboard, _)) return null;
            _flow.Highlight.Chosen(_word);
            return new Reply(new ListAnswer(_word, _selected));
        }
        if (Key(input, out var ch))
            for (var i = 0; i < words; i++)
                if (cp.Entries[i].Length > 0 && cp.Entries[i][0] == ch) { _flow.Highlight.Chosen(i); _word = i; return new Reply(new ListAnswer(i, _selected)); }
        return null;
    }

    /// <summary>A ModifyRequest's keys: Up and 8 raise the value, Down and 2 lower it,
    /// Left and 4 or Right and 6 step it; Cancel exits, the keyboard's Confirm
    /// finishes, and the words answer as chosen.</summary>
    private Reply? ModifyKeys(ModifyRequest md, ActionInput input)
    {
        var n = md.Actions.Count;
        if (input.Pressed(GameAction.MenuUp)) return new Reply(ModifyKey.More);
        if (input.Pressed(GameAction.MenuDown)) return new Reply(ModifyKey.Less);
        if (input.Pressed(GameAction.MenuLeft)) return new Reply(ModifyKey.Step);
        if (input.Pressed(GameAction.MenuRight)) return new Reply(ModifyKey.StepBack);
        if (input.NewInput is (InputDevice.Keyboard, var key)
            && key is "D2" or "D8" or "D4" or "D6" or "NumPad2" or "NumPad8" or "NumPad4" or "NumPad6")
            return new Reply(key[^1] switch { '2' => ModifyKey.Less, '8' => ModifyKey.More, '4' => ModifyKey.Step, _ => ModifyKey.StepBack });
        if (n > 0 && input.Pressed(GameAction.PreviousMember)) _flow.Highlight.Index = _word = (_word + n - 1) % n;
        if (n > 0 && input.Pressed(GameAction.NextMember)) _flow.Highlight.Index = _word = (_word + 1) % n;
        if (input.Pressed(GameAction.Cancel)) return new Reply(ModifyKey.Exit);
        if (input.Pressed(GameAction.Confirm))
            return input.NewInput is (InputDevice.Keyboard, _) || n == 0 ? new Reply(ModifyKey.Done) : ModifyWord(_word);
        if (Key(input, out var ch))
            for (var i = 0; i < n; i++)
                if (md.Actions[i].Length > 0 && md.Actions[i][0] == ch) return ModifyWord(i);
        return null;
    }

    /// <summary>The first word accepts the change, any other exits.</summary>
    private Reply ModifyWord(int word)
    {
        _flow.Highlight.Chosen(word);
        return new Reply(word == 0 ? ModifyKey.Ok : ModifyKey.Exit);
    }

    /// <summary>The ModifyRequest field a click lands on: rows 7-12 are fields 0-5,
    /// row 18 is field 6.</summary>
    private static int? ModifyFieldAt(int col, int row) =>
        row is >= ItemsRow - 5 and <= ItemsRow && col is >= 1 and <= 10 ? row - (ItemsRow - 5) :
        row == MenuRow - 6 && col is >= 1 and <= 7 ? 6 : null;

    private Reply Chosen(int word)
    {
        _flow.Highlight.Chosen(word);
        return new Reply(word);
    }

    /// <summary>The number of cells in the name entry grid.</summary>
    private static readonly int Cells = CharGrid.CellCount(Letters);

    private static (int X, int Y, string Ch) Cell(int k) => CharGrid.Cell(Letters, GridRow, k);

    /// <summary>Grid cell at this column and row; null between cells.</summary>
    private static int? CellAt(int col, int row) => CharGrid.CellAt(Letters, GridRow, col, row);

    /// <summary>The character a key name types.</summary>
    private static char? KeyChar(string name) => CharGrid.KeyChar(name);

    /// <summary>Types a character: into the amount when the line has a cap, else onto
    /// the name when it fits and the line takes it.</summary>
    private void Type(TextRequest t, char ch)
    {
        if (t.Maximum is { } max)
        {
            // The amount entry is made on the first typed character, with the line's cap and
            // length.
            _money ??= new MoneyInput(max, t.MaxLength);
            _money.Key(ch);
            _typed = _money.Typed;
        }
        else if (_typed.Length < t.MaxLength && t.Takes(ch))
            _typed += ch;
    }

    /// <summary>Deletes the last typed character or digit.</summary>
    private void Erase()
    {
        if (_money != null) { _money.Backspace(); _typed = _money.Typed; }
        else if (_typed.Length > 0) _typed = _typed[..^1];
    }

    /// <summary>The entry line's typing. Keys type directly; the arrows step the
    /// letter grid, whose Confirm types the cell, erases, or answers with the text.
    /// A line with a cap answers empty on Escape.</summary>
    private Reply? TypeOrPick(TextRequest t, ActionInput input)
    {
        if (input.NewInput is (InputDevice.Keyboard, var key))
        {
            if (key == "Enter") return new Reply(_typed);
            if (key == "Escape" && t.Maximum != null) return new Reply("");
            // With the Amiga view on, Escape is not an answer. It falls through to the grid code
            // below, where Cancel erases.
            if (key == "Escape" && !AmigaView.On) return new Reply(_typed);
            if (key == "Back") { Erase(); return null; }
            if (CharGrid.KeyChar(key, input, t.KeepsCase) is { } cc) { Type(t, cc); return null; }
            // Any other key that typed nothing is swallowed here, so it cannot also act on the
            // grid.
            if (key is "Up" or "Down" or "Left" or "Right" or "Escape") { /* fall through to the grid */ } else return null;
        }
        if (input.Pressed(GameAction.MenuLeft)) _selected = (_selected + Cells - 1) % Cells;
        if (input.Pressed(GameAction.MenuRight)) _selected = (_selected + 1) % Cells;
        // Left and Right wrap over all cells. Up and Down move a whole grid row of 13 cells and
        // stop at the first or last cell.
        if (input.Pressed(GameAction.MenuUp)) _selected = Math.Max(0, _selected - GridCols);
        if (input.Pressed(GameAction.MenuDown)) _selected = Math.Min(Cells - 1, _selected + GridCols);
        // Cancel on an empty amount answers empty; with text, it erases.
        if (input.Pressed(GameAction.Cancel) && _typed.Length == 0 && t.Maximum != null) return new Reply("");
        if (input.Pressed(GameAction.Cancel) && _typed.Length > 0) Erase();
        if (input.Pressed(GameAction.Confirm))
        {
            // Cells counts past the letters. The cell at Letters.Length erases, and any later cell
            // answers with the text.
            if (_selected < Letters.Length) Type(t, Letters[_selected]);
            else if (_selected == Letters.Length) Erase();
            else return new Reply(_typed);
        }
        return null;
    }

    /// <summary>The word of a line under this column, the words starting at
    /// <paramref name="start"/> one space apart.</summary>
    private static int? WordAt(IReadOnlyList<string> words, int col, int start)
    {
        // For example, with words "YES" and "NO" starting at 5, YES covers columns 5-7 and NO
        // 9-10. Column 8 is the gap and gives null.
        var x = start;
        for (var i = 0; i < words.Count; i++)
        {
            if (col >= x && col < x + words[i].Length) return i;
            x += words[i].Length + 1;
        }
        return null;
    }

    /// <summary>The column where a line's words start after its prompt.</summary>
    private static int WordsStart(string? prompt, bool vertical = false) 
        => prompt is { Length: > 0 } p ? p.Length : vertical ? 1 : 0;

    /// <summary>A choice's line: the prompt closed by a space and then the choices.</summary>
    private static int ChoiceStart(string? prompt) =>
        prompt is { Length: > 0 } p && !p.EndsWith(' ') ? p.Length + 1 : WordsStart(prompt);

    /// <summary>Maps a pointer position onto the item under it, to show hover.</summary>
    public void Hover(int x, int y)
    {
        Sync();
        // Text cells are 8 by 8 pixels.
        var col = x / 8;
        var row = y / 8;
        switch (_runner.Pending is { } rp2 ? (AsList(rp2) ?? rp2) : null)
        {
            case ListRequest list: _list.Hover(list, col, row); break;
            case PartyMenuRequest pm when row >= ItemsRow && row < ItemsRow + pm.Items.Count: _selected = row - ItemsRow; break;
            // Row 23 is the box's bottom edge, so rows there are not picked.
            case PickRequest p when row >= p.FirstRow && row - p.FirstRow < p.Rows.Count && row < 23: _selected = row - p.FirstRow; break;
            case PickRequest p when row == MenuRow && WordAt(p.Actions, col, WordsStart(p.Prompt, true)) is { } i: _word = i; break;
            case SheetRequest s when row == MenuRow && WordAt(s.Actions, col, WordsStart(s.Prompt)) is { } i: _word = i; break;
            case IconRequest ic when row == MenuRow && WordAt(ic.Actions, col, WordsStart(ic.Prompt)) is { } i: _word = i; break;
            case ModifyRequest m when row == MenuRow && WordAt(m.Actions, col, WordsStart(m.Prompt)) is { } i: _word = i; break;
            case ChoiceRequest cr when row == MenuRow && WordAt(cr.Items, col, ChoiceStart(cr.MenuPrompt)) is { } i: _word = i; break;
            case TextRequest:
                // The grid cell under the pointer takes the cursor.
                if (CellAt(col, row) is { } c) _selected = c;
                break;
        }
    }

    /// <summary>Maps a click onto an answer (kept for the next update) or onto an
    /// action; a right click cancels where the request can be cancelled.</summary>
    public GameAction? MapClick(ScreenClick click)
    {
        Sync();
        var col = click.X / 8;
        var row = click.Y / 8;
        switch (_runner.Pending is { } rp ? (AsList(rp) ?? rp) : null)
        {
            case ListRequest list: return _list.Click(list, click);
            case PartyMenuRequest m:
                if (click.Right) return null;
                if (row >= ItemsRow && row < ItemsRow + m.Items.Count) ClickReply(row - ItemsRow);
                else if (row == MenuRow && m.Notice == null && col < m.Prompt.Length) ClickReply('J');
                else if (row >= RosterRow && row - RosterRow < _flow.Party.Members.Count && row < ItemsRow) // a party row steps towards that member
                {
                    var clicked = row - RosterRow;
                    // A negative current index counts as member 0. A click steps one member
                    // towards the clicked row, and a click on the current member does nothing.
                    var cur = Math.Max(0, _flow.Party.CurrentIndex);
                    if (clicked != cur) ClickReply(clicked > cur ? -3 : -2);
                }
                break;
            case PickRequest p:
                if (click.Right) return GameAction.Cancel;
                // The clicked row is answered directly, not the cursor row.
                if (row >= p.FirstRow && row - p.FirstRow < p.Rows.Count && row < 23) ClickReply(new ListAnswer(-1, row - p.FirstRow));
                else if (row == MenuRow && WordAt(p.Actions, col, WordsStart(p.Prompt, true)) is { } pi) ClickReply(new ListAnswer(pi, _selected));
                break;
            case CharacterPageRequest cp:
                if (click.Right) return GameAction.Cancel;
                if (cp.ItemsPage && PartyQol.ItemDetails && row == 3 && col >= 31 && cp.Page.Rows.Count > 0) ClickReply(new ListAnswer(-20, _selected));
                else if (cp.ItemsPage && WeaponSetQol.On && row == 3 && col >= 24 && col < 24 + "SETS".Length
                         && cp.Page.Rows.Count > 0) ClickReply(new ListAnswer(-32, _selected));
                else if (row == MenuRow && WordAt(cp.Entries, col, WordsStart(cp.Prompt)) is { } ci) { _flow.Highlight.Chosen(ci); ClickReply(new ListAnswer(ci, _selected)); }
                else if (PageChrome.RowAt(cp.Page, row) is { } r) { if (r == _selected) ClickReply(new ListAnswer(cp.PickRows ? -10 : _word, r)); cp.Page.Selected = _selected = r; }
                break;
            case SheetRequest s:
                if (click.Right) return s.CancelAction is not null ? GameAction.Cancel : null;
                if (row == MenuRow && WordAt(s.Actions, col, WordsStart(s.Prompt)) is { } i) { _flow.Highlight.Chosen(i); ClickReply(i); }
                break;
            case IconRequest ic:
                if (click.Right) return ic.CancelAction is not null ? GameAction.Cancel : null;
                if (row == MenuRow && WordAt(ic.Actions, col, WordsStart(ic.Prompt)) is { } ii) { _flow.Highlight.Chosen(ii); ClickReply(ii); }
                break;
            case ModifyRequest m:
                var field = ModifyFieldAt(col, row);
                if (click.Right)
                {
                    // A right click on the field being changed steps it; elsewhere it cancels.
                    if (field is not { } j) return GameAction.Cancel;
                    // A click on another field answers that field's number. On the field being
                    // changed, a right click gives Step and a left click gives StepBack.
                    ClickReply(j == m.Field ? ModifyKey.Step : j);
                }
                else if (field is { } k) ClickReply(k == m.Field ? ModifyKey.StepBack : k);
                else if (row == MenuRow && WordAt(m.Actions, col, WordsStart(m.Prompt, vertical: false)) is { } mi) { _flow.Highlight.Chosen(mi); ClickReply(mi == 0 ? ModifyKey.Ok : ModifyKey.Exit); }
                break;
            case ChoiceRequest cr:
                if (click.Right) return cr.CancelIndex is not null ? GameAction.Cancel : null;
                if (row == MenuRow && WordAt(cr.Items, col, ChoiceStart(cr.MenuPrompt)) is { } ri) { _flow.Highlight.Chosen(ri); ClickReply(ri); }
                else if (cr.PartySelect && _flow.PickScreen && row >= RosterRow && row - RosterRow < _flow.Party.Members.Count && row < ItemsRow) ClickReply(-100 - (row - RosterRow)); // a party pick answers -100 minus the member
                break;
            case TextRequest:
                if (click.Right) return GameAction.Cancel;
                // Only the cursor moves here. The Confirm returned makes the next update type,
                // erase or answer through the grid's Confirm.
                if (CellAt(col, row) is { } cell) { _selected = cell; return GameAction.Confirm; } // a grid cell types or erases
                break;
            case KeyRequest: return GameAction.Confirm; // a click anywhere is a key press
        }
        return null;
    }

    public void Draw(IndexedFrame f, ActionInput input)
    {
        Sync();
        var q = _runner.Pending;
        if (AsList(q) is { } list)
        {
            // A list draws modally and nothing else is drawn over it, neither the hall message nor
            // a fault.
            _list.Draw(f, _font, list, input, highlight: true);
            return;
        }
        f.Clear(0);
        // A question is drawn over the page it was asked on.
        var page = q is ChoiceRequest or TextRequest or KeyRequest or DelayRequest ? _background : q;
        // The hall's own page replaces the panel and party list.
        switch (_flow.Hall.Page is var hallPage && hallPage != null ? hallPage : null)
        {
            case { } hp:
                Chrome.Box(f, 0, 0, 39, 23);
                foreach (var (x, y, t, colour) in hp) Chrome.Text(f, _font, x, y, Fit(t, 39 - x), colour);
                page = null;
                break;
        }
        // Who an item goes to: the party list in place of the page.
        if (_flow.PickScreen && q is ChoiceRequest or DelayRequest or KeyRequest)
        {
            Chrome.Box(f, 0, 0, 39, 23);
            Chrome.PartyList(f, _font, _flow.Party, firstColumn: 1, litSlot: _flow.PickLit is { } lit ? _flow.Party.Members.IndexOf(lit) : -1);
            page = null;
        }
        switch (page)
        {
            case PartyMenuRequest m:
                // Passes active only while the menu itself is pending, so its cursor hides under a
                // question.
                DrawMenu(f, m, input, ReferenceEquals(q, m));
                // The menu's picture is kept for the exploration screen.
                _menuPage ??= new byte[f.Width * 8 * MenuRow];
                // The copy is skipped when the frame is smaller than the kept picture.
                if (_menuPage.Length <= f.Pixels.Length) Array.Copy(f.Pixels, _menuPage, _menuPage.Length);
                break;
            case PickRequest p: DrawPick(f, p, input); break;
            case SheetRequest s: DrawSheet(f, s.Character, null, s.IsPortraitMenu); break;
            case CharacterPageRequest cp: DrawCharacterPage(f, cp, ReferenceEquals(q, cp)); break;
            case IconRequest ic: DrawIcons(f, ic); break;
            case ModifyRequest m: DrawSheet(f, m.Character, field: m.Field); break;
            case null when _flow.Hall.Page != null: break;
            default: Chrome.Box(f, 0, 0, 39, 23); break;
        }
        switch (q)
        {
            // A notice draws in colour 14 and the prompt in 13, using the grid constants as
            // palette indices.
            case PartyMenuRequest m: Line(f, m.Notice ?? m.Prompt, (byte)(m.Notice == null ? GridCols : GridRow), Array.Empty<string>(), -1); break;
            case PickRequest p: Line(f, p.Prompt, GridCols, p.Actions, _word, start: WordsStart(p.Prompt, vertical: true)); break;
            case SheetRequest s: Line(f, s.Prompt, GridCols, s.Actions, _word, amigaPens: s.IsPortraitMenu ? AmigaView.PortraitMenuPens : null, colours: s.IsPortraitMenu && !AmigaView.On ? PortraitMenuColours : null); break;
            case CharacterPageRequest cp: Line(f, cp.Prompt, GridCols, cp.Entries, _word); break;
            case IconRequest ic: Line(f, ic.Prompt, GridCols, ic.Actions, _word, hotkeys: ic.Hotkeys); break;
            case ModifyRequest m: Line(f, m.Prompt, GridCols, m.Actions, _word); break;
            case ChoiceRequest cr: Line(f, cr.MenuPrompt, cr.MenuPromptColour ?? GridCols, cr.Items, _word, start: ChoiceStart(cr.MenuPrompt), colours: cr.MenuColours); break;
            case TextRequest t when page is CharacterPageRequest { PickRows: true } && input.LastDevice == InputDevice.Keyboard && !AmigaView.On:
                // On a roster page the typed name runs on from the prompt, on one line.
                Chrome.Clear(f, 0, MenuRow, 40);
                var ask = Fit(AmigaView.Case(t.Prompt) + " ", 40);
                Chrome.Text(f, _font, 0, MenuRow, ask, 10);
                Chrome.Text(f, _font, ask.Length, MenuRow, Fit(_money?.Shown ?? _typed, 40 - ask.Length), 15);
                break;
            case TextRequest t: DrawTextEntry(f, t, input); break;
            case KeyRequest { Prompt.Length: > 0 } k: Line(f, k.Prompt, k.Colour ?? GridCols, Array.Empty<string>(), -1); break;
        }
        // Talk's lines show on the character page, over the prompt.
        if (page is CharacterPageRequest && _flow.TextOverPage is { } lines
            && q is not CharacterPageRequest)
        {
            if (_flow.TextOverPageFramed)
            {
                Chrome.Box(f, 0, 16, 39, 23);
                for (var y = 17; y <= 22; y++) Chrome.Clear(f, 1, y, 38);
                Chrome.TextRuns(f, _font, lines.Runs(17, 22));
            }
            // Unframed, only rows 21 and 22 of the talk show. Framed, these two rows are drawn
            // again after rows 17-22.
            for (var y = 21; y <= 22; y++) Chrome.Clear(f, 1, y, 38);
            Chrome.TextRuns(f, _font, lines.Runs(21, 22));
            // For the prompt row during a delay, the delay's own bottom line wins, then the kept
            // talk choice, then the page's line with the shared highlight.
            if (q is DelayRequest { BottomLine: { } bottom })
            {
                Chrome.Clear(f, 0, MenuRow, 40);
                Chrome.Text(f, _font, 0, MenuRow, Fit(bottom.Item1, 40), bottom.Item2);
            }
            else if (q is DelayRequest && _talkChoice is { } talk)
                Line(f, talk.Item1.MenuPrompt, talk.Item1.MenuPromptColour ?? GridCols, talk.Item1.Items, talk.Item2, start: ChoiceStart(talk.Item1.MenuPrompt), colours: talk.Item1.MenuColours);
            else if (q is DelayRequest && page is CharacterPageRequest tpg)
                Line(f, tpg.Prompt, GridCols, tpg.Entries, _flow.Highlight.Index);
        }
        if (q is DelayRequest)
        {
            // The developer row replaces the prompt row during a delay.
            if (_flow.DeveloperRow is { } developer)
            {
                Chrome.Clear(f, 0, MenuRow, 40);
                foreach (var line in developer.Item1)
                {
                    var shown = Fit(line, 39);
                    Chrome.Clear(f, 0, MenuRow, shown.Length);
                    // Every line draws at pixel row 192 (text row 24), each over the one before.
                    _ = _font.DrawAmiga(f, 0, 24 * 8, shown, developer.Item2);
                }
            }
        }
        if (page is IconRequest) CombatScreen.SwapGrey(f);
        // The hall's message, and a fault, over the prompt row.
        if (_flow.Hall.Message is { } message)
        {
            Chrome.Clear(f, 0, MenuRow, 40);
            Chrome.Text(f, _font, 0, MenuRow, Fit(message.Item1, 40), message.Item2);
        }
        // Drawn last, in colour 14, so a fault shows over whatever the prompt row holds.
        if (Problem is { } problem) Chrome.Text(f, _font, 0, MenuRow, Fit(problem, 40), GridRow);
    }

    /// <summary>The prompt row: the prompt in <paramref name="promptColour"/>, then
    /// the words with the selected one lit.</summary>
    private void Line(IndexedFrame f, string? prompt, byte promptColour, IReadOnlyList<string> words, int selected,
        int? start = null, string? hotkeys = null, ExploreScreen.AmigaMenuPens? amigaPens = null, (byte Lit, byte Dim)? colours = null)
    {
        Chrome.Clear(f, 0, MenuRow, 40);
        if (prompt is { Length: > 0 })
            Chrome.MenuPrompt(f, _font, 0, MenuRow, Fit(AmigaView.Case(prompt), 40), promptColour);
        // With hotkeys each word shows its own key; otherwise its first letter.
        ExploreScreen.DrawLine(f, _font, words, selected, start ?? WordsStart(prompt), hotkeys is null ? null : i => i < hotkeys.Length ? hotkeys[i] : words[i].Length > 0 ? words[i][0] : '\0', amigaPens: amigaPens, colours: colours);
    }

    private void DrawMenu(IndexedFrame f, PartyMenuRequest m, ActionInput input, bool active)
    {
        Chrome.Box(f, 0, 0, 39, 23);
        var party = _flow.Party;
        if (party.Members.Count > 0) Chrome.PartyList(f, _font, party, firstColumn: 1);
        for (var i = 0; i < m.Items.Count; i++)
        {
            var text = AmigaView.Case(m.Items[i].Item1);
            // The first letter draws in colour 15 and the rest in 10.
            Chrome.Text(f, _font, 2, ItemsRow + i, text[..1], 15);
            Chrome.Whole(f, _font, 3, ItemsRow + i, text[1..], 10);
        }
        // The cursor shows unless the keyboard was used last.
        if (active && input.LastDevice != InputDevice.Keyboard && m.Items.Count > 0)
            Chrome.Text(f, _font, 1, ItemsRow + Math.Clamp(_selected, 0, m.Items.Count - 1), ">", GridRow);
    }

    private void DrawPick(IndexedFrame f, PickRequest p, ActionInput input)
    {
        Chrome.Box(f, 0, 0, 39, 23);
        if (p.Title is { } title) Chrome.Text(f, _font, 1, 2, Fit(AmigaView.Case(title), 38), GridCols);
        // Rows stop above row 23, the box's bottom edge.
        for (var i = 0; i < p.Rows.Count && p.FirstRow + i < 23; i++)
        {
            var text = Fit(AmigaView.Case(p.Rows[i]), 38 - p.Column);
            if (i == _selected) Chrome.Lit(f, _font, p.Column, p.FirstRow + i, text, 15, lift: true);
            else Chrome.Text(f, _font, p.Column, p.FirstRow + i, text, 10);
        }
    }

    private void DrawSheet(IndexedFrame f, EclCharacter c, int? field = null, bool hideName = false)
    {
        Chrome.Box(f, 0, 0, 39, 23);
        byte[]? hand = null, defence = null;
        if (c.Items.Count > 0 && Items is { } table)
        {
            var gear = FightRules.Equipment(c, table);
            hand = gear[0]; defence = gear[2];
        }
        // The name row is 2 in the Amiga view, 1 otherwise.
        var nameRow = AmigaView.On ? 2 : 1;
        var details = new List<(int X, int Y, string S, int C)>();
        foreach (var (x, y, t, colour) in AmigaView.Sheet(CombatSheet.Build(_resources, c, hand, defence,
            it => AmigaView.Case(ItemNames.Compose(it, _resources.ItemWord, false).Trim()),
            WeaponSetQol.Spare(c, hand, Items)), c, details))
            if (c.Name.Length > 0 && !hideName || y != nameRow) // no name row for an unnamed or hidden character
                Chrome.Text(f, _font, x, y, Fit(t, 40 - x), field is { } fd
                    && (fd < 6 ? y == 7 + fd && x is >= 5 and <= 7 : y == 18 && x == 4) ? (byte)GridCols : colour);
        // The sheet's extra marks draw in the Amiga font where it has them.
        foreach (var (x, y, s, colour) in details)
            if (field == 6 || !_font.DrawAmiga(f, x * 8, y * 8, s, colour))
                Chrome.Text(f, _font, x, y, s, (byte)(field == 6 ? GridCols : colour == 8 ? GridRow : 10));
        // The portrait panel, drawn only where the character has a portrait.
        if (!_flow.PortraitShown) return;
        Chrome.Box(f, 27, 0, 39, ItemsRow);
        var head = c[CharacterCreation.PortraitHead];
        var body = c[CharacterCreation.PortraitBody];
        // The portrait draws only when both head and body are positive.
        if (head > 0 && body > 0)
        {
            // With program data the id is looked up at HeadTable + head. An index past the table
            // gives 0. Without data the raw value is used.
            var headId = Program is { } idProg ? idProg.Ds.ElementAtOrDefault(HeadTable + head) : head;
            var bodyImage = body;
            var bodyId = AmigaView.BodyId(bodyImage, Program is { } bodyProg ? bodyProg.Ds.ElementAtOrDefault(BodyTable + body) : body);
            _art.Pictures.Draw(f, 28 * 8, 1 * 8, new ViewPicture(ViewPictureKind.Portrait, bodyId, headId, 0, PortraitDisk));
        }
    }

    /// <summary>A character page: its body, or the character's sheet with the page's
    /// rows listed beside it.</summary>
    private void DrawCharacterPage(IndexedFrame f, CharacterPageRequest cp, bool lit)
    {
        var page = cp.Page;
        if (lit) page.Selected = _selected; // the cursor keys belong to this page
        var sheet = cp.Sheet;
        if (sheet == null) { PageChrome.DrawBody(f, _font, page, lit); return; }
        DrawSheet(f, sheet);
        // Clears 15 columns from column 12 on rows 7-14.
        for (var y = 7; y <= GridRow; y++) Chrome.Clear(f, ItemsRow, y, 15); // room for the page's rows
        // Rows stop at row 14.
        for (var i = 0; i < page.Rows.Count && page.FirstRow + i <= GridRow; i++)
        {
            if (lit && i == page.Selected) Chrome.Lit(f, _font, page.RowCol, page.FirstRow + i, page.Rows[i], 15, lift: true);
            else Chrome.Text(f, _font, page.RowCol, page.FirstRow + i, page.Rows[i], 10);
        }
    }

    /// <summary>The item table the sheets read equipment from.</summary>
    public BaseItemTable? Items { get; init; }

    /// <summary>The old and new combat icons side by side, each labelled.</summary>
    private void DrawIcons(IndexedFrame f, IconRequest ic)
    {
        // The label sits one text row above the icons and the frame caption three rows below their
        // top. At y = 56 that is row 6 for the label and row 10 for the caption.
        void Pair(EclCharacter c, int y, string label)
        {
            Chrome.Text(f, _font, 8, y / 8 - 1, label, 15);
            DrawIconPair(f, _art.Combat, c, y);
            Chrome.Text(f, _font, 3, y / 8 + 3, AmigaView.Case(Fit(Texts("IconFrames") ?? "READY   ACTION", 30)), 15);
        }
        Chrome.Box(f, 0, 0, 39, 23);
        // The old icons come from the saved record.
        var old = new EclCharacter(ic.OldRecord, 285, (CreatureLayout?)null);
        Pair(old, 56, AmigaView.Case(Texts("IconOld") ?? "OLD"));
        Pair(ic.Character, 104, AmigaView.Case(Texts("IconNew") ?? "NEW"));
    }

    /// <summary>An icon pair's two boxes at this height, with the character's ready
    /// and action pictures drawn over them.</summary>
    internal static void DrawIconPair(IndexedFrame f, CombatArt combat, EclCharacter c, int y)
    {
        // Black and grey 8 trade places.
        byte Seen(byte v) => v is 0 ? (byte)8 : v == 8 ? (byte)0 : v;

        // A box is its sprite when that is 24 by 24; otherwise a filled box lit on two edges.
        void Box(int x0, int y0, int block, byte fill, byte light)
        {
            // Only a sprite of exactly 24 by 24 is used.
            if (combat.Sprite(block) is { } sprite && sprite.Width == 24 && sprite.Height == 24)
            {
                CombatArt.Draw(f, sprite, x0, y0, view: (0, 0, 320, 200));
                return;
            }
            for (var y = 0; y < 24; y++)
                for (var x = 0; x < 24; x++)
                    f[x0 + x, y0 + y] = Seen(x < 2 || y < 1 ? light
                        : x >= 22 || y >= 23 ? (byte)0 : fill);
        }
        // The row is cleared first.
        f.FillRect(4 * 8, y, 96, 24, 0);
        Box(4 * 8, y, 25, 7, 15);
        Box(13 * 8, y, 153, 8, 7);
        for (var hand = 0; hand < 2; hand++)
            if (combat.Party(c, hand == 1) is { } p)
                CombatArt.Draw(f, p, (4 + 9 * hand) * 8, y, view: (0, 0, 320, 200));
    }

    /// <summary>A text of the program's party messages, if it has one.</summary>
    private string? Texts(string key) => Program?.Text("PartyMsg." + key);

    /// <summary>The entry line: the prompt, the typed text with its cursor, and the
    /// letter grid unless the keyboard was used last.</summary>
    private void DrawTextEntry(IndexedFrame f, TextRequest t, ActionInput input)
    {
        var prompt = AmigaView.Case(t.Prompt);
        Chrome.Clear(f, 0, MenuRow, 40);
        if (AmigaView.On && Chrome.AmigaGadget is { } gadget)
            gadget.Requester(f, _font, prompt, _typed, t.MaxLength + 1);
        else
        {
            Chrome.Text(f, _font, 0, MenuRow, Fit(prompt, 40), GridCols);
            // The typed text starts one column after the prompt, followed by "_" as its cursor.
            Chrome.Text(f, _font, prompt.Length + 1, MenuRow, Fit(_typed + "_", Math.Max(0, 39 - prompt.Length)), 15);
        }
        if (input.LastDevice == InputDevice.Keyboard) return;
        for (var row = 13; row <= 18; row++) Chrome.Clear(f, 1, row, 38);
        for (var k = 0; k < Cells; k++)
        {
            var (x, y, ch) = Cell(k);
            Chrome.Text(f, _font, x, y, ch, k == _selected ? (byte)15 : (byte)10);
            if (k == _selected) Chrome.Text(f, _font, x - 1, y, ">", GridRow);
        }
    }

    /// <summary>The text cut to <paramref name="n"/> characters; empty when there is no room.</summary>
    private static string Fit(string s, int n) => n > 0 ? (s.Length <= n ? s : s[..n]) : "";

    internal static readonly (byte Lit, byte Dim) PortraitMenuColours = (15, 10);

    /// <summary>Keeps a click's answer for the next update.</summary>
    private void ClickReply(object? value)
    {
        _clickAnswer = value;
        // A separate flag is kept because a click's answer may itself be null.
        _hasClick = true;
    }

    /// <summary>
    /// Wraps the answer so a null answer (a key press, a finished delay) can be told apart from "no
    /// answer yet", which is a null Reply?.
    /// </summary>
    private readonly record struct Reply(object? Value);
}
