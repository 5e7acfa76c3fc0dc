/*
 * Runs the character manager as a stack of menu pages on a 40-column text screen; the page on top
 * is the one shown and driven. Update, MapClick and Hover move the highlight over the top page's
 * rows and run the chosen row's action. An action opens a page (push), goes Back (pop, rebuilding
 * the uncovered page when it has Rebuild), or changes the library and calls Refresh, which
 * rebuilds Main and, where it applies, the character page. The edit pages share one draft (_draft,
 * _draftChanges); each change goes through CharacterEditor.Apply, and the draft reaches the
 * library as a single "edit" only on SAVE. Draw lays out the top page: its title, header, title
 * lines, the scrolled window of rows, − and + on stepped rows, and the controls and note.
 */
using System.Globalization;
using System.Linq;
using GoldBox.Characters;
using GoldBox.Client.Input;
using GoldBox.Core.Explore;
using GoldBox.Data.Por;

namespace GoldBox.Client.Screens;

/// <summary>
/// The character manager: the library, imports from the party roster, the
/// client's saves and game folders, rules checks, transfers, exports to game
/// files, history and editing.
/// </summary>
public sealed class CharactersScreen : IScreen
{
    /// <summary>One page of menu entries: <see cref="Steps"/> maps rows to ◀▶ adjustment, <see cref="Rebuild"/> redraws the page after one.</summary>
    private sealed record Page(
        string Title,
        IReadOnlyList<string> Lines,
        IReadOnlyList<(string, Action)> Rows,
        IReadOnlyList<string>? Header = null)
    {
        /// <summary>
        /// Keyed by row index. The action gets true for + and false for −. Only rows in this map
        /// get − and + drawn, and only they react to left, right and clicks on those columns.
        /// </summary>
        public IReadOnlyDictionary<int, Action<bool>>? Steps { get; init; }
        /// <summary>
        /// When set, Back onto this page and every Step replace it with a fresh build. Its labels,
        /// which hold values captured at build time, then show the draft as it is now.
        /// </summary>
        public Func<Page>? Rebuild { get; init; }
    }

    private readonly TextFont _font;
    private readonly IScreenHost _host;
    private readonly CharacterLibrary _lib;
    /// <summary>
    /// The roster path goes to PorRoster and PorCharacterFiles for reading and writing. _saves is
    /// the folder scanned for *.json saves and the last fallback for where a picker opens.
    /// </summary>
    private readonly string _partyRoster;
    private readonly string _saves;
    /// <summary>
    /// The rules check used for every native format except "cotab-dos", which uses CotabCheck.
    /// </summary>
    private readonly IRulesCheck? _check;
    // The DOS prompt is 37 wide: when a row has − and + beside the level,
    // labels stop there.
    private const int MinusCol = 33, PlusCol = 36;
    /// <summary>
    /// Text rows where the title lines and menu rows may sit; click.Y / 8 maps pixels to these
    /// rows. Rows 22 and 23 hold the controls and the note.
    /// </summary>
    private const int FirstRow = 3, LastRow = 20;
    /// <summary>
    /// Never empty while the screen is shown. The constructor pushes Main, Back on the last page
    /// leaves through the host instead of popping, and every Clear is followed by a push of Main.
    /// </summary>
    private readonly Stack<Page> _pages = new();
    /// <summary>
    /// _selected indexes Current.Rows. _top is the index of the first row in the visible window.
    /// </summary>
    private int _selected;
    private int _top;
    /// <summary>
    /// Shown on text row 23. Confirm, Cancel and each step clear it before acting, so a note set by
    /// the action stays up.
    /// </summary>
    private string _note = "";
    /// <summary>
    /// The id of the last deleted character. While set, Main offers UNDO THE DELETE for it.
    /// </summary>
    private string? _lastDeleted;
    /// <summary>
    /// The changes CharacterEditor.Apply has reported since the draft opened. Their count labels
    /// SAVE, and they are joined into the library entry.
    /// </summary>
    private readonly List<CharacterEditor.Change> _draftChanges = new();
    /// <summary>Each game format's folder, where the character-file pickers open first.</summary>
    public IReadOnlyDictionary<string, string> GameFolders { get; set; } = new Dictionary<string, string>();
    /// <summary>The folder last chosen in a picker: where the next one opens.</summary>
    private string? _lastFolder;
    /// <summary>What transfers need, the player's Curse program among it.</summary>
    public TransferContext Context { get; init; } = new TransferContext();
    /// <summary>The rules check for Curse characters. Null: no check for them.</summary>
    public IRulesCheck? CotabCheck { get; set; }

    public CharactersScreen(TextFont font, IScreenHost host, CharacterLibrary library,
        string partyRoster, string savesFolder, IRulesCheck? check)
    {
        _font = font; _host = host; _lib = library;
        _partyRoster = partyRoster; _saves = savesFolder; _check = check;
        // The bottom page. Back from it pops the whole screen from the host.
        _pages.Push(Main());
    }

    /// <summary>
    /// Every layout property and input handler reads the page on top of the stack.
    /// </summary>
    private Page Current => _pages.Peek();
    /// <summary>The label under the highlight.</summary>
    public string SelectedLabel => Current.Rows[_selected].Item1;
    /// <summary>The current page's title.</summary>
    public string CurrentTitle => Current.Title;
    // ----- Main: the library, the imports, and undo --------------------

    private Page Main()
    {
        // One row per library character in _lib.List() order, then the three imports, the optional
        // undo, and BACK last.
        var rows = new List<(string, Action)>();
        foreach (var c in _lib.List())
        {
            // Only the id is captured, so choosing the row rebuilds the character page from the
            // library as it is then.
            string id = c.Id;
            rows.Add((ListRow(c), () => Open(Character(id))));
        }
        rows.Add(("TAKE IN THE PARTY MENU ROSTER", ImportRoster));
        rows.Add(("TAKE IN THE CLIENT SAVES", ImportSaves));
        rows.Add(("TAKE IN A GAME FOLDER", ImportGameFolder));
        // Reads _lastDeleted at build time, so the row appears or goes only when Main is rebuilt.
        if (_lastDeleted is { } d) rows.Add(("UNDO THE DELETE", () => Undo(d)));
        rows.Add(("BACK", Back));
        // The three header labels are drawn at columns 2, 18 and 28, which match the padding in
        // ListRow.
        return new Page("CHARACTER MANAGER", Array.Empty<string>(), rows,
            new[] { "NAME", "RACE", "CLASS" });
    }
    /// <summary>Name, race and class columns, none of the game's codes: Cotab and POR do not share their numbers.</summary>
    private static string ListRow(CharacterDocument c)
    {
        // The name is cut to 15 and padded to 16, which puts race at screen column 18. Race is cut
        // to 9 and padded to 10, which puts classes at 28. A fighter 5 / magic-user 4 shows
        // "F5/M4", cut to 11 characters.
        string name = Fit(c.Name.ToUpperInvariant(), 15);
        string race = Fit((c.Race ?? "").ToUpperInvariant(), 9);
        string cls = string.Join("/", c.Classes.Select(x => Short(x.Class) + x.Level.ToString(CultureInfo.InvariantCulture)));
        return $"{name,-16}{race,-10}{Fit(cls, 11)}";
    }
    /// <summary>One letter per class (MO for monk), for the columns that have no room for three.</summary>
    private static string Short(string cls) => cls switch
    {
        "cleric" => "C", "druid" => "D", "fighter" => "F", "paladin" => "P", "ranger" => "R",
        "magic-user" => "M", "thief" => "T", "monk" => "MO", "knight" => "K",
        _ => cls[..1].ToUpperInvariant(),
    };

    /// <summary>
    /// Rebuilt from the library each time. It throws when the id is gone, which is why Refresh
    /// checks _lib.Get before calling it.
    /// </summary>
    private Page Character(string id)
    {
        var c = _lib.Get(id) ?? throw new InvalidOperationException($"character {id} is gone");
        var lines = Details(c);
        var rows = new List<(string, Action)>();
        // Only characters with no native format, or a POR DOS one, are offered to the party menu
        // roster.
        if (c.Native?.Format is null or "por-dos")
            rows.Add(("ADD TO THE PARTY MENU ROSTER", () => ToRoster(c)));
        // The rules row appears only when CheckFor finds a check for this character's format.
        if (CheckFor(c) is not null)
            rows.Add(("CHECK THE RULES", () => Open(CheckPage(c))));
        // One TRANSFER row for each built-in target that Transfers.Takes accepts from this
        // character's native format.
        foreach (string t in Transfers.BuiltIn.Keys.Where(t => Transfers.Takes(t, c.Native?.Format)))
            rows.Add(($"TRANSFER TO {t.ToUpperInvariant()}", () => Open(TransferPage(c, t))));
        rows.Add(("EXPORT TO GAME FILES", () => Open(ExportGames(c))));
        rows.Add(("HISTORY", () => Open(HistoryPage(c))));
        rows.Add(("EDIT", () => Open(EditPage(c))));
        // The undo row appears only when the library holds earlier versions of this character.
        if (_lib.Versions(c.Id).Count > 0) rows.Add(("UNDO THE LAST CHANGE", () => Undo(c.Id)));
        // DELETE opens a confirmation page; NO simply pops it.
        rows.Add(("DELETE", () => Open(new Page(
            $"DELETE {c.Name.ToUpperInvariant()}?",
            new[] { "THE LIBRARY KEEPS A COPY: UNDO", "ON THE LIST BRINGS IT BACK." },
            new (string, Action)[] { ("YES, DELETE", () => Delete(c)), ("NO", Back) }))));
        rows.Add(("BACK", Back));
        return new Page(c.Name.ToUpperInvariant(), lines, rows);
    }

    /// <summary>
    /// Eight title lines: identity, classes, abilities on two lines, points, money, counts, and
    /// source format.
    /// </summary>
    private static List<string> Details(CharacterDocument c)
    {
        var a = c.Abilities;
        // Exceptional strength: StrExc 0 shows the plain score, 100 shows "00", and anything else
        // shows two digits. So 18 with 5 gives "18/05", and 18 with 100 gives "18/00".
        string str = a.StrExc > 0 ? $"{a.Str}/{(a.StrExc == 100 ? "00" : a.StrExc.ToString("D2", CultureInfo.InvariantCulture))}" : $"{a.Str}";
        // The coins the character has, on one row.
        var money = c.Money.Where(m => m.Value != 0).Select(m => $"{m.Key.ToUpperInvariant()} {m.Value}").ToList();
        // The money line is cut to 36 characters, like every title line in Draw.
        return new()
        {
            $"{c.Race} {c.Gender} {c.Alignment}".ToUpperInvariant(),
            string.Join(" ", c.Classes.Select(x => $"{x.Class} {x.Level}")).ToUpperInvariant(),
            $"STR {str} INT {a.Int} WIS {a.Wis} DEX {a.Dex}",
            $"CON {a.Con} CHA {a.Cha}  AGE {c.Age}",
            $"HP {c.HitPoints.Current}/{c.HitPoints.Max}  XP {c.Experience}  {c.Status.ToUpperInvariant()}",
            Fit(money.Count > 0 ? string.Join(" ", money) : "NO MONEY", PlusCol),
            $"{c.Items.Count} ITEMS  {c.Effects.Count} EFFECTS  {c.Spells?.Known.Count ?? 0} SPELLS",
            $"FROM {(c.Native?.Format ?? "THE MANAGER").ToUpperInvariant()}{(c.Edited ? "  EDITED" : "")}",
        };
    }

    /// <summary>
    /// Reached only from the row added when CheckFor is not null, hence the null-forgiving use.
    /// </summary>
    private Page CheckPage(CharacterDocument c)
    {
        var check = CheckFor(c)!;
        // Each issue becomes severity, field and message, wrapped to 36 columns. With no issues
        // the page states the character is legal.
        var issues = check.Check(c);
        var lines = issues.Count > 0
            ? issues.SelectMany(i => Wrap($"{i.Severity.ToUpperInvariant()}: {i.Field.ToUpperInvariant()}: {i.Message.ToUpperInvariant()}")).ToList()
            : new() { $"LEGAL UNDER {check.Rules.ToUpperInvariant()} RULES." };
        return new Page($"{check.Rules.ToUpperInvariant()} RULES: {c.Name.ToUpperInvariant()}", lines,
            new (string, Action)[] { ("BACK", Back) });
    }

    /// <summary>The rules check for a character: POR's, or the loaded game's.</summary>
    private IRulesCheck? CheckFor(CharacterDocument c) =>
        c.Native?.Format is "cotab-dos" ? CotabCheck : _check;

    /// <summary>
    /// The transfer is computed when the page is built, so the player sees its changes before
    /// choosing. APPLY stores that same result. An ArgumentException or FormatException turns into
    /// a page showing its message.
    /// </summary>
    private Page TransferPage(CharacterDocument c, string target)
    {
        TransferResult result;
        try { result = Transfers.Apply(c, target, Context); }
        catch (Exception e) when (e is ArgumentException or FormatException)
        {
            return new Page("TRANSFER", Wrap(e.Message.ToUpperInvariant()).ToList(), new (string, Action)[] { ("BACK", Back) });
        }
        // Each change line is wrapped. An empty change list shows NOTHING CHANGES.
        var lines = result.Changes.Count > 0 ? result.Changes.SelectMany(x => Wrap(x.ToUpperInvariant())).ToList() : new() { "NOTHING CHANGES." };
        // APPLY puts the result as a "transfer" event. Back drops this page, and Refresh rebuilds
        // Main and the character page so it shows the new version. The note is set last so Refresh
        // cannot clear it.
        return new Page($"TO {target.ToUpperInvariant()}: {c.Name.ToUpperInvariant()}", lines, new (string, Action)[]
        {
            ("APPLY", () => { _lib.Put(result.Character, "transfer", target, $"{result.Changes.Count} changes"); Back(); Refresh(c.Id); _note = $"{c.Name.ToUpperInvariant()} MOVED TO {target.ToUpperInvariant()}."; }),
            ("CANCEL", Back),
        });
    }

    private Page HistoryPage(CharacterDocument c)
    {
        // Each entry shows the first ten characters of At, then its event and target, wrapped to
        // 36 columns.
        var rows = c.History.Count > 0
            ? c.History.SelectMany(h => Wrap($"{h.At[..10]} {h.Event} {h.Target}".ToUpperInvariant())).ToList()
            : new List<string> { "NONE." };
        return new Page($"HISTORY: {c.Name.ToUpperInvariant()}", rows, new (string, Action)[] { ("BACK", Back) });
    }

    /// <summary>
    /// A new page always starts with its first row highlighted and scrolled to the top.
    /// </summary>
    private void Open(Page page) { _pages.Push(page); _selected = 0; _top = 0; }

    private void Back()
    {
        // On the bottom page, Back closes the whole screen through the host.
        if (_pages.Count == 1) { _host.Pop(); return; }
        _pages.Pop();
        _selected = 0; _top = 0;
        // The uncovered page is rebuilt when it has Rebuild, so an edit made on the popped page
        // shows, for example in an item list after an item changes.
        if (Current.Rebuild is { } rebuild) { _pages.Pop(); _pages.Push(rebuild()); }
    }

    /// <summary>
    /// Drops every page and rebuilds Main. Only the depth of the old stack matters: when it was
    /// deeper than Main and the character still exists, the character page is put back on top.
    /// </summary>
    private void Refresh(string? id)
    {
        var stack = _pages.Reverse().ToList();
        _pages.Clear();
        _pages.Push(Main());
        if (id is not null && stack.Count > 1 && _lib.Get(id) is not null) _pages.Push(Character(id));
        // Clamps the highlight to the rebuilt top page, so a shorter list cannot leave it past the
        // end.
        _selected = Math.Min(_selected, Current.Rows.Count - 1);
    }

    // ----- Imports ------------------------------------------------------

    private void ImportRoster()
    {
        // Reads each roster entry's engine record. A null record is skipped; the rest are decoded
        // as POR characters and passed to Take, which counts new and already-known ones.
        var roster = new PorRoster(_partyRoster);
        int taken = 0, same = 0;
        foreach (string id in roster.Entries(null))
        {
            var native = PorCharacterFiles.ReadEngineRoster(_partyRoster, id);
            if (native is not null)
                taken += Take(new PorCharacterCodec().Decode(native), "party menu roster", ref same);
        }
        // The stack goes back to Main alone, now listing the new characters.
        Refresh(null);
        _note = $"{taken} TAKEN IN, {same} ALREADY THERE.";
    }

    private void ImportSaves()
    {
        int taken = 0, same = 0;
        // With no saves folder both counts stay 0. Files go in ordinal name order, so the import
        // order repeats. A file that fails to read is skipped, but characters taken from it before
        // the failure stay.
        if (Directory.Exists(_saves))
            foreach (string file in Directory.EnumerateFiles(_saves, "*.json").Order(StringComparer.Ordinal))
                try
                {
                    foreach (var c in CharacterImport.Read(file))
                        taken += Take(c, Path.GetFileName(file), ref same);
                }
                catch (Exception e) when (e is FormatException or IOException or System.Text.Json.JsonException) { }
        Refresh(null);
        _note = $"{taken} TAKEN IN, {same} ALREADY THERE.";
    }

    /// <summary>
    /// Returns 1 for a new character and 0 for one the library already has. The duplicate count
    /// goes back through `same`, and the caller sums the return values.
    /// </summary>
    private int Take(CharacterDocument c, string from, ref int same)
    {
        // Same id taken in again is the same character; a rewritten POR
        // roster must not spawn copies.
        if (_lib.FindSame(c) is not null) { same++; return 0; }
        // Recorded as an "import" event with the native format and the source file or roster name.
        _lib.Put(c, "import", c.Native?.Format, from);
        return 1;
    }

    /// <summary>
    /// The roster is written first. Only on success is an "export" event recorded and the page
    /// refreshed. A FormatException or IOException leaves the library as it was and puts the
    /// message, cut to 37, in the note.
    /// </summary>
    private void ToRoster(CharacterDocument c)
    {
        try
        {
            PorCharacterFiles.WriteEngineRoster(_partyRoster, new PorCharacterCodec().Encode(c));
            _lib.Put(c, "export", "por-party-roster");
            Refresh(c.Id);
            _note = $"{c.Name.ToUpperInvariant()} IS IN THE PARTY MENU ROSTER.";
        }
        catch (Exception e) when (e is FormatException or IOException) { _note = Fit(e.Message.ToUpperInvariant(), 37); }
    }

    private void Delete(CharacterDocument c)
    {
        // After deleting, the id is remembered for UNDO THE DELETE. The stack is reset to a
        // freshly built Main with the highlight on its first row.
        _lib.Delete(c.Id);
        _lastDeleted = c.Id;
        _pages.Clear(); _pages.Push(Main()); _selected = 0;
        _note = $"{c.Name.ToUpperInvariant()} DELETED.";
    }

    private void Undo(string id)
    {
        // One Undo serves both the deleted character and the last change. A null result means the
        // library had nothing to restore.
        var c = _lib.Undo(id);
        // Clearing _lastDeleted makes the undo row disappear from Main when Refresh rebuilds it.
        if (id == _lastDeleted) _lastDeleted = null;
        Refresh(id);
        _note = c is null ? "NOTHING TO UNDO." : $"{c.Name.ToUpperInvariant()} RESTORED.";
    }

    // ----- Navigation (the rows below sit past the 12 title lines) ------

    private int Visible => Math.Max(1, LastRow - ListTop + 1 - (Scrolls ? 1 : 0));
    /// <summary>
    /// Rows start at FirstRow, one line lower with a header, and below up to 12 title lines plus a
    /// blank line. The character page has 8 lines and no header, so its rows start at 12. Main has
    /// a header and no lines, so they start at 4.
    /// </summary>
    private int ListTop => FirstRow + (Current.Header is null ? 0 : 1) + (Current.Lines.Count == 0 ? 0 : Math.Min(Current.Lines.Count, 12) + 1);
    /// <summary>
    /// Scrolling starts when the rows outrun the space down to LastRow. Visible then loses one row
    /// for the MORE line. For example, 30 rows on Main: space 17, Visible 16, MORE on row 20.
    /// </summary>
    private bool Scrolls => Current.Rows.Count > LastRow - ListTop + 1;
    private int MoreRow => ListTop + Visible;
    /// <summary>
    /// Maps a row index to its text row, or null when the row lies outside the window from _top to
    /// _top + Visible − 1.
    /// </summary>
    private int? RowOf(int i) { int at = i - _top; return at < 0 || at >= Visible ? null : ListTop + at; }

    /// <summary>
    /// Pixels become text rows and columns by dividing by 8. A null return means the click was
    /// handled here or hit nothing. Confirm asks the caller to run the highlighted row.
    /// </summary>
    public GameAction? MapClick(ScreenClick click)
    {
        if (click.Right) return GameAction.Cancel;
        // A click on the MORE line shows the next screenful and highlights its first row.
        if (Scrolls && click.Y / 8 == MoreRow) { PageDown(); _selected = _top; return null; }
        for (int i = 0; i < Current.Rows.Count; i++)
            if (RowOf(i) is { } at && click.Y / 8 == at)
            {
                _selected = i;
                // On a page of levels, − sits left of + and moves at once.
                if (Current.Steps?.GetValueOrDefault(i) is { } step && click.X / 8 >= MinusCol - 1) { Step(step, click.X / 8 >= PlusCol - 1); return null; }
                return GameAction.Confirm;
            }
        return null;
    }

    /// <summary>
    /// The highlight follows the pointer over visible rows. Any other position leaves it where it
    /// was.
    /// </summary>
    public void Hover(int x, int y)
    {
        for (int i = 0; i < Current.Rows.Count; i++)
            if (RowOf(i) is { } at && y / 8 == at) _selected = i;
    }

    /// <summary>A screenful down, the first one when at the end.</summary>
    private void PageDown() => _top = _top + Visible >= Current.Rows.Count
        ? 0 : Math.Min(_top + Visible, Current.Rows.Count - Visible);

    /// <summary>A screenful up, the last one when at the top.</summary>
    private void PageUp() => _top = _top == 0 ? Math.Max(0, Current.Rows.Count - Visible)
        : Math.Max(0, _top - Visible);

    /// <summary>Row, paging, and ◀▶ adjustment while the row has one.</summary>
    public void Update(ActionInput input)
    {
        // Every page built here has at least a BACK row, so n is never 0 in the modulo below.
        int n = Current.Rows.Count;
        // On a stepped row, left and right adjust the value and return at once, so they never page
        // there.
        if (Current.Steps?.GetValueOrDefault(_selected) is { } step
            && (input.Pressed(GameAction.MenuLeft) || input.Pressed(GameAction.MenuRight)))
        {
            Step(step, input.Pressed(GameAction.MenuRight));
            return;
        }
        else
        {
            // Up and down wrap around: with 5 rows, up from row 0 goes to 4, and down from 4 goes
            // to 0.
            if (input.Pressed(GameAction.MenuUp)) _selected = (_selected + n - 1) % n;
            if (input.Pressed(GameAction.MenuDown)) _selected = (_selected + 1) % n;
            // A move past the visible rows starts the next screenful (previous at the top).
            if (Scrolls && input.Pressed(GameAction.MenuRight)) { PageDown(); _selected = _top; }
            if (Scrolls && input.Pressed(GameAction.MenuLeft)) { PageUp(); _selected = _top; }
        }
        // Scrolls the window just enough to keep the highlight visible after any move.
        if (_selected < _top) _top = _selected;
        else if (_selected >= _top + Visible) _top = _selected - Visible + 1;
        // Cancel and the Controls action both go back. Confirm clears the note before running the
        // row, so a note the row sets survives.
        if (input.Pressed(GameAction.Cancel) || input.Pressed(GameAction.Controls)) { _note = ""; Back(); }
        else if (input.Pressed(GameAction.Confirm))
        {
            _note = "";
            Current.Rows[_selected].Item2();
            input.Swallow();
        }
    }

    /// <summary>A screenful: title, header, the title lines, the rows, paging, then the controls and the note.</summary>
    public void Draw(IndexedFrame f, ActionInput input)
    {
        // The whole frame is repainted each call from the top page and the current highlight,
        // scroll and note.
        f.Clear(0);
        Chrome.Box(f, 0, 0, 39, 24);
        var page = Current;
        Chrome.Text(f, _font, 2, 1, Fit(page.Title, PlusCol), 15);
        int y = 3;
        if (page.Header is { } header)
        {
            // Header columns 2, 18 and 28 match the padding ListRow gives name and race.
            Chrome.Text(f, _font, 2, y, header[0], 7);
            Chrome.Text(f, _font, 18, y, header[1], 7);
            Chrome.Text(f, _font, 28, y, header[2], 7);
            y++;
        }
        // At most 12 title lines, the same cap ListTop uses. RowOf then places rows one blank line
        // below them.
        foreach (string line in page.Lines.Take(12)) Chrome.Text(f, _font, 2, y++, Fit(line, PlusCol), 10);
        for (int i = 0; i < page.Rows.Count; i++)
            if (RowOf(i) is { } at)
                Chrome.Text(f, _font, 2, at, Fit(page.Rows[i].Item1, PlusCol), i == _selected ? (byte)15 : (byte)11);
        if (RowOf(_selected) is { } cur) Chrome.Text(f, _font, 1, cur, ">", 14);
        // − and + sit at columns 33 and 36. Stepped labels are cut to 30 so they end before the
        // minus.
        if (page.Steps is { } steps)
            foreach (int i in steps.Keys)
                if (RowOf(i) is { } at2)
                {
                    Chrome.Text(f, _font, MinusCol, at2, "-", 14);
                    Chrome.Text(f, _font, PlusCol, at2, "+", 14);
                }
        // For example, "MORE (17-30 OF 30)" on the second screenful of 30 rows with 16 visible.
        if (Scrolls)
            Chrome.Text(f, _font, 2, MoreRow, $"MORE ({_top + 1}-{Math.Min(_top + Visible, page.Rows.Count)} OF {page.Rows.Count})", 7);
        var bind = input.Bindings;
        // The prompt follows the device last used. Keyboard and gamepad labels come from the
        // current bindings.
        string controls = input.LastDevice switch
        {
            InputDevice.Mouse => "CLICK TO CHOOSE  RIGHT CLICK: BACK",
            InputDevice.Gamepad => $"{PromptLabels.For(bind, GameAction.Confirm, InputDevice.Gamepad)} CHOOSE  {PromptLabels.For(bind, GameAction.Cancel, InputDevice.Gamepad)} BACK",
            _ => $"{PromptLabels.For(bind, GameAction.Confirm, InputDevice.Keyboard)} CHOOSE  {PromptLabels.For(bind, GameAction.Cancel, InputDevice.Keyboard)} BACK",
        };
        Chrome.Text(f, _font, 2, 22, Fit(controls, 37), 7);
        if (_note.Length > 0) Chrome.Text(f, _font, 2, 23, Fit(_note, 37), 14);
    }

    /// <summary>
    /// Breaks at the last space at or before `width`. With no such space, or one at position 0, it
    /// cuts hard at `width`. The rest loses leading spaces. For example, "AAAA BBBB" at width 6
    /// gives "AAAA" then "BBBB".
    /// </summary>
    private static IEnumerable<string> Wrap(string s, int width = 36)
    {
        while (s.Length > width)
        {
            int cut = s.LastIndexOf(' ', width);
            if (cut <= 0) cut = width;
            yield return s[..cut];
            s = s[cut..].TrimStart();
        }
        yield return s;
    }

    /// <summary>
    /// Only truncates; it never pads.
    /// </summary>
    private static string Fit(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>The game's own name for a spell number; blank in a game with none.</summary>
    public Func<int, string?>? SpellName { get; init; }
    /// <summary>An item's name from its 63 stored bytes.</summary>
    public Func<byte[], string?>? ItemName { get; set; }

    // ----- Edit: a draft of one character, saved as one edit ------------

    private static readonly string[] AbilityFields = { "str", "strExc", "int", "wis", "dex", "con", "cha" };

    /// <summary>A character's draft opens: its changes gather until it is saved as one edit.</summary>
    private Page EditPage(CharacterDocument c)
    {
        // Starts a draft from the library's copy. The edit pages work on it until SAVE or CANCEL.
        _draft = c;
        _draftChanges.Clear();
        return EditMain();
    }

    /// <summary>
    /// Null outside editing; Edit then does nothing.
    /// </summary>
    private CharacterDocument? _draft;

    /// <summary>One change to the draft; a change the editor refuses leaves its message as the note.</summary>
    private void Edit(string edit)
    {
        if (_draft is null) return;
        try
        {
            // Each edit is one "field=value" string applied to the current draft. The returned
            // document replaces the draft, and its changes are added to the list.
            var (changed, changes) = CharacterEditor.Apply(_draft, new[] { edit });
            _draft = changed;
            _draftChanges.AddRange(changes);
        }
        catch (ArgumentException e) { _note = Fit(e.Message.ToUpperInvariant(), 37); }
    }

    private void Step(Action<bool> step, bool forward)
    {
        // The note is cleared before the step, so a refusal message from Edit stays visible.
        _note = "";
        step(forward);
        RebuildCurrent();
    }

    /// <summary>Redraws the current page in place, keeping the highlight and the scroll.</summary>
    private void RebuildCurrent()
    {
        // Pages without Rebuild stay as they are. Otherwise the highlight and scroll are kept,
        // clamped to the new row count.
        if (Current.Rebuild is not { } rebuild) return;
        int selected = _selected, top = _top;
        _pages.Pop();
        _pages.Push(rebuild());
        _selected = Math.Clamp(selected, 0, Current.Rows.Count - 1);
        _top = Math.Clamp(top, 0, Math.Max(0, Current.Rows.Count - 1));
    }

    /// <summary>
    /// For toggle rows, which are not stepped: runs the action, then rebuilds the page so its label
    /// shows the new value.
    /// </summary>
    private Action Then(Action action) => () => { action(); RebuildCurrent(); };

    /// <summary>
    /// Invariant digits, so the editor strings never carry local number formatting.
    /// </summary>
    private static string N(long v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>The draft's abilities, levels and points with ◀▶, its lists, and save or cancel.</summary>
    private Page EditMain()
    {
        var c = _draft!;
        var rows = new List<(string, Action)>();
        var steps = new Dictionary<int, Action<bool>>();
        var a = c.Abilities;
        // Registers the step under the index the row is about to take. Confirming such a row
        // counts as +.
        void Stepped(string label, Action<bool> step) { steps[rows.Count] = step; rows.Add((Fit(label, 30), () => Step(step, true))); }
        // Any field not listed maps to Cha.
        int Ability(string field) => field switch
        {
            "str" => a.Str, "strExc" => a.StrExc, "int" => a.Int, "wis" => a.Wis,
            "dex" => a.Dex, "con" => a.Con, _ => a.Cha,
        };
        foreach (string field in AbilityFields)
        {
            string label = field == "strExc" ? "STR EXC" : field.ToUpperInvariant();
            int v = Ability(field);
            // The step sends an absolute value built from v, captured when the page was built,
            // which is why each step rebuilds the page. STR 17 with + sends "str=18".
            Stepped($"{label,-8}{N(v)}", up => Edit($"{field}={N(v + (up ? 1 : -1))}"));
        }
        foreach (var level in c.Classes)
        {
            string cls = level.Class;
            int v = level.Level;
            // Levels are addressed by class name, for example "level.fighter=6".
            Stepped($"LEVEL {cls.ToUpperInvariant()} {N(v)}", up => Edit($"level.{cls}={N(v + (up ? 1 : -1))}"));
        }
        var hp = c.HitPoints;
        Stepped($"HP      {N(hp.Current)}", up => Edit($"hp={N(hp.Current + (up ? 1 : -1))}"));
        Stepped($"MAX HP  {N(hp.Max)}", up => Edit($"hpMax={N(hp.Max + (up ? 1 : -1))}"));
        // Experience moves in steps of 1000 and never goes below 0: from 500, − sends "xp=0".
        Stepped($"XP      {N(c.Experience)} (1000S)", up => Edit($"xp={N(Math.Max(0L, c.Experience + (up ? 1000 : -1000)))}"));
        Stepped($"AGE     {N(c.Age)}", up => Edit($"age={N(c.Age + (up ? 1 : -1))}"));
        var statuses = CharacterTerms.Statuses;
        // An unknown status counts as the first one. Forward adds 1, and back adds Count − 1
        // modulo Count, so with 4 statuses, back from the first gives the fourth.
        int si = Math.Max(0, statuses.ToList().IndexOf(c.Status));
        Stepped($"STATUS  {c.Status.ToUpperInvariant()}", up => Edit($"status={statuses[(si + (up ? 1 : statuses.Count - 1)) % statuses.Count]}"));
        // The spell book row appears only when the draft has one.
        if (c.Spells is { } book) rows.Add(($"SPELLS: {N(book.Known.Count)} KNOWN", () => Open(SpellsPage(0))));
        rows.Add(($"ITEMS: {N(c.Items.Count)}", () => Open(ItemsPage())));
        rows.Add(($"EFFECTS: {N(c.Effects.Count)}", () => Open(EffectsPage())));
        // The drain row appears only when the draft has a drain.
        if (c.Drain is not null) rows.Add(("CLEAR THE DRAIN", Then(() => Edit("drain=none"))));
        rows.Add(($"SAVE ({N(_draftChanges.Count)} CHANGES)", SaveDraft));
        rows.Add(("CANCEL", CancelDraft));
        // Rebuild lets Back from the spell, item and effect pages show fresh counts and change
        // totals here.
        return new Page($"EDIT {c.Name.ToUpperInvariant()}", Array.Empty<string>(), rows)
        { Steps = steps, Rebuild = EditMain };
    }

    /// <summary>Puts the draft in the library as one edit, or nothing when nothing changed.</summary>
    private void SaveDraft()
    {
        if (_draft is not { } c) return;
        string who = c.Name.ToUpperInvariant();
        // Saving with no changes acts as CANCEL, then notes that nothing changed.
        if (_draftChanges.Count == 0)
        {
            CancelDraft();
            _note = "NOTHING CHANGED.";
            return;
        }
        // The whole draft goes in as one "edit" entry, with its changes joined by "; ".
        _lib.Put(c, "edit", c.Native?.Format, string.Join("; ", _draftChanges));
        // The count is read before Clear. Back drops the edit page, then Refresh rebuilds Main and
        // the character page from the library.
        int count = _draftChanges.Count;
        _draft = null;
        _draftChanges.Clear();
        Back();
        Refresh(c.Id);
        _note = $"{who}: {N(count)} CHANGES SAVED (EDITED).";
    }

    /// <summary>
    /// Discards the draft and its changes; the library is untouched.
    /// </summary>
    private void CancelDraft()
    {
        _draft = null;
        _draftChanges.Clear();
        Back();
    }

    /// <summary>An item row: the readied mark, the game's name for it or its type, and its plus.</summary>
    private string ItemLabel(CharacterItem it)
    {
        // A 65-byte engine record is named through its DOS view.
        var wire = it.Raw is { Length: 65 } eng ? PorAmigaLayout.ItemDosView(eng) : it.Raw;
        // Only 63-byte data is named, and only when ItemName is set. Otherwise the row shows the
        // item's type number.
        string label = ItemName is not null && wire is { Length: 63 }
            ? ItemName(wire)!.Trim() : $"TYPE {N(it.Type)}";
        // "*" marks a readied item. The name is cut and padded to 24, and the plus keeps its sign:
        // 2 shows "+2", 0 shows "+0", −1 shows "-1".
        return $"{(it.Readied ? "*" : " ")}{Fit(label.ToUpperInvariant(), 24),-24} {(it.Plus >= 0 ? "+" : "")}{N(it.Plus)}";
    }

    /// <summary>The spell book: every spell with what is known of it, bulk changes on top.</summary>
    private Page SpellsPage(int top)
    {
        // Opened only from the row shown when Spells is not null.
        var c = _draft!;
        var book = c.Spells;
        // One row per spell number from 1 to the editor's limit for this character.
        int limit = CharacterEditor.LimitsOf(c).SpellCount;
        var rows = new List<(string, Action)>
        {
            ("LEARN EVERY SPELL", Then(() => Edit("spells=all"))),
            ("FORGET EVERY SPELL", Then(() => Edit("spells=none"))),
            ($"CLEAR MEMORISED ({book.Memorized.Count + book.Pending.Count})", Then(() => Edit("memorized=none"))),
        };
        for (int number = 1; number <= limit; number++)
        {
            int n = number;
            bool known = book.Known.Contains(n);
            // Names are asked for only for numbers 1 to 56. Beyond that, or when the name is
            // blank, the row reads SPELL.
            string name = n <= 56
                && SpellName?.Invoke(n) is { Length: > 0 } named ? named.Trim().ToUpperInvariant() : "SPELL";
            // The row flips the spell: a known one sends "spell-=n", an unknown one "spell+=n".
            // Then rebuilds the page because `known` was captured at build time.
            rows.Add(($"{N(n),3} {Fit(name, 22),-22} {(known ? "KNOWN" : "-")}",
                Then(() => Edit(known ? $"spell-={N(n)}" : $"spell+={N(n)}"))));
        }
        rows.Add(("BACK", Back));
        return new Page($"SPELLS: {c.Name.ToUpperInvariant()}", Array.Empty<string>(), rows)
        { Rebuild = () => SpellsPage(0) };
    }

    /// <summary>A character's items; each opens its own page.</summary>
    private Page ItemsPage()
    {
        // Rows are tied to item indexes at build time. Rebuild rebuilds the list after an item
        // page changes or removes an item.
        var c = _draft!;
        var rows = new List<(string, Action)>();
        for (int i = 0; i < c.Items.Count; i++)
        {
            int at = i;
            rows.Add((ItemLabel(c.Items[i]), () => Open(ItemPage(at))));
        }
        rows.Add(("BACK", Back));
        return new Page($"ITEMS: {c.Name.ToUpperInvariant()}", new[] { "* = READIED" }, rows)
        { Rebuild = ItemsPage };
    }

    private Page ItemPage(int index)
    {
        var item = _draft!;
        // If the item is gone, for example after REMOVE when the page is rebuilt, the items list
        // is returned instead.
        if (index >= item.Items.Count) return ItemsPage();
        var it = item.Items[index];
        // Editor paths count items from 1 while the list counts from 0: index 0 becomes
        // "item.1.plus=…".
        string at = N(index + 1);
        var rows = new List<(string, Action)>();
        var steps = new Dictionary<int, Action<bool>>();
        void Stepped(string label, Action<bool> step)
        {
            steps[rows.Count] = step;
            rows.Add((Fit(label, 30), () => Step(step, forward: true)));
        }
        Stepped($"PLUS       {N(it.Plus)}", up => Edit($"item.{at}.plus={N(it.Plus + (up ? 1 : -1))}"));
        Stepped($"SAVE BONUS {N(it.SaveBonus)}", up => Edit($"item.{at}.saveBonus={N(it.SaveBonus + (up ? 1 : -1))}"));
        Stepped($"COUNT      {N(it.Count)}", up => Edit($"item.{at}.count={N(it.Count + (up ? 1 : -1))}"));
        // Value moves in steps of 10; the other numbers move by 1.
        Stepped($"VALUE      {N(it.Value)}", up => Edit($"item.{at}.value={N(it.Value + (up ? 10 : -10))}"));
        rows.Add(($"READIED    {(it.Readied ? "YES" : "NO")}", Then(() => Edit($"item.{at}.readied={(it.Readied ? "no" : "yes")}"))));
        // The item shows as identified when HiddenMask is 0; the row sends the opposite state.
        rows.Add(($"IDENTIFIED {(it.HiddenMask == 0 ? "YES" : "NO")}", Then(() => Edit($"item.{at}.identified={(it.HiddenMask == 0 ? "no" : "yes")}"))));
        rows.Add(($"CURSED     {(it.Cursed ? "YES" : "NO")}", Then(() => Edit($"item.{at}.cursed={(it.Cursed ? "no" : "yes")}"))));
        // Removes the item, then Back pops this page and rebuilds the items list from the draft.
        rows.Add(("REMOVE THE ITEM", () => { Edit($"item-={at}"); Back(); }));
        rows.Add(("BACK", Back));
        return new Page(Fit(ItemLabel(it).Trim(), PlusCol), new[]
        {
            $"TYPE {N(it.Type)}  WEIGHT {N(it.Weight)}  WORDS {string.Join(" ", it.NameWords)}",
        }, rows)
        { Steps = steps, Rebuild = () => ItemPage(index) };
    }

    /// <summary>Active effects by id, minutes and parameter.</summary>
    private Page EffectsPage()
    {
        var c = _draft!;
        var rows = new List<(string, Action)>();
        for (int i = 0; i < c.Effects.Count; i++)
        {
            int at = i;
            var e = c.Effects[i];
            rows.Add(($"ID {N(e.Id),3}  MINUTES {N(e.Minutes),5}  PARAM {N(e.Param)}", () => Open(EffectPage(at))));
        }
        // REMOVE EVERY EFFECT appears only when there is at least one effect.
        if (c.Effects.Count > 0) rows.Add(("REMOVE EVERY EFFECT", Then(() => Edit("effects=none"))));
        rows.Add(("BACK", Back));
        return new Page($"EFFECTS: {c.Name.ToUpperInvariant()}", new[] { "MINUTES 0 = PERMANENT" }, rows) { Rebuild = EffectsPage };
    }

    private Page EffectPage(int index)
    {
        var item = _draft!;
        if (index >= item.Effects.Count) return EffectsPage();
        var e = item.Effects[index];
        // As with items, the editor path counts from 1: effect index 2 becomes "effect.3".
        string at = N(index + 1);
        var rows = new List<(string, Action)>();
        var steps = new Dictionary<int, Action<bool>>();
        void Stepped(string label, Action<bool> step) { steps[rows.Count] = step; rows.Add((Fit(label, 30), () => Step(step, true))); }
        // Minutes move in steps of 10 and stop at 0.
        Stepped($"MINUTES {N(e.Minutes)} (10S)", up => Edit($"effect.{at}.minutes={N(Math.Max(0, e.Minutes + (up ? 10 : -10)))}"));
        Stepped($"PARAM   {N(e.Param)}", up => Edit($"effect.{at}.param={N(e.Param + (up ? 1 : -1))}"));
        rows.Add(("REMOVE THE EFFECT", () => { Edit($"effect-={at}"); Back(); }));
        rows.Add(("BACK", Back));
        return new Page($"EFFECT {N(e.Id)}", new[] { "EFFECTS ARE THE GAME'S OWN NUMBERS;", "A WRONG CHANGE MAY BREAK PLAY." }, rows)
        { Steps = steps, Rebuild = () => EffectPage(index) };
    }

    /// <summary>Where a picker opens: the last folder chosen, else the game's folder, else the saves.</summary>
    private string? StartFolder(string? format) =>
        _lastFolder ?? (format is not null && GameFolders.TryGetValue(format, out var dir) ? dir : null)
        ?? _saves;

    // ----- Each game: its own files -------------------------------------

    /// <summary>A folder picker for writing to or taking character files from; the folder chosen is remembered.</summary>
    private void PickFolder(string title, string? format, bool writable, Action<string> chosen)
    {
        // Pushes a picker onto the host. A null result, when nothing was chosen, does nothing. A
        // chosen folder becomes the start of the next picker, then goes to the callback.
        _host.Push(new FolderPickerScreen(
            _font, _host, StartFolder(format), dir => { if (dir is not null) { _lastFolder = dir; chosen(dir); } }, title, null,
            "characters", writable, true, null));
    }

    /// <summary>A game's own check, by the format.</summary>
    private IRulesCheck? RulesFor(string format) =>
        format is "cotab-dos" ? CotabCheck : _check;

    private Page ExportGames(CharacterDocument c)
    {
        string who = c.Name.ToUpperInvariant();
        var rows = new List<(string, Action)>();
        // One row per export target that CharacterExport lists.
        rows.AddRange(CharacterExport.Targets.Select(t =>
            (t.Label, (Action)(() => Open(ExportKinds(c, t))))));
        rows.Add(("BACK", Back));
        return new Page($"EXPORT: {who}", new[] { "TO WHICH GAME'S FILES?" }, rows);
    }

    /// <summary>The kinds of file one game takes, after its rules check; or the transfer it needs first.</summary>
    private Page ExportKinds(CharacterDocument c, ExportTarget t)
    {
        string who = c.Name.ToUpperInvariant();
        string game = t.Format.ToUpperInvariant();
        // When the target needs a transfer first, a page explains why, with a transfer row only
        // when a built-in transfer to that format exists.
        string? missing = CharacterExport.NeedsTransfer(c, t.Format);
        if (missing is not null)
        {
            var rows = new List<(string, Action)>();
            if (Transfers.BuiltIn.ContainsKey(t.Format))
                rows.Add(($"TRANSFER TO {t.Format.ToUpperInvariant()}",
                    () => Open(TransferPage(c, t.Format))));
            rows.Add(("BACK", Back));
            return new Page($"{game}: {who}", Wrap(missing.ToUpperInvariant()).ToList(), rows);
        }
        // Otherwise the rules summary heads the page, and each kind of file opens a folder picker
        // that allows writing.
        var (lines, all) = RulesLines(c, t.Format);
        var kinds = new List<(string, Action)>();
        foreach (var k in t.Kinds)
            kinds.Add((k.Label, () => PickFolder("EXPORT TO WHICH FOLDER?", t.Format, true,
                dir =>
                {
                    // A save-game kind goes through the member choice. Every other kind plans its
                    // write at once under its own name.
                    if (k.Id == "save")
                        // A save game: its members are offered by name.
                        Open(SaveMembersPage(c, t, k, dir));
                    else
                        Export(c, t, k, dir);
                })));
        // The full message list gets its own page only when RulesLines could not fit it. Its rows
        // do nothing except BACK.
        if (all is not null)
            kinds.Add(("ALL THE RULES MESSAGES", () =>
                Open(new Page($"{game} RULES", Array.Empty<string>(), all.Select(l => (l, (Action)(() => { }))).Append(("BACK", Back)).ToList()))));
        kinds.Add(("BACK", Back));
        return new Page($"{game}: {who}", lines, kinds);
    }

    /// <summary>The rules check for the game the export writes: its short lines, and all its messages when they do not fit.</summary>
    private (List<string> Lines, List<string>? All) RulesLines(CharacterDocument c, string format)
    {
        var check = RulesFor(format);
        // With no check for the format, the page says why and ends with WRITE AS:, above the kind
        // rows.
        if (check is null)
        {
            var why = format == "cotab-dos"
                ? "RULES NOT CHECKED: NO CURSE PROGRAM (START WITH --COTAB DIR)."
                : "RULES NOT CHECKED: NO POR PROGRAM.";
            return (Wrap(why).Concat(new[] { "WRITE AS:" }).ToList(), null);
        }
        var issues = check.Check(c);
        // Any severity other than "error" counts as a warning.
        int errors = issues.Count(i => i.Severity == "error"), warnings = issues.Count - errors;
        if (issues.Count == 0) return (new() { $"LEGAL UNDER {check.Rules.ToUpperInvariant()} RULES.", "WRITE AS:" }, null);
        // For example, 1 error and 2 warnings gives "… 1 ERROR, 2 WARNINGS (THE GAME COULD NOT
        // HAVE MADE IT)." wrapped to 36 columns.
        var lines = Wrap($"{check.Rules.ToUpperInvariant()} RULES: {errors} ERROR{(errors == 1 ? "" : "S")}, {warnings} WARNING{(warnings == 1 ? "" : "S")}"
            + (errors > 0 ? " (THE GAME COULD NOT HAVE MADE IT)" : "") + ".").ToList();
        var all = issues.SelectMany(i =>
            Wrap($"{i.Severity.ToUpperInvariant()}: {i.Field.ToUpperInvariant()}: {i.Message.ToUpperInvariant()}")).ToList();
        var allLines = lines.Concat(all).ToList();
        // Summary and messages are shown whole when they fit in 8 lines. Otherwise the first 7 are
        // shown plus a pointer line, and the full list is returned for its own page.
        return allLines.Count <= 8
            ? (allLines.Concat(new[] { "WRITE AS:" }).ToList(), null)
            : (allLines.Take(7).Append("... (ALL THE RULES MESSAGES BELOW)").Append("WRITE AS:").ToList(), all);
    }

    /// <summary>A save onto one of the saves program's named save games: the file's party is shown by name, read from its records.</summary>
    private Page SaveMembersPage(CharacterDocument c, ExportTarget t, ExportKind k, string dir)
    {
        // One row per member that CharacterExport finds in the chosen folder. Choosing one writes
        // over it under its stem.
        var members = CharacterExport.SaveMembers(t.Format, dir);
        var rows = new List<(string, Action)>();
        foreach (var m in members)
        {
            string name = Path.GetFileNameWithoutExtension(m.SaveFile).ToUpperInvariant();
            // A leading "SAVGAM" is dropped when more follows, so "SAVGAMA.DAT" shows as "A".
            string game = name.StartsWith("SAVGAM", StringComparison.Ordinal) && name.Length > 6 ? name[6..] : name;
            rows.Add(($"{game}: {m.Stem.ToUpperInvariant(),-9}{(m.Name ?? "(NO FILE)").ToUpperInvariant()}",
                () => Export(c, t, k, dir, m.Stem)));
        }
        // Writing without a stem uses the target's default name for this character.
        string stem = t.DefaultStem(c);
        rows.Add(($"NEW FILE ({stem}.{k.RecordExtension})", () => Export(c, t, k, dir)));
        rows.Add(("BACK", Back));
        return new Page($"SAVE MEMBER: {c.Name.ToUpperInvariant()}", members.Count > 0
            ? "REPLACE WHICH SAVE GAME MEMBER?\n(SAVE: FILE  NAME)".Split('\n')
            : new[] { "NO SAVE GAMES OF THIS GAME HERE.", "WRITE AS:" }, rows);
    }

    /// <summary>Writes with no ask when nothing is replaced; otherwise a choice screen lists the files.</summary>
    private void Export(CharacterDocument c, ExportTarget t, ExportKind k, string dir, string? stem = null)
    {
        ExportPlan plan;
        // A null stem means the plan uses the character's own name. Planning errors open a page
        // with the message and nothing is written.
        try { plan = CharacterExport.Plan(c, t.Format, k.Id, dir, stem); }
        catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            Open(new Page("EXPORT", Wrap(e.Message.ToUpperInvariant()).ToList(), new (string, Action)[] { ("BACK", Back) }));
            return;
        }
        // With nothing to replace, it writes at once. ownName is true only when no member stem was
        // given.
        if (!plan.Overwrites) { Write(plan, false, ownName: stem is null); return; }
        // Every file replaced and every stale file removed is named before anything is written.
        var lines = new List<string> { "THESE FILES ARE THERE:" };
        foreach (var f in plan.Files.Where(f => f.Existing is not null))
            lines.Add("  " + Fit(Path.GetFileName(f.Existing)!.ToUpperInvariant(), LastRow) + " REPLACED");
        foreach (var s in plan.Stale)
            lines.Add("  " + Fit(Path.GetFileName(s).ToUpperInvariant(), LastRow) + " REMOVED");
        // The folder path is shortened to 33 characters.
        lines.Add("IN " + FolderBrowser.Shorten(dir, MinusCol));
        Open(new Page("REPLACE THEM?", lines, new (string, Action)[]
        {
            ("YES, REPLACE THEM", () => Write(plan, true, stem is null)),
            ("NO", Back),
        }));
    }

    private void Write(ExportPlan plan, bool overwrite, bool ownName)
    {
        var c = plan.Character;
        List<string> names;
        // On an IOException or UnauthorizedAccessException, the page reports the message instead
        // of a result.
        try { names = CharacterExport.Write(plan, overwrite, _lib); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Open(new Page("NOT WRITTEN", Wrap(e.Message.ToUpperInvariant()).ToList(),
                new (string, Action)[] { ("BACK", Back) }));
            return;
        }
        // Refresh runs before the result page opens, so Back from it lands on the rebuilt
        // character page.
        Refresh(c.Id);
        var lines = new List<string> { "WRITTEN TO", FolderBrowser.Shorten(plan.Folder, PlusCol) };
        lines.AddRange(Wrap(string.Join(" ", names)));
        // The list-file line appears only when the kind has a list file and that file was among
        // those written.
        if (plan.Kind.ListFile is { } list && names.Contains(list))
            lines.AddRange(Wrap($"{c.Name} ADDED TO {list}: THE PARTY MENU'S ADD LISTS IT.".ToUpperInvariant()));
        // The kind's hint shows only for writes under the character's own name.
        if (ownName && plan.Kind.Hint is { } hint) lines.AddRange(Wrap(hint(c).ToUpperInvariant()));
        Open(new Page($"EXPORTED: {c.Name.ToUpperInvariant()}", lines,
            new (string, Action)[] { ("BACK", Back) }));
    }

    /// <summary>Takes in every character file of a chosen game folder, then offers its Hillsfar files.</summary>
    private void ImportGameFolder()
    {
        // A read-only picker. A folder that cannot be read sets the note and takes nothing in.
        PickFolder("TAKE IN WHICH GAME FOLDER?", null, false, dir =>
        {
            int taken = 0, same = 0;
            List<(string, CharacterDocument)> games;
            try
            {
                games = CharacterImport.ReadGameFolder(dir);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _note = Fit(e.Message.ToUpperInvariant(), 37);
                return;
            }
            foreach (var (file, c) in games)
                taken += Take(c, Path.GetFileName(file), ref same);
            // Main is rebuilt with the new characters before any Hillsfar page opens on top of it.
            Refresh(null);
            // Hillsfar files are offered after the records go in.
            var hils = HillsfarFiles(dir);
            _note = games.Count == 0 && hils.Count == 0 ? "NO CHARACTER FILES THERE."
                : $"{taken} TAKEN IN, {same} ALREADY THERE.";
            if (hils.Count > 0) Open(HillsfarList(hils));
        });
    }

    /// <summary>The folder's Hillsfar files, or none when it cannot be read.</summary>
    private static List<(string File, string Name)> HillsfarFiles(string dir)
    {
        // A folder that cannot be read counts as having no Hillsfar files.
        try { return CotabHillsfarImport.FolderFiles(dir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new(); }
    }

    /// <summary>The Hillsfar characters of a folder; each opens the choice of where it goes.</summary>
    private Page HillsfarList(List<(string File, string Name)> hils)
    {
        // Each row shows the character name, cut and padded to 16, then the file name cut to 12.
        var rows = hils.Select<(string File, string Name), (string, Action)>(h =>
            (Fit(h.Name.ToUpperInvariant(), 15).PadRight(16) + Fit(Path.GetFileName(h.File).ToUpperInvariant(), 12),
             () => Open(HillsfarChoice(h.File, h.Name))))
            .Append(("BACK", Back)).ToList();
        return new Page("HILLSFAR CHARACTERS", new[] { "TAKEN IN AS CURSE OF THE AZURE", "BONDS TAKES THEM IN." }, rows);
    }

    /// <summary>Where one goes: as curse does it, or into a character this client holds (only the family that fits is offered).</summary>
    private Page HillsfarChoice(string file, string name)
    {
        // The first row previews the import on its own. Then there is one row per library
        // character whose native format is Curse DOS or POR DOS.
        var rows = new List<(string, Action)> { ("AS CURSE DOES IT", () => Open(HillsfarPreview(file))) };
        foreach (var c in _lib.List().Where(c => c.Native?.Format is "cotab-dos" or "por-dos"))
        {
            string id = c.Id;
            rows.Add(($"INTO {Fit(c.Name.ToUpperInvariant(), 15)}" + (c.Native.Format == "por-dos" ? " (POR)" : " (CURSE)"),
                () => Open(HillsfarPreview(file, id))));
        }
        rows.Add(("BACK", Back));
        return new Page(name.ToUpperInvariant(), Wrap("AS CURSE DOES IT: MERGED INTO THE CURSE OR POR CHARACTER OF THE SAME NAME IN THAT FOLDER, OR NEW. OR MERGED INTO ONE OF THESE:").ToList(), rows);
    }

    /// <summary>What a Hillsfar file would become, alone or merged into a character of the library, before it is taken in; the merged one keeps its history and edited mark.</summary>
    private Page HillsfarPreview(string file, string? intoId = null)
    {
        // Without the Curse program in Context, the preview is an error page.
        var cotab = Context.Cotab;
        if (cotab is null)
            return Err("The Hillsfar import needs the player's Curse of the Azure Bonds program: start the Client with --cotab and Curse's folder.");
        // An id no longer in the library gives a null target, so the import runs from the folder
        // as with no target.
        var into = intoId is null ? null : _lib.Get(intoId);
        CotabHillsfarImport.Result r;
        try
        {
            if (into is null)
            {
                r = CotabHillsfarImport.FromFolder(file, cotab);
            }
            else
            {
                // The target is encoded in its own format and passed as the third argument when it
                // is Curse and the fourth when it is POR.
                var target = CharacterFormats.Get(into.Native.Format).Encode(into);
                r = into.Native.Format == "cotab-dos"
                    ? CotabHillsfarImport.Import(File.ReadAllBytes(file), cotab, target, null)
                    : CotabHillsfarImport.Import(File.ReadAllBytes(file), cotab, null, target);
            }
        }
        catch (Exception e) when (e is ArgumentException or FormatException or IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException)
        { return Err(e.Message); }
        // The decoded result takes the target's id, or null for a new character.
        var after = new CotabCharacterCodec().Decode(r.Character, into?.Id);
        // A merge keeps the target's history and edited mark.
        if (into is not null) after = after with { History = into.History, Edited = into.Edited };
        var lines = new List<string>
        {
            r.Path switch { CotabHillsfarImport.ImportPath.Cotab => "MERGED INTO THE CURSE CHARACTER.", CotabHillsfarImport.ImportPath.Por => "MERGED INTO THE POR CHARACTER.", _ => "A NEW CHARACTER." },
        };
        foreach (string n in r.Notes) lines.AddRange(Wrap(n.ToUpperInvariant()));
        // A merge lists its differences from the target. A new character lists its details
        // instead.
        if (into is not null)
            foreach (string d in TransferRules.Differences(into, after)) lines.AddRange(Wrap(d.ToUpperInvariant()));
        else lines.AddRange(Details(after));
        // APPLY puts the result as a Hillsfar "import", then resets the stack to a rebuilt Main
        // with the highlight and scroll at the top.
        return new Page("HILLSFAR: " + after.Name.ToUpperInvariant(), lines, new (string, Action)[]
        {
            ("APPLY", () => { _lib.Put(after, "import", "cotab-dos", "hillsfar " + Path.GetFileName(file)); _pages.Clear(); _pages.Push(Main()); _selected = 0; _top = 0; _note = $"{after.Name.ToUpperInvariant()} TAKEN IN FROM HILLSFAR."; }),
            ("CANCEL", Back),
        });
        // Any failure becomes a page of its message with only BACK.
        Page Err(string why) => new("HILLSFAR", Wrap(why.ToUpperInvariant()).ToList(), new (string, Action)[] { ("BACK", Back) });
    }
}
