using GoldBox.Client.Input;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Screens;

/// <summary>A folder chooser. It lists this folder's folders, descends into one and steps back up.
/// The player picks instead of typing. The automap export uses it, and so does any other folder the
/// game asks for.</summary>
public sealed class FolderPickerScreen : IScreen
{
    private enum Kind { Use, Default, New, Up, Folder }

    private readonly FolderBrowser _browser;
    private readonly TextFont _font;
    private readonly IScreenHost _host;
    private readonly Action<string?> _pick;           // a folder to write into, or the default

    private readonly string _title, _newFolderName;
    private readonly string? _defaultLabel;
    private readonly bool _writable, _newFolder;
    private readonly Func<string, string?>? _refuse;

    /// <summary>
    /// Text rows are 8 pixels tall. With the list on rows 4 to 19, MORE falls on row 20, the note
    /// on 21 and the help on 22 and 23, all inside the box that ends on row 24.
    /// </summary>
    private const int PathRow = 2, StatusRow = 3, FirstRow = 4, PageRows = 16;
    private const int MoreRow = FirstRow + PageRows, NoteRow = MoreRow + 1, HelpRow = NoteRow + 1;
    private const int WheelRows = 3;

    private (Kind Kind, string Name)[] _rows;
    private int _selected, _top;
    private string _note = "";

    /// <param name="defaultLabel">The row that hands back "always the default" (null to hide it).</param>
    /// <param name="newFolderName">The name used for a brand-new folder.</param>
    /// <param name="writable">Whether the chosen folder must be writable (the map export) or only
    /// readable (a game folder that already exists).</param>
    /// <param name="newFolder">Whether the NEW FOLDER row is offered.</param>
    /// <param name="refuse">A validation. It returns a reason for a folder that may not be chosen
    /// (null when it may be), and that reason is shown.</param>
    public FolderPickerScreen(TextFont font, IScreenHost host, string? start, Action<string?> pick,
                              string title = "EXPORT FOLDER", string? defaultLabel = "DEFAULT (SAVES FOLDER/AUTOMAP)",
                              string newFolderName = "maps", bool writable = true, bool newFolder = true,
                              Func<string, string?>? refuse = null)
    {
        _font = font; _host = host; _pick = pick;
        _title = title; _defaultLabel = defaultLabel; _newFolderName = newFolderName; _writable = writable;
        _newFolder = newFolder; _refuse = refuse;
        _browser = new FolderBrowser(start);
        _rows = [];
    }

    /// <summary>The folder the player is in.</summary>
    public FolderBrowser Browser => _browser;

    // --- what a click does -------------------------------------------------------------------

    /// <summary>What a click here means. A right click backs out, a click on <c>MORE</c> turns the
    /// page, and a click on a row picks it.</summary>
    public GameAction? MapClick(ScreenClick click)
    {
        EnsureRows();
        if (click.Right) return GameAction.Cancel;
        // MORE is only drawn when the list scrolls, so a click on that row turns the page only
        // then. Otherwise it falls through to RowAt, which finds no row there.
        if (Scrolls && click.Y / 8 == MoreRow) { Page(); return null; }
        if (RowAt(click.Y) is { } row) { _selected = row; return GameAction.Confirm; }
        return null;
    }

    /// <summary>Highlights whatever row the pointer rests on.</summary>
    public void Hover(int x, int y)
    {
        EnsureRows();
        if (RowAt(y) is { } row) _selected = row;
    }

    /// <summary>Turns one page on. From the last page it goes back to the top.</summary>
    private void Page() => _top = _top + PageRows >= _rows.Length ? 0 : Math.Min(_top + PageRows, _rows.Length - PageRows);

    /// <summary>The row under a mouse y, or null when the pointer is off a row (the header, the path,
    /// the note, the help, or past the end of the list). The parent link is a row like any other.</summary>
    private int? RowAt(int y)
    {
        int row = y / 8 - FirstRow;
        // Only rows on the visible page count. It returns an index into the whole list, not into
        // the page.
        return row is >= 0 and < PageRows && _top + row < _rows.Length ? _top + row : null;
    }

    // --- input ---------------------------------------------------------------------------------

    /// <summary>The label of the highlighted row.</summary>
    internal string SelectedLabel { get { EnsureRows(); return Label(_rows[_selected]); } }

    private void Rebuild(string? select = null)
    {
        // The USE row is always first, so a built list is never empty. EnsureRows relies on that
        // and treats length 0 as "not built yet".
        List<(Kind, string)> rows = [(Kind.Use, "")];
        rows.AddRange(_defaultLabel is null ? [] : [(Kind.Default, "")]);
        rows.AddRange(_newFolder ? [(Kind.New, "")] : []);
        rows.AddRange(_browser.Parent is null ? [] : [(Kind.Up, "")]);
        rows.AddRange(_browser.Folders.Select(n => (Kind.Folder, n)));

        _rows = [.. rows];
        // Only folder rows are matched. A name that is no longer listed leaves the highlight on
        // the first row.
        int index = select is null ? -1 : Array.FindIndex(_rows, r => r.Kind == Kind.Folder && r.Name == select);
        _selected = index >= 0 ? index : 0;
        // Resetting the top and then calling Show scrolls just far enough to keep a preselected
        // folder in view.
        _top = 0;
        Show();
    }

    private void EnsureRows() { if (_rows.Length == 0) Rebuild(); }

    /// <summary>Whether the list is longer than one page.</summary>
    private bool Scrolls => _rows.Length > PageRows;

    private void Show()
    {
        // Show moves the page as little as it can to keep the highlight visible.
        if (_selected < _top) { _top = _selected; return; }
        if (_selected >= _top + PageRows) _top = _selected - PageRows + 1;
    }

    private void Move(int by, bool wrap)
    {
        if (_rows.Length == 0) return;
        // C# keeps the sign of % for negative numbers, so the length is added back. Moving up from
        // row 0 of 5 gives -1 % 5 = -1, then (-1 + 5) % 5 = 4.
        _selected = wrap ? (_selected + by) % _rows.Length is { } n ? (n + _rows.Length) % _rows.Length : 0
                         : Math.Clamp(_selected + by, 0, _rows.Length - 1);
        Show();
    }

    /// <summary>Scrolls the list by some rows in either direction. The scroll is clamped to the list
    /// and does not wrap, so the mouse wheel stops at either end. The highlight stays on a row that
    /// is still in view.</summary>
    private void Scroll(int rows)
    {
        if (!Scrolls) return;
        // Scrolls guarantees more than a page of rows, so the upper bound is positive. With 40
        // rows the top stays within 0 to 24.
        _top = Math.Clamp(_top + rows, 0, _rows.Length - PageRows);
        // The highlight is pulled onto the nearest row still in view.
        _selected = Math.Clamp(_selected, _top, _top + PageRows - 1);
    }

    public void Update(ActionInput input)
    {
        EnsureRows();
        // The controls key also closes the picker without choosing.
        if (input.Pressed(GameAction.Cancel) || input.Pressed(GameAction.Controls)) { _host.Pop(); return; }

        if (input.Pressed(GameAction.MenuUp)) Move(-1, wrap: true);
        if (input.Pressed(GameAction.MenuDown)) Move(+1, wrap: true);
        // the member-cycling and step keys move the cursor a page at a time
        if (input.Pressed(GameAction.PreviousMember) || input.Pressed(GameAction.StepUpRight)) Move(-PageRows, wrap: false);
        if (input.Pressed(GameAction.NextMember) || input.Pressed(GameAction.StepDownRight)) Move(+PageRows, wrap: false);
        // A positive wheel step scrolls up, so it is negated. Each step moves 3 rows.
        if (input.WheelSteps != 0) Scroll(-input.WheelSteps * WheelRows);

        // the arrow-key way of stepping out or in, the same as picking the parent link or a folder
        if (input.Pressed(GameAction.MenuLeft)) { GoUp(); return; }
        // Only a folder row can be opened this way. Other rows ignore the right arrow.
        if (input.Pressed(GameAction.MenuRight) && _rows[_selected] is (Kind.Folder, var name)) { Enter(name); return; }

        if (input.Pressed(GameAction.Confirm)) Do(_rows[_selected]);
    }

    /// <summary>Backs out to the parent folder and highlights the folder it came from. At the top it
    /// does nothing.</summary>
    private void GoUp()
    {
        // The name is taken before Up changes Current, so the rebuilt list can highlight the
        // folder just left.
        var from = Path.GetFileName(_browser.Current);
        if (!_browser.Up()) return;
        _note = "";
        Rebuild(from);
    }

    /// <summary>Descends into one folder the list shows, from the arrow keys or by picking it.</summary>
    private void Enter(string name)
    {
        _browser.Enter(name);
        _note = "";
        Rebuild();
    }

    private void Do((Kind kind, string name) row)
    {
        switch (row.kind)
        {
            case Kind.Use:
                // The checks run in this order and the first failure wins. On a refusal the picker
                // stays open and the reason shows on the note row.
                if (_browser.Unreadable) { _note = "CANNOT READ THIS FOLDER"; return; }
                if (_writable && !_browser.Writable()) { _note = "CANNOT WRITE TO THIS FOLDER"; return; }
                if (_refuse?.Invoke(_browser.Current) is { } reason) { _note = reason; return; }
                // The choice is handed over before the picker pops itself.
                _pick(_browser.Current);
                _host.Pop();
                break;

            case Kind.Default:
                // Null tells the caller to use the default folder.
                _pick(null);
                _host.Pop();
                break;

            case Kind.New:
                // makes the folder if it can, then descends into it
                if (_browser.MakeFolder(_newFolderName) is { } made)
                { _browser.Enter(made); Rebuild(); _note = "MADE " + FolderBrowser.Shorten(made, 32); }
                else _note = "CANNOT MAKE A FOLDER HERE";
                break;

            case Kind.Up:
                // The same as the left arrow.
                GoUp();
                break;

            case Kind.Folder:
                Enter(row.name);
                break;
        }
    }

    /// <summary>
    /// Folder names are cut to 34 characters plus "/" so they fit from column 3 inside the box.
    /// </summary>
    private string Label((Kind kind, string name) row) => row.kind switch
    {
        Kind.Use => "USE THIS FOLDER",
        Kind.Default => _defaultLabel ?? "",
        Kind.New => "NEW FOLDER",
        Kind.Up => ".. (UP ONE FOLDER)",
        _ => FolderBrowser.Shorten(row.name, 34) + "/",
    };

    // --- drawing -------------------------------------------------------------------------------

    public void Draw(IndexedFrame f, ActionInput input)
    {
        EnsureRows();
        f.Clear(0);
        Chrome.Box(f, 0, 0, 39, 24);
        Chrome.Text(f, _font, 2, 1, Fit(_title, 36), 15);
        Chrome.Text(f, _font, 2, PathRow, FolderBrowser.Shorten(_browser.Current, 37), 11);

        if (_browser.Unreadable) Chrome.Text(f, _font, 2, StatusRow, "CANNOT READ THIS FOLDER", 12);
        else if (_browser.Folders.Count == 0) Chrome.Text(f, _font, 2, StatusRow, "NO FOLDERS HERE", 7);

        for (int i = 0; i < PageRows && _top + i < _rows.Length; i++)
        {
            int row = _top + i;
            var entry = _rows[row];
            // The highlighted row is drawn in 15, folders in 11 and the fixed rows in 10.
            byte ink = row == _selected ? (byte)15 : entry.Kind == Kind.Folder ? (byte)11 : (byte)10;
            Chrome.Text(f, _font, 3, FirstRow + i, Label(entry), ink);
            if (row == _selected) Chrome.Text(f, _font, 1, FirstRow + i, ">", 14);
        }

        // The count is 1-based. A top of 16 in 40 rows shows "MORE (17-32 OF 40)".
        if (Scrolls) Chrome.Text(f, _font, 2, MoreRow, $"MORE ({_top + 1}-{Math.Min(_top + PageRows, _rows.Length)} OF {_rows.Length})", 7);
        if (_note.Length > 0) Chrome.Text(f, _font, 2, NoteRow, Fit(_note, 37), 14);

        var (h1, h2) = Help(input.Bindings, input.LastDevice);
        Chrome.Text(f, _font, 2, HelpRow, Fit(h1, 37), 7);
        // The second help line sits on row 23, just under HelpRow.
        Chrome.Text(f, _font, 2, 23, Fit(h2, 37), 7);
    }

    /// <summary>The two help lines under the list. The mouse gets fixed text. Any other device gets
    /// the keys or buttons bound to each action.</summary>
    internal static (string Top, string Bottom) Help(InputBindings b, InputDevice device)
    {
        string L(GameAction a) => PromptLabels.For(b, a, device);
        // The mouse gets fixed text because it has no bound keys to show.
        if (device == InputDevice.Mouse) return ("CLICK: CHOOSE  WHEEL: SCROLL", "RIGHT CLICK: BACK");
        return ($"{L(GameAction.Confirm)} CHOOSE  {L(GameAction.Cancel)} BACK  {L(GameAction.PreviousMember)}/{L(GameAction.NextMember)} PAGE",
                $"{L(GameAction.MenuLeft)} PARENT  {L(GameAction.MenuRight)} OPEN");
    }

    /// <summary>
    /// Fit cuts the text with no ellipsis.
    /// </summary>
    private static string Fit(string s, int n) => s.Length <= n ? s : s[..n];
}
