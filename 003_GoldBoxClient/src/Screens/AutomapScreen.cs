using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Qol;
using GoldBox.Data.Por;

namespace GoldBox.Client.Screens;

/// <summary>
/// The automap. Paging between the shown maps is bound both to button actions and to this
/// toolbar, which is the only way a mouse does it.
///
/// Each screen is one of the maps the party knows something of: the overland first, then
/// the area maps that have been entered, and always the map the party is on.
/// The marker on the current map is the party itself.
///
/// A square's notes are edited here as well, and export saves the shown map.
///
/// The right panel is laid out in 8-pixel text cells from column PanelCol; the map's
/// squares are 12 pixels across.
/// </summary>
public sealed class AutomapScreen : IScreen
{
    public const int MapX = 4;
    public const int MapY = 4;
    public const int Cell = 12;
    public const int PanelCol = 25;
    public const int PanelCols = 15;

    private readonly AutomapSession _session;
    private readonly PorGame _game;
    private readonly TextFont _font;
    private readonly IScreenHost _host;
    private readonly OverlandArt? _overlandArt;

    /// The maps shown, in order. -1 is the overland map; the rest are the area's maps.
    private readonly List<int> _views = [];
    private int _view;
    private string _notice = "";

    /// The square under the cursor.
    private int _cx, _cy;

    /// The open note editor: the id first, then the text.
    private (int Mode, CharGrid Grid, string Id)? _edit;

    private const int OverlandView = -1;

    /// <summary>
    /// GridRow and OverlayRow share row 11, so clicking the overlay label cycles it.
    /// </summary>
    public const int GridRow = 11;
    private const int OverlayRow = 11;
    private const int NextRow = 12;
    private const int PrevRow = 13;
    private const int ExportRow = 14;
    private const int NoteRow = 15;
    private const int BackRow = 16;
    /// <summary>
    /// HelpRow shares row 18 with FacingRow; the help and the debug panel are never drawn together.
    /// </summary>
    private const int HelpRow = 18;
    // A square to go to: after Back, left blank if debugging is off.
    public const int TeleportRow = 17;
    // The facing a teleport leaves the party in, turned a quarter at a time.
    public const int FacingRow = 18;
    // The square's ECL event.
    public const int SetEventRow = 19;
    public const int DebugHelpRow = 20;
    private int? _teleportFacing;

    /// <summary>
    /// ?? binds looser than &amp;, so this is the chosen facing or else the party's facing with bit
    /// 0 cleared. That leaves one of 0, 2, 4 or 6; facing 3 becomes 2.
    /// </summary>
    public int TeleportFacing => _teleportFacing ?? _game.Memory.Position.Facing & 6;

    /// The row of the square's event, in the debug panel.
    public const int EventRow = 3;

    /// <summary>The Debug menu, when debugging is on - shown within the game too.</summary>
    public DebugSession? Debug { get; init; }

    private bool DebugOn => Debug?.On == true;

    /// <summary>Editing a square's ECL event from the menu.</summary>
    private CharGrid? _eventEntry;
    public bool EnteringEvent => _eventEntry is not null;
    private GameAction? _pick;

    public AutomapScreen(AutomapSession session, PorGame game, TextFont font, IScreenHost host,
        OverlandArt? overland = null)
    {
        _session = session;
        _game = game;
        _font = font;
        _host = host;
        _overlandArt = overland;

        // Opening the map notices nothing - the party is already on whatever square it is, and
        // a map is knowledge, not noticing.
        session.Tracker.RecordNow();

        int? current = AutomapSession.CurrentMap(game);
        // The overland comes first, and only when the party has an overland square and the automap
        // is allowed here.
        if (AutomapSession.OverlandSquare(game) is not null && session.AllowedHere(game))
            _views.Add(OverlandView);
        foreach (int id in session.State.MapIds)
        {
            // A map is listed only if it is shown and its map data can be had.
            if (!session.Shows(id) || session.MapOf(game, id) is null) continue;
            _views.Add(id);
        }
        // Always the map the party is on, even if it has never been opened before - so the
        // automap is never a screen of "no map here" on an area that has one.
        if (current is int c && session.AllowedHere(game) && !_views.Contains(c))
            _views.Add(c);
        else if (current is int c2 && !session.AllowedHere(game))
            _views.Remove(c2);
        // Area map ids are never negative here, so the overland's -1 always sorts to the front.
        _views.Sort();
        // If the party's map is not among the views, for instance because it was just removed, the
        // first view is shown instead.
        _view = (current is int cur ? _views.IndexOf(cur) : -1) is var at && at < 0 ? 0 : at;

        // The party's own square, as the cursor - the note to edit is the current one.
        var at2 = game.Memory.Position;
        // & 15 keeps the low four bits, the same 0-15 range Move clamps to; 18 becomes 2.
        _cx = at2.X & 15;
        _cy = at2.Y & 15;
        // With no views, Shown is null and paging does nothing.
        if (_views.Count == 0) _notice = "NO MAP HERE";
    }

    public int? Shown => _views.Count > 0 ? _views[_view] : null;
    public (int X, int Y) Cursor => (_cx, _cy);
    public string Notice => _notice;

    /// <summary>Whether the view is an area map - which is what a note is added to.</summary>
    private bool OnMap => Shown is int id && id >= 0;

    /// <summary>Every click. An open note editor owns the screen, so the unclicked action
    /// that closes a screen is the editor's own way out rather than its parent's.</summary>
    public GameAction? MapClick(ScreenClick click)
    {
        // Debug runs first because an open event entry and a pending square pick both take the
        // whole click.
        if (DebugClick(click, out GameAction? dbg)) return dbg;
        // The note editor is a grid of its own cells, and what these coordinates mean
        // there is its concern rather than the map's.
        if (_edit is { } held)
        {
            // Only an empty field turns the right button into Cancel; while text is typed, the
            // click goes to the grid.
            if (click.Right && held.Grid.Typed.Length == 0) return GameAction.Cancel;
            if (held.Grid.Click(click) is true) Finish();
            return null;
        }
        // The right button is the way out, whatever the command buttons say.
        if (click.Right) return GameAction.Cancel;

        // A square on the map becomes the cursor, and the click confirms it.
        if (SquareAt(click.X, click.Y) is (int cx, int cy))
        {
            _cx = cx; _cy = cy;
            return GameAction.Confirm;
        }

        // The command buttons, in the panel at the right.
        if (click.X / 8 >= PanelCol)
            return (click.Y / 8) switch
            {
                GridRow => GameAction.Search,
                NextRow => GameAction.NextMember,
                PrevRow => GameAction.PreviousMember,
                ExportRow => GameAction.View,
                NoteRow => GameAction.Confirm,
                BackRow => GameAction.Cancel,
                _ => null,
            };
        return null;
    }

    public void Hover(int x, int y)
    {
        if (_eventEntry is { } once) { once.Hover(x, y); return; }
        if (_edit is { } held) { held.Grid.Hover(x, y); return; }
        // The square under the mouse is the one the readings and the notes are about, as
        // the cursor round the perimeter is on the rest of the game's screens.
        if (SquareAt(x, y) is (int cx, int cy)) { _cx = cx; _cy = cy; }
    }

    private (int X, int Y)? SquareAt(int px, int py)
    {
        if (!OnMap) return null;
        // Integer division truncates towards zero, so a point up to 11 pixels left of or above the
        // map also gives 0. The px and py checks below exclude it.
        int cx = (px - MapX) / Cell, cy = (py - MapY) / Cell;
        return px >= MapX && py >= MapY && AreaMap.InMap(cx, cy) ? (cx, cy) : null;
    }

    public void Update(ActionInput input)
    {
        // The editors come before Cancel so that Escape is theirs while they are open, not the
        // screen's.
        if (_eventEntry is not null) { EventEntryUpdate(input); return; }
        if (_edit is not null) { EditUpdate(input); return; }
        // The automap key toggles the screen, so pressing it again closes it.
        if (input.Pressed(GameAction.Cancel) || input.Pressed(GameAction.Automap))
        {
            _host.Pop();
            return;
        }
        if (DebugUpdate(input)) return;

        // The cursor moves about the map and edits the note of the square it is on - printed
        // in the panel beside the picture, which is roomy enough for one. Escape still closes
        // the screen rather than leaving the note (as an ECL text does).
        if (input.Pressed(GameAction.MenuLeft)) Move(-1, 0);
        if (input.Pressed(GameAction.MenuRight)) Move(1, 0);
        if (input.Pressed(GameAction.MenuUp)) Move(0, -1);
        if (input.Pressed(GameAction.MenuDown)) Move(0, 1);

        if (input.Pressed(GameAction.NextMember)) Page(1);
        else if (input.Pressed(GameAction.PreviousMember)) Page(-1);

        if (input.Pressed(GameAction.Search)) { _session.NextOverlay(); _notice = ""; }
        if (input.Pressed(GameAction.View)) Export();

        // The note opens with Confirm, which on the map is otherwise unused.
        if (input.Pressed(GameAction.Confirm) && OnMap) StartEdit();
    }

    private void Move(int dx, int dy)
    {
        if (!OnMap) return;
        // Movement stops at the edges rather than wrapping.
        _cx = Math.Clamp(_cx + dx, 0, 15);
        _cy = Math.Clamp(_cy + dy, 0, 15);
    }

    private void Page(int d)
    {
        if (_views.Count == 0) return;
        // Count is added before the modulo so that a step back from 0 wraps to the last view: (0 -
        // 1 + 3) % 3 = 2.
        _view = (_view + d + _views.Count) % _views.Count;
        _notice = "";
        // Paging onto the party's own map puts the cursor back on the party; other maps
        // leave it where it was.
        var at = _game.Memory.Position;
        if (Shown == AutomapSession.CurrentMap(_game))
        {
            _cx = at.X & 15;
            _cy = at.Y & 15;
        }
    }

    public string? LastExport { get; private set; }

    private void Export()
    {
        // The overland map carries no notes and is not saved.
        if (Shown is not int id || id < 0) { _notice = "MAPS ONLY"; return; }
        try
        {
            string path = _session.Export(_game, id);
            // Only the file name is shown, to fit the panel.
            _notice = "SAVED " + Path.GetFileName(path).ToUpperInvariant();
            LastExport = path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _notice = "EXPORT FAILED";
            Console.Error.WriteLine("automap export: " + e.Message);
        }
    }

    private void StartEdit()
    {
        // Only called when OnMap holds, so Shown is a non-negative id here.
        var note = _session.State.Map(Shown!.Value)?.Note(_cx, _cy);
        // One field at a time: the id is short, so it is taken first; Confirm then opens
        // it for the note's text.
        _edit = (0, new CharGrid("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 -.", 11, 3)
            { Typed = note?.Id ?? "" }, "");
    }

    private void EditUpdate(ActionInput input)
    {
        if (_edit!.Value.Grid.Edit(input) is { } keep)
        {
            if (keep) Finish();
            else _edit = null;
        }
    }

    private void Finish()
    {
        // Mode 0 is the id field and mode 1 the text. The typed id travels in the tuple's Id slot
        // until the text is kept.
        var (mode, grid, id) = _edit!.Value;
        if (mode == 0)
        {
            // The id is kept, then the text.
            var note = _session.State.Map(Shown!.Value)?.Note(_cx, _cy);
            // The text field reopens with the square's existing text, so confirming unchanged
            // keeps it.
            _edit = (1, new CharGrid("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 -.", 11, 45)
                { Typed = note?.Text ?? "" }, grid.Typed);
            return;
        }
        // The note is written only after both fields, so leaving during the text step keeps no new
        // id.
        _session.State.SetNote(Shown!.Value, _cx, _cy, id, grid.Typed);
        _edit = null;
    }

    public void Draw(IndexedFrame f, ActionInput input)
    {
        f.Clear(0);

        if (_eventEntry is not null) { DrawEventEntry(f, input); return; }
        if (_edit is { } held) { DrawEdit(f, held, input); return; }

        string title = Shown switch { OverlandView => "OVERLAND", null => "AUTOMAP", int n => $"MAP {n}" };

        Chrome.Text(f, _font, PanelCol, 0, title, 15);

        var party = _game.Memory.Position;
        if (Shown == OverlandView && AutomapSession.OverlandSquare(_game) is var ov && ov is (int ox, int oy)
            && _game.Content.Overland() is { } land)
        {
            AutomapRender.DrawOverland(f, 10, 28, 4, land,
                t => _overlandArt?.Art.Tile(t, true)?.Pixels, _game.Memory.Read,
                (ox, oy), Environment.TickCount64 / 400 % 2 == 0);
            var (xx, yy) = Overland.StatusPosition(_game.Memory);
            Chrome.Text(f, _font, PanelCol, 2, $"PARTY {xx},{yy}", 10);
        }
        else if (Shown is int show && show >= 0 && _session.MapOf(_game, show) is { } map)
        {
            // The party marker and its position line appear only on the party's own map.
            bool onPartyMap = AutomapSession.CurrentMap(_game) == show;
            // Read takes a function with a result, so 0 is a throwaway.
            _session.State.Read(s =>
            {
                // What is seen of an unvisited map is the settings' call.
                AutomapRender.DrawMap(f, MapX, MapY, Cell, map, s.Map(show),
                    _session.Settings.AutomapReveal,
                    onPartyMap ? (party.X, party.Y, party.Facing) : null, (_cx, _cy), _session.Overlay);
                return 0;
            });
            // Where the party is - so a square clicked elsewhere reads as somewhere else.
            if (onPartyMap)
                Chrome.Text(f, _font, PanelCol, 2,
                    $"PARTY {party.X},{party.Y} {Facing.Letter(party.Facing)}", 10);
            Chrome.Text(f, _font, PanelCol, 4, $"SQUARE {_cx},{_cy}", 14);
            var n = _session.State.Map(show)?.Note(_cx, _cy);
            if (n is not null)
            {
                Chrome.Text(f, _font, PanelCol, 5, n.Id.Length > 0 ? n.Id : "*", 15);
                var lines = Wrap(n.Text, 15);
                // At most four lines, on rows 6 to 9, so the note stays above the overlay row.
                for (int i = 0; i < Math.Min(4, lines.Count); i++)
                    Chrome.Text(f, _font, PanelCol, 6 + i, lines[i], 11);
            }
        }
        else
            Chrome.Text(f, _font, 3, 11, "NO MAP HERE", 11);

        Chrome.Text(f, _font, PanelCol, 11, $"OVERLAY: {_session.Overlay.ToString().ToUpperInvariant()}", 10);
        // Paging only works with more than one map to pick from, so they are dimmed
        // otherwise rather than offered and silently doing nothing.
        byte paging = _views.Count > 1 ? (byte)10 : (byte)7;
        Chrome.Text(f, _font, PanelCol, NextRow, "NEXT MAP", paging);
        Chrome.Text(f, _font, PanelCol, PrevRow, "PREVIOUS MAP", paging);
        Chrome.Text(f, _font, PanelCol, ExportRow, "EXPORT PNG", OnMap ? (byte)10 : (byte)7);
        Chrome.Text(f, _font, PanelCol, NoteRow, "EDIT NOTE", OnMap ? (byte)10 : (byte)7);
        Chrome.Text(f, _font, PanelCol, BackRow, "BACK", 10);
        if (DebugOn) DrawDebug(f, input);
        else DrawHelp(f, input);
        // At most two lines, on rows 23 and 24, below the help rows.
        var noticeLines = Wrap(_notice, 15);
        for (int i = 0; i < Math.Min(2, noticeLines.Count); i++)
            Chrome.Text(f, _font, PanelCol, 23 + i, noticeLines[i], ExportRow);
    }

    /// <summary>What the buttons are for, by the device in hand.</summary>
    private void DrawHelp(IndexedFrame f, ActionInput input)
    {
        var device = input.LastDevice;
        string L(GameAction a) => PromptLabels.For(input.Bindings, a, device);
        if (device == InputDevice.Mouse)
        {
            Chrome.Text(f, _font, PanelCol, 18, "POINT: SQUARE", 7);
            Chrome.Text(f, _font, PanelCol, SetEventRow, "CLICK: NOTE", 7);
            Chrome.Text(f, _font, PanelCol, DebugHelpRow, "RIGHT: BACK", 7);
            return;
        }
        // Five lines from row 18 end on row 22, just above the notice.
        string[] help = [L(GameAction.Confirm) + ": NOTE", L(GameAction.Search) + ": OVERLAY",
            L(GameAction.View) + ": EXPORT", L(GameAction.PreviousMember) + "/" + L(GameAction.NextMember)
            + ": MAPS", L(GameAction.Cancel) + ": BACK"];
        for (int i = 0; i < help.Length; i++)
            Chrome.Text(f, _font, PanelCol, 18 + i, Fit(help[i], 15), 7);
    }

    private void DrawEdit(IndexedFrame f, (int Mode, CharGrid Grid, string Id) e, ActionInput input)
    {
        Chrome.Text(f, _font, 1, 1, $"NOTE: MAP {Shown} SQUARE {_cx},{_cy}", 15);
        string id = e.Mode == 0 ? e.Grid.Typed : e.Id;
        Chrome.Text(f, _font, 1, 3, "ID: " + id + (e.Mode == 0 ? "_" : ""),
            e.Mode == 0 ? (byte)14 : (byte)10);
        if (e.Mode == 1)
        {
            Chrome.Text(f, _font, 1, 5, "TEXT:", 14);
            var lines = Wrap(e.Grid.Typed + "_", 38);
            for (int i = 0; i < lines.Count; i++)
                Chrome.Text(f, _font, 1, 6 + i, lines[i], 11);
        }
        e.Grid.Draw(f, _font);
        string keys = input.LastDevice switch
        {
            InputDevice.Keyboard => "ENTER: OK  ESC: DELETE / BACK",
            InputDevice.Gamepad => PromptLabels.For(input.Bindings, GameAction.Confirm, input.LastDevice) + ": PICK  "
                + PromptLabels.For(input.Bindings, GameAction.Cancel, input.LastDevice) + ": DELETE / BACK",
            _ => "CLICK: PICK  RIGHT: DELETE / BACK",
        };
        Chrome.Text(f, _font, 1, TeleportRow, Fit(keys, 38), 7);
        Chrome.Text(f, _font, 1, FacingRow, e.Mode == 0 ? "OK: ON TO THE TEXT" : "OK: KEEP THE NOTE", 7);
        Chrome.Text(f, _font, 1, SetEventRow, "EMPTY ID AND TEXT: NO NOTE", 7);
    }

    /// <summary>
    /// Cuts to n characters with no ellipsis.
    /// </summary>
    private static string Fit(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>Wraps on spaces to a width. Shared with the conversation screen.</summary>
    public static List<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        string rest = text;
        while (rest.Length > width)
        {
            // LastIndexOf searches backwards from index width, so a space exactly at the width
            // still counts. For "ABCDE FGHIJ" at width 8 the cut is 5, giving "ABCDE" and then
            // "FGHIJ".
            int cut = rest.LastIndexOf(' ', width);
            // With no space to break on, or only one at the start, the line is cut hard at the
            // width. A word longer than a line is split mid-word.
            if (cut <= 0) cut = width;
            lines.Add(rest[..cut]);
            rest = rest[cut..].TrimStart();
        }
        // Empty text gives an empty list, so callers print nothing rather than a blank line.
        if (rest.Length > 0) lines.Add(rest);
        return lines;
    }

    /// <summary>
    /// Teleport is offered only on the map the party is on.
    /// </summary>
    private bool TeleportHere
        => Debug is { } d && Shown is int id && id >= 0 && AutomapSession.CurrentMap(_game) == id
            && DebugSession.CanTeleport(_game, d.Runner);
    private bool SetEventHere
        => Debug is { } d && Shown is int id && id >= 0
            && DebugSession.CanSetEvent(_game, d.Runner, id);

    /// <summary>Debug's clicks on the automap. A row is picked, then a square.</summary>
    private bool DebugClick(ScreenClick click, out GameAction? action)
    {
        action = null;
        if (_eventEntry is { } once)
        {
            if (click.Right && once.Typed.Length == 0) action = GameAction.Cancel;
            else if (once.Click(click) is true) FinishEvent();
            return true;
        }
        // While the note editor is open, debug rows and picks are ignored so the click reaches the
        // note grid.
        if (!DebugOn || _edit is not null) return false;
        if (_pick is { } held)
        {
            // A pending pick lasts for one click only: a right click or a click off the map drops
            // it with no action.
            _pick = null;
            _notice = "";
            if (!click.Right && SquareAt(click.X, click.Y) is (int cx, int cy))
            {
                _cx = cx; _cy = cy;
                action = held;
            }
            return true;
        }
        // Clicks left of the panel fall through to the map's own handling.
        if (click.Right || click.X / 8 < PanelCol) return false;
        switch (click.Y / 8)
        {
            case TeleportRow:
                _pick = GameAction.DebugTeleport;
                _notice = "CLICK A SQUARE";
                return true;
            case SetEventRow:
                _pick = GameAction.DebugSetEvent;
                _notice = "CLICK A SQUARE";
                return true;
            case FacingRow:
                action = GameAction.DebugFacing;
                return true;
        }
        return false;
    }

    private bool DebugUpdate(ActionInput input)
    {
        if (!DebugOn || Debug is not { } d) return false;
        if (input.Pressed(GameAction.DebugFacing))
        {
            // A quarter turn is +2, and & 6 wraps past the last facing: 6 + 2 = 8, and 8 & 6 = 0.
            _teleportFacing = (TeleportFacing + 2) & 6;
            _notice = "";
            return true;
        }
        if (input.Pressed(GameAction.DebugTeleport))
        {
            _notice = TeleportHere ? d.Teleport(_game, _cx, _cy, TeleportFacing)
                : "NO TELEPORT HERE";
            return true;
        }
        if (input.Pressed(GameAction.DebugSetEvent))
        {
            if (SetEventHere && _game.Loop.Map is { } m)
                _eventEntry = new CharGrid("0123456789ABCDEF", 11, 2)
                    { Typed = m.Event(_cx, _cy).ToString("X2", System.Globalization.CultureInfo.InvariantCulture) };
            else _notice = "NOT THIS MAP";
            return true;
        }
        return false;
    }

    private void EventEntryUpdate(ActionInput input)
    {
        if (_eventEntry!.Edit(input) is { } keep)
        {
            if (keep) FinishEvent();
            else _eventEntry = null;
        }
    }

    private void FinishEvent()
    {
        // The entry is closed before the number is checked, so a failed parse still leaves the
        // editor.
        string typed = _eventEntry!.Typed;
        _eventEntry = null;
        // An empty entry or more than two hex digits fails the byte parse; "100" overflows a byte.
        if (Debug is not { } d || Shown is not int id || id < 0
            || !byte.TryParse(typed, System.Globalization.NumberStyles.AllowHexSpecifier,
                System.Globalization.CultureInfo.InvariantCulture, out byte ev))
        { _notice = "NO NUMBER"; return; }
        _notice = d.SetEvent(_game, id, _cx, _cy, ev);
    }

    private void DrawEventEntry(IndexedFrame f, ActionInput input)
    {
        var grid = _eventEntry!;
        Chrome.Text(f, _font, 1, 1, $"EVENT: MAP {Shown} SQUARE {_cx},{_cy}", 15);
        if (_game.Loop.Map is { } map)
            Chrome.Text(f, _font, 1, 3, "NOW: " + map.Event(_cx, _cy).ToString("X2",
                System.Globalization.CultureInfo.InvariantCulture), 10);
        Chrome.Text(f, _font, 1, 5, "NEW: " + grid.Typed + "_", 14);
        grid.Draw(f, _font);
        string keys = input.LastDevice switch
        {
            InputDevice.Keyboard => "ENTER: OK  ESC: DELETE / BACK",
            InputDevice.Gamepad => PromptLabels.For(input.Bindings, GameAction.Confirm, input.LastDevice) + ": PICK  "
                + PromptLabels.For(input.Bindings, GameAction.Cancel, input.LastDevice) + ": DELETE / BACK",
            _ => "CLICK: PICK  RIGHT: DELETE / BACK",
        };
        Chrome.Text(f, _font, 1, TeleportRow, Fit(keys, 38), 7);
        Chrome.Text(f, _font, 1, FacingRow, "HEX 00-FF, ON THE MAP IN MEMORY", 7);
        Chrome.Text(f, _font, 1, SetEventRow, "UNTIL THE MAP IS LOADED AGAIN", 7);
    }

    /// <summary>The Debug menu in the panel below the map buttons.</summary>
    private void DrawDebug(IndexedFrame f, ActionInput input)
    {
        // This is EventRow.
        if (Shown is int id && id >= 0 && _session.MapOf(_game, id) is { } map)
            Chrome.Text(f, _font, PanelCol, 3,
                "EVENT " + map.Event(_cx, _cy).ToString("X2", System.Globalization.CultureInfo.InvariantCulture), 11);
        Chrome.Text(f, _font, PanelCol, TeleportRow, "TELEPORT", TeleportHere ? (byte)10 : (byte)7);
        Chrome.Text(f, _font, PanelCol, 18, "FACING: " + Facing.Letter(TeleportFacing), 10);
        Chrome.Text(f, _font, PanelCol, SetEventRow, "SET EVENT", SetEventHere ? (byte)10 : (byte)7);
        var device = input.LastDevice;
        string L(GameAction a)
        {
            string label = PromptLabels.For(input.Bindings, a, device);
            // A label starting "RSTICK " is cut to that word, so more of the 15 columns is left
            // for the action text.
            return label.StartsWith("RSTICK ", StringComparison.Ordinal) ? "RSTICK" : label;
        }
        if (device == InputDevice.Mouse)
        {
            Chrome.Text(f, _font, PanelCol, DebugHelpRow, "CLICK A ROW,", 7);
            Chrome.Text(f, _font, PanelCol, 21, "THEN A SQUARE", 7);
            return;
        }
        string[] help =
        [
            L(GameAction.DebugTeleport) + ": TELEPORT",
            L(GameAction.DebugFacing) + ": FACING",
            L(GameAction.DebugSetEvent) + ": EVENT",
        ];
        for (int i = 0; i < help.Length; i++)
            Chrome.Text(f, _font, PanelCol, DebugHelpRow + i, Fit(help[i], 15), 7);
    }
}
