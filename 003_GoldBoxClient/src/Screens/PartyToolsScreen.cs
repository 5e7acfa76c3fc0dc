/*
 * A debug menu that edits the live party (level up, stat fixes, encamp healing with optional drain
 * repair, race swap and restore, class conversion, inventory copy) through PartyTools and
 * RaceHackStore, then recomputes each edited character. Screens are Page records kept on a stack;
 * each row pairs a label with an action that may push another page, such as a member picker, or
 * pop back and leave a one-line note. Update and MapClick choose a row and run its action. Spell
 * choices from a level up are queued and offered one picker at a time after it finishes.
 * PartyToolsContext reaches the game through delegates, so the party is read fresh on each use.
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

/// <summary>
/// What the tools need from the game: the live party (null while the game is leaving
/// memory), the rule tables, the dice, and (for a drained character) the drain table,
/// read only when FIX DRAIN is on.
/// </summary>
public sealed class PartyToolsContext
{
    /// <summary>
    /// Read again on every use, so each tool acts on whatever party exists at that moment, or on
    /// none.
    /// </summary>
    public required Func<EclParty?> Party { get; init; }
    public required ClientSettings Settings { get; init; }
    public TrainingTables? Training { get; init; }
    public BaseItemTable? ItemTypes { get; init; }
    /// <summary>
    /// Defaults to always returning 0; the version built by For also yields 0 when no game is
    /// loaded.
    /// </summary>
    public Func<ushort, ushort> Random { get; init; } = _ => 0;
    public Func<EclParty, EffectHandlers>? Effects { get; init; }
    public SpellTable? Spells { get; init; }
    public Func<int, string?> SpellName { get; init; } = _ => null;
    public RaceHackStore Races { get; init; } = new();

    /// <summary>
    /// The Party and Random lambdas capture the player and look up the game at call time, while the
    /// resource tables are read once, here.
    /// </summary>
    public static PartyToolsContext For(ClientPlayer player, ClientSettings settings, RaceHackStore races) => new()
    {
        Party = () => player.Game()?.Memory.Party,
        Settings = settings,
        Training = player.Resources.Training,
        ItemTypes = player.Resources.ItemTypes,
        Random = n => player.Game()?.Rng.Next(n) ?? 0,
        Effects = player.CampEffects,
        Spells = player.Resources.Spells,
        SpellName = player.Resources.SpellName,
        Races = races,
    };
}

/// <summary>
/// Party Tools: ECL's debug rules, on from OPTIONS > CHEATS. Nothing here runs on its
/// own; you open it from the hub, pick the rule, read what it did. GBC: dbglevelup,
/// dbgfixstats, dbgencampfix (and its debug-only drain repair), dbghackrace/dbgrestorerace,
/// dbgclasschange, dbginventorycopy.
/// </summary>
public sealed class PartyToolsScreen : IScreen
{
    /// <summary>
    /// Lines are drawn as info text above the rows, at most 8 of them.
    /// </summary>
    private sealed record Page(string Title, IReadOnlyList<string> Lines,
        IReadOnlyList<(string Label, Action Go)> Rows);

    private readonly TextFont _font;
    private readonly IScreenHost _host;
    private readonly PartyToolsContext _x;
    /// <summary>
    /// The bottom page is the one Main builds; Back at depth 1 closes the whole screen through the
    /// host instead of popping it.
    /// </summary>
    private readonly Stack<Page> _pages = [];
    /// <summary>
    /// _selected indexes Current.Rows; _top is the first row index shown when the list scrolls.
    /// </summary>
    private int _selected, _top;
    /// <summary>
    /// Text rows bounding the list; clicks map to them by dividing pixel Y by 8.
    /// </summary>
    private const int FirstRow = 3, LastRow = 20;
    private string _note = "";

    // New spells come one at a time, each in its own picker.
    private readonly Queue<(EclCharacter, IReadOnlyList<int>, int)> _learn = [];

    /// <summary>
    /// Pushing Main here means Current always has a page to peek.
    /// </summary>
    public PartyToolsScreen(TextFont font, IScreenHost host, PartyToolsContext context)
    {
        _font = font; _host = host; _x = context;
        _pages.Push(Main());
    }

    private Page Current => _pages.Peek();
    public string SelectedLabel => Current.Rows[_selected].Label;
    public string Note => _note;
    public IReadOnlyList<string> RowLabels =>
        [.. Current.Rows.Select(r => r.Label)];

    /// <summary>
    /// An empty list when there is no party, so a picker shows only BACK.
    /// </summary>
    private IReadOnlyList<EclCharacter> Members =>
        _x.Party()?.Members ?? new List<EclCharacter>();

    private static string N(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Each tool's row appears only if its setting is on and the table it needs is present, so
    /// changed settings show only when Main is rebuilt. BACK is always added, so a count of 1 means
    /// no tool is on.
    /// </summary>
    private Page Main()
    {
        var s = _x.Settings;
        var rows = new List<(string, Action)>();
        if (s.ToolLevelUp && _x.Training != null)
            rows.Add(("LEVEL UP", () => Open(PickMember("LEVEL UP WHOM?", LevelUp))));
        if (s.ToolFixStats && _x.Training != null)
            rows.Add(("FIX STATS (THE PARTY)", FixStats));
        if (s.ToolEncampFix && _x.Effects != null)
            rows.Add((s.ToolFixDrain ? "ENCAMP-FIX AND FIX DRAIN" : "ENCAMP-FIX (THE PARTY)", EncampFix));
        if (s.ToolRaceHack)
        {
            rows.Add(("RACE HACK (THE PARTY)", RaceHack));
            if (_x.Races.Any) rows.Add(("RESTORE RACES", RestoreRaces));
        }
        if (s.ToolClassConversion && _x.Training != null)
            rows.Add(("CLASS CONVERSION", () => Open(PickMember("CONVERT WHOM?", c => Open(ConvertPage(c))))));
        if (s.ToolInventoryCopy)
            rows.Add(("INVENTORY COPY", () => Open(PickMember("COPY WHOSE ITEMS?",
                from => Open(PickMember("COPY " + from.Name.ToUpperInvariant() + "'S ITEMS TO?", to => Copy(from, to), from))))));
        rows.Add(("BACK", Back));
        return new Page("PARTY TOOLS (CHEATS)", rows.Count == 1
            ? ["NO TOOL IS ON: OPTIONS > CHEATS."] : [], rows);
    }

    /// <summary>
    /// Every picker ends with BACK, so it never has zero rows even with no members.
    /// </summary>
    private Page PickMember(string title, Action<EclCharacter> then, EclCharacter? except = null)
    {
        var rows = new List<(string, Action)>();
        foreach (var m in Members)
        {
            if (m == except) continue;
            var who = m;
            rows.Add((MemberRow(m), () => then(who)));
        }
        rows.Add(("BACK", Back));
        return new Page(title, [], rows);
    }

    /// <summary>
    /// Shows the positive values among 8 level bytes read as signed: bytes 3, 0, 2 give "L3/2". The
    /// name is cut to 13 characters in a 14-wide column, the levels to 9 in a 10-wide column.
    /// </summary>
    private static string MemberRow(EclCharacter c)
    {
        var levels = new List<string>();
        for (var i = 0; i < 8; i++)
            if ((sbyte)c[PartyTools.Levels + i] > 0)
                levels.Add(N((sbyte)c[PartyTools.Levels + i]));
        return Fit(c.Name.ToUpperInvariant(), 13).PadRight(14) + Fit("L" + string.Join("/", levels), 9).PadRight(10)
            + "HP " + N(c[PartyTools.Hp]) + "/" + N(c[PartyTools.HpMax]);
    }

    /// <summary>
    /// Without item types only weight and the item count (capped at 255) are refreshed.
    /// </summary>
    private void Recalc(EclCharacter c)
    {
        if (_x.ItemTypes != null) StatRecalc.Recalculate(c, _x.ItemTypes);
        else
        {
            Carrying.RecalculateWeight(c);
            c[StatRecalc.ItemCount] = (byte)Math.Min(c.Items.Count, 255);
        }
    }

    private void LevelUp(EclCharacter c)
    {
        var t = _x.Training!;
        // The picker callback answers at once with the first candidate, which is only provisional;
        // the full list is queued so NextLearn can let the player replace it.
        var gained = PartyTools.LevelUp(c, t, _x.Random, list =>
        {
            var pick = list[0];
            _learn.Enqueue((c, list.ToArray(), pick));
            return pick;
        });
        Recalc(c);
        // Popping the member picker first makes the spell pickers open above Main.
        Back();
        // Zero gains is reported as a nonzero status byte first, otherwise as not yet able to
        // rise.
        _note = gained != 0 ? c.Name.ToUpperInvariant() + " TRAINED " + N(gained) + " TIME" + (gained == 1 ? "" : "S") + "."
            : c[PartyTools.Status] != 0 ? c.Name.ToUpperInvariant() + " IS NOT OKAY."
            : c.Name.ToUpperInvariant() + " CANNOT RISE YET.";
        NextLearn();
    }

    /// <summary>
    /// Shows a picker for the head of the queue without removing it, so Back can refuse to leave
    /// until a spell is chosen.
    /// </summary>
    private void NextLearn()
    {
        if (!_learn.TryPeek(out var step)) return;
        var rows = new List<(string, Action)>();
        foreach (var spell in step.Item2)
        {
            var id = spell;
            rows.Add((N(id).PadLeft(3) + " " + (_x.SpellName(id) ?? "SPELL").Trim().ToUpperInvariant(), () =>
            {
                _learn.Dequeue();
                // Clearing before setting matters: if the chosen id equals the provisional one,
                // the byte ends at 1. With provisional 3 and choice 7, byte 53 becomes 0 and byte
                // 57 becomes 1.
                step.Item1[50 + step.Item3] = 0;
                step.Item1[50 + id] = 1;
                _pages.Pop();
                _selected = 0; _top = 0;
                _note = step.Item1.Name.ToUpperInvariant() + " LEARNED SPELL " + N(id) + ".";
                // Recursing offers the next queued choice; an empty queue just returns.
                NextLearn();
            }));
        }
        Open(new Page(step.Item1.Name.ToUpperInvariant() + ": LEARN WHICH SPELL?", [], rows));
    }

    private void FixStats()
    {
        foreach (var m in Members)
        {
            // The row exists only when Training is set, so the null-forgiving access holds.
            PartyTools.FixStats(m, _x.Training!.Levels);
            Recalc(m);
        }
        _note = "THAC0, SAVES AND SPELL SLOTS FIXED.";
    }

    private void EncampFix()
    {
        // Quietly does nothing if the party or the effect factory is missing.
        if (_x.Party() is not EclParty party || _x.Effects is not { } factory) return;
        var effects = factory(party);
        // Drain repair runs only with FIX DRAIN on and a spell table present; per member it
        // happens before the heal.
        var casting = _x.Settings.ToolFixDrain && _x.Spells != null
            ? new FightSpells(_x.Spells, effects, _x.Random) : null;
        var healed = 0; var drained = 0;
        foreach (var m in party.Members)
        {
            if (casting != null) drained += PartyTools.FixDrain(m, casting);
            healed += PartyTools.EncampFix(m, c => effects.RestoreHitPoints(c, 1, false));
            Recalc(m);
        }
        _note = drained > 0 ? N(healed) + " HP HEALED, " + N(drained) + " LEVELS RESTORED." : N(healed) + " HP HEALED.";
    }

    private void RaceHack()
    {
        if (_x.Party() is not EclParty party) return;
        var changed = _x.Races.Hack(party);
        // Main is rebuilt so the RESTORE RACES row appears once the store holds saved races.
        _pages.Pop();
        _pages.Push(Main());
        _note = changed == 0 ? "NO DEMI-HUMAN TO CHANGE." : N(changed) + " MEMBERS ARE HUMAN NOW.";
    }

    private void RestoreRaces()
    {
        if (_x.Party() is not EclParty party) return;
        var changed = _x.Races.Restore(party);
        _pages.Pop();
        _pages.Push(Main());
        // The restore row may vanish on rebuild, so the cursor goes back to 0 to stay in range.
        _selected = 0;
        _note = N(changed) + " RACES RESTORED.";
    }

    /// <summary>
    /// Indexed by the class numbers that Conversions yields.
    /// </summary>
    private static readonly string[] ClassNames =
        ["CLERIC", "DRUID", "FIGHTER", "PALADIN", "RANGER", "MAGIC-USER", "THIEF", "MONK"];

    /// <summary>
    /// Each allowed pair becomes a row; a refused pair is explained only when the character's class
    /// byte matches its source class, so unrelated pairs stay silent.
    /// </summary>
    private Page ConvertPage(EclCharacter c)
    {
        var rows = new List<(string, Action)>();
        var verdicts = new List<string>();
        foreach (var (from, to) in PartyTools.Conversions)
        {
            var refusal = PartyTools.CanConvert(c, from, to, _x.Training!.Data);
            if (refusal == PartyTools.ConvertRefusal.None)
                rows.Add((ClassNames[from] + " TO " + ClassNames[to], () =>
                {
                    PartyTools.ConvertClass(c, from, to, _x.Training!.Levels);
                    Recalc(c);
                    // Pops this page and the member picker, returning to Main.
                    _pages.Pop(); _pages.Pop();
                    _selected = 0;
                    _note = c.Name.ToUpperInvariant() + " IS A " + ClassNames[to] + " NOW.";
                }));
            else if (c[PartyTools.ClassByte] == from)
                verdicts.Add(ClassNames[to] + ": " + refusal switch
                {
                    PartyTools.ConvertRefusal.NotLevelOne => "LEVEL 1 ONLY",
                    PartyTools.ConvertRefusal.Abilities => "ABILITIES TOO LOW",
                    PartyTools.ConvertRefusal.Alignment => "ALIGNMENT NOT ALLOWED",
                    _ => "SINGLE CLASS ONLY",
                });
        }
        // Neither a row nor a reason means no pair's source class matched.
        if (rows.Count == 0 && verdicts.Count == 0) verdicts.Add("ONLY A LEVEL 1 FIGHTER OR THIEF.");
        verdicts.Add("ITEMS ARE NOT CHECKED (GBC: NONE).");
        rows.Add(("BACK", Back));
        return new Page("CONVERT " + c.Name.ToUpperInvariant(), verdicts, rows);
    }

    private void Copy(EclCharacter from, EclCharacter to)
    {
        var copied = PartyTools.CopyInventory(from, to);
        Recalc(to);
        // Pops the target picker and the source picker.
        _pages.Pop(); _pages.Pop();
        _selected = 0;
        _note = N(copied) + " ITEMS COPIED TO " + to.Name.ToUpperInvariant() + ".";
    }

    private void Open(Page p)
    {
        _pages.Push(p);
        _selected = 0; _top = 0;
    }

    private void Back()
    {
        // A queued spell must be picked before its picker can be left.
        if (_learn.Count > 0 && _pages.Count > 1 && Current.Title.EndsWith("LEARN WHICH SPELL?", StringComparison.Ordinal))
            return;
        // At the root, Back closes the screen.
        if (_pages.Count == 1) { _host.Pop(); return; }
        _pages.Pop();
        _selected = 0; _top = 0;
    }

    /// <summary>
    /// With info lines the list starts after up to 8 of them plus a gap: 2 lines give 3 + 3 = 6.
    /// </summary>
    private int ListTop => FirstRow + (Current.Lines.Count == 0 ? 0 : Math.Min(Current.Lines.Count, 8) + 1);
    /// <summary>
    /// One slot is given up for the MORE line when scrolling: with ListTop 6 there are 15 slots, so
    /// 14 rows show and MORE sits on row 20.
    /// </summary>
    private int Visible => Math.Max(1, LastRow - ListTop + 1 - (Scrolls ? 1 : 0));
    private bool Scrolls => Current.Rows.Count > LastRow - ListTop + 1;
    private int MoreRow => ListTop + Visible;

    /// <summary>
    /// Null for rows scrolled out of view, which callers use to skip drawing and hit-testing.
    /// </summary>
    private int? RowOf(int i)
    {
        var r = i - _top;
        return r < 0 || r >= Visible ? null : ListTop + r;
    }

    public GameAction? MapClick(ScreenClick click)
    {
        if (click.Right) return GameAction.Cancel;
        if (Scrolls && click.Y / 8 == MoreRow)
        {
            // Advances a page, clamped so the last page is full, and wraps at the end: with 20
            // rows and 14 visible, _top goes 0, then 6, then back to 0.
            _top = _top + Visible >= Current.Rows.Count ? 0 : Math.Min(_top + Visible, Current.Rows.Count - Visible);
            _selected = _top;
            return null;
        }
        for (var i = 0; i < Current.Rows.Count; i++)
            if (RowOf(i) is int r && click.Y / 8 == r)
            {
                _selected = i;
                // Returning Confirm lets the Confirm path in Update run the chosen row.
                return GameAction.Confirm;
            }
        return null;
    }

    public void Hover(int x, int y)
    {
        for (var i = 0; i < Current.Rows.Count; i++)
            if (RowOf(i) is int r && y / 8 == r) _selected = i;
    }

    public void Update(ActionInput input)
    {
        var count = Current.Rows.Count;
        // Movement wraps: with 5 rows, Up from 0 gives 4.
        if (input.Pressed(GameAction.MenuUp)) _selected = (_selected + count - 1) % count;
        if (input.Pressed(GameAction.MenuDown)) _selected = (_selected + 1) % count;
        // Scrolls just far enough to keep the selection in view.
        if (_selected < _top) _top = _selected;
        else if (_selected >= _top + Visible) _top = _selected - Visible + 1;
        if (input.Pressed(GameAction.Cancel) || input.Pressed(GameAction.Controls)) { Back(); return; }
        if (input.Pressed(GameAction.Confirm))
        {
            // The old note is cleared before the action, which may set a new one.
            _note = "";
            Current.Rows[_selected].Go();
            // The action may already have pushed or popped pages, so Current after this call can
            // differ from before it.
            input.Swallow();
        }
    }

    public void Draw(IndexedFrame f, ActionInput input)
    {
        f.Clear(0);
        Chrome.Box(f, 0, 0, 39, 24);
        var page = Current;
        Chrome.Text(f, _font, 2, FirstRow - 2, Fit(page.Title, 36), 15);
        var r = FirstRow;
        foreach (var l in page.Lines.Take(8))
            Chrome.Text(f, _font, 2, r++, Fit(l, 36), 10);
        for (var i = 0; i < page.Rows.Count; i++)
            if (RowOf(i) is int row)
                Chrome.Text(f, _font, 2, row, Fit(page.Rows[i].Label, 36),
                    i == _selected ? (byte)15 : (byte)11);
        // The cursor is drawn only when the selected row is in view.
        if (RowOf(_selected) is int sel) Chrome.Text(f, _font, 1, sel, ">", 14);
        if (Scrolls)
            Chrome.Text(f, _font, 2, MoreRow,
                $"MORE ({_top + 1}-{Math.Min(_top + Visible, page.Rows.Count)} OF {page.Rows.Count})", 7);
        var bindings = input.Bindings;
        // The hint follows the device used last, with labels taken from the current bindings.
        var hint = input.LastDevice switch
        {
            InputDevice.Mouse => "CLICK TO CHOOSE  RIGHT CLICK: BACK",
            InputDevice.Gamepad => PromptLabels.For(bindings, GameAction.Confirm, InputDevice.Gamepad) + " CHOOSE  "
                + PromptLabels.For(bindings, GameAction.Cancel, InputDevice.Gamepad) + " BACK",
            _ => PromptLabels.For(bindings, GameAction.Confirm, InputDevice.Keyboard) + " CHOOSE  "
                + PromptLabels.For(bindings, GameAction.Cancel, InputDevice.Keyboard) + " BACK",
        };
        Chrome.Text(f, _font, 2, 22, Fit(hint, 37), 7);
        if (_note.Length > 0) Chrome.Text(f, _font, 2, 23, Fit(_note, 37), 14);
    }

    /// <summary>
    /// Truncates, never pads; padding is left to callers.
    /// </summary>
    private static string Fit(string s, int n) => s.Length <= n ? s : s[..n];
}
