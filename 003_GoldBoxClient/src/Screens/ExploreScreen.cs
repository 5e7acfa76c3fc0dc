/*
 * Runs exploration on top of a script runner. Update reads one frame of input and turns it into an
 * area command, or into an answer to the request the running script waits on. Draw paints the
 * frame from the player state, the game memory and that same waiting request. Sync has to run
 * before input or drawing is read, because it resets the cursor, the typed text, the parked click
 * and the delay deadline whenever the runner's pending request object changes. Commands go through
 * Run or RunMenu, and AfterCommand then leaves the screen once the game has ended.
 */
using GoldBox.Client.Audio;
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Data.Por;

namespace GoldBox.Client.Screens;

/// <summary>
///     Drives the running adventure: turns a key into a COMMAND AREA command, runs the script, and draws
///     the result over the same 40x25 screen the DOS program has.
///
///     The player sees the command they chose followed by what the game's own script printed, because the
///     script runs synchronously and appends as it goes. A script that pauses or asks a question leaves the
///     game waiting, and the bottom line is then not a command menu but that question.
/// </summary>
public sealed class ExploreScreen : IScreen
{
    /// <summary>The time since the screen was built, which delays and picture animation are measured against.</summary>
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// These four are handed in by the constructor and never reassigned; every command, answer and
    /// frame reads the script's waiting request through _runner.Pending.
    /// </summary>
    private readonly PorGame _game;
    private readonly ClientPlayer _player;
    private readonly ScriptRunner _runner;
    private readonly IScreenHost _host;
    /// <summary>
    /// Command words fixed at construction; the Commands property derives the line actually shown
    /// from them on each read.
    /// </summary>
    private readonly string[] _commands;

    // The 3-D view sits at the same point and size the DOS program puts it: column 3 of 40, row 3 of 25,
    // 11x11 characters.
    private const int ViewX = 24;
    private const int ViewY = 24;

    // The status line, the text window's first row and height, the help rows and the command line.
    private const int StatusRow = 15;
    private const int TextRow = 17;
    private const int TextRows = 6;
    private const int HelpRow = 21;
    /// <summary>
    /// Rows are 8-pixel character cells, so MenuRow 24 starts at pixel row 192, the offset the
    /// bottom-line copies and Amiga drawing calls use directly.
    /// </summary>
    private const int MenuRow = 24;
    /// <summary>
    /// A single cursor shared with the list pages and the combat screen, so the remembered entry
    /// carries from one menu to the next.
    /// </summary>
    private readonly MenuHighlight _highlight;

    /// <summary>
    /// The request Sync last reset for; Sync compares by reference, so a new request object resets
    /// the input state even when it holds the same menu.
    /// </summary>
    private PlayerRequest _shown;
    /// <summary>
    /// Cursor inside the current request: a menu item, a list row or a character-grid cell. Sync
    /// sets it for each new request, and clicks and hovers write it too.
    /// </summary>
    private int _selected;
    /// <summary>
    /// Created on the first key into a request with a Maximum and discarded by Sync, so each money
    /// field starts empty.
    /// </summary>
    private MoneyInput _money;
    /// <summary>
    /// Clock time at which the waiting delay runs out, set by Sync; a chained delay may begin from
    /// the previous value instead of now.
    /// </summary>
    private TimeSpan _delayEnd;
    /// <summary>
    /// The zero-length bottom-line delay last painted by DrawBottomLine; Answer holds such a delay
    /// until this matches, and each answered request clears it.
    /// </summary>
    private DelayRequest _bottomLineDrawn;
    private readonly CombatScreen _combat;
    /// <summary>
    /// A click can pick an answer in MapClick, outside Update, so it waits here for the next Answer
    /// call; a separate flag marks it because the parked value may be any object.
    /// </summary>
    private object _clickAnswer;
    private bool _hasClickAnswer;
    private readonly ClientArt _art;
    private readonly PictureAnimation _anim = new();
    /// <summary>
    /// Camping shows picture 29 and a loot screen with its picture drawn shows picture 1, both from
    /// the memory's current disk; otherwise the player state's own View picture, which may be null.
    /// </summary>
    private ViewPicture ShownPicture => _player.Camping
        ? new ViewPicture(ViewPictureKind.Picture, CampPicture, null, 0, _game.Memory.Disk)
        : _player.Interface == Venue.Loot && _player.LootDrawn
            ? new ViewPicture(ViewPictureKind.Picture, LootPicture, null, 0, _game.Memory.Disk)
            : _player.ViewPicture;
    public const int CampPicture = 29;
    public const int LootPicture = 1;
    public CombatScreen Combat => _combat;
    /// <summary>
    /// Set once the screen has quit or replaced itself; AfterCommand and Update then stop acting,
    /// so neither happens twice.
    /// </summary>
    private bool _left;
    /// <summary>
    /// The answer typed so far for a TextRequest; while a money field is active it mirrors that
    /// field's text.
    /// </summary>
    private string _typed = "";

    /// <summary>The input of the frame being updated, read by the fight's AI key.</summary>
    private ActionInput _keys;
    /// <summary>
    /// Cleared when a command starts and set when Update first finds the prompt free again, so
    /// CommandPrompt runs once per return to the prompt.
    /// </summary>
    private bool _promptSeen;
    /// <summary>
    /// Recomputed on every read: the overland variant of the line when overland commands apply,
    /// then passed through SaveCommand.Line with the player state, so Took, clicks and the bottom
    /// line all see the same words.
    /// </summary>
    private string[] Commands => SaveCommand.Line(OverlandUi.Commands(_game)
        ? OverlandUi.CommandLine(_commands)
        : _commands, _player);

    // The window a vertical choice list sits in when the request names no row of its own.
    private const int ListFirstRow = 18;
    private const int ListRows = 5;
    /// <summary>
    /// Top row of a paged list (one with a ListRow), kept by PageList and Sync; other vertical
    /// lists derive their top from _selected in ListTop.
    /// </summary>
    private int _listTop;
    private readonly ListPage _list = new();
    private readonly HallView _hall = new();
    /// <summary>
    /// The page word lit on a paged list's bottom line; ListWord falls back to 0 when it points
    /// past the words offered now.
    /// </summary>
    private int _listWord;
    /// <summary>
    /// A page direction picked by clicking a page word, taken and cleared by the next ListAnswer;
    /// null when no click is waiting.
    /// </summary>
    private bool? _listPageClick;
    private const string Digits = "0123456789";

    // The character grid a typed answer can also be picked from, 13 columns across. When the grid is drawn
    // off the text window it starts on row 2 and clears 33 columns.
    private const int GridCols = 13;
    internal const int OffTextRow = 2;
    private const int OffTextColumns = 33;
    /// <summary>
    /// Whether this frame put the command line on row 24; Draw first saves the previous frame's
    /// value, so a quiet delay keeps only a line that was really on screen.
    /// </summary>
    private bool _commandLineDrawn;
    /// <summary>
    /// Bottom-row clear count already seen; when the player's count moves, Draw treats both
    /// previous-frame flags as false so nothing is kept over a cleared row.
    /// </summary>
    private int _bottomRowClearsSeen;

    // The menu and the combat row 24 survive a frame that writes nothing in their place.
    private ChoiceRequest _keptMenu;
    /// <summary>
    /// Copy of the eight pixel rows of text row 24, one frame width each; a fight frame stores it
    /// with colours swapped, and each non-Amiga explore frame stores it as drawn.
    /// </summary>
    private byte[] _combatRow24;
    /// <summary>
    /// The fight view's row-24 write and clear counts when the fight last drew; a later clear with
    /// no new write means the kept row is blanked before it is reused.
    /// </summary>
    private (int Writes, int Clears)? _combatRow24Seen;
    /// <summary>
    /// Cursor of the kept menu, also set when an item's hotkey answers a horizontal menu.
    /// </summary>
    private int _keptSelected;
    private bool _keptMenuDrawn;

    /// <summary>The text colour the command prompt is written with when the menu names none.</summary>
    private const byte MenuPromptColour = 13;

    /// <summary>The status line shown instead of the live one once the script has changed since the last
    /// command.</summary>
    private string _staleLine;

    /// <summary>The status line as it stood when the last command was run.</summary>
    private string _lineAtCommand;

    /// <summary>The script number the last command was run in.</summary>
    private int _scriptAtCommand = int.MinValue;
    /// <summary>
    /// PositionLineDraws count already handled; a new draw drops the stale and captured lines so
    /// the live line shows.
    /// </summary>
    private int _positionLineDrawsSeen;
    /// <summary>
    /// Line frozen while PositionLineHeld is set; cleared as soon as the hold ends, so the next
    /// hold captures afresh.
    /// </summary>
    private string _heldLine;

    /// <summary>The picture last drawn into the View, with its frame and the redraw count at the time, so an
    /// unchanged View can be drawn again while a picture cannot be drawn.</summary>
    private (ViewPicture, int, int)? _pictureOnScreen;
    /// <summary>
    /// Counts View redraws from the game loop and script switches; it is bumped with Interlocked
    /// and read with Volatile.Read, and it tells DrawView whether a remembered picture is still the
    /// one on screen.
    /// </summary>
    private int _viewRedraws;
    /// <summary>
    /// Set when a menu answer picks a member (-2 to -4); DrawRoster then stops marking the script's
    /// chosen member until the party is no longer marked as changed by script.
    /// </summary>
    private bool _memberPicked;
    /// <summary>
    /// Script number and party size the roster was last drawn for; the -1 seed cannot match a real
    /// count, so the first DrawRoster releases the held names.
    /// </summary>
    private int _rosterScript = int.MinValue;
    private int _rosterCount = -1;

    /// <param name="lastLetter">The save letter the session came from, so the menu starts where it was.</param>
    public ExploreScreen(PorGame game, ClientPlayer player, ScriptRunner runner, IScreenHost host, char lastLetter = 'A',
        ClientArt art = null, MenuHighlight highlight = null)
    {
        // Without a shared highlight the cursor starts on the save letter's place among the saves
        // found, so a session from the third save letter in the folder starts on entry 2.
        _highlight = highlight ?? new MenuHighlight
        {
            Index = LoadMenuIndex(game.Content.SaveFolder, char.ToUpperInvariant(lastLetter)),
        };

        // Every list page reads the shared highlight.
        _list.Shared = _highlight;

        _game = game; _player = player;
        // Each loop redraw lifts the status line's erasure, tells the player state the View was
        // drawn, and bumps the counter DrawView checks before repainting a remembered picture.
        game.Loop.Redrawn += () =>
        {
            _player.PositionLineErased = false;
            _player.ViewDrawn();
            Interlocked.Increment(ref _viewRedraws);
        };
        // The player state pulls its status line through this, so it gets the same text and
        // camping flag as the live line here.
        _player.PositionLineSource = () => StatusLine(game, _player.CampingLine);
        game.Loop.TravelFacingSet += _player.PositionLineNow;
        // A View draw refreshes the status line at once, unlike Redrawn, which only lifts the
        // line's erasure.
        game.Loop.ViewDrawn += () =>
        {
            _player.PositionLineNow();
            _player.ViewDrawn();
            Interlocked.Increment(ref _viewRedraws);
        };
        // A script switch counts as a View redraw too, so a picture remembered from the old script
        // is not painted again.
        game.Vm.ScriptSwitchRedrawn += () =>
        {
            _player.SwitchRedrawn();
            Interlocked.Increment(ref _viewRedraws);
        };
        _runner = runner;
        _host = host;
        // Without art from the host, a default set is built from the game's content with a fresh
        // palette.
        _art = art ?? new ClientArt(game.Content, null, new ScreenPalette(), default(PorArtChoice));
        // The fight shares this screen's fault reporting and menu cursor, so fight menus remember
        // their entry and faults reach the same message area.
        _combat = new CombatScreen(_player.FightView, _art.Combat, game.Art.Font, runner, _player.Chooser.Text,
            _player.Resources.ItemWord)
        {
            StatusName = s => _player.Resources.StatusName(s),
            Report = Report,
            Highlight = _highlight,
            Pictures = _art.Pictures,
        };
        // AiKey hands the fight a key taken from the input Update stored for this frame, or 0 when
        // there is none or no frame has run yet.
        if (game.Kit is { } kit)
        {
            kit.AiKey = () => _keys?.TakeAiKey() ?? (byte)0;

            // The fight password opens the fight's menu only when the program's parameter matches it.
            var program = _game.Content.Program();
            // The program text is read once here, but the check runs on each call against the
            // current program word; an Amiga view or a missing or empty password keeps it off.
            kit.AltXEnabled = () => !AmigaView.On && program?.Text("Fight.Password") is { Length: > 0 } password &&
                HallScreens.ParamStr1(_player.ProgramWord) == password;
        }
        // The program's own command names when it lists any, else six defaults. Took lights the
        // first word that starts with a letter, and CommandAction maps by the letter alone.
        _commands = _game.Art.Program.ExploreCommands is { Count: > 0 } names
            ? names.Select(w => w.ToUpperInvariant()).ToArray()
            : ["AREA", "CAST", "VIEW", "ENCAMP", "SEARCH", "LOOK"];
    }

    /// <summary>A save letter's place among the saves in the folder, or the first place when it has none.</summary>
    public static int LoadMenuIndex(string saveFolder, char slot)
    {
        // With no folder the first place is used, as it is for a letter that has no save.
        if (saveFolder is null || !Directory.Exists(saveFolder)) return 0;
        // Letters come from SAVGAM?.DAT names (the letter at index 6) and ?.json names (the letter
        // at index 0); other names drop out as '\0'. Only A to J count, once each, in order:
        // SAVGAMC.DAT, A.json and SAVGAMA.DAT give [A, C].
        var letters = Directory.EnumerateFiles(saveFolder).Select(Path.GetFileName)
            .Select(n => n is { Length: 11 } &&
                n.StartsWith("SAVGAM", StringComparison.OrdinalIgnoreCase) && n.EndsWith(".DAT", StringComparison.OrdinalIgnoreCase) ? n[6]
                : n is { Length: 6 } && n.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? n[0]
                : '\0')
            .Select(char.ToUpperInvariant).Where(ch => ch is >= 'A' and <= 'J').Distinct().Order().ToList();
        // With letters [A, C], slot C gives 1, and slot B, having no save, gives 0.
        var at = letters.IndexOf(slot);
        return at < 0 ? 0 : at;
    }

    /// <summary>The game the screen drives.</summary>
    public PorGame Game => _game;

    /// <summary>The screen a party page request is shown on, or null where there is none.</summary>
    public Func<IScreen> PartyPages { get; set; }
    /// <summary>The party menu's page the View and text are drawn over, or null when there is none.</summary>
    public byte[] PartyMenuPage { get; set; }
    public Func<char, IScreen> LoadSave { get; set; }
    public Func<IScreen> PartyMenu { get; set; }
    public IReadOnlyList<OptionGroup> OptionGroups { get; set; }
    public InfoPanels Info { get; set; }
    public Func<IScreen> Automap { get; set; }
    public Func<bool> AutomapOn { get; set; }
    public Func<IScreenHost, IScreen> PartyTools { get; set; }
    public Action<EclParty, bool> PartyWatch { get; set; }
    public Func<IScreen> Journal { get; set; }
    public Func<IScreen> DebugMonitor { get; set; }
    public Func<bool> DebugMonitorOn { get; set; }
    public SoundSetting Sound { get; set; }
    /// <summary>
    /// True only outside a fight, before leaving, with no request waiting; the automap and the
    /// journal open only here.
    /// </summary>
    private bool AtCommandPrompt => !_combat.Active && !_left && _runner.Pending is null;

    /// <summary>The quick menu's entries; an entry that cannot open now has no screen.</summary>
    public IReadOnlyList<QuickMenuEntry> QuickMenuEntries()
    {
        // Each entry is listed even when it cannot open, with a null screen; the party page
        // depends on the info panels, the automap and the journal on the prompt and their own
        // switches.
        var items = new List<QuickMenuEntry>();
        items.Add(new("PARTY PAGE", GameAction.PartyInfo, Info is { CanOpenParty: true } info
            ? info.PartyPage : null));
        items.Add(new("AUTOMAP", GameAction.Automap,
            AtCommandPrompt && (AutomapOn?.Invoke() ?? false) ? Automap : null));
        items.Add(new("JOURNAL", GameAction.Journal,
            AtCommandPrompt && Journal?.Invoke() is not null ? Journal : null));
        // The debug monitor is listed only when it exists and is switched on.
        if (DebugMonitor is not null && (DebugMonitorOn?.Invoke() ?? false))
            items.Add(new("DEBUG MONITOR", GameAction.DebugMonitor, DebugMonitor));
        return items;
    }

    /// <summary>The command the menu cursor is on.</summary>
    public int MenuHighlight => _highlight.Index;
    public int Selected => _selected;

    /// <summary>The animation frame the 3-D view is showing.</summary>
    public int PictureFrame => _anim.Frame;

    /// <summary>Whether the screen is drawing the Area Map.</summary>
    public bool ShowingAreaMap => _game.Loop.ShowAreaMap;

    private void Run(AreaCommand command)
    {
        // A running script, a defeat or a halted program drop the key rather than queue it.
        if (_runner.Busy || _game.Loop.Defeated || _player.Halted is not null) return;

        // The prompt callback and any notice belong to the previous command, so both are reset.
        _promptSeen = false;
        _player.Notice = null;

        // A blanked View outside the overland becomes a blanked box, and the blanking itself is
        // then lifted.
        if (_player.ViewBlanked && !OverlandUi.Shown(_game)) _player.ViewBoxBlank = true;
        _player.ViewBlanked = false;

        // The command's letter moves the menu cursor before the command runs.
        char? took = command switch
        {
            AreaCommand.AreaMap => 'A',
            AreaCommand.Encamp => 'E',
            AreaCommand.Search => 'S',
            AreaCommand.Look => 'L',
            _ => null,
        };
        if (took is { } letter) Took(letter);

        // Showing the Area Map leaves the status bookkeeping alone. Any other command snapshots
        // the line and the script number, so ShownStatusLine can keep showing this line if the
        // script switches.
        if (command != AreaCommand.AreaMap)
        {
            _player.PositionLineErased = false;
            _player.ForgetPagePrompt();
            _player.CommandRedrawn();
            _staleLine = null;
            _lineAtCommand = StatusLine(_game, _player.CampingLine);
            _scriptAtCommand = _game.Vm.CurrentScript;
        }

        // A step forward clears what the last exchange left in the text window.
        if (command == AreaCommand.Forward) _player.Text.Clear();

        // The status line is brought up to date before the script starts, then Start runs the
        // command. A fault it caught is reported before AfterCommand looks for the end of the game
        // or a halt.
        _player.PositionLineNow();
        _runner.Start(() => _game.Loop.Execute(command));
        if (_runner.Fault is { } fault) Report(fault);
        AfterCommand();
    }

    /// <summary>A command run through the game's menu path: VIEW and CAST.</summary>
    private void RunMenu(AreaCommand command)
    {
        // Same guards and fault path as Run, but without the status snapshot or text clearing; the
        // cursor moves to the command starting with V or C.
        if (_runner.Busy || _game.Loop.Defeated || _player.Halted is not null) return;
        _promptSeen = false;
        _player.Notice = null;
        Took(command == AreaCommand.View ? 'V' : 'C');
        _player.PositionLineNow();
        _runner.Start(() => _game.Loop.MenuCommand(command));
        if (_runner.Fault is { } fault) Report(fault);
        AfterCommand();
    }

    /// <summary>Saves the game wherever the player is, leaving the screen as it was.</summary>
    private void RunSaveAnywhere()
    {
        // No cursor move or prompt reset, so the screen is left as it stood.
        if (_runner.Busy || _game.Loop.Defeated || _player.Halted is not null) return;
        _player.Notice = null;
        _runner.Start(_player.SaveAnywhere);
        if (_runner.Fault is { } fault) Report(fault);
        AfterCommand();
    }

    private void AfterCommand()
    {
        // Once the screen has left, a second end check would replace or quit again.
        if (_left) return;
        // At the game's end (a script's STOP, or the end game of PROGRAM 8) the party menu screen
        // replaces this one when it can be built; otherwise the host quits. _left keeps either
        // from happening twice.
        bool ended = _game.Loop.Ended || _game.Vm.GameEnded;
        // PartyMenu is called only at the end; if it gives no screen, the host quits instead.
        if (ended && PartyMenu is not null && PartyMenu() is { } drawn)
        {
            Leave(drawn);
            return;
        }
        if (ended)
        {
            _left = true;
            _host.Quit();
            return;
        }
        // A halt is shown in the notice area; while it stands, Run, RunMenu and RunSaveAnywhere
        // ignore commands.
        if (_player.Halted is { } halt) _player.Notice = ClientPlayer.HaltNotice(halt);
    }

    private void Leave(IScreen next)
    {
        _left = true;
        _host.Replace(next);
    }

    /// <summary>Runtime failures routed to the message area, with the .NET exception kept on stderr so a real
    /// defect is still diagnosable.</summary>
    private void Report(Exception e)
    {
        // A failed save load is handed to LoadSave, which may give a screen to switch to;
        // otherwise a notice names the slot. A halt is stored only if none is stored yet. Anything
        // else is printed to stderr and shown upper-cased.
        if (e is HallLoadException load)
        {
            if (LoadSave?.Invoke(load.Slot) is { } next) Leave(next);
            else _player.Notice = $"SAVE {load.Slot} COULD NOT BE LOADED.";
        }
        else if (e is ProgramHaltException halt)
        {
            _player.Halted ??= halt;
            _player.Notice = ClientPlayer.HaltNotice(halt);
        }
        else { Console.Error.WriteLine("game logic: " + e); _player.Notice = "ERROR: " + e.Message.ToUpperInvariant(); }
    }

    /// <summary>
    /// SAVE is matched whole and every other word by its first letter, so the program's own names
    /// still reach the right action. An unknown letter falls to NotYet, which moves the cursor and
    /// shows a notice but gives no action.
    /// </summary>
    private GameAction? CommandAction(string word) => word == "SAVE" ? GameAction.SaveAnywhere : word[0] switch
    {
        'A' => GameAction.AreaMap,
        'E' => GameAction.Encamp,
        'S' => GameAction.Search,
        'L' => GameAction.Look,
        'V' => GameAction.View,
        'C' => GameAction.Cast,
        _ => NotYet(word),
    };

    /// <summary>Moves the menu cursor to the command starting with the letter.</summary>
    private void Took(char letter)
    {
        // The first command word starting with the letter; with none, the cursor stays where it
        // is.
        var at = Array.FindIndex(Commands, w => w[0] == letter);
        if (at >= 0) _highlight.Chosen(at);
    }

    private GameAction? NotYet(string command)
    {
        Took(command[0]);
        _player.Notice = command + ": NOT IN THIS BUILD YET.";
        return null;
    }

    /// <summary>What a click on the screen means: an action, or null where it was handled or means nothing.</summary>
    public GameAction? MapClick(ScreenClick click)
    {
        // Info panels see the click first, then a fight takes it; only then is the waiting request
        // synced, so the click answers the current one.
        if (Info?.Click(click, _runner.Pending) ?? false) return null;
        if (_combat.Active) return _combat.MapClick(click);

        Sync();
        if (_runner.Pending is { } pending) return RequestClick(pending, click);
        // A right click at the prompt only opens the automap, and only inside the top-left 136 by
        // 192 pixel area.
        if (click.Right)
            return (AutomapOn?.Invoke() ?? false) && click.Y < 192 && click.X < 136 ? GameAction.Automap : null;

        // Pixels become 8-pixel character cells: a click at (140, 195) is column 17, row 24.
        var col = click.X / 8;
        var row = click.Y / 8;

        // Overland commands take the click first; a click they do not use falls through to the
        // roster and the bottom line.
        if (OverlandUi.Commands(_game))
        {
            if (OverlandUi.Click(_game, click.X, click.Y) is { } overlandCommand) return overlandCommand;
        }
        else if (click.X is >= 24 and < 112 && click.Y is >= 24 and < 112)
        {
            // The 3-D view in thirds: left and right turn, the bottom of the middle turns around.
            var gx = click.X - 24;
            var gy = click.Y - 24;
            if (gx < 29) return GameAction.TurnLeft;
            if (gx >= 59) return GameAction.TurnRight;
            return gy >= 59 ? GameAction.TurnAround : GameAction.Forward;
        }

        // A roster line makes that member the current one.
        if (col >= 17 && row >= 4 && _game.Memory.Party is { } party && row - 4 < Math.Min(8, party.Members.Count))
        {
            // Roster rows 4 to 11 map to members 0 to 7, fewer for a smaller party;
            // PositionLineDrawn then drops any stale status line.
            party.CurrentIndex = row - 4;
            PositionLineDrawn(true);
            return null;
        }
        // The bottom line's words map through CommandAction, so a click and the matching key give
        // the same action.
        if (row == 24 && WordAt(Commands, col) is { } index) return CommandAction(Commands[index]);

        // The empty prompt row opens the Controls screen.
        if (row == 22 && _player.Text.IsEmpty) return GameAction.Controls;
        return null;
    }

    public void Hover(int x, int y)
    {
        // Hover only moves cursors and never answers; hall and list pages track their own hover,
        // while menus and the grid move _selected.
        if (_combat.Active) { _combat.Hover(x, y); return; }
        Sync();
        if (_runner.Pending is HallMenuRequest hall) { _hall.Hover(hall, x / 8, y / 8); return; }
        if (_runner.Pending is ListRequest list) { _list.Hover(list, x / 8, y / 8); return; }
        if (_runner.Pending is ChoiceRequest choice && ItemAt(choice, x / 8, y / 8) is { } item) { _selected = item; return; }
        if (_runner.Pending is TextRequest text && CellAt(text, x / 8, y / 8) is { } key) _selected = key;
    }

    /// <summary>A click's answer to a waiting request, where the request is one a click can reach.</summary>
    private GameAction? RequestClick(PlayerRequest request, ScreenClick click)
    {
        // Any click answers a wait for a key.
        if (request is KeyRequest) return GameAction.Confirm;
        if (request is HallMenuRequest hall)
        {
            // A left click on a hall entry is parked as the answer and lights the entry for its
            // letter; the party size is passed to the hall's hit test.
            if (!click.Right && _hall.Click(hall, click.X / 8, click.Y / 8, _game.Memory.Party?.Members.Count ?? 0) is { } picked)
            {
                _clickAnswer = picked;
                if (picked is char letter && HallScreens.EntryOf(letter) is { } entry) _highlight.Chosen((int)entry);
                _hasClickAnswer = true;
            }
            return null;
        }
        if (request is ListRequest list) return _list.Click(list, click);
        // Paged lists: a right click cancels, a page word on row 24 stores its direction for
        // ListAnswer, and a row confirms at once.
        if (request is ChoiceRequest { ListRow: not null } paged)
        {
            if (click.Right) return GameAction.Cancel;
            // Page words are drawn from column 1, so the click column is shifted by one before
            // matching.
            if (click.Y / 8 == 24 && WordAt([.. ListWords(paged).Select(w => w.Word)], click.X / 8 - 1) is { } word)
            {
                _listWord = word;
                _listPageClick = ListWords(paged)[word].Down;
                return null;
            }
            if (ItemAt(paged, click.X / 8, click.Y / 8) is { } line)
            {
                _selected = line;
                return GameAction.Confirm;
            }
            return null;
        }
        if (request is ChoiceRequest choice)
        {
            // A right click cancels only a menu that has a cancel answer.
            if (click.Right) return choice.CancelIndex is null ? null : GameAction.Cancel;
            if (ItemAt(choice, click.X / 8, click.Y / 8) is { } item)
            {
                _selected = item;
                // A menu with a fixed ConfirmAnswer would answer that value instead of the clicked
                // item, so the item itself is parked as the answer.
                if (choice.ConfirmAnswer is null) return GameAction.Confirm;
                _clickAnswer = item;
                _hasClickAnswer = true;
                return null;
            }
            if (choice.PartySelect && RosterAt(click.X / 8, click.Y / 8) is { } slot)
            {
                // A roster click is encoded as -100 - slot, so slot 2 answers -102, apart from
                // item indices and the -2 to -4 member answers.
                _clickAnswer = -100 - slot;
                _hasClickAnswer = true;
            }
            return null;
        }
        if (request is TextRequest text)
        {
            // A right click deletes one character; a left click on a grid cell confirms it, and
            // Answer then types, deletes or submits.
            if (click.Right) { Backspace(); return null; }
            if (CellAt(text, click.X / 8, click.Y / 8) is { } key)
            {
                _selected = key;
                return GameAction.Confirm;
            }
        }
        return null;
    }

    /// <summary>The word of a space-separated line under a column.</summary>
    private static int? WordAt(IReadOnlyList<string> words, int col)
    {
        // Words sit one space apart from column 0: for AREA CAST VIEW, AREA covers columns 0-3 and
        // CAST 5-8, so column 6 gives 1 and the gap at column 4 gives null.
        var at = 0;
        for (var i = 0; i < words.Count; i++)
        {
            if (col >= at && col < at + words[i].Length) return i;
            at += words[i].Length + 1;
        }
        return null;
    }

    /// <summary>
    /// A list with its own row runs from that row through row 22, with at least one row: row 18
    /// gives 5 rows and row 22 gives 1. Other lists use rows 18 to 22.
    /// </summary>
    private static (int Top, int Rows) ListWindow(ChoiceRequest c) => c.ListRow is { } first
        ? (first, Math.Max(1, 22 - first + 1))
        : (ListFirstRow, ListRows);

    /// <summary>
    /// Other lists scroll just enough to keep the cursor on the last visible row: 5 rows, 8 items
    /// and cursor 6 give top 2, showing items 2 to 6.
    /// </summary>
    private int ListTop(ChoiceRequest c) => c.ListRow is not null
        ? _listTop // maintained by PageList and by Sync on a request change
        : Math.Clamp(_selected - ListWindow(c).Rows + 1, 0, Math.Max(0, c.Items.Count - ListWindow(c).Rows));

    /// <summary>The list's bottom line: the page step words the list can take now.</summary>
    private List<(string Word, bool Down)> ListWords(ChoiceRequest c)
    {
        // Only lists with Paging get words. The first flag from ListWindowSteps.Words adds the
        // Next word with a downward page, the second adds the Prev word with an upward one.
        var words = new List<(string Word, bool Down)>();
        if (c.Paging is not { } paging) return words;
        var (above, below) = ListWindowSteps.Words(_listTop, ListWindow(c).Rows, c.Items.Count, 0);
        if (above) words.Add((paging.Next, true));
        if (below) words.Add((paging.Prev, false));
        return words;
    }

    /// <summary>
    /// Paging can drop a word, so a stored index past the current words falls back to the first.
    /// </summary>
    private int ListWord(ChoiceRequest c) => _listWord < ListWords(c).Count ? _listWord : 0;

    /// <summary>
    /// Paging moves the cursor and the top together; the shared highlight learns the new top, and
    /// the lit word is checked against the words now shown.
    /// </summary>
    private void PageList(ChoiceRequest c, bool down)
    {
        (_selected, _listTop) = ListWindowSteps.Page(_selected, _listTop, ListWindow(c).Rows, c.Items.Count, down);
        _highlight.ListPaged(_listTop);
        _listWord = ListWord(c);
    }

    /// <summary>A paged list's answer: steps move the cursor, page words page, Confirm or Cancel answer the row.</summary>
    private Reply? ListAnswer(ChoiceRequest c, ActionInput input)
    {
        var count = c.Items.Count;
        var rows = ListWindow(c).Rows;
        var words = ListWords(c);
        var keyboard = input.LastDevice == InputDevice.Keyboard;
        var gamepad = input.LastDevice == InputDevice.Gamepad;
        var digitKey = ListWindowRoutine.DigitRowKey(input);

        // Cursor steps come from menu keys, the keyboard's diagonal step-left keys or digit-row
        // codes 71 and 79, and need at least one item.
        if (count > 0 && (input.Pressed(GameAction.MenuUp) || keyboard && input.Pressed(GameAction.StepUpLeft) || digitKey == 71))
            _selected = ListWindowSteps.Step(_selected, _listTop, rows, count, false);
        if (count > 0 && (input.Pressed(GameAction.MenuDown) || keyboard && input.Pressed(GameAction.StepDownLeft) || digitKey == 79))
            _selected = ListWindowSteps.Step(_selected, _listTop, rows, count, true);

        // Left and right cycle the lit page word and wrap: with two words, left from 0 gives 1.
        if (words.Count > 0 && input.Pressed(GameAction.MenuLeft)) _listWord = (ListWord(c) + words.Count - 1) % words.Count;
        if (words.Count > 0 && input.Pressed(GameAction.MenuRight)) _listWord = (ListWord(c) + 1) % words.Count;

        // A clicked page word counts once; keys below and a typed letter can override its
        // direction in the same frame.
        var page = _listPageClick;
        _listPageClick = null;
        if (input.Pressed(GameAction.StepDownRight) || gamepad && input.Pressed(GameAction.NextMember) || digitKey == 81)
            page = true;
        if (input.Pressed(GameAction.StepUpRight) || gamepad && input.Pressed(GameAction.PreviousMember) || digitKey == 73)
            page = false;

        // Only a single-character keyboard input can pick a page word; when several words share
        // the letter, the last one wins.
        if (input.NewInput is (InputDevice.Keyboard, { Length: 1 } keyChar))
        {
            // A typed letter picks the page word it starts.
            for (var i = 0; i < words.Count; i++)
                if (words[i].Word.Length > 0 && char.ToUpperInvariant(words[i].Word[0]) == char.ToUpperInvariant(keyChar[0]))
                {
                    _listWord = i;
                    page = words[i].Down;
                }
        }

        // A direction pages only if a word for it is offered now; otherwise the input goes on to
        // Confirm and Cancel.
        if (page is { } down && words.Any(w => w.Down == down))
        {
            PageList(c, down);
            return null;
        }

        // Confirm and Cancel both answer the row under the cursor; an empty list gives no answer.
        if (count > 0 && (input.Pressed(GameAction.Confirm) || input.Pressed(GameAction.Cancel)))
            return new Reply(_selected);
        return null;
    }

    /// <summary>The party member whose roster line is under the cell.</summary>
    private int? RosterAt(int col, int row)
    {
        // Roster lines fill columns 17 to 38 from row 4, one per member up to eight; anything
        // outside gives null.
        var count = _game.Memory.Party?.Members.Count ?? 0;
        var slot = row - 4;
        if (col < 17 || col > 38 || slot < 0 || slot >= Math.Min(count, 8)) return null;
        return slot;
    }

    // The menu opens after its prompt and the space that follows it.
    private static int MenuStart(ChoiceRequest c)
    {
        // A prompt of WHO? puts the first item at column 5; with no prompt the menu starts at
        // column 0.
        return c.MenuPrompt is { Length: > 0 } prompt ? prompt.Length + 1 : 0;
    }

    private int? ItemAt(ChoiceRequest c, int col, int row)
    {
        // Horizontal menus sit on row 24 only. With Columns, each item starts at its listed offset
        // after the prompt; otherwise items run one space apart.
        if (!c.Vertical)
        {
            if (row != 24) return null;
            if (c.Columns is not { } at) return WordAt(c.Items, col - MenuStart(c));
            return Enumerable.Range(0, Math.Min(at.Count, c.Items.Count)).Cast<int?>()
                .FirstOrDefault(i => col - MenuStart(c) >= at[i.Value] && col - MenuStart(c) < at[i.Value] + c.Items[i.Value].Length);
        }

        // A vertical row counts from the window's first row plus the top, so top 3, first row 18
        // and row 20 give item 5; column 0 and rows outside the window give null.
        var top = ListTop(c);
        var (first, rows) = ListWindow(c);
        var index = top + row - first;
        return row < first || row >= first + rows || index >= c.Items.Count || col < 1 ? null : index;
    }

    private static int GridTop(TextRequest t) => GridOffText(t) ? OffTextRow : TextRow;

    /// <summary>
    /// The grid leaves the text window only for a script's input on an Amiga view that asks for it;
    /// it then starts at row 2.
    /// </summary>
    private static bool GridOffText(TextRequest t) => t.ScriptInput && AmigaView.On && AmigaView.GridOffText;

    private static int GridFirstRow(TextRequest t) => GridTop(t) + 1;

    /// <summary>
    /// Numeric fields offer the ten digits; other fields offer letters, digits, space, dash and
    /// dot, and Confirm types by these cell indices.
    /// </summary>
    private static string Charset(TextRequest t) => t.Numeric ? Digits : "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 -.";

    private static (int Column, int Row, string Text) Cell(TextRequest t, int k) => CharGrid.Cell(Charset(t), GridFirstRow(t), k);

    private static int CellCount(TextRequest t) => CharGrid.CellCount(Charset(t));

    private static int? CellAt(TextRequest t, int col, int row) => CharGrid.CellAt(Charset(t), GridFirstRow(t), col, row);

    /// <summary>One character off the end of the typed answer.</summary>
    private void Backspace()
    {
        // A money field deletes through its own input and the typed text follows it; otherwise one
        // character is cut, and an empty answer stays empty.
        if (_money is not null)
        {
            _money.Backspace();
            _typed = _money.Typed;
        }
        else if (_typed.Length > 0) _typed = _typed[..^1];
    }

    /// <summary>One key against a typed answer: a money field takes it through its own input, any other
    /// field takes a character it accepts while it is short enough.</summary>
    private void Type(TextRequest t, char ch)
    {
        // A request with a Maximum is a money field, created on its first key with the limit and
        // length; other fields append a character only if Takes accepts it and only below
        // MaxLength.
        if (t.Maximum is { } limit)
        {
            _money ??= new(limit, t.MaxLength);
            _money.Key(ch);
            _typed = _money.Typed;
        }
        else if (_typed.Length < t.MaxLength && t.Takes(ch)) _typed += ch;
    }

    public void Update(ActionInput input)
    {
        // Stored for the fight's AI key, which may read it while this frame runs.
        _keys = input;

        // The quick menu's hold is checked first.
        if (input.ControlsHeld)
        {
            // The quick menu opens only when an entry can open and the hold is taken from the
            // input, so one hold opens it once.
            var quick = QuickMenuEntries();
            if (QuickMenuScreen.Any(quick) && input.TakeControlsHold())
            {
                _host.Push(new QuickMenuScreen(_game.Art.Font, _host, quick));
                return;
            }
        }

        // A shifted menu key that the waiting menu answers is not the Controls key.
        if (input.Pressed(GameAction.Controls) && (_runner.Pending is not ChoiceRequest cm || ShiftedMenuKey(cm, input) is null))
        {
            // Built anew each time; party tools are left out during a fight, and saving is offered
            // only with save-anywhere on and no script running.
            var groups = OptionGroups;
            var tools = _combat.Active ? null : PartyTools?.Invoke(_host);
            _host.Push(new ControlsScreen(_game.Art.Font, _host, _art, _player.ProgramWordSetting, Sound)
            {
                Options = groups is { Count: > 0 } ? () => new OptionsScreen(_game.Art.Font, _host, groups) : null,
                PartyTools = tools is not null ? () => tools : null,
                SaveGame = !_combat.Active && _player.SaveAnywhereOn && !_runner.Busy
                    ? (() => RunSaveAnywhere()) : null,
                Journal = Journal,
            });
            return;
        }

        // The party watcher sees the party every frame, fight or not, before any panel can take
        // the input.
        PartyWatch?.Invoke(_game.Memory.Party, _combat.Active);
        // An info panel that opens takes the whole frame.
        if (Info?.Open(input) ?? false) return;
        if (_combat.Active)
        {
            _combat.Update(input);
            // During a fight the combat screen owns the input; when its script stops, the end and
            // halt checks run as they do after a command.
            if (!_runner.Busy) AfterCommand();
            return;
        }
        // Sync runs before anything reads the pending request, so a new request's cursor and
        // deadline are in place.
        Sync();

        // The picture keeps animating while a menu that animates waits; a menu drawn every pass holds it still.
        var picture = ShownPicture;
        _anim.Show(picture);
        // A menu drawn every pass freezes the picture by ticking with all-zero delays; an
        // animating choice menu ticks with the picture's own delays at the runner's speed.
        var pause = _runner.Pending is ChoiceRequest { EveryPass: true } or HallMenuRequest { EveryPass: true } or KeyRequest { EveryPass: true };
        if ((pause || _runner.Pending is ChoiceRequest { Animates: true }) && picture is not null)
        {
            var delays = _art.Pictures.Delays(picture);
            _anim.Tick(_clock.Elapsed, pause ? new uint[delays.Count] : delays, _runner.AnimationSpeed);
            _player.PictureUndrawn = false;
        }
        // A check above may have left the screen; nothing below acts after that.
        if (_left) return;

        // A party page request goes to its own screen when the host gives one.
        if (PartyPages is { } pages && PartyMenuScreen.IsPage(_runner.Pending))
        {
            _host.Push(pages());
            return;
        }

        // The first flag is off only for a delay that does not report input, the second only while
        // a text key prompt or a text entry waits.
        var readsText = _runner.Pending is KeyRequest { AsMenu: false } or TextRequest;
        input.ReadingKeys(_runner.Pending is not DelayRequest { ReportInput: false }, !readsText);
        if (_runner.Pending is { } decoded)
        {
            // Answer reads this frame's input against the request, and the shared cursor follows
            // the choice before the answer reaches the runner.
            var answer = Answer(decoded, input);
            FollowHighlight(decoded, answer, input.Pressed(GameAction.Cancel));
            if (answer is { } reply)
            {
                // A member picked from the menu clears the roster's script marker.
                if (reply.Value is int and >= -4 and <= -2) _memberPicked = true;
                // Clearing the drawn marker makes the next zero-length bottom-line delay wait for
                // its own draw.
                _bottomLineDrawn = null;
                // Answering resumes the script; a fault is reported and, once the script stops,
                // the end and halt checks run.
                _runner.Answer(reply.Value);
                if (_runner.Fault is { } fault) Report(fault);
                if (!_runner.Busy) AfterCommand();
            }
            return;
        }

        // Back at the prompt for the first time.
        if (!_promptSeen && !_runner.Busy && !_game.Loop.Ended && !_game.Loop.Defeated && _player.Halted is null)
        {
            // The prompt callback runs once the script is idle and the game has not ended, been
            // defeated or halted.
            _promptSeen = true;
            _player.CommandPrompt(_game);
        }

        // First match wins: save, automap and journal are checked before any movement or command
        // key, and at most one command runs per frame.
        if (input.Pressed(GameAction.SaveAnywhere) && _player.SaveAnywhereOn) RunSaveAnywhere();
        else if (input.Pressed(GameAction.Automap) && AtCommandPrompt &&
                 Automap?.Invoke() is { } m) _host.Push(m);
        else if (input.Pressed(GameAction.Journal) && AtCommandPrompt &&
                 Journal?.Invoke() is { } j) _host.Push(j);
        else if (OverlandUi.Commands(_game))
        {
            // The overland has no turn, step or Area Map keys here; OverlandUi.Travel turns the
            // input into a travel command, and with none the member keys are tried.
            if (input.Pressed(GameAction.Search)) Run(AreaCommand.Search);
            else if (input.Pressed(GameAction.Look)) Run(AreaCommand.Look);
            else if (input.Pressed(GameAction.Encamp)) Run(AreaCommand.Encamp);
            else if (input.Pressed(GameAction.View)) RunMenu(AreaCommand.View);
            else if (input.Pressed(GameAction.Cast)) RunMenu(AreaCommand.Cast);
            else if (OverlandUi.Travel(input) is { } travel) Run(travel);
            else PickMember(input);
            // Member keys are the fallback in both layouts.
            return;
        }
        else if (input.Pressed(GameAction.AreaMap)) Run(AreaCommand.AreaMap);
        else if (input.Pressed(GameAction.Search)) Run(AreaCommand.Search);
        else if (input.Pressed(GameAction.Look)) Run(AreaCommand.Look);
        else if (input.Pressed(GameAction.Encamp)) Run(AreaCommand.Encamp);
        else if (input.Pressed(GameAction.View)) RunMenu(AreaCommand.View);
        else if (input.Pressed(GameAction.Cast)) RunMenu(AreaCommand.Cast);
        else if (input.Pressed(GameAction.TurnLeft)) Run(AreaCommand.TurnLeft);
        else if (input.Pressed(GameAction.TurnRight)) Run(AreaCommand.TurnRight);
        else if (input.Pressed(GameAction.TurnAround)) Run(AreaCommand.TurnAround);
        else if (input.Pressed(GameAction.Forward)) Run(AreaCommand.Forward);
        else PickMember(input);
    }

    /// <summary>Next/Previous Member and the extended member keys step the party's current member.</summary>
    private void PickMember(ActionInput input)
    {
        // With no party there is no member to step.
        if (_game.Memory.Party is not { } party) return;

        if (input.Pressed(GameAction.PreviousMember) || input.Pressed(GameAction.NextMember))
            GoldBox.Core.Game.PartyMenu.Select(party, input.Pressed(GameAction.NextMember) ? 1 : -1);
        else if (ExtendedMemberAnswer(input) is { } answer)
            PartySelection.Select(party, answer switch { -3 => (byte)79, -2 => (byte)71, _ => (byte)0 });
        else return;
        // Reached only when a key stepped the member: Next and Previous step by one, and an
        // extended key passes 71, 79 or 0 for answers -2, -3 or -4. The live status line is then
        // restored.
        PositionLineDrawn(true);
    }

    /// <summary>An extended member key: -2 for the previous member, -3 for the next, -4 for any other;
    /// null when the key also means one of the client's own actions.</summary>
    private static int? ExtendedMemberAnswer(ActionInput input)
    {
        // Only a new keyboard key that DosKeys reads as a member pick counts, and not if the same
        // press also means one of the client's own actions.
        if (input.NewInput is not (InputDevice.Keyboard, var key) || DosKeys.MemberPick(key) is not { } scan) return null;
        foreach (var meaning in ClientMeaning)
            if (input.Pressed(meaning)) return null;
        // Scan 71 answers -2 and scan 79 answers -3; every other member-pick scan answers -4.
        return scan switch
        {
            71 => -2,
            79 => -3,
            _ => -4,
        };
    }

    /// <summary>A keypad key the menu's own extended keys answer.</summary>
    private static int? MenuExtendedAnswer(ChoiceRequest c, ActionInput input)
    {
        // This needs the menu's extended-key table, a new keyboard key with a keypad scan, and an
        // answer for it from the table.
        if (c.ExtendedKeys is not { } keys || input.NewInput is not (InputDevice.Keyboard, var key)
            || DosKeys.KeypadMenuScan(key, input.NewShiftHeld) is not { } scan || keys(scan) is not { } answer)
            return null;
        // A shifted key the menu answers skips the client-action check. Otherwise a key bound to a
        // client action is left alone, except that member keys block only a menu that selects
        // party members.
        if (ShiftedMenuKey(c, input) is not null) return answer;
        foreach (var meaning in ClientMeaning)
            if (input.Pressed(meaning) && (c.PartySelect || meaning != GameAction.PreviousMember && meaning != GameAction.NextMember))
                return null;
        return answer;
    }

    /// <summary>A shifted key whose scan differs from its unshifted one, answered by the menu's extended keys.</summary>
    private static int? ShiftedMenuKey(ChoiceRequest c, ActionInput input)
    {
        // Only when the shifted scan differs from the unshifted one, so a key that shift does not
        // change keeps its usual meaning.
        if (c.ExtendedKeys is { } keys && input.NewShiftHeld && input.NewInput is (InputDevice.Keyboard, var key)
            && DosKeys.ExtendedScan(key, true) is { } scan && scan != DosKeys.ExtendedScan(key, false))
            return keys(scan);
        return null;
    }

    /// <summary>Resets the screen's input state when the waiting request changes.</summary>
    private void Sync()
    {
        // Runs at the top of MapClick, Hover, Update and Draw; with the same request nothing is
        // reset, so cursors survive between frames.
        var pending = _runner.Pending;
        if (ReferenceEquals(pending, _shown)) return;
        _shown = pending;

        // A request that owns the bottom row marks it drawn, and a standing page prompt is
        // forgotten unless the new request is itself a page prompt.
        if (pending is ChoiceRequest or KeyRequest or TextRequest or DelayRequest { BottomLine: not null })
        {
            _player.BottomRowDrawn();
            if (pending is not KeyRequest { PagePrompt: true }) _player.ForgetPagePrompt();
        }
        // Every new request, including none, starts with a clean cursor, typed text and parked
        // click.
        _selected = 0;
        _typed = "";
        _money = null;
        _hasClickAnswer = false;
        // An animating menu tells the picture animation when it opened.
        if (pending is ChoiceRequest { Animates: true }) _anim.MenuOpened(_clock.Elapsed);

        switch (pending)
        {
            // A horizontal menu overrides the shared cursor only when it names a non-zero entry or
            // insists on its own, so 0 keeps the remembered entry; Start then gives the cursor for
            // this many items.
            case ChoiceRequest { Vertical: false } menu:
                if (menu.Selected != 0 || menu.SelectedAlways) _highlight.Index = menu.Selected;
                _selected = _highlight.Start(menu.Items.Count);
                break;
            case ChoiceRequest list:
                _highlight.ItemList();
                // A vertical list starts on its own entry, clamped into range: Selected 9 with 4
                // items gives 3, and an empty list gives 0.
                _selected = Math.Clamp(list.Selected, 0, Math.Max(0, list.Items.Count - 1));
                // A paged list with items takes its top from the shared highlight; other lists
                // start at 0 and follow the cursor.
                _listTop = list.ListRow.HasValue && list.Items.Count > 0 ? _highlight.ListEntered(0, list.Items.Count) : 0;
                _listWord = 0;
                _listPageClick = null;
                break;
            // A key prompt drawn as a menu starts the shared cursor for its entry count.
            case KeyRequest { AsMenu: true } key:
                _highlight.Start(key.MenuEntries);
                break;
            // A list page with a shared highlight takes its action from the shared cursor;
            // otherwise the shared cursor takes the page's selected action.
            case ListRequest page:
                _list.Sync(page);
                if (page.SharedHighlight) _list.SetAction(page, _highlight.Start(page.Actions.Count));
                else _highlight.Index = _list.SelectedAction;
                break;
        }

        // A chained delay starts where the last one ended, if that end has not long passed.
        if (pending is DelayRequest delay)
        {
            // Example: a 500 ms delay, a previous end at 10.0 s and now at 10.2 s give an end of
            // 10.5 s; at 10.6 s the gap is not under 500 ms, so the end is 11.1 s.
            var now = _clock.Elapsed;
            if (delay.Chained && _delayEnd <= now && now - _delayEnd < delay.Duration) now = _delayEnd;
            _delayEnd = now + delay.Duration;
        }
    }

    /// <summary>Keeps the shared menu cursor on the line the player chose or is on.</summary>
    private void FollowHighlight(PlayerRequest request, Reply? reply, bool cancelled)
    {
        // Paged lists light their page word; other vertical lists leave the shared cursor alone.
        if (request is ChoiceRequest choice)
        {
            if (choice.ListRow is not null)
            {
                _highlight.Index = ListWord(choice);
                return;
            }
            if (choice.Vertical) return;
            // A horizontal menu lights the chosen index when it is a real item and was not
            // cancelled, else the cursor, so a -2 member answer leaves the light where the cursor
            // is.
            _highlight.Index = !cancelled && reply is { Value: int chosen } && chosen >= 0 && chosen < choice.Items.Count
                ? chosen : _selected;
        }
        else if (request is ListRequest list)
        {
            // A list page lights the chosen action only when it does not page; otherwise it lights
            // its own selection.
            _highlight.Index = !cancelled && list.Paging is null && reply is { Value: Play.ListAnswer { Action: var action } }
                && action >= 0 && action < list.Actions.Count
                ? action : _list.SelectedAction;
        }
    }

    private Reply? Answer(PlayerRequest request, ActionInput input)
    {
        // A click already chose the answer.
        if (_hasClickAnswer) { _hasClickAnswer = false; return new Reply(_clickAnswer); }

        // A parked click answers before any key is read, and only once.
        switch (request)
        {
            // Any new input, Confirm or Cancel answers a key wait with null.
            case KeyRequest _:
                return input.NewInput is not null || input.Pressed(GameAction.Confirm) || input.Pressed(GameAction.Cancel)
                    ? new Reply(null) : null;
            // The hall lights the entry for a picked letter, as a hall click does.
            case HallMenuRequest hall:
                var picked = _hall.Answer(hall, input);
                if (picked is null) return null;
                if (picked is char letter && HallScreens.EntryOf(letter) is { } entry) _highlight.Chosen((int)entry);
                return new Reply(picked);
            case ListRequest l:
                return _list.Update(l, input) is { } listed ? new Reply(listed) : null;
            case DelayRequest { ReportInput: true }:
                // Any input during the delay answers yes; the delay running out answers no.
                return input.NewInput is not null || input.Clicks.Count > 0 || input.Pressed(GameAction.Confirm) || input.Pressed(GameAction.Cancel)
                    ? new Reply(true)
                    : _clock.Elapsed >= _delayEnd ? new Reply(false) : null;
            // This hold applies only with no hall up, or with a page under the hall; otherwise
            // such a delay falls to the plain delay case.
            case DelayRequest { BottomLine: not null } d when d.Duration == TimeSpan.Zero
                && (_player.Hall is null || _player.PageUnder is not null) && !ReferenceEquals(d, _bottomLineDrawn):
                // A bottom line with no time of its own waits until it has been drawn once.
                return null;
            // Any other delay ends at its deadline or when the input skips pauses, answering null.
            case DelayRequest:
                return _clock.Elapsed >= _delayEnd || input.SkipsPause ? new Reply(null) : null;
            case ChoiceRequest vertical when vertical.ListRow is not null:
                return ListAnswer(vertical, input);
            case ChoiceRequest choice:
                var count = choice.Items.Count;
                // Named left and right answers take the key before it can move the cursor.
                if (!choice.Vertical && choice.LeftAnswer is { } toLeft && input.Pressed(GameAction.MenuLeft))
                    return new Reply(toLeft);
                if (!choice.Vertical && choice.RightAnswer is { } toRight && input.Pressed(GameAction.MenuRight))
                    return new Reply(toRight);
                var back = input.Pressed(choice.Vertical ? GameAction.MenuUp : GameAction.MenuLeft);
                var forward = input.Pressed(choice.Vertical ? GameAction.MenuDown : GameAction.MenuRight);
                // The cursor wraps: with 4 items, back from 0 gives 3 and forward from 3 gives 0.
                if (back) _selected = (_selected + count - 1) % count;
                if (forward) _selected = (_selected + 1) % count;
                // Confirm gives ConfirmAnswer when it is set, else the cursor's index; Cancel
                // answers only when the menu names a cancel index.
                if (input.Pressed(GameAction.Confirm)) return new Reply(choice.ConfirmAnswer ?? _selected);
                if (input.Pressed(GameAction.Cancel) && choice.CancelIndex is { } escaped) return new Reply(escaped);
                if (!choice.Vertical && choice.UpAnswer is { } up && input.Pressed(GameAction.MenuUp)) return new Reply(up);
                if (!choice.Vertical && choice.DownAnswer is { } down && input.Pressed(GameAction.MenuDown)) return new Reply(down);

                // The keypad's arrows answer the directions the menu names.
                if (!choice.Vertical && DosKeys.KeypadFlagCode(input) is { } flag && (flag switch
                    {
                        72 => choice.UpAnswer,
                        80 => choice.DownAnswer,
                        75 => choice.LeftAnswer,
                        77 => choice.RightAnswer,
                        _ => null,
                    }) is { } flagged)
                    return new Reply(flagged);
                // A party-select menu answers -2 for Previous Member and -3 for Next Member, the
                // same codes ExtendedMemberAnswer gives.
                if (choice.PartySelect && input.Pressed(GameAction.PreviousMember)) return new Reply(-2);
                if (choice.PartySelect && input.Pressed(GameAction.NextMember)) return new Reply(-3);
                // Two member letters act as previous and next keys, compared case-sensitively.
                if (choice.MemberLetters is { Length: 2 } memberLetters && input.NewInput is (InputDevice.Keyboard, { Length: 1 } keyChar))
                {
                    if (keyChar[0] == memberLetters[0]) return new Reply(-2);
                    if (keyChar[0] == memberLetters[1]) return new Reply(-3);
                }

                // An item's own hotkey answers it.
                if (input.NewInput is (InputDevice.Keyboard, { Length: 1 } itemKey))
                {
                    // The first item whose hotkey matches wins; a horizontal menu also keeps it as
                    // the cursor for the kept-menu redraw.
                    for (var i = 0; i < count; i++)
                        if (choice.HotkeyOf(i) == itemKey[0])
                        {
                            if (!choice.Vertical) _keptSelected = i;
                            return new Reply(i);
                        }
                }

                // Last come the menu's extended keys, then, where the menu asks for it, the member
                // extended keys.
                return MenuExtendedAnswer(choice, input) is { } extended ? new Reply(extended) :
                    choice.ExtendedKeysPickFirst && ExtendedMemberAnswer(input) is { } pick ? new Reply(pick) : null;
            case TextRequest text:
                // Typed keys act first; a key that is neither typed nor an arrow ends here without
                // touching the grid.
                var cells = CellCount(text);

                if (input.NewInput is (InputDevice.Keyboard, var typedKey))
                {
                    // Enter submits the text. Escape turns a money field into an empty answer and,
                    // outside an Amiga view, submits other text as typed; otherwise Escape falls
                    // through to the grid keys below.
                    if (typedKey == "Enter") return new Reply(_typed);
                    if (typedKey == "Escape" && text.Maximum is not null) return new Reply("");
                    if (typedKey == "Escape" && !AmigaView.On) return new Reply(_typed);
                    if (typedKey == "Back") { Backspace(); return null; }
                    if (CharGrid.KeyChar(typedKey, input, text.KeepsCase) is { } typedChar) { Type(text, typedChar); return null; }

                    var arrow = typedKey is "Left" or "Right" or "Up" or "Down" or "Escape";
                    if (!arrow) return null; // a key this screen does not act on (F-keys) is not a command
                }

                // Left and right wrap across all cells; up and down move by a row of 13 and stop
                // at the ends: cell 5 up gives 0, and cell 20 up gives 7.
                if (input.Pressed(GameAction.MenuLeft)) _selected = (_selected + cells - 1) % cells;
                if (input.Pressed(GameAction.MenuRight)) _selected = (_selected + 1) % cells;
                if (input.Pressed(GameAction.MenuUp)) _selected = Math.Max(0, _selected - GridCols);
                if (input.Pressed(GameAction.MenuDown)) _selected = Math.Min(cells - 1, _selected + GridCols);
                if (input.Pressed(GameAction.Cancel)) Backspace();
                // Confirm on a character cell types it, the cell right after the characters
                // deletes one, and any later cell submits the text.
                if (input.Pressed(GameAction.Confirm))
                {
                    var charset = Charset(text);
                    if (_selected < charset.Length) Type(text, charset[_selected]);
                    else if (_selected == charset.Length) Backspace();
                    else return new Reply(_typed);
                }
                return null;
            default:
                // Any other request is answered with null at once.
                return new Reply(null);
        }
    }

    public void Draw(IndexedFrame f, ActionInput input)
    {
        // The drawn-last-frame flags are moved aside first, so this frame sets them afresh while
        // the code below reads the previous frame's values.
        var commandLineWasDrawn = _commandLineDrawn;
        _commandLineDrawn = false;
        var keptMenuWasDrawn = _keptMenuDrawn;
        _keptMenuDrawn = false;
        var bottomRowClears = _player.BottomRowClears;
        // A bottom-row clear since the last frame means nothing from that frame is still there to
        // keep.
        if (bottomRowClears != _bottomRowClearsSeen)
        {
            _bottomRowClearsSeen = bottomRowClears;
            commandLineWasDrawn = keptMenuWasDrawn = false;
        }

        // A fight draws the whole screen itself; the View box is unblanked and held roster names
        // are released, so exploration draws fresh after the fight.
        if (_combat.Active)
        {
            _player.ViewBoxBlank = false;
            _player.ReleaseRosterNames();
            _combat.Draw(f, input);

            // The fight's row 24 is kept with black and dark grey swapped, for a window drawn after the fight.
            _combatRow24 ??= new byte[f.Width * 8];
            // The band copied is the eight pixel rows from 192, text row 24, clipped to the frame.
            Array.Copy(f.Pixels, 192 * f.Width, _combatRow24, 0, Math.Min(_combatRow24.Length, f.Pixels.Length - 192 * f.Width));
            for (var i = 0; i < _combatRow24.Length; i++)
                _combatRow24[i] = _combatRow24[i] switch { 0 => (byte)8, 8 => (byte)0, var other => other };
            // The fight's row-24 counts are noted, so a later window can tell whether the fight
            // cleared the row after its last write.
            _combatRow24Seen = (_player.FightView.Row24Writes, _player.FightView.Row24Clears);
            return;
        }

        // Each branch below either draws a whole screen of its own and returns or falls through to
        // the explore layout; the first that applies wins: list page, page under, hall, party menu
        // page, window.
        Sync();
        var font = _game.Art.Font;
        var pending = _runner.Pending;
        if (pending is ListRequest listRequest)
        {
            _player.ReleaseRosterNames();
            _list.Draw(f, font, listRequest, input, true);
            return;
        }
        if (_player.PageUnder is { } pageUnder)
        {
            _player.ReleaseRosterNames();
            DrawOverPage(f, font, pageUnder, pending, input, keptMenuWasDrawn);
            return;
        }
        if (_player.Hall is { } hall)
        {
            _player.ReleaseRosterNames();
            _hall.Draw(f, font, hall, _game.Memory.Party, pending, _selected, input);
            // In a hall with a picture set and no page, the picture is drawn at the View's spot;
            // when it lies under the list and did draw, the party list is drawn over it.
            if (hall.PictureOver != default && hall.Page is null && ShownPicture is { } hallPicture
                && _art.Pictures.Draw(f, 24, 24, hallPicture, _anim.Frame) && hall.PictureOver == HallPicture.UnderList)
                HallView.DrawListOver(f, font, _game.Memory.Party);
            return;
        }
        // Only a page that fits in the frame is copied.
        if (_player.PartyMenuUnder && PartyMenuPage is { } partyPage && partyPage.Length <= f.Pixels.Length)
        {
            DrawOverPartyMenu(f, font, partyPage, pending, input);
            return;
        }

        // A window replaces the whole layout inside a full-screen box, each line cut to end by
        // column 39.
        f.Clear(0);
        if (_player.Window is { } window)
        {
            _player.ReleaseRosterNames();
            Chrome.Box(f, 0, 0, 39, 23);
            foreach (var line in window)
            {
                if (line.Glyphs) Chrome.Glyphs(f, font, line.Column, line.Row, Fit(line.Text, 39 - line.Column), line.Colour);
                else Chrome.Text(f, font, line.Column, line.Row, Fit(line.Text, 39 - line.Column), line.Colour);
            }
            // A key wait drawn every pass shows the picture too.
            if (pending is KeyRequest { EveryPass: true } && ShownPicture is { } windowPicture)
                _art.Pictures.Draw(f, 24, 24, windowPicture, _anim.Frame);
            if (pending is KeyRequest windowKey)
            {
                DrawKeyLine(f, font, windowKey, input);
                return;
            }
            if (pending is DelayRequest { BottomLine: not null } windowBottom)
            {
                DrawBottomLine(f, font, windowBottom);
                return;
            }
            // With no request or a bare delay, a page prompt that still stands is drawn again.
            if (pending is DelayRequest or null && _player.PagePromptStands)
            {
                DrawKeyLine(f, font, StalePagePrompt, input);
                return;
            }
            // After a fight the kept row 24 is copied back, blanked first when the fight cleared
            // it after its last write.
            if (_player.KeepsCombatRow24 && _combatRow24 is { } row24 && row24.Length == f.Width * 8)
            {
                if (_combatRow24Seen is (var writes, var rowClears) &&
                    _player.FightView.Row24Clears != rowClears && _player.FightView.Row24Writes == writes)
                    Array.Clear(row24);
                Array.Copy(row24, 0, f.Pixels, 192 * f.Width, row24.Length);
                return;
            }
            // A bare delay shows the command line unless the window follows a fight.
            if (pending is DelayRequest && !_player.WindowAfterFight)
                DrawLine(f, font, Commands, _highlight.Start(Commands.Length), 0);
            return;
        }

        // The View box is drawn outside overland commands, or on the overland when a venue or the
        // player's setting boxes it.
        var boxed = OverlandUi.Shown(_game) && OverlandBoxed;
        var viewBox = !OverlandUi.Commands(_game) | boxed;
        var overlandLayout = OverlandUi.Commands(_game) && (_game.Loop.OverlandInterfacePending || _game.Loop.OverlandLayout);
        if (Chrome.AmigaFrame is not null)
        {
            // The Amiga overland layout boxes the View, a right panel and the text area
            // separately; the other Amiga layout boxes the whole screen, the text area and the
            // View panel.
            if (overlandLayout)
            {
                Chrome.Box(f, 0, 0, 16, 16);
                Chrome.Box(f, 16, 0, 39, 16);
                Chrome.Box(f, 0, 16, 39, 23);
            }
            else
            {
                Chrome.Box(f, 0, 0, 39, 23);
                Chrome.Box(f, 0, 16, 39, 23);
                Chrome.Box(f, 0, 0, 16, 16);
            }
            if (viewBox) Chrome.Box(f, 2, 2, 14, 14);
        }
        else
        {
            // The DOS frame draws one outer box, a horizontal and a vertical divider, and braid
            // cells at the joins.
            Chrome.Box(f, 0, 0, 39, 23);
            Chrome.HLine(f, 16, 1, 38);
            Chrome.VLine(f, 16, 1, 15);
            if (viewBox) Chrome.Box(f, 2, 2, 14, 14);
            foreach (var (braidX, braidY) in new[] { (16, 0), (0, 16), (16, 16), (39, 16) })
            {
                // The overland layout leaves out the centre braid cell.
                if (overlandLayout && braidX == 16 && braidY == 16) continue;
                Chrome.BraidCell(f, braidX, braidY, true);
            }
        }
        // The framed text box is an extra box only for the DOS frame, since both Amiga layouts
        // already box it.
        if (_player.TextBoxFramed && Chrome.AmigaFrame is null) Chrome.Box(f, 0, 16, 39, 23);
        DrawView(f, font);
        DrawRoster(f, font);

        // Temples and taverns show no status line, and an erased line stays off until a redraw or
        // a command restores it.
        if (_player.Interface is not (Venue.Temple or Venue.Tavern) && !_player.PositionLineErased)
            Chrome.Text(f, font, 17, StatusRow, ShownStatusLine(), 10);
        // Choice hints go on rows 12 and 13 under the roster, cut to 22 columns.
        if (pending is ChoiceRequest hinted)
        {
            Chrome.Text(f, font, 17, 12, Fit(ChoiceHint(hinted, input), 22), 7);
            if (hinted.PartySelect) Chrome.Text(f, font, 17, 13, Fit(MemberHint(input), 22), 7);
        }

        // A vertical menu draws over the text window; a typed answer draws its grid, and the text
        // window too when the grid sits off it.
        if (pending is ChoiceRequest { Vertical: true } verticalMenu) DrawVertical(f, font, verticalMenu);
        else if (pending is TextRequest entry)
        {
            if (GridOffText(entry)) DrawTextWindow(f, font);
            DrawTextEntry(f, font, entry);
        }
        else
        {
            DrawTextWindow(f, font);
            if (pending is ChoiceRequest { Prompt: { } choicePrompt }) Chrome.Text(f, font, 1, 22, Fit(choicePrompt, 38), 15);
            // The help rows show only at an idle prompt with an empty text window and no notice.
            if (pending is null && _player.Text.IsEmpty && _player.Notice is null)
                DrawHelp(f, font, input, OverlandUi.Commands(_game));
        }

        if (_player.Notice is { } notice)
        {
            // A notice replaces the first text row, cut to 38 columns.
            Chrome.Clear(f, 1, TextRow, 38);
            Chrome.Text(f, font, 1, TextRow, Fit(notice, 38), 14);
        }

        if (pending is ChoiceRequest { Vertical: false } menu)
        {
            var start = MenuStart(menu);
            if (menu.MenuPrompt is { Length: > 0 } menuPrompt)
                Chrome.MenuPrompt(f, font, 0, 24, menuPrompt, menu.MenuPromptColour.GetValueOrDefault(MenuPromptColour));
            DrawLine(f, font, menu.Items, _selected, start, menu.HotkeyOf, menu.Columns, menu.ScriptText, Pens(menu), menu.MenuColours);
            // The drawn menu is kept, so a following quiet delay can draw it again.
            _keptMenu = menu;
            _keptSelected = _selected;
            _keptMenuDrawn = true;
        }
        else
        {
            var idle = pending is null or DelayRequest { BottomLine: null };
            // While a script runs with nothing waiting, or only a bare delay, a standing page
            // prompt keeps row 24.
            if (idle && _runner.Busy && _player.PagePromptStands) DrawKeyLine(f, font, StalePagePrompt, input);
            else
            {
                // A bare delay keeps the menu drawn before it where the command line stays up.
                var keepsMenu = pending is DelayRequest { BottomLine: null } quietDelay &&
                    (quietDelay.KeepCommandLine || _player.Camping || _player.Interface == Venue.Loot);
                // The kept menu is drawn again only if it was on screen last frame and the view is
                // not Amiga.
                if (keepsMenu & keptMenuWasDrawn && _keptMenu is { } kept && !AmigaView.On)
                {
                    if (kept.MenuPrompt is { Length: > 0 } keptPrompt)
                        Chrome.MenuPrompt(f, font, 0, 24, keptPrompt, kept.MenuPromptColour.GetValueOrDefault(MenuPromptColour));
                    DrawLine(f, font, kept.Items, _keptSelected, MenuStart(kept), kept.HotkeyOf, kept.Columns, kept.ScriptText, Pens(kept), kept.MenuColours);
                    _keptMenuDrawn = true;
                }
                else if (pending is null || pending is DelayRequest { BottomLine: null } idleDelay &&
                         (_player.Scene is not null || idleDelay.KeepCommandLine & commandLineWasDrawn))
                {
                    // Idle, or a bare delay inside a scene or keeping a command line that was
                    // drawn last frame, shows the command line; Start gives the cursor for its
                    // length.
                    DrawLine(f, font, Commands, _highlight.Start(Commands.Length), 0);
                    _commandLineDrawn = true;
                }
                else if (pending is TextRequest typedRequest)
                {
                    // A typed answer goes in the Amiga gadget's requester when there is one, else
                    // on row 24 as text.
                    if (AmigaView.On && Chrome.AmigaGadget is { } gadget)
                        gadget.Requester(f, font, AmigaView.Case(typedRequest.Prompt), _typed, typedRequest.MaxLength + 1);
                    else DrawTypedLine(f, font, typedRequest);
                }
                else if (pending is KeyRequest key) DrawKeyLine(f, font, key, input);
                else if (pending is DelayRequest { BottomLine: not null } bottom) DrawBottomLine(f, font, bottom);
            }
        }

        // At an idle prompt with no script running, the bottom row counts as drawn for the player
        // state.
        if (pending is null && !_runner.Busy) _player.BottomRowDrawn();
        // Script-placed glyphs go last, over everything; one the rune art cannot draw is shown as
        // a plain character.
        foreach (var (glyphColumn, glyphRow, glyph) in _player.ScreenGlyphs)
        {
            if (!(_art.Runes?.Draw(f, glyphColumn, glyphRow, glyph) ?? false))
            {
                Chrome.Clear(f, glyphColumn, glyphRow, 1);
                Chrome.Text(f, font, glyphColumn, glyphRow, glyph.ToString(), 15);
            }
        }

        _combatRow24Seen = null;
        // An Amiga view keeps no row copy.
        if (AmigaView.On)
        {
            _combatRow24 = null;
            return;
        }
        _combatRow24 ??= new byte[f.Width * 8];
        // Each non-Amiga frame keeps its own row 24, unswapped, over whatever a fight stored.
        Array.Copy(f.Pixels, 192 * f.Width, _combatRow24, 0, Math.Min(_combatRow24.Length, f.Pixels.Length - 192 * f.Width));
    }

    /// <summary>The party menu's page with the View and the waiting request drawn over it.</summary>
    private void DrawOverPartyMenu(IndexedFrame f, TextFont font, byte[] page, PlayerRequest pending, ActionInput input)
    {
        // The page is copied over a cleared frame, then the View picture unless it is undrawn,
        // then the text window and the request's line or grid.
        f.Clear(0);
        Array.Copy(page, f.Pixels, page.Length);
        if (ShownPicture is { } picture && !_player.PictureUndrawn) _art.Pictures.Draw(f, 24, 24, picture, _anim.Frame);
        DrawTextWindow(f, font);
        switch (pending)
        {
            case ChoiceRequest { Vertical: false } menu:
                if (menu.MenuPrompt is { Length: > 0 } prompt)
                    Chrome.MenuPrompt(f, font, 0, 24, prompt, menu.MenuPromptColour.GetValueOrDefault(MenuPromptColour));
                DrawLine(f, font, menu.Items, _selected, MenuStart(menu), menu.HotkeyOf, menu.Columns, menu.ScriptText, Pens(menu), menu.MenuColours);
                break;
            case ChoiceRequest list:
                DrawVertical(f, font, list);
                break;
            case KeyRequest key:
                DrawKeyLine(f, font, key, input);
                break;
            case DelayRequest { BottomLine: not null } delay:
                DrawBottomLine(f, font, delay);
                break;
            case TextRequest text:
                DrawTextEntry(f, font, text);
                if (AmigaView.On && Chrome.AmigaGadget is { } gadget)
                    gadget.Requester(f, font, AmigaView.Case(text.Prompt), _typed, text.MaxLength + 1);
                else DrawTypedLine(f, font, text);
                break;
        }
    }

    /// <summary>A list page left under the waiting request, with the request's own lines over it.</summary>
    private void DrawOverPage(IndexedFrame f, TextFont font, ListRequest under, PlayerRequest pending, ActionInput input, bool keptMenuWasDrawn)
    {
        // The page beneath is drawn first; with a box, rows 17 to 22 are cleared and boxed unless
        // bare, and a vertical menu or the text window is drawn in it.
        _list.Draw(f, font, under, input, false);
        if (_player.PageUnderBox)
        {
            if (!_player.PageUnderBare)
            {
                for (var row = TextRow; row <= 22; row++) Chrome.Clear(f, 1, row, 38);
                Chrome.Box(f, 0, 16, 39, 23);
            }
            if (pending is ChoiceRequest { Vertical: true } vertical) DrawVertical(f, font, vertical);
            else DrawTextWindow(f, font);
        }

        if (pending is ChoiceRequest { Vertical: false } menu)
        {
            // Each bottom-line case clears row 24 before drawing, since the page under it may have
            // text there.
            Chrome.Clear(f, 0, 24, 40);
            var start = MenuStart(menu);
            if (menu.MenuPrompt is { Length: > 0 } menuPrompt)
                Chrome.MenuPrompt(f, font, 0, 24, menuPrompt, menu.MenuPromptColour.GetValueOrDefault(MenuPromptColour));
            DrawLine(f, font, menu.Items, _selected, start, menu.HotkeyOf, menu.Columns, menu.ScriptText, Pens(menu), menu.MenuColours);
            _keptMenu = menu;
            _keptSelected = _selected;
            _keptMenuDrawn = true;
            return;
        }

        // On an Amiga view, a bare delay in an inn or temple that followed a menu leaves row 24
        // blank but counts as the menu kept.
        if (pending is DelayRequest { BottomLine: null } && _player.Interface is Venue.Inn or Venue.Temple
            && keptMenuWasDrawn && AmigaView.On)
        {
            Chrome.Clear(f, 0, 24, 40);
            _keptMenuDrawn = true;
            return;
        }

        // Outside Amiga views, a bare delay with no venue, an inn or a shop draws the kept menu
        // again.
        if (pending is DelayRequest { BottomLine: null } && _player.Interface is null or Venue.Inn or Venue.Shop
            && keptMenuWasDrawn && _keptMenu is { } kept && !AmigaView.On)
        {
            Chrome.Clear(f, 0, 24, 40);
            if (kept.MenuPrompt is { Length: > 0 } keptPrompt)
                Chrome.MenuPrompt(f, font, 0, 24, keptPrompt, kept.MenuPromptColour.GetValueOrDefault(MenuPromptColour));
            DrawLine(f, font, kept.Items, _keptSelected, MenuStart(kept), kept.HotkeyOf, kept.Columns, kept.ScriptText, Pens(kept), kept.MenuColours);
            _keptMenuDrawn = true;
            return;
        }

        if (pending is KeyRequest key)
        {
            Chrome.Clear(f, 0, 24, 40);
            DrawKeyLine(f, font, key, input);
            return;
        }

        // Without a box the typed answer goes on row 24; the grid is added when the last input was
        // not the keyboard.
        if (pending is TextRequest text && !_player.PageUnderBox)
        {
            Chrome.Clear(f, 0, 24, 40);
            if (AmigaView.On && Chrome.AmigaGadget is { } gadget)
                gadget.Requester(f, font, AmigaView.Case(text.Prompt), _typed, text.MaxLength + 1);
            else
            {
                // The prompt takes what it needs of the 40 columns, and the typed text, or a money
                // field's shown text, gets the rest.
                var prompt = Fit(AmigaView.Case(text.Prompt) + " ", 40);
                Chrome.Text(f, font, 0, 24, prompt, 10);
                Chrome.Text(f, font, prompt.Length, 24, Fit(_money?.Shown ?? _typed, 40 - prompt.Length), 15);
            }
            if (input.LastDevice != InputDevice.Keyboard) DrawTextEntry(f, font, text);
        }
        else if (pending is DelayRequest { BottomLine: not null } delay)
        {
            Chrome.Clear(f, 0, 24, 40);
            DrawBottomLine(f, font, delay);
        }
    }

    private void DrawBottomLine(IndexedFrame f, TextFont font, DelayRequest delay)
    {
        if (delay.BottomLine is not { } bottom) return;
        var (text, colour) = bottom;
        // An Amiga timed pen draws at pixel row 192 when it applies; otherwise the line is drawn
        // as text on row 24.
        if (!(AmigaView.On && AmigaView.TimedPen(colour) is { } pen && font.DrawAmiga(f, 0, 192, Fit(text, 40), pen)))
            Chrome.Text(f, font, 0, 24, Fit(text, 40), colour);
        // Marking the delay as drawn lets Answer's zero-length bottom-line case release it on the
        // next Update.
        _bottomLineDrawn = delay;
    }

    private void DrawKeyLine(IndexedFrame f, TextFont font, KeyRequest k, ActionInput input)
    {
        // The Amiga pen draw is tried first, then per-character Amiga menu pens, then plain text
        // in KeyColour.
        var column = AmigaView.KeyColumn(k);
        var text = Fit(KeyPrompt(k, input), 40 - column);
        if (AmigaView.KeyPen(k) is { } pen && font.DrawAmiga(f, column * 8, 192, text, pen)) return;
        if (AmigaView.MenuKeyPen(k) is { } menuPen)
        {
            for (var i = 0; i < text.Length; i++)
                AmigaMenuCharacter(f, font, column + i, text[i], new AmigaMenuPens(menuPen, menuPen));
            return;
        }
        Chrome.Text(f, font, column, 24, text, KeyColour(k));
    }

    /// <summary>
    /// Colour precedence: the Amiga colour, then the request's own, then 15 for a key prompt shown
    /// as a menu, or 13.
    /// </summary>
    private static byte KeyColour(KeyRequest k) => AmigaView.KeyColour(k) ?? k.Colour ?? (k.AsMenu ? (byte)15 : MenuPromptColour);

    private void DrawTextWindow(IndexedFrame f, TextFont font)
    {
        var text = _player.Text;
        // Cells the text marks as outside are cleared first, but only on rows up to 23, so row 24
        // is kept.
        foreach (var (row, column) in text.OutsideCells)
            if (row <= 23) Chrome.Clear(f, column, row, 1);
        // Runs cover rows 17 to 23; a character the rune art draws is not drawn again as text.
        Chrome.TextRuns(f, font, text.Runs(TextRow, 23), (c, r, ch) => _art.Runes?.Draw(f, c, r, ch) ?? false);
        foreach (var run in text.FrameSpill)
            font.DrawPassTwoFrom(f, run.Column * 8, run.Row * 8, run.Text, run.Colour, 312);
    }

    /// <summary>
    /// Mouse and gamepad get device prompts; the keyboard gets the Amiga text, the request's
    /// prompt, the resource page prompt or PRESS A KEY, in that order.
    /// </summary>
    private string KeyPrompt(KeyRequest k, ActionInput input) => input.LastDevice switch
    {
        InputDevice.Mouse => "CLICK TO CONTINUE",
        InputDevice.Gamepad => "PRESS " + PromptLabels.For(input.Bindings, GameAction.Confirm, InputDevice.Gamepad) + " TO CONTINUE",
        _ => AmigaView.KeyText(k) ?? (k.Prompt ?? _player.Resources.PagePrompt ?? "PRESS A KEY").ToUpperInvariant(),
    };

    private static string ChoiceHint(ChoiceRequest c, ActionInput input)
    {
        var device = input.LastDevice;
        string L(GameAction a) => PromptLabels.For(input.Bindings, a, device);

        if (device == InputDevice.Mouse)
            return c.CancelIndex.HasValue ? "CLICK / RIGHT CLICK" : "CLICK: CHOOSE";
        // A vertical keyboard menu's hint starts UP/DN and a gamepad's DPAD, then the Confirm
        // label with OK, then the Cancel label with BACK when the menu can cancel.
        var hint = (c.Vertical ? device == InputDevice.Gamepad ? "DPAD " : "UP/DN " : "") + L(GameAction.Confirm) + " OK";
        return c.CancelIndex.HasValue ? hint + " " + L(GameAction.Cancel) + " BACK" : hint;
    }

    private static string MemberHint(ActionInput input)
    {
        var device = input.LastDevice;
        return device == InputDevice.Mouse
            ? "CLICK A NAME: WHO"
            : PromptLabels.For(input.Bindings, GameAction.PreviousMember, device) + "/" +
              PromptLabels.For(input.Bindings, GameAction.NextMember, device) + ": WHO";
    }

    /// <summary>The live status line is what is drawn from now on.</summary>
    private void PositionLineDrawn(bool now = true)
    {
        // With now false the erased flag is left alone; ShownStatusLine uses this when it notices
        // a new status draw.
        if (now) _player.PositionLineErased = false;
        _staleLine = null;
        _lineAtCommand = null;
    }

    /// <summary>The status line as drawn: the line from the last command once the script has changed, the
    /// drawn line while a script runs, otherwise the live one; a held line stays as it was.</summary>
    internal string ShownStatusLine()
    {
        // A new status draw drops the stale and captured lines.
        if (_player.PositionLineDraws != _positionLineDrawsSeen)
        {
            _positionLineDrawsSeen = _player.PositionLineDraws;
            PositionLineDrawn(false);
        }
        // Once the script number differs from the one the last command ran in, the captured line
        // becomes stale and stays until the next status draw or command.
        if (_staleLine is null && _lineAtCommand is not null && _game.Vm.CurrentScript != _scriptAtCommand)
            _staleLine = _lineAtCommand;
        // Precedence: the stale line, then the drawn line while a script runs, then the live line.
        var line = _staleLine ?? (_runner.Busy ? _player.DrawnPositionLine : null) ?? StatusLine(_game, _player.CampingLine);
        if (!_player.PositionLineHeld)
        {
            _heldLine = null;
            return line;
        }
        // While held, the first line seen is returned every frame.
        return _heldLine ??= line;
    }

    /// <summary>The position, facing and time, with CAMPING or SEARCH when either is on.</summary>
    public static string StatusLine(PorGame game, bool camping)
    {
        var memory = game.Memory;
        var (x, y) = Overland.StatusPosition(memory);
        // The x,y prefix is written only when the memory byte at 0x49FB reads zero: position 12,5
        // gives '12,5 ' before the facing letter and the clock.
        var line = memory.Read(0x49FB) == 0 ? $"{x},{y} " : "";
        line = line + Facing.Letter(memory.Position.Facing) + " " + GameClock.Format(memory);
        // Camping wins over search.
        if (camping) line += " CAMPING";
        else if (game.Loop.SearchOn) line += " SEARCH";
        return line;
    }

    /// <summary>The overland marker to draw with the View, and whether the View covers it.</summary>
    private (OverlandMarkerDraw Marker, bool Covered)? OverlandMarkerOverView()
    {
        var loop = _game.Loop;
        // A pending overland interface builds its marker from the current position, facing and
        // marker counter, never covered; otherwise the loop's own marker, or null.
        if (loop.OverlandInterfacePending)
            return (new OverlandMarkerDraw(Overland.Position(_game.Memory), loop.MarkerCounter, _game.Memory.Position.Facing), false);
        return loop.InterfaceMarker is { } marker ? (marker, loop.InterfaceMarkerCovered) : null;
    }

    private void DrawOverlandMarker(IndexedFrame f, OverlandMarkerDraw m)
    {
        // Drawn only when the overland column is known.
        if (OverlandUi.Column(_game) is { } column)
            _art.Overland.Art.DrawMarker(f, 8, 8, Overland.MarkerCell(column, m.Square.Item1, m.Square.Item2), m.Frame, m.Facing, null);
    }

    /// <summary>
    /// Inns, temples and taverns box the overland as the player's own setting does.
    /// </summary>
    private bool OverlandBoxed => OverlandUi.Boxed(_player) || _player.Interface is Venue.Inn or Venue.Temple or Venue.Tavern;

    private void DrawView(IndexedFrame f, TextFont font)
    {
        // A scene replaces the View completely.
        if (_player.Scene is { } scene)
        {
            HallView.DrawScene(f, scene, _art.Pictures);
            return;
        }

        if (OverlandUi.Shown(_game))
        {
            // A recovery view shows overland tiles around its position; a boxed overland is
            // blanked and boxed again; a blanked View stays blank; otherwise the overland draws,
            // or NO OVERLAND shows.
            if (_player.RecoveryView is (var viewX, var viewY) && _game.Content.Overland() is { } map)
                _art.Overland.Art.DrawTiles(f, 8, 8, map, viewX, viewY, _game.Memory.Read);
            else if (OverlandBoxed)
            {
                OverlandUi.Blank(f);
                Chrome.Box(f, 2, 2, 14, 14);
            }
            else if (_player.ViewBlanked) OverlandUi.Blank(f);
            else if (!OverlandUi.Draw(f, _game, _art.Overland)) Chrome.Text(f, font, 3, 7, "NO OVERLAND", 11);
        }
        else
        {
            // Outside the 3-D view there is nothing to draw over, so the picture steps are
            // skipped.
            if (!_game.Loop.InView3D)
            {
                Chrome.Text(f, font, 3, 7, "NO VIEW", 11);
                return;
            }
            if (OverlandUi.Commands(_game) && OverlandMarkerOverView() is (var marker, var covered))
            {
                // A covered marker is drawn under the View, any other over it.
                if (covered) DrawOverlandMarker(f, marker);
                // A covered marker is drawn before the View and one that is not covered after it.
                _game.DrawView(f, 24, 24, _game.Loop.ShowAreaMap);
                if (!covered) DrawOverlandMarker(f, marker);
            }
            else _game.DrawView(f, 24, 24, _game.Loop.ShowAreaMap);
        }

        // The remembered picture is forgotten when no picture shows, the View is blanked or a shop
        // is up.
        if (ShownPicture is null || _player.ViewBlanked || _player.Interface == Venue.Shop) _pictureOnScreen = null;
        if (!_player.ViewBlanked || !OverlandUi.Shown(_game))
        {
            // A shop draws its venue picture when set to; otherwise its portrait over an 88-pixel
            // black square, the View's 11 cells.
            var venueDrawn = _player.Interface == Venue.Shop && _player.VenuePictureOver &&
                ShownPicture is { } venuePicture && _art.Pictures.Draw(f, 24, 24, venuePicture, _anim.Frame);
            if (venueDrawn)
            {
            }
            else if (_player.Interface == Venue.Shop)
            {
                for (var y = 0; y < 88; y++)
                    for (var x = 0; x < 88; x++)
                        f[24 + x, 24 + y] = 0;
                var (portrait, variant) = _player.VenuePortrait;
                _art.Pictures.DrawVenuePortrait(f, 24, 24, portrait, variant, _game.Memory.Disk);
            }
            else if (_player.ViewBlanked)
            {
                // A blanked View clears rows 1 to 15, columns 1 to 15, then draws its glyphs.
                for (var row = 1; row <= 15; row++) Chrome.Clear(f, 1, row, 15);
                foreach (var (glyphColumn, glyphRow, glyph) in _player.ViewGlyphs)
                    if (_art.Runes?.Draw(f, glyphColumn, glyphRow, glyph) != true)
                        Chrome.Text(f, font, glyphColumn, glyphRow, glyph.ToString(), 15);
            }
            else if (_player.PictureUndrawn && !_player.Camping)
            {
                // An undrawn picture leaves the View black unless the party is camping.
                for (var y = 0; y < 88; y++)
                    for (var x = 0; x < 88; x++)
                        f[24 + x, 24 + y] = 0;
            }
            else if (ShownPicture is { } picture && _art.Pictures.Draw(f, 24, 24, picture, _anim.Frame))
                _pictureOnScreen = (picture, _anim.Frame, Volatile.Read(ref _viewRedraws));
            else if (ShownPicture is { } undrawn && _art.Pictures.Exists(undrawn))
            {
                // A picture that exists but cannot be drawn this frame leaves the last one in place,
                // unless the View was redrawn since.
                if (_pictureOnScreen is (var shownPicture, var shownFrame, var redraws) && redraws == Volatile.Read(ref _viewRedraws))
                    _art.Pictures.Draw(f, 24, 24, shownPicture, shownFrame);
            }
            else if (_player.ViewOverlay is { } overlay)
            {
                // An overlay on a black View shows up to 11 lines of up to 11 characters from
                // column 3, row 3.
                for (var y = 0; y < 88; y++)
                    for (var x = 0; x < 88; x++)
                        f[24 + x, 24 + y] = 0;
                for (var i = 0; i < overlay.Length && i < 11; i++)
                    Chrome.Text(f, font, 3, 3 + i, Fit(overlay[i], 11), 14);
            }
        }

        // Venues and halls never keep the blanked box.
        if (_player.Interface.HasValue || _player.Hall is not null)
        {
            _player.ViewBoxBlank = false;
            return;
        }
        // Only outside the overland and when the View itself is not blanked.
        if (_player.ViewBoxBlank && !_player.ViewBlanked && !OverlandUi.Shown(_game))
        {
            // The box around the View is blanked, the View itself left.
            for (var row = 1; row <= 15; row++)
            {
                // Rows 3 to 13 clear only columns 1-2 and 14-15, leaving the View's columns 3 to
                // 13; the other rows clear columns 1 to 15.
                if (row is >= 3 and <= 13)
                {
                    Chrome.Clear(f, 1, row, 2);
                    Chrome.Clear(f, 14, row, 2);
                }
                else Chrome.Clear(f, 1, row, 15);
            }
        }
    }

    /// <summary>A menu on the bottom line, the selected word lit and each word's hotkey marked.</summary>
    internal static void DrawLine(IndexedFrame f, TextFont font, IReadOnlyList<string> items, int selected, int start,
        Func<int, char> hotkey = null, IReadOnlyList<int> columns = null, bool scriptText = false, AmigaMenuPens amigaPens = null,
        (byte Normal, byte Lit)? colours = null)
    {
        // Default colours are 10 for words and 15 for the lit word and hotkeys.
        var (normal, lit) = colours ?? ((byte)10, (byte)15);
        var gadget = Chrome.AmigaGadget;
        var gadgetEntry = selected;
        // With an Amiga gadget no word is lit by colour; the gadget marks the entry instead.
        if (gadget is not null) selected = -1;
        var amiga = AmigaView.On && !scriptText;
        if (amiga) items = AmigaView.MenuCase(items);

        var column = start;
        for (var i = 0; i < items.Count; i++)
        {
            var word = items[i];
            if (columns is not null && i < columns.Count) column = start + columns[i];
            // A word that would pass column 40, and every word after it, is not drawn.
            if (column + word.Length > 40) break;
            if (amiga)
            {
                for (var j = 0; j < word.Length; j++) AmigaMenuCharacter(f, font, column + j, word[j], amigaPens);
            }
            else
            {
                var hot = hotkey is null ? 0 : Math.Max(0, word.IndexOf(hotkey(i)));
                Chrome.Text(f, font, column, 24, word, i == selected ? lit : normal);
                if (hot > 0)
                {
                    Chrome.Text(f, font, column, 24, word[..hot], normal);
                    if (i > 0 && i - 1 == selected && hot > 1) Chrome.Text(f, font, column, 24, word[..(hot - 1)], lit);
                }
                if (word.Length > 0) Chrome.Text(f, font, column + hot, 24, word.Substring(hot, 1), lit);
            }
            if (i == gadgetEntry) gadget?.Entry(f, column, 24, word);
            // Without Columns, the next word starts one space after this one.
            column += word.Length + 1;
        }
    }

    /// <summary>
    /// Amiga pens only when the menu names both.
    /// </summary>
    private static AmigaMenuPens Pens(ChoiceRequest c) =>
        c.AmigaPens is (var words, var capitals) ? new AmigaMenuPens(words, capitals) : null;

    private static void AmigaMenuCharacter(IndexedFrame f, TextFont font, int col, char ch, AmigaMenuPens pens)
    {
        var capital = AmigaView.IsHotkeyCharacter(ch);
        // Hotkey characters take the capitals pen and others the words pen; without pens, or when
        // the pen draw fails, they are drawn as text in 15 or 10.
        if (pens is not null && font.DrawAmiga(f, col * 8, 192, ch.ToString(), capital ? pens.Capitals : pens.Words)) return;
        Chrome.Text(f, font, col, 24, ch.ToString(), capital ? (byte)15 : (byte)10);
    }

    private void DrawVertical(IndexedFrame f, TextFont font, ChoiceRequest c)
    {
        // A paged list draws the text window, clears and draws each visible row, lights the cursor
        // row and lists the page words on row 24 from column 1, each word's first letter as its
        // hotkey.
        if (c.ListRow is not null)
        {
            DrawTextWindow(f, font);
            var (first, rows) = ListWindow(c);
            for (int top = ListTop(c), i = 0; i < rows && top + i < c.Items.Count; i++)
            {
                var index = top + i;
                Chrome.Clear(f, 1, first + i, 38);
                var text = Fit(c.Items[index], 38);
                if (index == _selected) Chrome.Lit(f, font, 1, first + i, text, 15, true);
                else Chrome.Text(f, font, 1, first + i, text, 10);
            }
            var words = ListWords(c).Select(w => w.Word).ToList();
            Chrome.Clear(f, 0, 24, 40);
            DrawLine(f, font, words, ListWord(c), 1, i => words[i].Length > 0 ? words[i][0] : '\0');
            return;
        }

        // Other vertical lists: the prompt on row 17, then up to five items from row 18 with a >
        // marker at the cursor.
        if (c.Prompt is { Length: > 0 } prompt) Chrome.Text(f, font, 1, TextRow, Fit(prompt, 38), 15);
        var listTop = ListTop(c);
        for (var i = 0; i < ListRows && listTop + i < c.Items.Count; i++)
        {
            var index = listTop + i;
            Chrome.Text(f, font, 2, ListFirstRow + i, Fit(c.Items[index], 37), index == _selected ? (byte)15 : (byte)10);
            if (index == _selected) Chrome.Text(f, font, 1, ListFirstRow + i, ">", 14);
        }
    }

    private void DrawTypedLine(IndexedFrame f, TextFont font, TextRequest t)
    {
        // The underscore marks where the next character goes; the whole line is cut to 40 columns.
        Chrome.Text(f, font, 0, 24, Fit(t.Prompt + " " + _typed + "_", 40), 15);
    }

    private void DrawTextEntry(IndexedFrame f, TextFont font, TextRequest t)
    {
        // Off the text window, the grid first clears 33 columns from the row above its title
        // through the row after its last cell.
        if (GridOffText(t))
            for (int last = Cell(t, CellCount(t) - 1).Row, row = GridTop(t) - 1; row <= last + 1; row++)
                Chrome.Clear(f, 0, row, OffTextColumns);
        Chrome.Text(f, font, 1, GridTop(t), "TYPE, OR PICK BELOW:", 7);
        for (var i = 0; i < CellCount(t); i++)
        {
            var (column, cellRow, text) = Cell(t, i);
            Chrome.Text(f, font, column, cellRow, text, i == _selected ? (byte)15 : (byte)10);
            if (i == _selected) Chrome.Text(f, font, column - 1, cellRow, ">", 14);
        }
    }

    private void DrawRoster(IndexedFrame f, TextFont font)
    {
        // A member the script picked is marked until the player picks one from a menu.
        var party = _game.Memory.Party;
        // The script's mark ends once the party is no longer marked as changed by script.
        if (party is not { ChangedByScript: true }) _memberPicked = false;

        // The marked member is the party's selected one while the script's change stands and no
        // menu pick has come since; a selected member no longer in the party marks none.
        int? marked = !_memberPicked && party is { ChangedByScript: true, Selected: { } selected }
            && party.Members.IndexOf(selected) is >= 0 and var at
            ? at : null;

        var monsters = _game.Encounter.State.Monsters;
        // A new script or party size releases held roster names.
        if (_game.Vm.CurrentScript != _rosterScript || (party?.Members.Count ?? 0) != _rosterCount)
        {
            _rosterScript = _game.Vm.CurrentScript;
            _rosterCount = party?.Members.Count ?? 0;
            _player.ReleaseRosterNames();
        }
        _player.ReleaseRosterNamesIfPicked(marked is { } index ? party.Members[index] : party?.Current);
        // A player override replaces the mark; a null override gives -1, which is no member.
        if (_player.RosterLitOverride(out var lit) && party is not null)
            marked = lit is null ? -1 : party.Members.IndexOf(lit);
        // The monster list's Contains test is passed only while the encounter has monsters.
        Chrome.PartyList(f, font, party, 17, marked, monsters.Count > 0 ? monsters.Contains : null,
            _player.RosterNameHeld, _player.RosterAsDrawn);
    }

    private static void DrawHelp(IndexedFrame f, TextFont font, ActionInput input, bool overland = false)
    {
        var device = input.LastDevice;
        string L(GameAction a) => PromptLabels.For(input.Bindings, a, device);

        string move;
        if (device is InputDevice.Mouse) move = "MOVE: CLICK THE VIEW";
        else
        {
            string[] keys = [L(GameAction.Forward), L(GameAction.TurnLeft), L(GameAction.TurnRight), L(GameAction.TurnAround)];
            // Bindings that spell out the arrow keys or the D-pad collapse into one phrase;
            // anything else lists the four labels in forward, left, right, around order.
            move = keys.AsSpan().SequenceEqual(["UP", "LEFT", "RIGHT", "DOWN"]) ? "MOVE: ARROW KEYS"
                : keys.AsSpan().SequenceEqual(["DPAD UP", "DPAD LEFT", "DPAD RIGHT", "DPAD DOWN"]) ? "MOVE: DPAD OR LEFT STICK"
                : "MOVE: " + string.Join("/", keys);
        }
        var map = device is InputDevice.Mouse ? "CLICK AREA" : L(GameAction.AreaMap);
        var control = device is InputDevice.Mouse ? "CLICK HERE" : L(GameAction.Controls);

        // On the overland the move line says TRAVEL and leaves out the map.
        Chrome.Text(f, font, 1, HelpRow - 1, Fit(overland ? move.Replace("MOVE", "TRAVEL", StringComparison.Ordinal)
            : move + "  MAP: " + map, 38), 7);

        var command = device is InputDevice.Mouse ? "COMMANDS: CLICK THE BOTTOM LINE"
            : $"SEARCH {L(GameAction.Search)} LOOK {L(GameAction.Look)} CAMP {L(GameAction.Encamp)}";
        Chrome.Text(f, font, 1, HelpRow, Fit(command, 38), 7);

        var picksMember = device is InputDevice.Mouse ? "" : "  VIEW " + L(GameAction.View) + " CAST " + L(GameAction.Cast);
        Chrome.Text(f, font, 1, HelpRow + 1, Fit("CONTROLS: " + control + picksMember, 38), 7);
    }

    /// <summary>
    /// Cuts to n characters; shorter text is returned as is.
    /// </summary>
    private static string Fit(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>The actions the client itself gives a key; a key that means one of them is not an extended key.</summary>
    private static readonly GameAction[] ClientMeaning =
    [
        GameAction.MenuUp, GameAction.MenuDown, GameAction.MenuLeft, GameAction.MenuRight, GameAction.Confirm,
        GameAction.Cancel, GameAction.PreviousMember, GameAction.NextMember, GameAction.Forward, GameAction.TurnLeft,
        GameAction.TurnRight, GameAction.TurnAround, GameAction.AreaMap, GameAction.Controls, GameAction.Search,
        GameAction.Look, GameAction.Encamp, GameAction.View, GameAction.Cast,
    ];

    /// <summary>The page prompt drawn while a page's prompt still stands.</summary>
    private static readonly KeyRequest StalePagePrompt = new(null) { PagePrompt = true };

    /// <summary>
    /// Wraps the answer, so a null answer (Reply(null)) is told apart from no answer at all (a null
    /// Reply?).
    /// </summary>
    private readonly record struct Reply(object Value);

    /// <summary>
    /// Pen numbers for ordinary menu characters and for hotkey characters.
    /// </summary>
    internal sealed record AmigaMenuPens(int Words, int Capitals);
}
