using GoldBox.Client.Audio;
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Screens;

/// CONTROLS: ONE ROW PER ACTION WITH ITS KEY AND ITS PAD BUTTON. ENTER REPLACES
/// THE BINDINGS, RIGHT ADDS ANOTHER ONE AND LEFT DROPS ALL BUT ONE KEY AND ONE
/// BUTTON. BELOW THE LIST: ART, START WORD, SOUND, THE TOOLS THAT WERE ASKED
/// FOR, RESET, BACK AND QUIT. EVERY CHANGE IS SAVED AT ONCE.
public sealed class ControlsScreen : IScreen
{
    public Func<IScreen>? PartyTools { get; init; }
    /// <summary>
    /// PARTY TOOLS COMES AFTER OPTIONS, JOURNAL AND CHARACTERS. THESE OFFSETS MUST FOLLOW THE ORDER
    /// IN EXTRA, OR A ROW WOULD OPEN THE WRONG TOOL.
    /// </summary>
    private int PartyToolsExtra => PartyTools is null ? -1
        : FirstToggle + (Options is null ? 0 : 1) + (Journal is null ? 0 : 1)
        + (Characters is null ? 0 : 1);
    public Action? SaveGame { get; init; }
    /// <summary>
    /// SAVE GAME IS THE LAST OPTIONAL ROW, JUST ABOVE RESET. IT IS ONLY VALID WHEN SAVEGAME IS SET,
    /// BECAUSE FIRSTFIXEDEXTRA COUNTS IT.
    /// </summary>
    private int SaveGameExtra => SaveGame is null ? -1 : FirstFixedExtra - 1;
    public Func<IScreen?>? Journal { get; init; }
    /// OPENS OPTIONS FROM HERE; NO ROW WHEN NULL.
    public Func<IScreen>? Options { get; init; }
    private int JournalExtra => Journal is null ? -1
        : FirstToggle + (Options is null ? 0 : 1);
    /// <summary>
    /// OPTIONS IS THE FIRST TOOL ROW. WITH ART, WORD AND SOUND ALL SET, THAT IS EXTRA ROW 3.
    /// </summary>
    private int OptionsExtra => Options is null ? -1 : FirstToggle;
    /// OPENS THE CHARACTER MANAGER FROM HERE; NO ROW WHEN NULL.
    public Func<IScreen>? Characters { get; init; }
    /// The character manager's place among the rows below the list; -1 WHEN THERE IS NONE.
    private int CharactersExtra => Characters is null ? -1
        : FirstToggle + (Options is null ? 0 : 1) + (Journal is null ? 0 : 1);

    /// The art choice, THE FIRST ROW UNDER THE LIST; NO ROW WHEN NULL.
    private readonly ClientArt? _art;

    private string WordLabel
    {
        // AN EMPTY WORD SHOWS AS NONE, THE SAME AS NULL.
        get { string? v = _word?.Value; return "START WORD: " + (v is { Length: > 0 } ? v : "NONE"); }
    }

    /// >START WORD, RIGHT AFTER THE ART.
    private int WordExtra => _word is null ? -1 : _art is null ? 0 : 1;
    /// After the art and the word.
    private int SoundExtra => (_art is null ? 0 : 1) + (_word is null ? 0 : 1);
    /// The first tool row, right under the sound.
    private int FirstToggle => SoundExtra + (_sound is null ? 0 : 1);
    /// Where RESET TO DEFAULTS sits, after every optional row.
    private int FirstFixedExtra => FirstToggle + (Options is null ? 0 : 1) + (Journal is null ? 0 : 1)
        + (Characters is null ? 0 : 1) + (PartyTools is null ? 0 : 1) + (SaveGame is null ? 0 : 1);

    /// The rows below the control list, in order: ART, START WORD, SOUND, THE
    /// TOOLS, RESET, BACK TO THE GAME, QUIT.
    private string[] Extra
    {
        get
        {
            // REBUILT ON EVERY READ, SO THE LABELS FOLLOW THE CURRENT ART, WORD AND SOUND.
            List<string> rows = new();
            if (_art is not null) rows.Add("ART: " + ClientArt.Label(_art.Choice));
            if (_word is not null) rows.Add(WordLabel);
            if (_sound is not null) rows.Add(_sound.Row);
            if (Options is not null) rows.Add("OPTIONS");
            if (Journal is not null) rows.Add("OPEN JOURNAL");
            if (Characters is not null) rows.Add("CHARACTER MANAGER");
            if (PartyTools is not null) rows.Add("PARTY TOOLS");
            if (SaveGame is not null) rows.Add("SAVE GAME");
            rows.Add("RESET TO DEFAULTS");
            rows.Add("BACK TO THE GAME");
            rows.Add("QUIT");
            return rows.ToArray();
        }
    }

    private readonly TextFont _font;
    private readonly IScreenHost _host;
    private readonly WordSetting? _word;
    private readonly SoundSetting? _sound;

    /// Where the control list starts.
    private const int FirstRow = 3;

    /// The word sheet, IN PLACE OF THE MENU WHILE IT IS OPEN: THE PAD HAS NO
    /// TEXT ENTRY, SO THE LETTERS ARE SHOWN AND THE PAD PICKS THEM.
    private CharGrid? _grid;
    /// <summary>
    /// THE SHEET STARTS BELOW THE HEADING LINES THAT DRAW WRITES AT ROWS 1, 3 AND 4.
    /// </summary>
    private const int GridRow = 6;

    /// <summary>
    /// ONE INDEX OVER BOTH LISTS: 0 TO ROWS.LENGTH-1 ARE BINDINGS, AND THE EXTRA ROWS FOLLOW.
    /// </summary>
    private int _selected;
    private bool _waiting;

    /// The key or button being waited for is ADDED TO THE ONES ALREADY THERE;
    /// a plain change REPLACES THEM.
    private bool _adding;

    /// The outcome of the last change: >MOVE FORWARD NOW W, >W IS ALSO ...
    /// (WHEN THE PRESS IS ALREADY ANOTHER ACTION'S), OR >NOT CHANGED, SHOWN
    /// UNDER THE LIST.
    private string _note;

    /// <summary>
    /// THE FIRST BINDING SHOWN. ONLY THE BINDINGS SCROLL; THE EXTRA ROWS STAY FIXED.
    /// </summary>
    private int _top;

    public ControlsScreen(TextFont font, IScreenHost host, ClientArt? art = null, WordSetting? word = null, SoundSetting? sound = null)
    {
        _font = font;
        _host = host;
        _art = art;
        _word = word;
        _sound = sound;
        _note = "";
    }

    private int Count => Rows.Length + Extra.Length;

    /// The binding rows that fit above >MORE and the rows below it.
    private int VisibleRows => 15 - FirstFixedExtra;
    /// <summary>
    /// WITH EVERY OPTIONAL ROW SET, FIRSTFIXEDEXTRA IS 8. THAT GIVES 7 BINDINGS ON ROWS 3-9, MORE
    /// ON 10 AND 11 EXTRA ROWS ON 11-21, LEAVING 22 AND 23 FOR HELP AND THE NOTE.
    /// </summary>
    private int MoreRow => FirstRow + VisibleRows;
    private int ExtraRow => MoreRow + 1;
    private bool Scrolls => Rows.Length > VisibleRows;

    /// <summary>
    /// THE SCREEN ROW OF AN ITEM. EXTRA ROWS ALWAYS HAVE ONE; A BINDING SCROLLED OUT OF VIEW GETS
    /// NULL.
    /// </summary>
    private int? RowOf(int item)
    {
        if (item >= Rows.Length) return ExtraRow + (item - Rows.Length);
        int i = item - _top;
        return i < 0 || i >= VisibleRows ? null : FirstRow + i;
    }

    /// <summary>
    /// Y IS IN PIXELS, AND EACH TEXT ROW IS 8 PIXELS HIGH.
    /// </summary>
    private int? ItemAt(int y)
    {
        for (int i = 0; i < Count; i++)
            if (RowOf(i) is int r && y / 8 == r) return i;
        return null;
    }

    private void KeepSelectionVisible()
    {
        // THE EXTRA ROWS NEVER MOVE THE LIST.
        if (_selected >= Rows.Length) return;
        if (_selected < _top) _top = _selected;
        else if (_selected >= _top + VisibleRows) _top = _selected - VisibleRows + 1;
    }

    /// <summary>
    /// WITH 34 BINDINGS AND 7 SHOWN, THE TOP GOES 0, 7, 14, 21, THEN 27 SO THE LAST PAGE IS FULL,
    /// THEN BACK TO 0.
    /// </summary>
    private void Page() =>
        _top = _top + VisibleRows >= Rows.Length ? 0 : Math.Min(_top + VisibleRows, Rows.Length - VisibleRows);

    public GameAction? MapClick(ScreenClick click)
    {
        // AN OPEN WORD SHEET IS CHECKED FIRST, THEN A WAITING CAPTURE, SO A CLICK NEVER REACHES
        // THE HIDDEN MENU.
        if (_grid is { } g)
        {
            if (g.Click(click) == true) EndWord(true);
            return null;
        }
        if (_waiting)
        {
            // A CLICK ABANDONS THE CAPTURE: THE WAITING ROW WAITS FOREVER OTHERWISE
            _waiting = false; _note = "NOT CHANGED."; return null;
        }
        // A RIGHT CLICK CANCELS BEFORE ANY ROW IS HIT-TESTED.
        if (click.Right) return GameAction.Cancel;         // MENU BACKING IS RIGHT CLICK / B REGARDLESS
        if (Scrolls && click.Y / 8 == MoreRow)
        {
            // CLICKING >MORE PAGES THE LIST, SO A MOUSE PLAYER CAN READ THE REST.
            Page(); if (_selected < Rows.Length) _selected = _top; return null;
        }
        // PIXEL 128 IS COLUMN 16, WHERE THE KEY COLUMN STARTS. A CLICK ON THE KEY OR PAD SIDE OF A
        // BINDING ROW ADDS A BINDING; A CLICK ELSEWHERE SETS OR CHOOSES.
        if (ItemAt(click.Y) is int y) { _selected = y; return y < Rows.Length && click.X >= 128 ? GameAction.MenuRight : GameAction.Confirm; }
        return null;
    }

    public void Hover(int x, int y)
    {
        if (_grid is { } g) { g.Hover(x, y); return; }  // THE WORD SHEET FOLLOWS THE MOUSE WHILE IT IS OPEN
        if (!_waiting && ItemAt(y) is int r) _selected = r;   // WHILE A CAPTURE WAITS THE HIGHLIGHT STAYS PUT
    }

    public void Update(ActionInput input)
    {
        if (_grid is { } g)
        {
            // THE WORD SHEET TAKES ALL THE INPUT WHILE IT IS OPEN
            if (g.Edit(input) is bool k) EndWord(k);
            return;
        }

        if (_waiting)
        {
            // NO NEW PRESS THIS FRAME KEEPS THE CAPTURE WAITING.
            if (input.NewInput is not var (dev, key)) return;
            _waiting = false;
            // A WAY OUT FOR A PLAYER WHO PRESSED THE WRONG ROW: BINDINGS SAVE TO
            // THE FILE THE MOMENT THEY CHANGE. ESC OR START SAYS LEAVE IT.
            if (key is "Escape" or "Start") { _note = "NOT CHANGED."; return; }
            GameAction a = Rows[_selected].action;
            // ADD KEEPS THE EXISTING BINDINGS; REBIND REPLACES THEM.
            if (_adding) input.Bindings.Add(a, dev, key);
            else input.Bindings.Rebind(a, dev, key);
            _host.SaveBindings();
            string what = dev == InputDevice.Keyboard ? PromptLabels.Key(key) : PromptLabels.Button(key);
            // ONLY THE FIRST OTHER ACTION ON THIS PRESS IS NAMED IN THE NOTE.
            IReadOnlyList<GameAction> rivals = BindingConflicts.With(input.Bindings, a, dev, key);
            // TWO ACTIONS ON ONE KEY ARE ALLOWED, SO A COLLISION IS SAID OUT LOUD
            // RATHER THAN REFUSED
            _note = rivals is { Count: >= 1 }
                ? what + " IS ALSO " + RowLabel(rivals[0]) + "."
                : Rows[_selected].label + " " + (_adding ? "ALSO" : "NOW") + " " + what + ".";
            input.Swallow();
            return;
        }

        // ADDING COUNT KEEPS THE REMAINDER POSITIVE, SO UP FROM ROW 0 WRAPS TO THE LAST ROW, QUIT.
        if (input.Pressed(GameAction.MenuUp)) _selected = (_selected - 1 + Count) % Count;
        if (input.Pressed(GameAction.MenuDown)) _selected = (_selected + 1) % Count;
        KeepSelectionVisible();

        // THIS RUNS ONLY WHEN NO CAPTURE WAITS, SO ESCAPE DURING A CAPTURE IS HANDLED ABOVE AND
        // DOES NOT LEAVE THE SCREEN.
        if (input.Pressed(GameAction.Cancel) || input.Pressed(GameAction.Controls)) { _host.Pop(); return; }

        // CTRL+S SILENCES EVERYTHING, BEFORE THE MENU KEYS CAN SWALLOW IT
        if (_sound is not null && input.NewInput is (InputDevice.Keyboard, "Ctrl+S"))
        {
            _sound.ToggleMute();
            _note = _sound.Row + ".";
            return;
        }
        if (_sound is not null && _selected - Rows.Length == SoundExtra
            && (input.Pressed(GameAction.Confirm) || input.Pressed(GameAction.MenuLeft) || input.Pressed(GameAction.MenuRight)))
        {
            // CHOOSE AND RIGHT STEP UP; LEFT STEPS DOWN.
            _sound.Step(!input.Pressed(GameAction.MenuLeft));
            _note = _sound.Row + ".";
            return;
        }

        // On a control row right adds another binding, left drops all but one
        // key and one button
        if (_selected < Rows.Length && input.Pressed(GameAction.MenuRight)) { _waiting = _adding = true; _note = ""; return; }
        if (_selected < Rows.Length && input.Pressed(GameAction.MenuLeft))
        {
            input.Bindings.DropExtras(Rows[_selected].action);
            _host.SaveBindings();
            _note = Rows[_selected].label + ": ONE KEY, ONE BUTTON.";
            return;
        }

        // WHEN ART IS SET, IT IS ALWAYS THE FIRST EXTRA ROW.
        bool ArtRow = _art is not null && _selected == Rows.Length;
        if (ArtRow
            && (input.Pressed(GameAction.MenuLeft) || input.Pressed(GameAction.MenuRight)))
        { SetArt(input.Pressed(GameAction.MenuLeft)
            ? ClientArt.Previous(_art!.Choice) : ClientArt.Next(_art!.Choice)); return; }
        if (!input.Pressed(GameAction.Confirm)) return;
        // CHOOSE ON A BINDING ROW STARTS A REPLACING CAPTURE.
        if (_selected < Rows.Length) { _waiting = true; _adding = false; _note = ""; return; }
        if (ArtRow) { SetArt(ClientArt.Next(_art!.Choice)); return; }

        // THE WORD SHEET, IN THE MENU'S OWN PLACE FOR THE TIME IT TAKES TO PICK A WORD.
        if (_selected - Rows.Length == WordExtra)
        { _grid = new CharGrid("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", GridRow, 20) { Typed = _word!.Value ?? "" }; _note = ""; input.Swallow(); return; }
        if (Options is { } makeOptions && _selected - Rows.Length == OptionsExtra)
        {
            _host.Push(makeOptions()); input.Swallow(); return;
        }
        if (Journal is { } makeJournal && _selected - Rows.Length == JournalExtra)
        {
            IScreen? j = makeJournal();
            // A NULL FROM THE FACTORY MEANS THE JOURNAL IS TURNED OFF, SO THE NOTE SAYS WHERE TO
            // TURN IT ON.
            if (j is not null) _host.Push(j); else _note = "JOURNAL IS OFF (OPTIONS, JOURNAL).";
            input.Swallow(); return;
        }
        if (Characters is { } makeCharacters && _selected - Rows.Length == CharactersExtra)
        {
            _host.Push(makeCharacters()); input.Swallow(); return;
        }
        if (PartyTools is { } makeParty && _selected - Rows.Length == PartyToolsExtra)
        {
            _host.Push(makeParty()); input.Swallow(); return;
        }
        if (SaveGame is { } save && _selected - Rows.Length == SaveGameExtra)
        {
            // THIS SCREEN IS POPPED BEFORE SAVE RUNS.
            _host.Pop(); input.Swallow(); save(); return;
        }
        // THE LAST THREE ROWS, COUNTED FROM FIRSTFIXEDEXTRA: 0 RESET, 1 BACK, 2 QUIT.
        switch (_selected - Rows.Length - FirstFixedExtra)
        {
            case 0:
                // RESET REPLACES THE WHOLE BINDING SET AND SAVES IT AT ONCE, LIKE EVERY OTHER
                // CHANGE.
                input.Bindings = InputBindings.Defaults();
                _host.SaveBindings();
                _note = "DEFAULTS RESTORED."; return;
            case 1: _host.Pop(); return;
            case 2: _host.Quit(); return;
        }
    }

    /// Closes the word sheet, KEEPING WHAT WAS TYPED OR LEAVING THE WORD AS IT WAS.
    private void EndWord(bool keep)
    {
        if (keep)
        {
            // AN EMPTY WORD IS STORED AS NULL, SO NO WORD IS ALWAYS NULL.
            _word!.Value = _grid!.Typed.Length > 0 ? _grid.Typed : null;
            _note = WordLabel + ".";
        }
        else _note = "NOT CHANGED.";
        _grid = null;
    }

    private void SetArt(GoldBox.Data.Por.PorArtChoice choice)
    {
        _art!.Set(choice);
        _note = "ART: " + ClientArt.Label(choice) + ".";
    }

    public void Draw(IndexedFrame f, ActionInput input)
    {
        f.Clear(0);
        Chrome.Box(f, 0, 0, 39, 24);
        if (_grid is { } g)
        {
            // THE WORD SHEET REPLACES THE LIST WHILE IT IS OPEN.
            Chrome.Text(f, _font, 2, 1, "START WORD", 15);
            Chrome.Text(f, _font, 2, 3, "THE WORD AFTER START ON THE DOS",
                7);
            Chrome.Text(f, _font, 2, 4,
                "COMMAND LINE: " + g.Typed + "_", 10);
            g.Draw(f, _font);
            Chrome.Text(f, _font, 2, 22, "TYPE, OR PICK; OK KEEPS IT", 7);
            return;
        }
        Chrome.Text(f, _font, 2, 1, "CONTROLS", 15);
        // CUT TO 27 SO THE PAD NAME ENDS AT COLUMN 37, INSIDE THE BOX.
        Chrome.Text(f, _font, 11, 1, Fit("PAD: " + (input.PadName ?? "NONE"), 27), 7);
        // KEY AND PAD COLUMNS SIDE BY SIDE.
        Chrome.Text(f, _font, 2, 2, "ACTION", 7);
        Chrome.Text(f, _font, 16, 2, "KEY", 7);
        Chrome.Text(f, _font, 26, 2, "PAD", 7);
        InputBindings b = input.Bindings;
        for (int i = 0; i < Rows.Length; i++)
        {
            byte c = (byte)(i == _selected ? 15 : 11);
            if (RowOf(i) is int r)
            {
                Chrome.Text(f, _font, 2, r, Rows[i].label, c);
                // ADDED BINDINGS SHOW THE COUNT, OR THE SECOND ONE WOULD PROMPT
                // NOTHING AND THE SCREEN WOULD NOT PROVE IT WAS ADDED
                Chrome.Text(f, _font, 16, r, Column(b.Keys(Rows[i].action).Count,
                    PromptLabels.For(b, Rows[i].action, InputDevice.Keyboard), 9), 10);
                Chrome.Text(f, _font, 26, r, Column(b.Buttons(Rows[i].action).Count,
                    PromptLabels.For(b, Rows[i].action, InputDevice.Gamepad), 13), 10);
            }
        }
        for (int i = 0; i < Extra.Length; i++)
            if (RowOf(Rows.Length + i) is int r)
                Chrome.Text(f, _font, 2, r, Extra[i], (byte)(Rows.Length + i == _selected ? 15 : 11));
        // THE CURSOR SITS IN COLUMN 1, LEFT OF THE LABELS. A SELECTED BINDING SCROLLED OUT OF VIEW
        // GETS NO CURSOR.
        if (RowOf(_selected) is int cy) Chrome.Text(f, _font, 1, cy, ">", 14);
        // SHOWN 1-BASED, E.G. MORE (1-7 OF 34).
        if (Scrolls) Chrome.Text(f, _font, 2, MoreRow, $"MORE ({_top + 1}-{Math.Min(_top + VisibleRows, Rows.Length)} OF {Rows.Length})", 7);
        // LINE 22 SAYS WHAT THE KEYS DO, FOR THE DEVICE LAST USED.
        string help = _waiting ? "PRESS " + (_adding ? "ANOTHER" : "A") + " KEY OR BUTTON: " + Rows[_selected].label
            : _selected < Rows.Length ? ActionHelp(input)
            : input.LastDevice == InputDevice.Mouse ? "CLICK TO CHOOSE  RIGHT CLICK: BACK"
            : input.LastDevice == InputDevice.Gamepad
                ? PromptLabels.For(b, GameAction.Confirm, InputDevice.Gamepad) + " CHOOSE  "
                    + PromptLabels.For(b, GameAction.Cancel, InputDevice.Gamepad) + " BACK"
            : PromptLabels.For(b, GameAction.Confirm, InputDevice.Keyboard) + " CHOOSE  "
                + PromptLabels.For(b, GameAction.Cancel, InputDevice.Keyboard) + " BACK";
        // COLUMNS 2 TO 38, INSIDE THE BOX EDGE AT 39.
        Chrome.Text(f, _font, 2, 22, Fit(help, 37), 7);
        // LINE 23 HOLDS THE NOTE
        if (_note.Length > 0) Chrome.Text(f, _font, 2, 23, Fit(_note, 37), 14);
        // WITHOUT A NOTE, THE CONTROLS ROW SAYS WHICH PAD BUTTON OPENS THE QUICK MENU
        else if (!_waiting && _selected < Rows.Length && Rows[_selected].action == GameAction.Controls
            && PromptLabels.For(b, GameAction.Controls, InputDevice.Gamepad) is string tag and not "")
            Chrome.Text(f, _font, 2, 23, Fit("PAD: HOLD " + tag + " FOR THE QUICK MENU", 37), 7);
    }

    /// <summary>
    /// CUTS WITHOUT ANY MARK THAT TEXT WAS DROPPED.
    /// </summary>
    private static string Fit(string s, int n) => s.Length > n ? s[..n] : s;

    /// One column of the row: the first prompt AND HOW MANY MORE (" +2"),
    /// CUT TO THE COLUMN'S WIDTH.
    private static string Column(int count, string first, int width)
    {
        // A COUNT OF 0 OR 1 SHOWS ONLY THE PROMPT.
        if (count <= 1) return Fit(first, width);
        string extra = $" +{count - 1}";
        // COUNT 3 IN WIDTH 9 GIVES " +2", SO THE PROMPT IS CUT TO 6.
        return Fit(first, width - extra.Length) + extra;
    }

    /// <summary>
    /// AN ACTION NOT IN ROWS GETS A DEFAULT TUPLE WITH A NULL LABEL, SO IT FALLS BACK TO THE ENUM
    /// NAME IN CAPITALS.
    /// </summary>
    private static string RowLabel(GameAction a) =>
        Rows.FirstOrDefault(r => r.action == a).label ?? a.ToString().ToUpperInvariant();

    /// The help line on a control row: SET, ADD AND DROP WITH THE DEVICE LAST
    /// USED; THE MOUSE GETS ITS OWN WORDS.
    private static string ActionHelp(GoldBox.Client.Input.ActionInput input)
    {
        InputBindings b = input.Bindings;
        InputDevice d = input.LastDevice;
        // THE MOUSE HAS NO BOUND PROMPTS, SO IT GETS FIXED WORDS.
        return d == GoldBox.Client.Input.InputDevice.Mouse
            ? "CLICK: SET  CLICK KEY OR PAD: ADD"
            : $"{PromptLabels.For(b, GameAction.Confirm, d)} SET  "
                + $"{PromptLabels.For(b, GameAction.MenuRight, d)} ADD  "
                + $"{PromptLabels.For(b, GameAction.MenuLeft, d)} DROP";
    }

    /// <summary>
    /// THE LIST ORDER IS THE ON-SCREEN ORDER, AND _SELECTED INDEXES STRAIGHT INTO IT.
    /// </summary>
    private static readonly (GameAction action, string label)[] Rows =
    [
        (GameAction.Forward, "STEP FORWARD"), (GameAction.TurnLeft, "TURN LEFT"),
        (GameAction.TurnRight, "TURN RIGHT"), (GameAction.TurnAround, "TURN AROUND"),
        (GameAction.AreaMap, "AREA MAP"), (GameAction.Search, "SEARCH ON/OFF"),
        (GameAction.Look, "LOOK"),
        (GameAction.Encamp, "ENCAMP"), (GameAction.View, "VIEW"),
        (GameAction.Cast, "CAST"),
        (GameAction.Automap, "AUTOMAP"), (GameAction.Controls, "CONTROLS"),
        (GameAction.MenuUp, "MENU UP"), (GameAction.MenuDown, "MENU DOWN"),
        (GameAction.MenuLeft, "MENU LEFT"), (GameAction.MenuRight, "MENU RIGHT"),
        (GameAction.Confirm, "CHOOSE"), (GameAction.Cancel, "BACK"),
        (GameAction.PreviousMember, "PREVIOUS MEMBER"),
        (GameAction.NextMember, "NEXT MEMBER"),
        (GameAction.StepUpLeft, "FIGHT: UP-LEFT"),
        (GameAction.StepUpRight, "FIGHT: UP-RIGHT"),
        (GameAction.StepDownLeft, "FIGHT: DOWN-LEFT"),
        (GameAction.StepDownRight, "FIGHT: DOWN-RIGHT"),
        (GameAction.FightManual, "FIGHT: MANUAL"),
        (GameAction.FightQuickMagic, "FIGHT: MAGIC ON/OFF"),
        (GameAction.FightAllQuick, "FIGHT: ALL QUICK"),
        (GameAction.FightAltX, "FIGHT: ALT-X"),
        (GameAction.FightFire, "FIGHT: FIRE"),
        (GameAction.HallJ, "HALL: J"),
        (GameAction.CombatInfo, "FIGHT: INFO"),
        (GameAction.PartyInfo, "PARTY HUD PAGE"),
        (GameAction.SaveAnywhere, "SAVE ANYWHERE"),
        (GameAction.Journal, "JOURNAL"),
    ];
}
