/*
 * Draws a debug overlay of the ECL virtual machine (script, vector, registers, flags, vector
 * table, a scrollable listing and watched memory words) and runs a row of commands against it.
 * MapClick turns mouse clicks into game actions, and Update routes actions either into an active
 * hex entry grid or into command selection and scrolling. The _entry tuple is the mode switch they
 * share: while it is set, clicks, keys, drawing and help text all serve the entry grid instead of
 * the command row. Finish parses the typed hex and either toggles a watch or runs a two-step SET
 * that asks first for an address and then for a value. Draw repaints every frame from the
 * session's VM, and shows a placeholder when no game is running.
 */
using System.Globalization;
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Qol;

namespace GoldBox.Client.Screens;

/// <summary>
/// ECL debug monitor pushed over the in-game DebugScreen.
/// Shows the VM state and a listing around the current instruction, and lets the player
/// watch and set memory words.
/// </summary>
public sealed class EclMonitorScreen : IScreen
{
    public enum Command { Pc, Watch, Set, OneHp, Back }
    /// <summary>
    /// X is the text column where each label starts. MapClick hit-tests against X up to X plus the
    /// label length, so "WATCH" at 5 covers columns 5 to 9, and labels must not overlap.
    /// </summary>
    private static readonly (Command Command, string Label, int X)[] Commands =
    {
        (Command.Pc, "PC", 1),
        (Command.Watch, "WATCH", 5),
        (Command.Set, "SET", 12),
        (Command.OneHp, "1 HP", 17),
        (Command.Back, "BACK", 23),
    };

    private DebugSession _debug;
    private TextFont _font;
    private IScreenHost _host;
    /// <summary>
    /// Rows are 8-pixel text rows, so the listing spans rows 5 to 15.
    /// </summary>
    public const int ListRow = 5, ListLines = 11;
    /// <summary>
    /// The watch area has 4 rows of 4 entries starting at row 17, which gives at most 16 watches on
    /// screen.
    /// </summary>
    public const int WatchRow = 17, WatchRows = 4, NoticeRow = 22, HelpRow = 23, CommandRow = 24;
    private const byte Cyan = 11;

    private readonly EclMonitor _monitor;
    private int _selected;
    /// <summary>
    /// The address of the first listing line. Null means the listing follows the current
    /// instruction through StartOf.
    /// </summary>
    private ushort? _top;
    private string _notice;
    /// <summary>
    /// While set, the screen is in entry mode. A null Address marks a WATCH or the address step of
    /// SET, and a value marks the value step of SET for that address.
    /// </summary>
    private (Command Command, CharGrid Grid, ushort? Address)? _entry;
    public EclMonitorScreen(DebugSession debug, TextFont font, IScreenHost host)
    {
        _debug = debug; _font = font; _host = host;
        _monitor = new EclMonitor();
        _notice = _debug.TakeNotice() ?? "";
    }

    public Command Selected => Commands[_selected].Command;
    public string Notice => _notice;
    private EclVm? Vm => _debug.Game?.Vm;
    public GameAction? MapClick(ScreenClick click)
    {
        if (_entry is { } entry)
        {
            // right-click with nothing typed backs out of the entry
            if (click.Right && entry.Grid.Typed.Length == 0) return GameAction.Cancel;
            // Click returns true when typing is complete, which runs Finish. Any other click is
            // swallowed by the grid.
            if (entry.Grid.Click(click) == true) Finish();
            return null;
        }
        if (click.Right) return GameAction.Cancel;                        // DEBUG.md: any key leaves
        // Turns pixels into 8-pixel text cells, for example a click at (44, 193) gives row 24,
        // column 5, which is WATCH.
        int row = click.Y / 8;
        int column = click.X / 8;
        if (row == CommandRow)                                                  // commands pick like the keys
        {
            for (int i = 0; i < Commands.Length; i++)
                if (column >= Commands[i].X && column < Commands[i].X + Commands[i].Label.Length)
                {
                    _selected = i;
                    return GameAction.Confirm;
                }
            return null;
        }
        if (row is >= ListRow and < ListRow + ListLines)                  // the listing scrolls by step
            return row < ListRow + ListLines / 2 ? GameAction.MenuUp : GameAction.MenuDown;
        return null;
    }

    public void Hover(int x, int y)
    {
        if (_entry is { } entry) entry.Grid.Hover(x, y);            // digits light as you point
    }
    public void Update(ActionInput input)
    {
        if (_entry is { } entry)
        {
            // true means the entry is finished, false means it was abandoned, and null means
            // typing continues.
            var edited = entry.Grid.Edit(input);
            if (edited == true) Finish();
            else if (edited == false) _entry = null;
            return;
        }
        if (input.Pressed(GameAction.Cancel) || input.Pressed(GameAction.DebugMonitor)
            || input.MiddleClicked)                                             // DEBUG.md: any key leaves
        {
            _host.Pop();
            return;
        }

        if (input.Pressed(GameAction.MenuLeft))
            _selected = (_selected + Commands.Length - 1) % Commands.Length;
        if (input.Pressed(GameAction.MenuRight))
            _selected = (_selected + 1) % Commands.Length;
        if (input.Pressed(GameAction.MenuUp)) Scroll(-1);
        if (input.Pressed(GameAction.MenuDown)) Scroll(1);
        // A command clicked in MapClick arrives here as Confirm with _selected already moved to
        // it.
        if (input.Pressed(GameAction.Confirm)) Run(Selected);
    }

    public void Run(Command c)
    {
        _notice = "";
        switch (c)
        {
            case Command.Pc:
                // PC drops any manual scroll so the listing follows the current instruction again.
                _top = null;
                break;
            case Command.Watch:
                _entry = (Command.Watch, new CharGrid(HexDigits, WatchRow, 4), null);
                break;
            case Command.Set:
                _entry = (Command.Set, new CharGrid(HexDigits, WatchRow, 4), null);
                break;
            case Command.OneHp:
                _notice = _debug.InFight ? _debug.EnemiesToOneHp() : "NOT IN A FIGHT";
                break;
            case Command.Back:
                _host.Pop();
                break;
        }
    }
    public const string HexDigits = "0123456789ABCDEF";
    private void Finish()
    {
        var entry = _entry!.Value;
        // Hex digits are parsed without a prefix, so "C04B" gives 0xC04B. Empty text or a value
        // above FFFF yields null.
        ushort? address = ushort.TryParse(entry.Grid.Typed, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v) ? v : null;
        // The entry is cleared before dispatch so the first SET step can install a fresh entry for
        // the value.
        _entry = null;
        if (address is not { } a) { _notice = "NO NUMBER"; return; }
        switch (entry.Command)
        {
            case Command.Watch:
                _debug.ToggleWatch(a);
                // The notice reports the watch state after the toggle.
                _notice = (_debug.Watch.Contains(a) ? "WATCHING " : "NOT WATCHING ") + Hex4(a);
                break;
            case Command.Set:
                if (entry.Address is null)
                {
                    // The target must be a memory cell or one of the three extra addresses
                    // Writable accepts; otherwise SET ends here.
                    if (Vm is not { } vmEdit || !Writable(vmEdit.Memory, a)) { _notice = Hex4(a) + ": NOT A CELL"; break; }
                    // Second SET step: the chosen address rides along, and the next Finish
                    // receives the typed value as a.
                    _entry = (Command.Set, new CharGrid(HexDigits, WatchRow, 4), a);
                }
                else if (entry.Address is { } s && Vm is { } vm)
                {
                    vm.Memory.Write(s, a);
                    // The value is read back from the cell first, then through the watch view, and
                    // falls back to the typed value.
                    _notice = Hex4(s) + " = " + Hex4(vm.Memory.Cell(s) ?? EclMonitor.Watch(vm.Memory, s) ?? a);
                }
                break;
        }
    }
    private static bool Writable(EclMemory m, ushort a) => m.Cell(a) is not null || a is 0xC04B or 0xC04C or 0xC04D;
    private void Scroll(int d)
    {
        if (Vm is not { } vm) return;
        // Scrolling starts from the lines already on screen, so the first step moves relative to
        // what is shown.
        ushort top = _top ?? StartOf(vm);
        _top = d < 0 ? _monitor.Previous(vm, top) : _monitor.Next(vm, top);
    }
    private ushort StartOf(EclVm vm)                                       // a few steps of context before PC
    {
        ushort begin = EclMonitor.Focus(vm);
        // Steps back three instructions so the listing shows context above the focus address.
        for (int i = 0; i < 3; i++) begin = _monitor.Previous(vm, begin);
        return begin;
    }

    public void Draw(IndexedFrame f, ActionInput input)
    {
        f.Clear(0);
        Chrome.Text(f, _font, 0, 0, "ECL MONITOR", 15);
        // With no VM, only the title, the placeholder and the command row are drawn.
        if (Vm is not { } vm) { Chrome.Text(f, _font, 0, 2, "NO GAME RUNNING", ListLines); DrawCommands(f, input); return; }
        var profile = vm.Profile;
        Chrome.Text(f, _font, 14, 0, $"SCRIPT {vm.CurrentScript} DISK {vm.CurrentDisk}", Chrome.Amber);
        int v = vm.CurrentVector;
        // A negative vector shows "-". A name is used only when the profile has 5 vectors and the
        // index has a name; otherwise the number is shown in decimal.
        string vector = v < 0 ? "-" : v < EclLayout.VectorNames.Length && profile.VectorCount == 5 ? EclLayout.VectorNames[v].ToUpperInvariant() : v.ToString(CultureInfo.InvariantCulture);
        // The address of the instruction being run is shown as AT when it is known; otherwise the
        // raw PC is shown.
        string location = vm.InstructionPc is { } at ? "AT " + Hex4(at) : "PC " + Hex4(vm.Pc);
        Chrome.Text(f, _font, 0, 1,
            Fit($"VECTOR {vector}  {location}  OP {vm.Opcode:X2}  STACK {vm.StackDepth}", 40), Chrome.Amber);
        string[] condition = { "EQ", "NE", "LT", "GT", "LE", "GE" };
        Chrome.Text(f, _font, 0, 2, "FLAGS", Chrome.Dim);
        // The six condition flags sit 3 columns apart from column 6, and each is bright when set.
        for (int i = 0; i < 6; i++) Chrome.Text(f, _font, 6 + 3 * i, 2, condition[i], vm.Flags[i] ? Chrome.Bright : Chrome.Dim);
        if (vm.PendingScript is { } chain)
            Chrome.Text(f, _font, 25, 2, $"NEWECL {chain}", Chrome.Green);

        // Up to five vector entries are drawn 8 columns apart, with the current one in green.
        for (int i = 0; i < Math.Min(5, vm.Vectors.Length); i++)
            Chrome.Text(f, _font, i * 8, 3, $"{i}:{Hex4(vm.Vectors[i])}", i == vm.CurrentVector ? Chrome.Green : Cyan);

        ushort top = _top ?? StartOf(vm);
        var lines = _monitor.Listing(vm, top, 0, ListLines);
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            Chrome.Text(f, _font, 0, ListRow + i, line.AtPc ? ">" : " ", Chrome.Green);
            // Column 0 holds the ">" marker, so the address and text are cut to the remaining 39
            // columns.
            Chrome.Text(f, _font, 1, ListRow + i, Fit(Hex4(line.Address) + " " + Shown(line.Text), 39), line.AtPc ? Chrome.Green : Chrome.Amber);
        }

        if (_entry is { } entry)
            DrawEntry(f, entry);
        else
        {
            var watch = _debug.Watch;
            Chrome.Text(f, _font, 0, WatchRow - 1, "WATCH", Chrome.Dim);
            // Watches beyond 16 are not shown. Entry i goes to column (i % 4) * 10 and row
            // WatchRow + i / 4, so i = 5 lands at column 10, row 18.
            for (int i = 0; i < Math.Min(watch.Count, WatchRows * 4); i++)
            {
                ushort address = watch[i];
                // Addresses with no readable word show "----".
                string value = EclMonitor.Watch(vm.Memory, address) is { } word ? Hex4(word) : "----";
                Chrome.Text(f, _font, (i % 4) * 10, WatchRow + i / 4, Hex4(address) + "=" + value, Cyan);
            }
        }
        DrawCommands(f, input);
    }

    private void DrawEntry(IndexedFrame f, (Command Command, CharGrid Grid, ushort? Address) e)
    {
        string prompt = e.Command == Command.Watch ? "WATCH ADDRESS (HEX): " :
                        e.Address is { } t ? "SET " + Hex4(t) + " TO (HEX): " : "SET ADDRESS (HEX): ";
        // The trailing underscore acts as the typing cursor after the digits entered so far.
        Chrome.Text(f, _font, 0, WatchRow - 1, prompt + e.Grid.Typed + "_", Chrome.Green);
        e.Grid.Draw(f, _font);
    }
    private void DrawCommands(IndexedFrame f, ActionInput input)
    {
        if (_notice.Length > 0) Chrome.Text(f, _font, 0, NoticeRow, Fit(_notice, 40), Chrome.Green);
        var device = input.LastDevice;                                  // DEBUG.md: hints follow the pad or mouse
        string L(GameAction a) => PromptLabels.For(input.Bindings, a, device);
        // The hint text depends on the mode and on the device used last.
        string help = _entry is not null
            ? device == InputDevice.Mouse
            ? "CLICK: PICK  RIGHT: DELETE / BACK"
            : $"{L(GameAction.Confirm)}: PICK  {L(GameAction.Cancel)}: DELETE / BACK"
            : device == InputDevice.Mouse
            ? "CLICK LIST: SCROLL  RIGHT: BACK"
            : $"UP/DOWN: SCROLL  {L(GameAction.Cancel)}: BACK";
        Chrome.Text(f, _font, 0, HelpRow, Fit(help, 40), Chrome.Dim);
        // In entry mode the command row is hidden, which matches MapClick ignoring command clicks
        // then.
        if (_entry is not null) return;
        for (int i = 0; i < Commands.Length; i++)
        {
            var (command, label, x) = Commands[i];
            bool usable = Vm is not null || command == Command.Back;
            // 1 HP is offered only during a fight, regardless of whether a VM exists. The selected
            // command is always drawn bright.
            if (command == Command.OneHp) usable = _debug.InFight;
            byte color = i == _selected ? Chrome.Bright : usable ? Chrome.Amber : Chrome.Dim;
            Chrome.Text(f, _font, x, CommandRow, label, color);
            if (i == _selected) Chrome.Text(f, _font, x - 1, CommandRow, ">", Chrome.Green);
        }
    }
    /// <summary>Upper-cases listing text, shows "[$" markers as "(" and "]" as ")", and drops other "$" signs.</summary>
    public static string Shown(string text) =>
        text.ToUpperInvariant().Replace("[$", "(", StringComparison.Ordinal).Replace("]", ")", StringComparison.Ordinal).Replace("$", "", StringComparison.Ordinal);
    /// <summary>
    /// Four uppercase hex digits, for example 49227 gives "C04B".
    /// </summary>
    private static string Hex4(int v) => v.ToString("X4", CultureInfo.InvariantCulture);
    /// <summary>
    /// Longer strings are cut to the first n characters.
    /// </summary>
    private static string Fit(string s, int n) => s.Length <= n ? s : s[..n];
}
