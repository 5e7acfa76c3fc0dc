/*
 * Shows combat details either for one creature or as a small battlefield map with a paged list of
 * every combatant. The constructor copies the fight's creature list once, and every later
 * selection is an index into that copy. The selection index, the list window's first index and the
 * MapView flag are shared by keyboard handling (Update, Step, KeepInList), pointer handling
 * (MapClick, Hover, CreatureAt, WordAt) and drawing (Draw, DrawCreature, DrawMap). The list window
 * is only realigned when the selection moves through Step; clicks and hovering set the index
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;

namespace GoldBox.Client.Screens;

public sealed class CombatInfoScreen : IScreen
{
    /// <summary>
    /// Map origin in 8-pixel text cells; Cell is the pixel size of one battlefield square in the
    /// map view.
    /// </summary>
    private const int MapCol = 1;
    private const int MapRow = 1;
    private const int Cell = 4;
    /// <summary>
    /// ListRow's value 15 is also passed as the label colour in several draw calls below.
    /// </summary>
    private const int ListRow = 15;
    private const int ListRows = 7;
    private const int ListColumns = 2;
    private const int ColumnWidth = 19;
    private const int WordsRow = 23;
    /// <summary>
    /// Palette indices picked by SideColour and reused for the map legend.
    /// </summary>
    private const byte PartyColour = 11;
    private const byte EnemyColour = 12;
    private const byte HelplessColour = 13;
    private const byte OutColour = 8;

    private readonly TextFont _font;
    private readonly IScreenHost _host;
    private readonly CombatView _view;
    private readonly ClientResources _res;
    /// <summary>
    /// A copy taken at construction, so creatures added to the fight afterwards do not appear; with
    /// no fight it is empty.
    /// </summary>
    private readonly List<EclCharacter> _list;
    /// <summary>
    /// May be 0 on an empty list; Selected then returns null rather than throwing.
    /// </summary>
    private int _selected;
    /// <summary>
    /// First list index in view; KeepInList keeps it a multiple of 7.
    /// </summary>
    private int _top;

    /// <summary>Whether the battlefield map is shown rather than one
    /// creature.</summary>
    public bool MapView { get; private set; }

    public CombatInfoScreen(
        TextFont font, IScreenHost host, CombatView view, ClientResources resources, EclCharacter? first = null)
    {
        _font = font;
        _host = host;
        _view = view;
        _res = resources;
        _list = (view.Fight?.List ?? new List<EclCharacter>()).ToList();
        // A first creature not in the list gives IndexOf -1, which Math.Max turns into 0.
        _selected = first is null ? 0 : Math.Max(0, _list.IndexOf(first));
    }

    /// <summary>The entry the pointer was on when the screen opened.</summary>
    public static EclCharacter? Opening(CombatView view)
    {
        // While aiming or moving by hand, the creature under the cursor wins; otherwise the shown
        // creature, then the current one.
        if (view.Mode is CombatMode.Aim or CombatMode.Manual
            && view.Cursor is { } cursor)
        {
            EclCharacter? under = view.Fight?.Map?.At(cursor.X, cursor.Y);
            if (under is not null) return under;
        }
        return view.Shown ?? view.Current;
    }

    public EclCharacter? Selected =>
        (_selected < 0 || _selected >= _list.Count) ? null : _list[_selected];

    /// <summary>
    /// Null when there is no fight or its map is not a CombatMap, and the drawing and hit tests
    /// then skip the map.
    /// </summary>
    private CombatMap? Map => _view.Fight?.Map as CombatMap;
    private bool IsEnemy(EclCharacter c) => c[CreatureFacts.Hostile] != 0;

    private void Step(int by)
    {
        if (_list.Count == 0) return;
        // The double modulo wraps negative steps: with 5 entries, index 1 and a step of -7 gives
        // (-6 % 5 + 5) % 5 = 4.
        _selected = ((_selected + by) % _list.Count + _list.Count) % _list.Count;
        KeepInList();
    }

    /// <summary>The list: 14 rows at a time, 7 down then the second
    /// column, the selection always in view, the window advancing a page at
    /// a time.</summary>
    private void KeepInList()
    {
        // Two columns of 7 rows, so 14 entries are visible.
        const int per = 7 * ListColumns;
        if (_selected < _top)
        {
            // Moving above the window snaps it to the selection's column of 7, e.g. index 9 gives
            // top 7.
            _top = _selected / 7 * 7;
        }
        else if (_selected >= _top + per)
        {
            // Moving past the window advances it by a column: index 14 with top 0 gives (0/7)*7+7
            // = 7, showing 7 to 20.
            _top = (_selected - per) / 7 * 7 + 7;
        }
    }

    public void Update(ActionInput input)
    {
        // Any of these closes the screen, and nothing else is handled in that frame.
        if (input.Pressed(GameAction.Cancel)
            || input.Pressed(GameAction.CombatInfo)
            || input.Pressed(GameAction.Controls))
        {
            _host.Pop();
            return;
        }
        if (input.Pressed(GameAction.Confirm))
        {
            MapView = !MapView;
        }
        if (input.Pressed(GameAction.MenuLeft) || input.Pressed(GameAction.PreviousMember))
        {
            // In the map view left and right jump a whole list column of 7; in the creature view
            // they step by one.
            Step(MapView ? -7 : -1);
        }
        if (input.Pressed(GameAction.MenuRight) || input.Pressed(GameAction.NextMember))
        {
            Step(MapView ? 7 : 1);
        }
        if (input.Pressed(GameAction.MenuUp))
        {
            Step(-1);
        }
        if (input.Pressed(GameAction.MenuDown))
        {
            Step(1);
        }
    }

    /// <summary>The creature under a screen pixel in the map view - a
    /// map cell, or a name in the list.</summary>
    private int? CreatureAt(int x, int y)
    {
        // Pointer picking only works in the map view.
        if (!MapView) return null;
        // Pixel to map square, the map starting 12 px in; x = 20 gives (20-12)/4 = 2.
        int cellX = (x - MapCol * 8 - Cell) / Cell;
        int cellY = (y - MapRow * 8 - Cell) / Cell;
        // The lower bounds are needed because integer division truncates toward zero, so x = 10
        // would otherwise give square 0.
        if (x >= MapCol * 8 + Cell && y >= MapRow * 8 + Cell && CombatArena.InArena(cellX, cellY))
        {
            if (Map?.At(cellX, cellY) is { } atCell)
            {
                // Only creatures in the copied list can be picked.
                int cellIndex = _list.IndexOf(atCell);
                if (cellIndex >= 0) return cellIndex;
            }
        }
        // The list starts at text column 1, each column 19 characters wide.
        int listRow = y / 8 - ListRow;
        int column = (x / 8 - 1) / ColumnWidth;
        if (listRow is >= 0 and < ListRows && column is >= 0 and < ListColumns)
        {
            // Entries run down a column of 7 before the next column, matching DrawMap.
            int index = _top + column * 7 + listRow;
            if (index < _list.Count) return index;
        }
        return null;
    }

    /// <summary>
    /// The order matters: MapClick treats index 0 as back, 1 as forward, 2 as the view switch and
    /// any other as exit.
    /// </summary>
    private static readonly string[] Words = ["<PREV", "NEXT>", "MAP", "EXIT"];
    private const int WordsCol = 2;

    private int? WordAt(int col)
    {
        int at = WordsCol;
        for (int i = 0; i < Words.Length; i++)
        {
            // The third word reads CREATURE in the map view, so hit widths follow what Draw
            // prints.
            string label = i == 2 && MapView ? "CREATURE" : Words[i];
            if (col >= at && col < at + label.Length) return i;
            // Words are separated by two spaces: "<PREV" covers columns 2-6, "NEXT>" 9-13, then
            // MAP or CREATURE from 16.
            at += label.Length + 2;
        }
        return null;
    }

    /// <summary>On a click: a right click exits, a click on the words
    /// steps back or forward, switches the view or exits, and a click on a
    /// creature shows that one.</summary>
    public GameAction? MapClick(ScreenClick click)
    {
        if (click.Right) return GameAction.Cancel;
        if (click.Y / 8 == WordsRow && WordAt(click.X / 8) is { } word)
        {
            switch (word)
            {
                case 0:
                    Step(-1);
                    break;
                case 1:
                    Step(1);
                    break;
                case 2:
                    MapView = !MapView;
                    break;
                default:
                    // Exit is handed back as Cancel for the caller to act on; the other words act
                    // here and return null.
                    return GameAction.Cancel;
            }
            return null;
        }
        if (CreatureAt(click.X, click.Y) is { } index)
        {
            // A map or list click selects without realigning the list window.
            _selected = index;
            // A click on a creature shows it.
            MapView = false;
        }
        return null;
    }

    public void Hover(int x, int y)
    {
        // Hovering only changes the selection and leaves the view as it is.
        if (CreatureAt(x, y) is { } index) _selected = index;
    }

    public void Draw(IndexedFrame f, ActionInput input)
    {
        f.Clear(0);
        if (MapView) DrawMap(f); else DrawCreature(f);
        int at = WordsCol;
        foreach (string word in Words)
        {
            // The same label switch as WordAt, so clicks land on the drawn words.
            string label = word == "MAP" && MapView ? "CREATURE" : word;
            Chrome.Text(f, _font, at, WordsRow, label, 15);
            at += label.Length + 2;
        }
        // The hint line follows the last device used, reading the bound button names for keyboard
        // and gamepad.
        string prompt = input.LastDevice switch
        {
            InputDevice.Mouse => "POINT TO PICK, CLICK TO SHOW",
            InputDevice.Gamepad =>
                $"{PromptLabels.For(input.Bindings, GameAction.Confirm, InputDevice.Gamepad)} VIEW  "
                + $"{PromptLabels.For(input.Bindings, GameAction.Cancel, InputDevice.Gamepad)} BACK  "
                + $"DPAD PICK",
            _ =>
                $"{PromptLabels.For(input.Bindings, GameAction.Confirm, InputDevice.Keyboard)} VIEW  "
                + $"{PromptLabels.For(input.Bindings, GameAction.Cancel, InputDevice.Keyboard)} BACK  "
                + $"ARROWS PICK",
        };
        // Cut to 38 characters on the bottom row.
        Chrome.Text(f, _font, 1, 24, Fit(prompt, 38), 7);
    }

    /// <summary>The creature's colour by side: party, enemy, helpless, or
    /// out of the fight.</summary>
    private byte SideColour(EclCharacter c) =>
        c[CreatureFacts.InPlay] == 0 ? OutColour
        : FightRules.IsHelpless(c) ? HelplessColour
        : IsEnemy(c) ? EnemyColour : PartyColour;

    /// <summary>
    /// An empty name is shown as "?".
    /// </summary>
    private string NameOf(EclCharacter c) => c.Name.Length > 0 ? c.Name : "?";

    /// <summary>
    /// Invariant culture keeps the digits the same in every locale.
    /// </summary>
    private static string N(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>One creature: HP yellow when hurt, the other values green,
    /// a condition word beside the status.</summary>
    private void DrawCreature(IndexedFrame f)
    {
        Chrome.Text(f, _font, 1, 0, "COMBAT INFO", 7);
        EclCharacter? c = Selected;
        if (c is null)
        {
            Chrome.Text(f, _font, 1, 2, "NOBODY IN THIS FIGHT.", 7);
            return;
        }
        // Position in the list, counted from 1.
        Chrome.Text(f, _font, 13, 0, $"{_selected + 1}/{_list.Count}", 7);
        Chrome.Text(f, _font, 1, 1, NameOf(c), SideColour(c));
        Chrome.Text(f, _font, 18, 1, IsEnemy(c) ? "ENEMY" : "PARTY SIDE", IsEnemy(c) ? EnemyColour : PartyColour);
        int row = 2;
        // Non-player creatures show hit dice; others show race, class and levels, and Trim drops
        // the spaces left by empty lookups.
        string who = CreatureFacts.IsNpc(c)
            ? "HIT DICE " + N(c[CreatureFacts.HitDice])
            : $"{Word(_res.Race(c[CreatureFacts.Race]))} {Word(_res.ClassName(c[CreatureFacts.Class]))} {CreatureFacts.LevelsText(c)}".Trim();
        Chrome.Text(f, _font, 1, row, Fit(who, 38), ListRow);
        row++;
        string status = Word(_res.StatusName(c[CreatureFacts.Status]));
        // With no status name, the raw status number is shown instead.
        if (status.Length == 0) status = "STATUS " + N(c[CreatureFacts.Status]);
        Chrome.Text(f, _font, 1, row, Fit(status, 16),
            c[CreatureFacts.InPlay] == 0 ? (byte)12 : (byte)10);
        char mark = CreatureFacts.Mark(c);
        if (mark != ' ')
        {
            string word = mark switch { 'H' => "HELD", 'S' => "ASLEEP", _ => "HELPLESS" };
            Chrome.Text(f, _font, 18, row, word, HelplessColour);
        }
        // The position is only shown for a creature placed on the map.
        if (Map is { } map && map.OnMap(c))
        {
            var (x, y) = map.Position(c);
            Chrome.Text(f, _font, 30, row, "AT " + N(x) + "," + N(y), 7);
        }
        row += 2;
        int hp = c[CreatureFacts.Hp], max = c[CreatureFacts.HpMax];
        // HP turns yellow (14) when below the maximum, otherwise green.
        Label(f, 1, row, "HP", N(hp) + "/" + N(max), hp < max ? (byte)14 : (byte)10);
        Label(f, 12, row, "AC", CreatureFacts.SixtyMinus(c[CreatureFacts.Ac]), 10);
        Label(f, 19, row, "REAR", CreatureFacts.SixtyMinus(c[CreatureFacts.AcRear]), 10);
        Label(f, 28, row, "THAC0", CreatureFacts.SixtyMinus(c[CreatureFacts.Thac0]), 10);
        row += 1;
        Label(f, 1, row, "MOVE", N(c[CreatureFacts.Movement]), 10);
        string attacks = AttacksText(c[CreatureFacts.AttacksBase]);
        // The second attack slot is added only when it is positive.
        if (c[CreatureFacts.AttacksBase + 1] > 0)
        {
            attacks += "+" + AttacksText(c[CreatureFacts.AttacksBase + 1]);
        }
        Label(f, 12, row, "ATT", attacks, 10);
        Label(f, 23, row, "DMG",
            N(c[CreatureFacts.DamageDice]) + "D" + N(c[CreatureFacts.DamageSides])
            + CreatureFacts.Signed((sbyte)c[CreatureFacts.DamageBonus]), 10);
        row += 2;
        string[] names = ["STR", "INT", "WIS", "DEX", "CON", "CHA"];
        for (int i = 0; i < 6; i++)
        {
            // Strength has its own text; the other five are plain numbers at Abilities + i.
            string value = i == 0
                ? CreatureFacts.StrengthText(c)
                : N(c[CreatureFacts.Abilities + i]);
            // Two rows of three, 11 columns apart.
            Label(f, 1 + (i % 3) * 11, row + i / 3, names[i], value, 10);
        }
        row += 3;
        // Five save targets, matched to the five labels below.
        int[] saves = CreatureFacts.SaveTargets(c);
        string[] saveNames = ["PARA", "PETR", "WAND", "BRTH", "SPEL"];
        Chrome.Text(f, _font, 1, row, "SAVE", ListRow);
        for (int i = 0; i < 5; i++)
        {
            Chrome.Text(f, _font, 7 + i * 5, row, saveNames[i], 7);
            Chrome.Text(f, _font, 7 + i * 5, row + 1, N(saves[i]), 10);
        }
        // Read as signed so a negative item bonus prints with its sign.
        sbyte bonus = (sbyte)c[CreatureFacts.SaveBonus];
        if (bonus != 0)
        {
            Chrome.Text(f, _font, 33, row, "ITEM", 7);
            Chrome.Text(f, _font, 33, row + 1, CreatureFacts.Signed(bonus), 14);
        }
        row += 3;

        // Resistances first, then the other effects, each with the
        // strength left on it.
        var resistances = c.Effects
            .Where(e => e.Length > 0 && EffectLabels.IsResistance(e[0])).ToList();
        var others = c.Effects
            .Where(e => e.Length > 0 && !EffectLabels.IsResistance(e[0])).ToList();
        if (resistances.Count > 0)
        {
            Chrome.Text(f, _font, 1, row, "RESISTS", ListRow);
            // Resistances get at most two lines, so up to four entries.
            row = EffectRows(f, row + 1, resistances, 2);
        }
        Chrome.Text(f, _font, 1, row, "EFFECTS", ListRow);
        if (others.Count == 0)
        {
            Chrome.Text(f, _font, 9, row, "NONE", 7);
            return;
        }
        // The remaining effects get every line down to the row above the words.
        EffectRows(f, row + 1, others, WordsRow - row - 1);
    }

    /// <summary>
    /// The attack count is stored doubled: 4 prints "2" and 3 prints "1.5".
    /// </summary>
    private static string AttacksText(byte x2) =>
        x2 % 2 == 0 ? N(x2 / 2) : N(x2 / 2) + ".5";

    /// <summary>Effects two to a line (first column col 1, second
    /// col 20), the amount printed as - where it is zero.</summary>
    private int EffectRows(IndexedFrame f, int row, List<byte[]> effects, int rows)
    {
        // At least one line is always used, even when no rows are left.
        rows = Math.Max(1, rows);
        int shown = Math.Min(effects.Count, rows * 2);
        for (int i = 0; i < shown; i++)
        {
            var (name, kind) = EffectLabels.Of(effects[i][0]);
            // The amount is a little-endian 16-bit value from bytes 1 and 2, e.g. 0x10, 0x01 gives
            // 272; shorter entries count as zero.
            int amount = effects[i].Length > 2
                ? effects[i][1] | (effects[i][2] << 8) : 0;
            int col = i % 2 == 0 ? 1 : 20;
            int line = row + i / 2;
            byte colour = kind switch
            {
                EffectKind.Good => 10,
                EffectKind.Bad => 12,
                _ => 7,
            };
            // The last place of a box that cannot show them all says how
            // many are left rather than ending the list in mid-air.
            if (i == shown - 1 && shown < effects.Count)
            {
                // With 5 effects and room for 4, the fourth place says "+2 MORE", counting the
                // entry it replaces.
                Chrome.Text(f, _font, col, line,
                    "+" + N(effects.Count - shown + 1) + " MORE", 7);
                break;
            }
            Chrome.Text(f, _font, col, line, Fit(name, 14), colour);
            // Right-aligned 18 columns along, capped at 9999.
            Chrome.TextRight(f, _font, col + 18, line,
                amount == 0 ? "-" : N(Math.Min(amount, 9999)), 7);
        }
        // Returns the row after the lines used plus a blank one: 3 effects use 2 lines, so row +
        // 3.
        return (row + (shown + 1) / 2 + 1);
    }

    private void Label(IndexedFrame f, int col, int row, string label, string value, byte colour)
    {
        Chrome.Text(f, _font, col, row, label, ListRow);
        Chrome.Text(f, _font, col + label.Length + 1, row, value, colour);
    }

    /// <summary>The battlefield in effect size - 50x25 cells at 4 px, the
    /// selected creature drawn in white, the parties' counts beside it.</summary>
    private void DrawMap(IndexedFrame f)
    {
        // Both come to 12 px, the map starting just inside the first text cell.
        const int left = MapCol * 8 + Cell, top = MapRow * 8 + Cell;
        // A grey frame one pixel larger, then a black 200x100 interior for the 50x25 squares.
        f.FillRect(left - 1, top - 1, 50 * Cell + 2, 25 * Cell + 2, 8);
        f.FillRect(left, top, 50 * Cell, 25 * Cell, 0);
        // Outlines the 7x7 squares the main combat view is showing.
        Outline(f, left + _view.ViewX * Cell - 1, top + _view.ViewY * Cell - 1,
            7 * Cell + 2, 7 * Cell + 2, 7);
        if (Map is { } map)
        {
            for (int y = 0; y < 25; y++)
            {
                for (int x = 0; x < 50; x++)
                {
                    if (map.At(x, y) is { } c)
                    {
                        // A 3x3 dot in a 4 px square leaves a gap between neighbours; the selected
                        // creature is white.
                        f.FillRect(left + x * Cell, top + y * Cell, 3, 3,
                            ReferenceEquals(c, Selected) ? (byte)15 : SideColour(c));
                    }
                }
            }
        }
        // The first text column right of the map: 1 + 208/8 + 1 = 28.
        int right = MapCol + (50 * Cell + 8) / 8 + 1;
        if (Selected is { } sel)
        {
            Chrome.Text(f, _font, right, 1, Fit(NameOf(sel), 39 - right), SideColour(sel));
            Chrome.Text(f, _font, right, 2, "HP " + N(sel[CreatureFacts.Hp]) + "/" + N(sel[CreatureFacts.HpMax]), 10);
            Chrome.Text(f, _font, right, 3, "AC " + CreatureFacts.SixtyMinus(sel[CreatureFacts.Ac]), 10);
            char mark = CreatureFacts.Mark(sel);
            if (mark != ' ')
            {
                string word = mark switch { 'H' => "HELD", 'S' => "ASLEEP", _ => "HELPLESS" };
                Chrome.Text(f, _font, right, 4, word, HelplessColour);
            }
        }
        // Only creatures still in play are counted.
        int party = _list.Count(c => !IsEnemy(c) && c[CreatureFacts.InPlay] != 0);
        int enemies = _list.Count(c => IsEnemy(c) && c[CreatureFacts.InPlay] != 0);
        Chrome.Text(f, _font, right, 6, "PARTY " + N(party), 11);
        Chrome.Text(f, _font, right, 7, "ENEMY " + N(enemies), 12);
        Chrome.Text(f, _font, right, 9, "H HELD", 13);
        Chrome.Text(f, _font, right, 10, "S ASLEEP", 13);
        Chrome.Text(f, _font, right, 11, "! HELPLESS", 13);
        // The list, the selected entry marked with a pointer.
        for (int i = 0; i < 2 * 7 && _top + i < _list.Count; i++)
        {
            var c = _list[_top + i];
            int col = 1 + (i / 7) * ColumnWidth;
            int row = ListRow + i % 7;
            bool chosen = _top + i == _selected;
            if (chosen)
            {
                Chrome.Text(f, _font, col, row, ">", 14);
            }
            Chrome.Text(f, _font, col + 1, row, Fit(NameOf(c), 10),
                chosen ? (byte)ListRow : SideColour(c));
            Chrome.Text(f, _font, col + 12, row, N(c[CreatureFacts.Hp]),
                c[CreatureFacts.Hp] < c[CreatureFacts.HpMax] ? (byte)14 : (byte)10);
            // Creatures out of play are marked '-' in dark grey instead of their condition mark.
            char mark = c[CreatureFacts.InPlay] == 0 ? '-' : CreatureFacts.Mark(c);
            if (mark != ' ')
            {
                Chrome.Text(f, _font, col + 16, row, mark.ToString(),
                    mark == '-' ? (byte)8 : (byte)13);
            }
        }
        // The range is only shown when the list is longer than the window, e.g. top 7 of 20 gives
        // "8-20/20".
        if (_list.Count > 2 * ListRows)
        {
            Chrome.Text(f, _font, 30, 22,
                $"{N(_top + 1)}-{N(Math.Min(_top + 2 * ListRows, _list.Count))}/{N(_list.Count)}", 7);
        }
    }

    /// <summary>
    /// Four one-pixel strips make a hollow rectangle.
    /// </summary>
    private static void Outline(IndexedFrame f, int x, int y, int w, int h, byte colour)
    {
        f.FillRect(x, y, w, 1, colour);
        f.FillRect(x, y + h - 1, w, 1, colour);
        f.FillRect(x, y, 1, h, colour);
        f.FillRect(x + w - 1, y, 1, h, colour);
    }

    /// <summary>
    /// A null lookup becomes an empty string.
    /// </summary>
    private static string Word(string? s) => s?.Trim() ?? "";

    /// <summary>
    /// A negative width gives an empty string rather than an exception.
    /// </summary>
    private static string Fit(string s, int n) => s.Length <= n ? s : s.Substring(0, Math.Max(0, n));
}
