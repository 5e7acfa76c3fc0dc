using GoldBox.Core;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using GoldBox.Core.Sound;

namespace GoldBox.Client.Play;

/// <summary>The combat chooser: every prompt of one combat, through one channel. It implements
/// <see cref="IFightMenuChooser"/> for the combat menu <see cref="FightMenu"/> owns and
/// <see cref="IItemScreenChooser"/> for the item screens opened from it, and it draws the
/// fight's messages and animations on the combat view.</summary>
public sealed class CombatChooser : IFightMenuChooser, IItemScreenChooser
{
    private FightMenu? _menu;
    private bool _fromView;
    private int _itemRow;
    /// <summary>
    /// A cast announced ahead of its effect, so the spell handler's own announcement is skipped
    /// once.
    /// </summary>
    private (EclCharacter Who, int Spell)? _announced;
    /// <summary>The combat view screen last built, with the entry that built it, so the screen
    /// that closes back into it can tell whether the page's money line is still true.</summary>
    private (EclCharacter Who, CombatPage Page, ViewEntry Entry)? _lastView;
    /// <summary>The items screen the mouse cells ride, until the next prompt.</summary>
    private CombatPage? _itemsShown;
    private readonly Func<PlayerRequest, object?> _ask;
    /// <summary>
    /// Target of a click-to-walk in the aim menu, with the steps taken so far.
    /// </summary>
    private EclCharacter? _goal;
    private int _goalSteps;
    /// <summary>
    /// Cell of a click-to-walk in manual aim, with its step count.
    /// </summary>
    private (int, int)? _cursorGoal;
    private int _cursorSteps;
    /// <summary>Each character's last known square and icon size, for drawing a fall after the
    /// character has left the map.</summary>
    private readonly Dictionary<EclCharacter, (int, int)?> _lastSquare;
    private readonly Dictionary<EclCharacter, int> _lastSize;

    public const byte StartLineColour = 10;
    /// <summary>The most direction codes one flight path may hold.</summary>
    private const int FlightPathMax = 148;
    /// <summary>A flying object's cell, clamped at the screen (0..18).</summary>
    private const int FlightCellMax = 18;
    private const int AttackPoseMs = 100;
    private const int HitFrameMs = 70;
    private const int DamageSprite = 10;
    private const int EffectSprite = 9;
    /// <summary>
    /// The shortcut answers are negative so they never collide with a menu index.
    /// </summary>
    public const int AnswerQuickMagic = -10;
    public const int AnswerAllQuick = -11;
    public const int AnswerAltX = -12;

    public Func<ClientResources> Resources { get; set; } = () => new ClientResources();
    /// <summary>Whether the Amiga look's portraits are shown.</summary>
    public Func<bool> PortraitsOn { get; set; } = () => false;

    /// <summary>Walks one projectile's path from its start to its destination in thirds of a
    /// cell, drawing the flying frames on the way and scrolling the view after it when the
    /// trip does not fit on the screen.</summary>
    internal void Flight(FlightAnimation a)
    {
        if (a.Frames.Count == 0) return;
        int x = a.FromX, y = a.FromY, tx = a.ToX, ty = a.ToY;
        var path = new List<int>();
        // The line is walked on a grid three times finer than the map, so each path entry is one
        // third of a cell; a trip from (2,4) to (5,4) walks x from 6 to 15 in thirds.
        var line = CombatMap.LineWalk.Start(x * 3, y * 3, tx * 3, ty * 3);
        // At most FlightPathMax codes are kept, so a longer trip is cut there; code 8 closes a
        // line that ended normally.
        while (path.Count < FlightPathMax)
        {
            int px = line.Cx, py = line.Cy;
            bool more = line.Next();
            int code = more ? Direction(line.Cx - px, line.Cy - py) : 8;
            path.Add(code);
            if (!more) break;
        }
        int count = path.Count;
        // A path of fewer than two codes means start and destination coincide, so nothing flies.
        if (count < 2) return;
        int cx, cy;
        bool fits;
        // The view centre stays put when both ends are on screen. When the ends lie within six
        // cells of each other on both axes, it centres on their midpoint: (2,4) to (8,1) centres
        // on (5,3). Otherwise the object is followed and the view scrolled whenever it leaves the
        // screen.
        if (View.InView(x, y) && View.InView(tx, ty)) { cx = View.ViewX + 3; cy = View.ViewY + 3; fits = true; }
        else if (Math.Abs(tx - x) <= 6 && Math.Abs(ty - y) <= 6) { cx = x + (tx - x) / 2; cy = y + (ty - y) / 2; fits = true; }
        else { cx = View.ViewX + 3; cy = View.ViewY + 3; fits = false; }
        View.Scroll(cx, cy, 255, 8);
        int step = 0, wx = 0, wy = 0, frame = 0;
        while (true)
        {
            // The screen position is in thirds of a cell and is rebuilt from the map cell after
            // every scroll; wx and wy hold the thirds walked inside the current cell.
            int sx = (x - View.ViewX) * 3 + wx, sy = (y - View.ViewY) * 3 + wy;
            int lx = x, ly = y;
            bool gone = false;
            do
            {
                // Without a frame delay, only positions on a cell's row or column line are drawn.
                if (a.DelayMs > 0 || sx % 3 == 0 || sy % 3 == 0)
                {
                    DrawFlying(sx, sy, a.Frames[frame], a.DelayMs);
                    // The frames cycle, so a list of three frames repeats every three drawn
                    // positions.
                    if (++frame >= a.Frames.Count) frame = 0;
                }
                // Past the end of the path the code is 8, the no-step code.
                int dir = ++step < count ? path[step] : 8;
                int dx = CombatTables.DirDx[dir], dy = CombatTables.DirDy[dir];
                sx += dx; sy += dy;
                // Screen thirds run 0..FlightCellMax; stepping outside them ends this pass so the
                // view can be moved.
                if (sx < 0 || sx > FlightCellMax || sy < 0 || sy > FlightCellMax) gone = true;
                // The map cell and the scroll centre advance together each time three thirds are
                // walked on one axis, and the thirds counter restarts at zero.
                if (!gone && step < count) { wx += dx; wy += dy; if (Math.Abs(wx) == 3) { x += Math.Sign(wx); cx += Math.Sign(wx); wx = 0; } if (Math.Abs(wy) == 3) { y += Math.Sign(wy); cy += Math.Sign(wy); wy = 0; } }
            } while (step < count && !gone);
            if (step >= count) break;
            // On leaving the screen, the view is re-centred three cells past the object so it
            // re-enters at the opposite edge: with ViewX 10 and the object at x 16, the new centre
            // is 19 and the view starts at 16.
            if (Math.Sign(lx - x) != 0)
            {
                if (x >= View.ViewX + 6) cx = x + 3;
                else if (x <= View.ViewX) cx = x - 3;
            }
            if (Math.Sign(ly - y) != 0)
            {
                if (y >= View.ViewY + 6) cy = y + 3;
                else if (y <= View.ViewY) cy = y - 3;
            }
            View.Scroll(cx, cy, 255, 8);
            // When the whole trip was judged to fit, leaving the screen ends the animation with no
            // final scroll or final frame.
            if (fits) return;
        }
        // The destination is brought into view, and its frame is drawn there only when frames have
        // a delay.
        if (!View.InView(tx, ty)) View.Scroll(tx, ty, 3, 8);
        if (a.DelayMs > 0) DrawFlying((tx - View.ViewX) * 3, (ty - View.ViewY) * 3, a.Frames[frame], a.DelayMs);
    }

    /// <summary>The direction code whose cell change is this one step, or eight for none.</summary>
    private static int Direction(int dx, int dy)
    {
        // The step is reduced to its signs, so (3,-2) matches the same code as (1,-1).
        for (int i = 0; i < 8; i++)
            if (CombatTables.DirDx[i] == Math.Sign(dx) && CombatTables.DirDy[i] == Math.Sign(dy)) return i;
        return 8;
    }

    /// <summary>Shows one flying frame, with its mirror flag, for the frame's delay.</summary>
    private void DrawFlying(int c1, int c2, FlightFrame f, int ms)
    {
        // The second block is flagged by adding 128 to the block number; the frame is cleared
        // after its delay so it is never left on screen.
        View.Flying = (c1, c2, f.Block + (f.Second ? 128 : 0), f.Mirror);
        // With pauses off or no delay, the frame is set and cleared without any request to the
        // window thread.
        if (Pauses && ms > 0) _ask(new DelayRequest(TimeSpan.FromMilliseconds(ms)) { Chained = true, Animation = true });
        View.Flying = null;
    }

    /// <summary>Whether a friendly combatant carries effect 5, which changes how items are named.</summary>
    private bool Detect => View.Fight?.List.Any(m => m[FightRules.Hostile] == 0 && m.HasEffect(5)) == true;

    /// <summary>One item's name in the combat naming, capitalised for the Amiga look.</summary>
    private string ItemName(byte[] item) => AmigaView.Case(ItemNames.Compose(item, Resources().ItemWord, Detect).Trim());

    /// <summary>The spell's name (the catalogue's, else the number), capitalised.</summary>
    private string SpellLabel(int spell) => AmigaView.Case(SpellName(spell) ?? ("SPELL " + spell.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>The caster's memorised spells, grouped by level: the shown rows, the spell behind
    /// each row (zero for a level heading) and the heading rows.</summary>
    private (List<string> View, List<int> Map, HashSet<int> Headings) MemorisedList(EclCharacter c, Fight? fight)
    {
        var table = (fight?.Spells as FightSpells)?.Table;
        var view = new List<string>();
        var map = new List<int>();
        var headings = new HashSet<int>();
        int shownLevel = 0;
        // The character holds 21 memorised-spell slots; empty slots (0) and values of 128 or more
        // are left out of the list.
        for (int i = 0; i < 21; i++)
        {
            int spell = c[FightItemScreens.Spells + i];
            if (spell == 0 || spell >= 128) continue;
            // Levels come from the fight's spell table only for spell numbers up to 67. Without a
            // table, or beyond that, the spell counts as level 0 and gets no heading.
            int level = table != null && spell <= 67 ? table[spell].Level : 0;
            // A heading is added whenever the level differs from the previous row, so slots not
            // grouped by level show the same heading more than once.
            if (level != shownLevel)
            {
                headings.Add(view.Count);
                view.Add(AmigaView.Case(Resources().LevelName(level) ?? "LEVEL " + level.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                // Heading rows map to spell 0, which the callers read as "no spell on this row".
                map.Add(0);
                shownLevel = level;
            }
            view.Add("  " + SpellLabel(spell));
            map.Add(spell);
        }
        return (view, map, headings);
    }

    /// <summary>The spell book's paging controls.</summary>
    private ListPaging SpellPaging(int actions) => SpellLists.Paging(Text, false, actions - 1);

    /// <summary>Announces a cast: the caster's message, then the spell's name on the status line.</summary>
    private void SayCast(EclCharacter caster, int spell)
    {
        // The status line is cleared before the message so the old one is not shown during its
        // pause; the spell's name is set only afterwards.
        View.StatusLine = null;
        Say(caster, Text[CombatMsg.CastsASpell]);
        View.StatusLine = Text[CombatMsg.SpellLabel].Trim() + SpellLabel(spell);
    }

    /// <summary>Announces a cast unless the same cast was already announced.</summary>
    private void Announce(EclCharacter caster, int spell)
    {
        // A cast already announced when it was chosen or aimed is skipped once. The record is
        // consumed, so a later cast of the same spell is announced again.
        if (_announced is (var who, var cast) && who == caster && cast == spell) { _announced = null; return; }
        SayCast(caster, spell);
    }

    /// <summary>An item used mid-round: the user's message, the item on the status line, a pause
    /// and the message window cleared.</summary>
    private void ItemUsed(EclCharacter user, byte[] item)
    {
        View.Page = null; View.Mode = CombatMode.Watch;
        PrintCreatureMessage(user, Text[CombatMsg.UsesAnItem], 10, false);
        View.StatusLine = Text[CombatMsg.ItemLabel] + ItemName(item);
        Pause(MessageMs);
        ClearMessageWindow();
    }

    /// <summary>One spell event's message.</summary>
    private void SpellEvent(EclCharacter who, int spell, EffectEvent e)
    {
        if (e == EffectEvent.Prepare) { Say(who, Text[CombatMsg.BeginsCasting]); return; }
        // Spell 3's effect event shows the healed line instead of the catalogue message.
        if (e == EffectEvent.Effect && spell == 3) { Say(who, HealedWords(who)); return; }
        // Events with no message mapping print nothing.
        if (CombatText.SpellMessage(e) is not var (message, fire)) return;
        var line = Text[message];
        // A message flagged to fire is shown as a spell hit, with its flash and sound, instead of
        // a plain message.
        if (fire) { ShowHit(who, line, true); return; }
        if (e == EffectEvent.Fear)
        {
            if (View.Fight?.Spells is FightSpells fs)
            {
                View.Page = null; View.Mode = CombatMode.Watch;
                // The newest cloud's cells are held on screen while the message shows.
                var cloud = fs.Effects.Clouds.LastOrDefault();
                if (cloud != null)
                    foreach (int j in Enumerable.Range(1, 4).Where(i => cloud.Used[i]))
                        (View.HeldGround ??= new()).TryAdd(cloud.Cell(j), cloud.Shown[j]);
                PrintCreatureMessage(who, line, 10, false);
                // The held cloud cells are released as soon as the message is printed, before the
                // pause.
                View.HeldGround = null;
                // After the message the view is brought to the spell's aim point.
                View.Scroll(fs.Aim.Item1, fs.Aim.Item2, 255, 8);
                Pause(MessageMs);
                ClearMessageWindow();
                return;
            }
        }
        // Without the fight's own spell handler, a fear message falls back to a plain message.
        Say(who, line);
    }

    /// <summary>One monster turn's AI notice: the intervention and magic notices on the page
    /// line, the rest as the creature's own message.</summary>
    internal void AiSays(EclCharacter who, AiMessage m)
    {
        if (m is AiMessage.GodsIntervene or AiMessage.AllowMagic or AiMessage.DenyMagic)
        {
            PageSay(Text[m == AiMessage.AllowMagic ? CombatMsg.AiMagicOn : m == AiMessage.DenyMagic ? CombatMsg.AiMagicOff : CombatMsg.GodsIntervene]); return;
        }
        var msg = m switch
        {
            AiMessage.Flee => CombatMsg.FleesInPanic,
            AiMessage.ForcedFlee => CombatMsg.ForcedToFlee,
            AiMessage.Surrender => CombatMsg.Surrenders,
            _ => CombatMsg.AiMagicOff,
        };
        // A surrender first brings the view to the creature so the message is read at her square.
        if (m == AiMessage.Surrender) StatusChangeScroll(who);
        Say(who, Text[msg]);
    }

    /// <summary>Scrolls the view to the character's square.</summary>
    private void StatusChangeScroll(EclCharacter who)
    {
        if (Square(who) is (var sx, var sy)) View.Scroll(sx, sy, 3, 8);
    }

    /// <summary>The full view page for one character: portrait, sheet, items and purse.</summary>
    private CombatPage ViewPage(EclCharacter c)
    {
        var page = new CombatPage { FrameRows = new[] { 0, 23 }, HintRow = 19, Portrait = AmigaView.Portrait(c, PortraitsOn()) };
        byte[]? wear = null, spare = null;
        if (View.Fight is { } fight)
        {
            // Slots 0 and 2 of the equipment list are the ones the sheet takes as worn and spare.
            var eq = FightRules.Equipment(c, fight.Items);
            (wear, spare) = (eq[0], eq[2]);
        }
        var sheet = CombatSheet.Build(Resources(), c, wear, spare, i => AmigaView.Case(ItemNames.Compose(i, Resources().ItemWord, Detect).Trim()), WeaponSetQol.Spare(c, wear, View.Fight?.Items));
        page.Texts.AddRange(AmigaView.Sheet(sheet, c, page.AmigaTexts));
        return page;
    }

    /// <summary>One view entry's menu word.</summary>
    private string ViewWord(ViewEntry e) => e == ViewEntry.Rename ? AmigaView.RenameWord ?? "RENAME" : (Text[e switch { ViewEntry.Items => CombatMsg.ViewItems, ViewEntry.Spells => CombatMsg.ViewSpells, ViewEntry.Trade => CombatMsg.ViewTrade, ViewEntry.Drop => CombatMsg.ViewDrop, _ => CombatMsg.ViewExit }]).Trim();

    /// <summary>Whether a screen cell is in the view page's money box.</summary>
    private static bool InMoneyBox(int col, int row) => col >= 12 && col <= 26 && row >= 7 && row <= 14;

    /// <summary>A view page after money changed: the money box a fresh page builds over the
    /// previous page, the rest of the previous page kept.</summary>
    private CombatPage MoneyRedrawn(EclCharacter c, CombatPage old)
    {
        var page = new CombatPage { FrameRows = old.FrameRows, HintRow = old.HintRow, Portrait = old.Portrait };
        page.AmigaTexts.AddRange(old.AmigaTexts);
        // Texts are sorted by their first cell. Old ones outside columns 12..26 and rows 7..14 are
        // kept, and only a fresh page's texts inside that box replace the rest.
        page.Texts.AddRange(old.Texts.Where(t => !InMoneyBox(t.Item1, t.Item2)));
        // A whole page is built only to take its money box; everything else on it is discarded.
        page.Texts.AddRange(ViewPage(c).Texts.Where(t => InMoneyBox(t.Item1, t.Item2)));
        return page;
    }

    /// <summary>The combat view prompt: one character's full page with the view entries below it.
    /// Renaming and the spell list return to the prompt; any other entry is answered.</summary>
    public GoldBox.Core.Game.ViewEntry ChooseView(EclCharacter c, IReadOnlyList<GoldBox.Core.Game.ViewEntry> entries)
    {
        // Marks the item screen as opened from the view, so its page is built in that mode and its
        // list starts at the first row.
        _fromView = true;
        _itemRow = 0;
        // The cached page is reused only when the last view was of this same character and the
        // entry answered then does not call for a redraw.
        bool redraw = _lastView is not (var who, _, var was) || who != c || FightItemScreens.RedrawsViewPage(was);
        while (true)
        {
            // After a drop only the money box is rebuilt; any other entry reuses the cached page
            // as it was.
            View.Page = !redraw && _lastView is (_, var old, var entry) ? (entry == ViewEntry.Drop ? MoneyRedrawn(c, old) : old) : ViewPage(c);
            // Every later pass rebuilds the page unless the entry just handled sets this back.
            redraw = true;
            View.Mode = CombatMode.Page;
            var choices = AmigaView.Entries(entries, c);
            int last = choices.Count - 1;
            var words = new List<string>();
            words.AddRange(choices.Select(ViewWord));
            var a = Ask(new PageRequest(words, Text[CombatMsg.ViewPrompt].Trim(), last) { SharedHighlight = true }) as ListAnswer;
            // A missing, negative or out-of-range answer counts as EXIT.
            var picked = a is { Action: >= 0 } && a.Action < choices.Count ? choices[a.Action] : ViewEntry.Exit;
            // EXIT drops the cache, so the next view prompt always builds a fresh page.
            _lastView = picked == ViewEntry.Exit ? null : (c, View.Page, picked);
            switch (picked)
            {
                case ViewEntry.Rename:
                    // Names are capped at 15 characters and kept as typed; a cancelled entry keeps
                    // the old name.
                    if (Ask(new TextRequest(AmigaView.RenamePrompt(c), false, 15) { KeepsCase = true }) is string name) c.Name = name;
                    // The page shown before renaming is reused on the next pass.
                    redraw = false;
                    continue;
                case ViewEntry.Spells:
                    ShowMemorised(c);
                    // Stats are recalculated after the spell list, before the page is rebuilt.
                    View.Fight?.RecalculateStats(c);
                    continue;
                default:
                    return picked;
            }
        }
    }

    /// <summary>The view screen's spell list: every memorised spell, read only, left with EXIT.</summary>
    private void ShowMemorised(EclCharacter c)
    {
        var (view, _, headings) = MemorisedList(c, View.Fight);
        View.Page = null;
        View.Mode = CombatMode.Spell;
        Ask(new ListRequest(new[] { new ListLine(Name(c), NameColour(c), 1) }, view, new[] { ViewWord(ViewEntry.Exit) }, 0, 5, FlightCellMax)
        {
            Labels = headings,
            Paging = SpellPaging(1),
            Spell = SpellLists.Layout(c, Resources().Texts, Msg.InMemory, false),
        });
    }

    /// <summary>One entry's prompt word (the item screen's own words, the screen's fallbacks).</summary>
    private string ItemsWord(ItemsEntry e) => ItemsPages.Word(Text, e);

    /// <summary>The items screen page; the lit mouse cells carry over when the page shown is the
    /// items screen last built.</summary>
    private CombatPage ItemsPage(EclCharacter c, IReadOnlyList<byte[]> items)
    {
        // The lit mouse cells are passed on only when the page on screen is the very object last
        // built here; any other page starts with none.
        return ItemsPages.Build(Text, c, items, ItemName, _itemRow, !_fromView, View.Page is { } p && ReferenceEquals(p, _itemsShown) ? p.ListCells : null, WeaponSetQol.On ? it => WeaponSetQol.MarkLetter(c, it, View.Fight?.Items) : null);
    }

    /// <summary>The combat items screen: the item list with the entry words below it.</summary>
    public ItemChoice ChooseItem(EclCharacter c, IReadOnlyList<ItemsEntry> entries, IReadOnlyList<byte[]> items)
    {
        int last = entries.Count - 1;
        while (true)
        {
            var page = _itemsShown = ItemsPage(c, items);
            View.Page = page;
            View.Mode = CombatMode.Page;
            var words = new List<string>();
            words.AddRange(entries.Select(ItemsWord));
            var a = Ask(new PageRequest(words, null, last) { WeaponMarks = WeaponSetQol.On }) as ListAnswer;
            // A weapon-set marker key re-groups the list on the held tag, so the rows and letters
            // are rebuilt before the screen is shown again.
            if (a is { } && WeaponSetQol.IsMarkAction(a.Action)) { _itemRow = a.Row; if (a.Row >= 0 && a.Row < items.Count && View.Fight is { } f) WeaponSetQol.Apply(c, items[a.Row], a.Action, f.Items); continue; }
            // Any answer that is not one of the entries closes the screen as EXIT and forgets the
            // shown page.
            if (a == null || a.Action < 0 || a.Action >= entries.Count) { _itemsShown = null; return new(ItemsEntry.Exit, null); }
            // The row is kept so the next items screen opens on the same item.
            _itemRow = a.Row;
            // The row may be out of range; the entry is then answered with no item.
            var it = a.Row >= 0 && a.Row < items.Count ? items[a.Row] : null;
            var chosen = entries[a.Action];
            // The shown page is forgotten on EXIT, and on using an item whose byte 52 is nonzero
            // when it is usable or no fight is attached. Otherwise the next items screen keeps its
            // lit mouse cells.
            if (chosen == ItemsEntry.Exit || (chosen == ItemsEntry.Use && it is { } && it[52] != 0 && !(View.Fight is { } ff && !FightSpells.IsUsable(ff.Items, it)))) _itemsShown = null;
            return new(chosen, it);
        }
    }

    /// <summary>The drop confirmation inside the item screen: the item's "gone forever" line,
    /// then the yes/no prompt.</summary>
    public bool ConfirmDrop(EclCharacter c, byte[] item)
    {
        var page = View.Page;
        if (page != null)
        {
            var box = new TextWindow { Typed = TypeDelay, WordTyped = WordDelay };
            page.Box = box;
            // The list's selection is hidden while the question is open and restored whatever the
            // answer.
            page.ShowSelection = false;
            // The warning is printed in rows 21..22 of the page's own box, in pen 14 when the look
            // gives none.
            box.PrintIn(1, 21, 38, 22, Text[CombatMsg.Your] + ItemName(item) + " " + Text[CombatMsg.GoneForever].Trim(), true, (byte)(AmigaView.ItemBoxPen ?? 14));
        }
        // The default highlight is NO (index 1).
        bool yes = AskYesNo(Text[CombatMsg.DropIt], 1);
        if (page != null) { page.Box = null; page.ShowSelection = true; }
        return yes;
    }

    /// <summary>The scroll loss confirmation inside the item screen: the character's name and the
    /// scribe warning, then the yes/no prompt.</summary>
    public bool ConfirmLoseScroll(EclCharacter c, byte[] scroll)
    {
        var page = View.Page;
        if (page != null)
        {
            var box = new TextWindow { Typed = TypeDelay, WordTyped = WordDelay };
            page.Box = box;
            page.ShowSelection = false;
            var head = Name(c);
            box.Put(21, 1, head, NameColour(c));
            // The warning continues on the name's row, one column past the name.
            box.MoveTo(2 + head.Length, 21);
            box.PrintIn(1, 21, 38, 22, Text[CombatMsg.ScribeWarning], false, (byte)(AmigaView.ItemBoxPen ?? 14));
        }
        bool yes = AskYesNo(Text[CombatMsg.OkayToLose], 1);
        if (page != null) { page.Box = null; page.ShowSelection = true; }
        return yes;
    }

    /// <summary>A yes/no prompt over the current screen, keeping the view's mode.</summary>
    private bool AskYesNo(string prompt, int highlighted)
    {
        var words = Text.Words(CombatMsg.YesNo);
        // With fewer than two catalogue words, the built-in YES/NO pair is used.
        if (words.Count < 2) words = new[] { "YES", "NO" };
        // The view mode is saved and restored so the item page stays up after the answer.
        var mode = View.Mode;
        var r = Ask(new ChoiceRequest(null, words, false, 1) { MenuPrompt = prompt, Selected = highlighted });
        View.Mode = mode;
        // Only answer 0 is yes; a cancel or any other answer is no.
        return r is int c && c == 0;
    }

    /// <summary>
    /// Maps an item notice to its catalogue line; AlreadyUsing appends the item's name when one is
    /// given.
    /// </summary>
    public void Notice(ItemNotice notice, EclCharacter c, byte[]? item)
    {
        var msg = notice switch
        {
            ItemNotice.MustBeReadied => Text[CombatMsg.MustBeReadied],
            ItemNotice.MustBeUnreadied => Text[CombatMsg.MustBeUnreadied],
            ItemNotice.CannotHalve => Text[CombatMsg.CannotHalve],
            ItemNotice.Cursed => Text[CombatMsg.Cursed],
            ItemNotice.WrongClass => Text[CombatMsg.WrongClass],
            ItemNotice.AlreadyUsing => Text[CombatMsg.AlreadyUsing] + (item == null ? "" : ItemName(item)),
            ItemNotice.HandsFull => Text[CombatMsg.HandsFull],
            _ => "NOT IN THIS BUILD YET",
        };
        PageSay(msg.Trim());
    }

    /// <summary>A notice on the combat page's message line, held for the message pause.</summary>
    private void PageSay(string text)
    {
        // The move prompt is cleared first, and the message line is emptied after the pause so the
        // notice never outlives it. With pauses off the notice is set and cleared at once.
        View.MovePrompt = null;
        View.PageMessage = text;
        if (Pauses) Ask(new DelayRequest(TimeSpan.FromMilliseconds(MessageMs)));
        View.PageMessage = null;
    }

    /// <summary>The combat scribe screen: the caster's spells of the scroll's class (see
    /// <see cref="CampSpells.ScrollList"/>), a pending cast marked with *, EXIT to cancel.</summary>
    public int ChooseScrollSpell(EclCharacter c, byte[] scroll)
    {
        // The fight's spell table is preferred, else the resources' one. With neither, or an empty
        // list, 0 is returned without a screen.
        var table = (View.Fight?.Spells as FightSpells)?.Table ?? Resources().Spells;
        if (table == null) return 0;
        var list = CampSpells.ScrollList(table, c, scroll, Resources().ItemSlot(scroll));
        if (list.Count == 0) return 0;
        var choices = new List<string>();
        var map = new List<int>();
        var headings = new HashSet<int>();
        foreach (var row in list)
        {
            if (row.HeadingLevel is { } l)
            {
                headings.Add(choices.Count);
                choices.Add(AmigaView.Case(Resources().LevelName(l) ?? "LEVEL " + l.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                map.Add(0);
            }
            // A pending cast is marked with " *" in place of the two-space indent, keeping the
            // columns aligned.
            choices.Add((row.Pending ? " *" : "  ") + SpellLabel(row.Spell));
            map.Add(row.Spell);
        }
        var page = View.Page;
        View.Page = null;
        View.Mode = CombatMode.Spell;
        var cast = Word(FightCommand.Cast);
        var exit1 = Text.Words(CombatMsg.AimCenterExit).ElementAtOrDefault(1) ?? "EXIT";
        var a = Ask(new ListRequest(
            new[] { new ListLine(Name(c), NameColour(c), 1) },
            choices, new[] { cast, exit1 }, 1, 5, FlightCellMax)
        { RowActions = new HashSet<int> { 0 }, Labels = headings, Paging = SpellPaging(2), Spell = SpellLists.Layout(c, Resources().Texts, Msg.OnScroll, true), Grey = true }) as ListAnswer;
        View.Page = page; // the scribe's spell list closes back into the item screen's own page
        View.Mode = CombatMode.Page;
        // Only CAST on a real row returns a spell; a heading row maps to 0, the same as a cancel.
        if (a == null || a.Action != 0 || a.Row < 0 || a.Row >= map.Count) return 0;
        return map[a.Row];
    }

    /// <summary>The aim for a magic item's spell, run through the open combat menu of the item's
    /// user; null when the user has no open menu or the aim is cancelled.</summary>
    public (IReadOnlyList<EclCharacter> Targets, (int X, int Y)? Where)? AimItem(Fight fight, EclCharacter user, int spell)
    {
        // The aim runs through the open menu only when that menu belongs to the item's user,
        // compared by reference.
        if (_menu is not { } menu || !ReferenceEquals(menu.Creature, user)) return null;
        View.Page = null;
        View.Mode = CombatMode.Menu;
        var (aimed, targets, where) = menu.AimSpell(spell);
        if (!aimed) return null;
        return (targets, where);
    }

    public CombatChooser(Func<PlayerRequest, object?> ask, CombatView view)
    {
        _ask = ask;
        View = view;
        Text = new CombatText();
        SpellName = _ => null;
        Pauses = true;
        Typing = () => true;
        // Characters are keyed by reference, so two characters that compare equal still keep
        // separate squares.
        _lastSquare = new Dictionary<EclCharacter, (int, int)?>(ReferenceEqualityComparer.Instance);
        _lastSize = new Dictionary<EclCharacter, int>(ReferenceEqualityComparer.Instance);
    }

    public CombatView View { get; }
    public CombatText Text { get; set; }
    public Func<int, string?> SpellName { get; set; }
    /// <summary>Held-hit pauses: <c>false</c> keeps a testing smoke run fast.</summary>
    public bool Pauses { get; set; }
    /// <summary>Whether text is typed out character by character.</summary>
    public Func<bool> Typing { get; set; }

    public void Attach(Fight fight)
    {
        View.Fight = fight;
        View.Mode = CombatMode.Watch;
        // The view starts at the arena's stored origin.
        if (fight.Map is CombatMap cm) { View.ViewX = cm.Arena.ViewX; View.ViewY = cm.Arena.ViewY; }
        if (fight.Controller is MenuController mc)
        {
            // The controller takes the view's game speed and Detach copies it back, so a change
            // made during the fight outlives it.
            mc.GameSpeed = View.Speed;
            var handler = (fight.Controller.Ai as MonsterAi)?.ItemHandler;
            mc.WeaponSets = () => WeaponSetQol.Current(ws =>
            {
                ws.ItemHandler = handler;
                ws.Notice = (c, n, item) => Notice(n, c, item);
                ws.PanelRedrawn = c => ShowPanel(c);
            });
        }
        fight.TurnStarted = TurnStarted;
        fight.TurnEnded = TurnEnded;
        fight.AimCellRedrawn = AimCellRedrawn;
        fight.AimEnded = AimEnded;
        fight.RoundViewRedrawn = RoundViewRedrawn;
        fight.AttackStarting = AttackStarting;
        fight.AiAttackAimed = AiAttackAimed;
        fight.AiMoveStarting = Stepping;
        fight.DefenderTurned = DefenderTurned;
        fight.AttackPanel = AttackPanel;
        fight.AttackPosed = AttackPosed;
        fight.AttackMade = AttackMade;
        fight.State.AttackMessage = AttackMessage;
        fight.State.AttackEnd = AttackEnd;
        // While this is set the front end plays the fall itself, and Downed cues its sound only
        // then.
        fight.State.FrontEndPlaysDowned = true;
        fight.State.FleeMessage = FleeMessage;
        fight.State.Flight = Flight;
        fight.State.Posed = Posed;
        fight.PartyMemberDying = () => PageSay(Text[CombatMsg.TeammateDying]);
        fight.PanelShown = c => ShowPanel(c);
        fight.Guarded = _ => PageSay(Text[CombatMsg.Guarding]);
        // Every step is wrapped so the move line is updated before the step is taken.
        fight.Moves = new ShownMoves(fight.Moves, Stepping);
        fight.StepDrawing = StepDrawing;
        fight.StepDrawn = Stepped;
        fight.GuardAttacking = GuardAttacking;
        if (fight.Spells is FightSpells fs)
        {
            fs.Announce = Announce;
            fs.CastDone = CastDone;
            fs.ItemUsed = ItemUsed;
            // Events are added, not assigned, and Detach removes them; attaching twice without
            // detaching would print each message twice.
            fs.Event += SpellEvent;
            fs.Effects.Event += EffectMessage;
        }
        if (fight.Controller is MenuController menu && menu.Ai is MonsterAi ai)
        {
            ai.Message = AiSays;
            ai.Starting = _ => { View.MovePrompt = null; View.Row24Written(); ClearMessageWindow(); };
            ai.PanelRedrawn = c => ShowPanel(c);
            ai.ReadyNotice = (c, n, item) => Notice(n, c, item);
        }
        // The panel types its text with the speed-paced delays.
        View.Panel.Typed = TypeDelay;
        View.Panel.WordTyped = WordDelay;
    }

    /// <summary>The pre-battle countdown: a blank pause at game speeds 1..9, then the
    /// battle-begins line.</summary>
    public void BattleBegins()
    {
        if (!Pauses) return;
        // The blank pause is 225 ms per speed step, 900 ms at speed 4; speed 0 and speeds above 9
        // skip it.
        if (View.Speed is > 0 and <= 9)
            _ask(new DelayRequest(TimeSpan.FromMilliseconds(225 * View.Speed)) { BottomLine = ("", 10) });
        // A zero delay just shows the battle-begins line.
        _ask(new DelayRequest(TimeSpan.Zero) { BottomLine = (Text[CombatMsg.BattleBegins], 10) });
    }

    /// <summary>The pause after each typed character.</summary>
    private void TypeDelay()
    {
        // 10 ms per character per speed step, 30 ms at speed 3; nothing at speed 0 or with typing
        // off.
        if (View.Speed > 0 && Pauses && Typing())
            _ask(new DelayRequest(TimeSpan.FromMilliseconds(10 * View.Speed)) { Chained = true });
    }

    /// <summary>The pause after each typed word in the Amiga look.</summary>
    private void WordDelay()
    {
        if (View.Speed > 0 && Pauses)
            _ask(new DelayRequest(TextWindow.AmigaWordDelay(View.Speed)) { Chained = true });
    }

    public void Detach(Fight fight)
    {
        if (fight.Controller is MenuController mc)
        {
            View.Speed = mc.GameSpeed;
            mc.WeaponSets = null;
        }
        fight.TurnStarted = null; fight.TurnEnded = null; fight.RoundViewRedrawn = null; fight.AimCellRedrawn = null; fight.AimEnded = null; fight.AttackStarting = null; fight.AiAttackAimed = null;
        fight.AiMoveStarting = null; fight.DefenderTurned = null; fight.AttackPanel = null; fight.AttackPosed = null; fight.AttackMade = null; fight.State.AttackMessage = null; fight.State.AttackEnd = null; fight.State.FrontEndPlaysDowned = false; fight.State.FleeMessage = null;
        fight.State.Flight = null;
        fight.State.Posed = null;
        fight.PartyMemberDying = null; fight.Guarded = null; fight.StepDrawing = null; fight.StepDrawn = null; fight.GuardAttacking = null; fight.PanelShown = null;
        if (fight.Spells is FightSpells spells) { spells.Announce = null; spells.CastDone = null; spells.ItemUsed = null; spells.Event -= SpellEvent; spells.Effects.Event -= EffectMessage; }
        if (fight.Controller is MenuController menu && menu.Ai is MonsterAi ai) { ai.Message = null; ai.PanelRedrawn = null; ai.ReadyNotice = null; }
        // The per-fight state is reset so nothing carries into the next fight.
        _menu = null;
        _announced = null;
        _goal = null;
        _cursorGoal = null;
        View.Panel.Typed = null;
        View.Panel.WordTyped = null;
        View.Clear();
    }

    /// <summary>The fight's step control wrapped so that every step is announced first.</summary>
    public sealed class ShownMoves : IFightMoves
    {
        private readonly Action<EclCharacter> _stepping;
        public IFightMoves Inner { get; }
        public ShownMoves(IFightMoves inner, Action<EclCharacter> stepping) => (Inner, _stepping) = (inner, stepping);
        public StepResult Step(Fight fight, EclCharacter c, int direction)
        {
            // Announced before the inner step runs, so the move line shows the moves as they stand
            // before this step.
            _stepping(c);
            return Inner.Step(fight, c, direction);
        }
        public bool Flee(Fight fight, EclCharacter c) => Inner.Flee(fight, c);
    }

    /// <summary>The character's square on the combat map, or null when off it.</summary>
    private (int, int)? Square(EclCharacter c) => View.Fight?.Map is CombatMap m && m.OnMap(c) ? m.Position(c) : null;

    /// <summary>The character's icon size on the combat map, or 1 when off it.</summary>
    private int IconSize(EclCharacter c) => View.Fight?.Map is CombatMap m && m.OnMap(c) ? m.IconSize(c) : 1;

    /// <summary>Stores every placed combatant's square and icon size.</summary>
    private void Remember()
    {
        if (View.Fight is not { } fight) return;
        foreach (var c in fight.List)
            if (Square(c) is { } square)
            {
                // Only characters still on the map overwrite their entry, so one who has left
                // keeps her last square and size for Downed.
                _lastSquare[c] = square;
                _lastSize[c] = IconSize(c);
            }
    }

    /// <summary>Scrolls the view to the character's square, with the cursor on her icon when asked.</summary>
    private void Centered(EclCharacter c, int delta, bool cursor)
    {
        if (Square(c) is (var sx, var sy)) View.Scroll(sx, sy, delta, 8, cursor ? IconSize(c) : null);
    }

    /// <summary>The character's panel; with typing on, the readied weapon's name is typed out
    /// word by word (Amiga look) or cell by cell.</summary>
    private void ShowPanel(EclCharacter c, bool type = true)
    {
        View.Panel.Clear();
        View.ShowLines(c);
        View.WeaponTyped = null;
        // The weapon name is typed only when typing is asked for, the speed is nonzero and pauses
        // are on.
        if (!type || View.Speed == 0 || !Pauses || View.Fight is not { } fight) return;
        var weapon = FightRules.Equipment(c, fight.Items)[0];
        if (weapon == null) return;
        // The Amiga look reveals the name a word at a time; the plain look reveals it a cell at a
        // time, at 10 ms per cell per speed step.
        if (AmigaView.On)
        {
            foreach (int shown in WeaponWords(ItemNames.Compose(weapon, Resources().ItemWord, false)))
            {
                View.WeaponTyped = shown;
                _ask(new DelayRequest(TextWindow.AmigaWordDelay(View.Speed)) { Chained = true });
            }
            View.WeaponTyped = null;
            return;
        }
        if (!Typing()) return;
        int cells = WeaponCells(ItemNames.Compose(weapon, Resources().ItemWord, false));
        for (int i = 1; i <= cells; i++)
        {
            View.WeaponTyped = i;
            _ask(new DelayRequest(TimeSpan.FromMilliseconds(10 * View.Speed)) { Chained = true });
        }
        View.WeaponTyped = null;
    }

    /// <summary>The printed-cell counts after each word of the weapon's name in the panel's box.</summary>
    internal static List<int> WeaponWords(string name)
    {
        var box = new TextWindow(23, 7, 38, 9) { Amiga = true };
        var shown = new List<int>();
        // Printed is recorded after each word, giving one count per word of the name.
        box.WordTyped = () => shown.Add(box.Printed);
        box.PrintIn(23, 7, 38, 9, name, true, DamageSprite);
        return shown;
    }

    /// <summary>The number of cells the weapon's name fills in the panel's box.</summary>
    internal static int WeaponCells(string name)
    {
        var box = new TextWindow(23, 7, 38, 9);
        box.PrintIn(23, 7, 38, 9, name, true, DamageSprite);
        int count = 0;
        // Counts the nonblank cells of rows 7..9, columns 23..38, the same box the panel prints
        // the name in.
        for (int row = 7; row <= 9; row++)
            for (int col = 23; col <= 38; col++)
                if (box.Cell(row, col).Item1 != 0) count++;
        return count;
    }

    private void CastDone(EclCharacter caster)
    {
        ClearMessageWindow();
        View.StatusLine = null;
    }

    /// <summary>One character placed: the view brought to her, the cursor on her square removed
    /// and her ground redrawn.</summary>
    private void Posed(EclCharacter c)
    {
        if (Square(c) is not (var sx, var sy)) return;
        if (!WhollyInView(c)) View.Scroll(sx, sy, 3, 8);
        // A cursor on her square is dropped so redrawing her ground does not leave it behind.
        if (View.Cursor is (var ex, var ey) && ex == sx && ey == sy) View.Cursor = null;
        View.GroundRedrawn(Footprint(c));
        View.Copied();
    }

    /// <summary>One character's turn: the view centred on her and her panel shown; an automatic
    /// turn is watched.</summary>
    internal void TurnStarted(EclCharacter c)
    {
        // Squares are stored before anything moves, for a fall later in the turn.
        Remember();
        View.Page = null;
        // A cast announced in an earlier turn is forgotten so it is announced again.
        _announced = null;
        View.Current = c;
        View.HitMarker = null;
        View.Attacking.Clear();
        View.StatusLine = null;
        Centered(c, 2, true);
        // The weapon name is typed out only on automatic turns.
        ShowPanel(c, c[CombatRules.AutoCombat] != 0);
        if (c[CombatRules.AutoCombat] != 0)
        {
            View.Mode = CombatMode.Watch;
            // An automatic turn gets one animation frame so the view is shown before the AI acts.
            Frame();
        }
    }

    /// <summary>One character's turn ending: a cursor or held ground on her square is marked as
    /// drawn over.</summary>
    internal void TurnEnded(EclCharacter c)
    {
        if (Square(c) is not (var sx, var sy)) return;
        // A covered cursor or held ground is only marked; the view decides when to draw it again.
        if (View.Cursor is (var cx, var cy) && cx == sx && cy == sy) View.CursorDrawnOver = true;
        if (View.HeldGround is { } held && held.ContainsKey((sx, sy))) View.GroundDrawnOver.Add((sx, sy));
    }

    /// <summary>An aim cell redrawn: a cursor on the character's square is marked as drawn over.</summary>
    internal void AimCellRedrawn(EclCharacter c)
    {
        if (Square(c) is (var sx, var sy) && View.Cursor is (var cx, var cy) && cx == sx && cy == sy) View.CursorDrawnOver = true;
    }

    internal void AimEnded(EclCharacter c) => View.StatusLine = null;

    /// <summary>The attacker's footprint cells on the combat map.</summary>
    private List<(int, int)> Footprint(EclCharacter c)
    {
        if (View.Fight?.Map is not CombatMap m || !m.OnMap(c)) return new List<(int, int)>();
        return FootprintAt(m.Position(c), m.IconSize(c));
    }

    /// <summary>The footprint cells of an icon of the given size at a square.</summary>
    private List<(int, int)> FootprintAt((int X, int Y) at, int size)
    {
        var cells = new List<(int, int)>();
        if (View.Fight?.Map is not CombatMap m) return cells;
        int dx = 0, dy = 0;
        for (int i = 0; i < 4; i++)
            if (m.Tables.IconCell(size, i, ref dx, ref dy))
                cells.Add((at.X + dx, at.Y + dy));
        return cells;
    }

    /// <summary>Redraws the round's view where it stands.</summary>
    internal void RoundViewRedrawn()
    {
        View.Scroll(View.ViewX + 3, View.ViewY + 3, 255, 8);
    }

    /// <summary>An automatic mover's step: the moves left shown on the move line.</summary>
    private void Stepping(EclCharacter c)
    {
        if (c[CombatRules.AutoCombat] != 0 && View.Fight is { } fight)
            View.MovePrompt = Text[CombatMsg.AiMoveLeft] + (fight.Record(c)[6] / 2).ToString(System.Globalization.CultureInfo.InvariantCulture) + " ";
    }

    /// <summary>One step about to draw: the hit marker and a cursor on the old square removed
    /// and the ground under the mover redrawn.</summary>
    private void StepDrawing(EclCharacter c, (int X, int Y) to)
    {
        View.HitMarker = null;
        if (Square(c) is not (var sx, var sy)) return;
        // Only an automatic mover heading off screen is scrolled to first.
        if (c[CombatRules.AutoCombat] != 0 && !View.InView(to.X, to.Y)) View.Scroll(sx, sy, 2, 8);
        if (View.Cursor is (var cx, var cy) && cx == sx && cy == sy) View.Cursor = null;
        View.GroundRedrawn(Footprint(c));
    }

    /// <summary>One step drawn: the view follows the mover, an automatic one a frame at a time.</summary>
    private void Stepped(EclCharacter c, (int X, int Y) from)
    {
        Remember();
        if (Square(c) is not (var sx, var sy)) return;
        bool auto = c[CombatRules.AutoCombat] != 0;
        View.Scroll(sx, sy, auto ? 3 : 1, 8);
        // An automatic mover also gets one animation frame per step.
        if (auto) Frame();
    }

    /// <summary>A guard's attack: the view brought to the mover.</summary>
    private void GuardAttacking(EclCharacter mover)
    {
        if (Square(mover) is (var sx, var sy)) View.Scroll(sx, sy, 2, 8);
    }

    private static string Name(EclCharacter c) => AmigaView.Case(c.Name);

    /// <summary>The colour a character's name is written in: out of play, hostile or friendly.</summary>
    public static byte NameColour(EclCharacter c)
    {
        // Out of play wins over side: colour 12, then 14 for hostile value 1, then 11 for anything
        // else.
        if (c[FightRules.InPlay] == 0) return 12;
        return c[FightRules.Hostile] == 1 ? (byte)14 : (byte)11;
    }

    /// <summary>One creature message in the panel: the region cleared from the row down, the
    /// name, the text wrapped below it, and optionally the message pause and clear.</summary>
    private void PrintCreatureMessage(EclCharacter? c, string text, int row, bool pause, byte? nameColour = null)
    {
        var panel = View.Panel;
        // Everything from the given row down to row 21 in columns 23..38 is cleared first. The
        // name takes the given row and the text starts one row below.
        panel.ClearRect(23, row, 38, 21);
        if (c != null) panel.Put(row, 23, Name(c), nameColour ?? NameColour(c));
        panel.PrintIn(23, row + 1, 38, 21, text, true, DamageSprite);
        if (pause)
        {
            Pause(MessageMs);
            ClearMessageWindow();
        }
    }

    private void ClearMessageWindow() => View.Panel.ClearRect(23, 10, 38, 21);

    private string HealedWords(EclCharacter c) => Text[c[283] == c[50] ? CombatMsg.FullyHealed : CombatMsg.PartiallyHealed];

    /// <summary>A creature's message over the watched combat screen, with the message pause.</summary>
    private void Say(EclCharacter? who, string text)
    {
        View.Page = null;
        View.Mode = CombatMode.Watch;
        PrintCreatureMessage(who, text, 10, true);
    }

    internal void AttackStarting(EclCharacter attacker, EclCharacter defender) { Remember(); View.Page = null; View.Mode = CombatMode.Watch; }

    /// <summary>An AI attack aimed: the view scrolled at the attacker toward the defender.</summary>
    internal void AiAttackAimed(EclCharacter attacker, EclCharacter defender)
    {
        if (Square(attacker) is (var sx, var sy) && View.Fight?.Map is CombatMap map)
            View.Scroll(sx, sy, 2, map.DirectionToward(attacker, defender));
    }

    /// <summary>A defender turned to face: redrawn, with its ground when the facing changed.</summary>
    private void DefenderTurned(EclCharacter defender, byte before)
    {
        if (!AnyCellInView(defender) || View.Fight is not { } fight) return;
        // Facings are compared after dropping their two low bits. Values 5 and 6 (both 1) redraw
        // without ground; 3 and 4 redraw it.
        bool ground = before >> 2 != fight.Record(defender)[9] >> 2;
        FacingDrawn(defender, 0, ground);
    }

    private void AttackPanel(EclCharacter attacker) => ShowPanel(attacker);

    /// <summary>The attacker's attack pose, held for a moment.</summary>
    private void AttackPosed(EclCharacter attacker)
    {
        FacingDrawn(attacker, 1);
        Pause(AttackPoseMs, true);
    }

    /// <summary>Redraws a character in one frame: 1 the attack pose, 0 the resting one.</summary>
    private void FacingDrawn(EclCharacter c, int frame, bool ground = true)
    {
        if (Square(c) is not (var sx, var sy)) return;
        if (!WhollyInView(c)) View.Scroll(sx, sy, 3, 8);
        if (!ground && frame == 0)
        {
            View.Attacking.Remove(c);
            View.Copied();
            return;
        }
        if (View.Cursor is (var cx, var cy) && cx == sx && cy == sy) View.Cursor = null;
        View.GroundRedrawn(Footprint(c));
        View.Copied();
        if (frame == 1) View.Attacking.Add(c);
        else View.Attacking.Remove(c);
    }

    /// <summary>Whether any cell of the character's icon is in view.</summary>
    private bool AnyCellInView(EclCharacter c)
    {
        if (View.Fight?.Map is not CombatMap m || !m.OnMap(c)) return false;
        var (x, y) = m.Position(c);
        int dx = 0, dy = 0;
        for (int i = 0; i < 4; i++)
            if (m.Tables.IconCell(m.IconSize(c), i, ref dx, ref dy) && View.InView(x + dx, y + dy))
                return true;
        return false;
    }

    /// <summary>One attack's message: the attacker, the defender, the hit or miss with its
    /// damage, and the defender's spell loss or fall.</summary>
    internal void AttackMessage(AttackMessage m)
    {
        var t = Text;
        View.Page = null;
        View.Mode = CombatMode.Watch;
        // Manners 2 and 3 change the opening line, and manner 1 adds the from-behind words to the
        // outcome; any other manner is a plain attack.
        string opening = m.Manner switch
        {
            2 => t[CombatMsg.Backstabs],
            3 => t[CombatMsg.SlaysHelpless],
            _ => t[CombatMsg.Attacks],
        };
        PrintCreatureMessage(m.Attacker, opening, 10, false);
        var panel = View.Panel;
        // The defender's colour follows whether she was in play before the attack, not after.
        byte colour = !m.DefenderWasInPlay ? (byte)12 : m.Defender[FightRules.Hostile] == 1 ? (byte)14 : (byte)11;
        panel.Put(12, 23, Name(m.Defender), colour);
        string outcome = m.Manner == 1 ? t[CombatMsg.FromBehind] : "";
        if (m.Hit)
        {
            // For manner 3 the cruel-blow line replaces the damage line, dropping any from-behind
            // words.
            if (m.Manner == 3) outcome = t[CombatMsg.CruelBlow];
            else outcome = outcome + t[CombatMsg.HittingFor] + m.Damage.ToString(System.Globalization.CultureInfo.InvariantCulture) + (m.Damage == 1 ? t[CombatMsg.Point] : t[CombatMsg.Points]) + t[CombatMsg.OfDamage];
        }
        else outcome += t[CombatMsg.AndMisses];
        panel.PrintIn(23, 13, 38, 16, outcome, true, DamageSprite);
        // The row after the outcome is taken before anything else prints, for the fall lines.
        int row = panel.Row + 1;
        Pause(MessageMs);
        // A lost spell reprints the defender's name at row 12 and holds its own pause.
        if (m.SpellLost) PrintCreatureMessage(m.Defender, t[CombatMsg.LostSpell], 12, true);
        if (m.Defender[FightRules.InPlay] == 0)
        {
            PrintCreatureMessage(m.Defender, t[CombatMsg.GoesDown], row, false);
            row += 2;
            byte status = m.Defender[FightRules.Status];
            // Status 5 adds the dying line under the fall line; statuses 6, 7 and 8 print the
            // killed line there instead.
            if (status == 5) panel.Put(row, 23, t[CombatMsg.AndIsDying], DamageSprite);
            if (status == 6 || status == 7 || status == 8) PrintCreatureMessage(m.Defender, t[CombatMsg.IsKilled], row, false);
            // Stored again after the fall so Downed finds a square for characters still on the
            // map.
            Remember();
        }
    }

    internal void AttackEnd(AttackMessage m, bool down)
    {
        if (down) DownedOrPause(m.Defender);
        ClearMessageWindow();
    }

    private void DownedOrPause(EclCharacter c)
    {
        if (c[FightRules.InPlay] == 0) { Downed(c); return; }
        Pause(MessageMs);
    }

    /// <summary>A character falling: her square (or the last one she held) brought into view,
    /// its ground redrawn, the hit marker shown with the fall cue for the message pause, then
    /// the view redrawn.</summary>
    private void Downed(EclCharacter c)
    {
        // A character already off the map is drawn at her last stored square and size; with none
        // stored she gets no footprint and no marker position.
        var at = Square(c) ?? (_lastSquare.TryGetValue(c, out var last) ? last : null);
        int size = Square(c).HasValue ? IconSize(c) : _lastSize.GetValueOrDefault(c, 1);
        var state = View.Fight?.State;
        // The fall cue plays only while the front end is set to play falls. The sound is held
        // resident from before the scroll until after the last redraw.
        var sound = state != null && state.FrontEndPlaysDowned ? state.Sound : null;
        sound?.BeginResident();
        if (at is (var sx, var sy) && !WhollyInView(c)) View.Scroll(sx, sy, 3, 8);
        var cells = at is { } here ? FootprintAt(here, size) : new List<(int, int)>();
        // A cursor anywhere in the footprint is dropped before the ground is redrawn.
        if (View.Cursor is { } cursor && cells.Contains(cursor)) View.Cursor = null;
        View.GroundRedrawn(cells);
        View.Copied();
        View.HitMarker = at;
        View.HitMarkerSize = size;
        sound?.Cue(SoundCue.Downed);
        Pause(MessageMs);
        View.HitMarker = null;
        // The final scroll redraws the view at its own centre once the marker is gone.
        View.Scroll(View.ViewX + 3, View.ViewY + 3, 3, 8);
        sound?.EndResident();
    }

    /// <summary>Whether every cell of the character's icon is in view.</summary>
    private bool WhollyInView(EclCharacter c)
    {
        // An icon off the map is never wholly in view.
        if (View.Fight?.Map is not CombatMap m || !m.OnMap(c)) return false;
        var (x, y) = m.Position(c);
        int dx = 0, dy = 0;
        for (int i = 0; i < 4; i++)
            if (m.Tables.IconCell(m.IconSize(c), i, ref dx, ref dy) && !View.InView(x + dx, y + dy))
                return false;
        return true;
    }

    /// <summary>An attack made: the attacker leaves her pose and, when in view, is redrawn.</summary>
    private void AttackMade(EclCharacter attacker, EclCharacter defender, FightRules.AttackOutcome outcome, int hpBefore)
    {
        View.Attacking.Remove(attacker);
        View.HitMarker = null;
        if (!AnyCellInView(attacker)) return;
        if (Square(attacker) is (var sx, var sy) && View.Cursor is (var cx, var cy) && cx == sx && cy == sy) View.Cursor = null;
        View.GroundRedrawn(Footprint(attacker));
        View.Copied();
    }

    /// <summary>One spell effect's or handler's message.</summary>
    internal void EffectMessage(EclCharacter c, EffectEvent e)
    {
        if (View.Fight is not { } fight) return;
        var t = Text;
        // A catalogue text key set on the effects overrides the event: the key's text is shown
        // instead, whatever the event.
        if ((fight.Spells as FightSpells)?.Effects?.EffectText is { } key)
        {
            EffectTextMessage(c, key);
            return;
        }
        switch (e)
        {
            case EffectEvent.Damaged:
            {
                byte damage = fight.State.PendingDamage;
                byte flags = fight.State.DamageFlags;
                // One point has its own wording: damage 1 prints the one-point line, while 0 or 2
                // and up print the number.
                string line = damage != 1 ? t[CombatMsg.Takes] + damage.ToString(System.Globalization.CultureInfo.InvariantCulture) + t[CombatMsg.PointsOfDamage] : t[CombatMsg.TakesOnePoint];
                // 247 clears bit 8, so the element words are chosen from the other bits alone;
                // more than one element bit matches no case and adds none.
                line += (flags & 247) switch
                {
                    1 => t[CombatMsg.FromFire],
                    2 => t[CombatMsg.FromCold],
                    4 => t[CombatMsg.FromElectricity],
                    16 => t[CombatMsg.FromAcid],
                    _ => "",
                };
                // This holds only when no bit other than 8 is set, so both 8 and a zero flag byte
                // add the magic words, while 9 (fire with 8) does not.
                if ((flags & 8) == flags) line += t[CombatMsg.FromMagic];
                // The line is cut to 40 characters, the panel message's limit.
                ShowHit(c, line.Length > 40 ? line.Substring(0, 40) : line);
                return;
            }
            case EffectEvent.SpellLost:
                View.Page = null;
                PrintCreatureMessage(c, t[CombatMsg.SpellLostSpell], 12, true);
                return;
            case EffectEvent.GoesDown:
            {
                string line = t[CombatMsg.SpellGoesDown];
                // Status 5 appends the dying words; statuses 6..8 replace the whole line with the
                // killed one.
                if (c[FightRules.Status] == 5) line += t[CombatMsg.SpellAndIsDying];
                byte status = c[FightRules.Status];
                if (status == 6 || status == 7 || status == 8) line = t[CombatMsg.SpellIsKilled];
                Remember();
                // The fall line continues on the row below the panel's current text.
                PrintCreatureMessage(c, line, View.Panel.Row + 1, false);
                return;
            }
            case EffectEvent.MessageDone:
                ClearMessageWindow();
                return;
            case EffectEvent.Downed:
                DownedOrPause(c);
                ClearMessageWindow();
                return;
            case EffectEvent.PoisonDeath:
                StatusMessage(c, t[CombatMsg.StatusPoisonDeath]);
                return;
            case EffectEvent.Collapses:
                StatusMessage(c, t[CombatMsg.StatusCollapses]);
                return;
            case EffectEvent.RotsAway:
                StatusMessage(c, t[CombatMsg.StatusRotsAway]);
                return;
            case EffectEvent.PoisonKilled:
                StatusMessage(c, t[CombatMsg.StatusPoisonKilled]);
                return;
            case EffectEvent.DeadForever:
                StatusMessage(c, t[CombatMsg.StatusDeadForever]);
                return;
            case EffectEvent.DrainKilled:
                StatusMessage(c, t[CombatMsg.StatusDrainKilled]);
                return;
            case EffectEvent.FallsDead:
                StatusMessage(c, t[CombatMsg.StatusFallsDead]);
                return;
            case EffectEvent.DownCheck:
                // The fall is drawn only for a character out of play, and the message pause
                // follows either way.
                if (c[FightRules.InPlay] == 0) Downed(c);
                Pause(MessageMs);
                ClearMessageWindow();
                return;
            case EffectEvent.Poisoned:
                HandlerMessage(c, t[CombatMsg.Poisoned], 10, false);
                Pause(MessageMs);
                return;
            case EffectEvent.Rots:
                HandlerMessage(c, t[CombatMsg.Rots], 10, true);
                return;
            case EffectEvent.Drained:
            {
                // Without the fight's spell handler, the count is taken as one level.
                int drained = fight.Spells is FightSpells drainSpells ? drainSpells.Effects.DrainCount : 1;
                // One level and several levels use different wording: 1 prints the one-level line,
                // while 3 prints "3" and the levels line.
                string line = t[CombatMsg.Drained] + (drained > 1 ? drained.ToString(System.Globalization.CultureInfo.InvariantCulture) + t[CombatMsg.DrainedLevels] : t[CombatMsg.DrainedOneLevel]);
                HandlerMessage(c, line, 10, true);
                return;
            }
            case EffectEvent.Unaffected:
                Say(c, t[CombatMsg.Unaffected]);
                return;
            case EffectEvent.Gazes:
                HandlerMessage(c, t[CombatMsg.HandlerGazes], 10, false);
                return;
            case EffectEvent.GazeReflected:
                HandlerMessage(c, t[CombatMsg.HandlerGazeReflected], 12, false);
                return;
            case EffectEvent.Stoned:
                StatusMessage(c, t[CombatMsg.HandlerStoned]);
                return;
            case EffectEvent.CharmGazes:
                HandlerMessage(c, t[CombatMsg.HandlerCharmGazes], 10, false);
                return;
            case EffectEvent.Breathes:
                HandlerMessage(c, t[CombatMsg.HandlerBreathes], 10, true);
                return;
            case EffectEvent.SpitsAcid:
                HandlerMessage(c, t[CombatMsg.HandlerSpitsAcid], 10, true);
                return;
            case EffectEvent.Revived:
                StatusChangeScroll(c);
                Say(c, t[c[FightRules.Hostile] == 1 ? CombatMsg.StatusRevivedEnemy : CombatMsg.StatusRevived]);
                return;
            case EffectEvent.Effect:
                Say(c, HealedWords(c));
                return;
            case EffectEvent.StatusChanged:
                StatusChangeScroll(c);
                return;
            case EffectEvent.Escapes:
                StatusChangeScroll(c);
                Say(c, t[CombatMsg.StatusEscapes]);
                return;
            case EffectEvent.Diseased:
                HandlerMessage(c, t[CombatMsg.HandlerDiseased], 10, true);
                return;
            case EffectEvent.Rakes:
                HandlerMessage(c, t[CombatMsg.HandlerRakes], 10, true);
                return;
            case EffectEvent.HeldFast:
                HandlerMessage(c, t[CombatMsg.HandlerHeldFast], 10, true);
                return;
            case EffectEvent.SucksBlood:
                HandlerMessage(c, t[CombatMsg.HandlerSucksBlood], 10, true);
                return;
            case EffectEvent.Stronger:
                ItemEffectTextWindow(c, t[CombatMsg.HandlerStronger]);
                return;
            case EffectEvent.Sleeps:
            case EffectEvent.Blinded:
            case EffectEvent.Confused:
            case EffectEvent.Slowed:
            case EffectEvent.Weakened:
            case EffectEvent.Stunned:
            case EffectEvent.Feebleminded:
            case EffectEvent.Frightened:
            case EffectEvent.Silenced:
                if (CombatText.HandlerMessage(e) is CombatMsg handled) HandlerMessage(c, t[handled], 10, true);
                return;
            case EffectEvent.Paralyzed:
                ShowHit(c, t[CombatMsg.HandlerParalyzed], true);
                return;
            case EffectEvent.StatsChanged:
                ShowPanel(c);
                return;
            case EffectEvent.AirClears:
                // The ground under the caster's cloud cells inside the arena is held on screen
                // while the notice shows.
                if (fight.Map is CombatMap map && fight.Spells is FightSpells spells)
                    foreach (var cloud in spells.Effects.Clouds.Where(k => ReferenceEquals(k.Caster, c)))
                        for (int i = 1; i <= 4; i++)
                            if (cloud.Used[i] && CombatArena.InArena(cloud.Cell(i).Item1, cloud.Cell(i).Item2))
                                (View.HeldGround ??= new()).TryAdd(cloud.Cell(i), map.Arena[cloud.Cell(i).Item1, cloud.Cell(i).Item2]);
                PageSay(t[CombatMsg.HandlerAirClears]);
                return;
            case EffectEvent.NeedsGiantStrength:
                PageSay(t[CombatMsg.HandlerNeedsGiantStrength]);
                return;
            default:
                return;
        }
    }

    /// <summary>A flight attempt: blocked on the page line, or the escape shown at the character.</summary>
    internal void FleeMessage(EclCharacter c, bool away)
    {
        if (!away) { PageSay(Text[CombatMsg.EscapeBlocked]); return; }
        StatusChangeScroll(c);
        Say(c, Text[CombatMsg.GotAway]);
    }

    /// <summary>An item effect's text in its own window under the view, held for the message pause.</summary>
    private void ItemEffectTextWindow(EclCharacter c, string text)
    {
        var box = new TextWindow { Typed = TypeDelay, WordTyped = WordDelay };
        View.ItemEffectText = box;
        // The finally removes the window even if the pause request throws.
        try
        {
            box.Put(18, 1, Name(c), NameColour(c));
            box.PrintIn(1, 19, 38, 22, text, true, DamageSprite);
            Pause(MessageMs);
        }
        finally
        {
            View.ItemEffectText = null;
        }
    }

    private void StatusMessage(EclCharacter c, string text)
    {
        // Remembered first, so a character leaving the map through this status keeps her square
        // for a later fall.
        Remember();
        HandlerMessage(c, text, 10, false);
    }

    private void HandlerMessage(EclCharacter c, string text, int row, bool pause)
    {
        View.Page = null;
        View.Mode = CombatMode.Watch;
        PrintCreatureMessage(c, text, row, pause);
    }

    /// <summary>An effect's catalogue text shown as a hit, then the message window cleared.</summary>
    internal void EffectTextMessage(EclCharacter c, string key)
    {
        ShowHit(c, Text.Effect(key), true);
        ClearMessageWindow();
    }

    /// <summary>A hit on a character: the message (at most 40 characters) with its sound cue and
    /// the flash frames over her square; a plain hit is then held for the message pause.</summary>
    private void ShowHit(EclCharacter c, string text, bool effect = false)
    {
        // 40 characters is the panel message's limit.
        if (text.Length > 40) text = text.Substring(0, 40);
        View.Page = null; View.Mode = CombatMode.Watch;
        var snd = View.Fight?.State.Sound;
        // The sound stays resident across the whole flash.
        snd?.BeginResident();
        var at = Square(c);
        if (at is (var sx, var sy) && !WhollyInView(c)) View.Scroll(sx, sy, 3, 8);
        snd?.Cue(effect ? SoundCue.SpellHit : SoundCue.Hit);
        PrintCreatureMessage(c, text, 10, false);
        // A spell hit flashes speed + 1 rounds and a plain hit one round. Each round is four 70 ms
        // parts, so a spell hit at speed 3 flashes for 4 × 4 × 70 = 1120 ms.
        int frames = effect ? View.Speed : 0;
        // A spell hit flashes frame 9, a plain hit DamageSprite's frame.
        int flashFrame = effect ? 9 : DamageSprite;
        for (int i = 0; i <= frames; i++)
            for (int part = 0; part < 4; part++)
            {
                // Without a known square the parts still pause, but nothing is flashed.
                if (at is (var fx, var fy))
                    View.Flash = (fx, fy, part >= 2 ? flashFrame + 128 : flashFrame, part is 1 or 2);
                View.Copied();
                Pause(HitFrameMs, true);
            }
        View.Flash = null;
        snd?.EndResident();
        // Only a plain hit then holds the message pause; a spell hit returns straight after the
        // flash.
        if (!effect) Pause(MessageMs);
    }

    /// <summary>The message pause: 225 ms per game speed step.</summary>
    private int MessageMs => 225 * View.Speed;

    /// <summary>Sends a request to the window thread and waits for its answer.</summary>
    private object? Ask(PlayerRequest request) => _ask(request);

    private void Pause(int ms, bool animation = false)
    {
        // With pauses off nothing is asked, so testing runs skip every hold.
        if (Pauses) _ask(new DelayRequest(TimeSpan.FromMilliseconds(ms)) { Animation = animation });
    }

    /// <summary>
    /// A zero-length animation delay redraws one frame without holding.
    /// </summary>
    private void Frame() => Pause(0, true);

    private int Choose(CombatMode mode, string? prompt, IReadOnlyList<string> items, int? cancel = null, int selected = 0, byte? promptColour = null)
    {
        View.Mode = mode;
        View.MovePrompt = null;
        // A non-integer answer returns the cancel index, or 0 when there is none.
        return Ask(new ChoiceRequest(null, items, false, cancel) { MenuPrompt = prompt, Selected = selected, MenuPromptColour = promptColour }) is int result ? result : cancel ?? 0;
    }

    private bool YesNo(string prompt, byte? promptColour = null)
    {
        var words = Text.Words(CombatMsg.YesNo);
        if (words.Count < 2) words = new[] { "YES", "NO" };
        // Cancel and the default highlight are both NO, so only an explicit YES returns true.
        return Choose(CombatMode.Prompt, prompt.TrimEnd(), words, 1, 1, promptColour != null ? AmigaView.YesNoPrompt(promptColour.Value) : null) == 0;
    }

    private void ShowCurrent(FightMenu menu)
    {
        View.Current = menu.Creature;
        Centered(menu.Creature, 2, true);
        ShowPanel(menu.Creature);
        View.StatusLine = null;
        View.MovePrompt = null;
    }

    // ---- menu ----

    public const string FireWord = "FIRE";

    /// <summary>One command's menu word: the catalogue's, else the built-in one.</summary>
    public string Word(FightCommand c)
    {
        IReadOnlyList<string> W(CombatMsg m) => Text.Words(m);
        string Pick(CombatMsg m, int i, string ours) { var w = W(m); return i < w.Count ? w[i] : ours; }
        return c switch
        {
            FightCommand.Move => Pick(CombatMsg.MenuMove, 0, "MOVE"),
            FightCommand.View => Pick(CombatMsg.MenuViewAim, 0, "VIEW"),
            FightCommand.Aim => Pick(CombatMsg.MenuViewAim, 1, "AIM"),
            FightCommand.Use => Pick(CombatMsg.MenuUse, 0, "USE"),
            FightCommand.Cast => Pick(CombatMsg.MenuCast, 0, "CAST"),
            FightCommand.Turn => Pick(CombatMsg.MenuTurn, 0, "TURN"),
            FightCommand.Quick => Pick(CombatMsg.MenuQuickDone, 0, "QUICK"),
            FightCommand.Done => Pick(CombatMsg.MenuQuickDone, 1, "DONE"),
            FightCommand.Fire => FireWord,
            _ => c.ToString().ToUpperInvariant(),
        };
    }

    /// <summary>The command words, clipped to three letters when the line would overrun 40 columns.</summary>
    public System.Collections.Generic.List<string> ShownWords(IReadOnlyList<FightCommand> entries)
    {
        var full = entries.Select(Word).ToList();
        // The length counts one space between words: eight five-letter words take 47 columns and
        // are clipped to three letters each.
        if (full.Sum(w => w.Length + 1) - 1 <= 40) return full;
        return full.Select(w => w.Length > 3 ? w.Substring(0, 3) : w).ToList();
    }

    public FightCommand Choose(FightMenu menu, IReadOnlyList<FightCommand> entries)
    {
        View.Page = null;
        ShowCurrent(menu);
        _goal = null;
        var words = ShownWords(entries);
        int i = Choose(CombatMode.Menu, null, words);
        // The negative shortcut answers are checked before the clamp, which would turn them into
        // entry 0.
        if (i == AnswerQuickMagic) return FightCommand.QuickMagic;
        if (i == AnswerAllQuick) return FightCommand.AllQuick;
        if (i == AnswerAltX) return FightCommand.AltX;
        // Other answers are clamped to the list, so an unexpected index picks the first or last
        // entry.
        var picked = entries[Math.Clamp(i, 0, entries.Count - 1)];
        // The menu is stored only on an ordinary pick, for AimItem; the item screen then opens in
        // menu mode at its first row.
        _menu = menu;
        _fromView = false;
        _itemRow = 0;
        return picked;
    }

    public DoneCommand ChooseDone(FightMenu menu, IReadOnlyList<DoneCommand> entries)
    {
        var t = Text;
        int last = entries.Count - 1;
        var words = new System.Collections.Generic.List<string>();
        words.AddRange(entries.Select(d => d switch
        {
            DoneCommand.Guard => t.Words(CombatMsg.DoneGuard).FirstOrDefault() ?? "GUARD",
            DoneCommand.Delay => t.Words(CombatMsg.DoneDelayQuit).ElementAtOrDefault(0) ?? "DELAY",
            DoneCommand.Quit => t.Words(CombatMsg.DoneDelayQuit).ElementAtOrDefault(1) ?? "QUIT",
            DoneCommand.Bandage => t.Words(CombatMsg.DoneBandage).FirstOrDefault() ?? "BANDAGE",
            DoneCommand.Speed => t.Words(CombatMsg.DoneSpeedExit).ElementAtOrDefault(0) ?? "SPEED",
            _ => t.Words(CombatMsg.DoneSpeedExit).ElementAtOrDefault(1) ?? "EXIT",
        }));
        // Cancel answers the last entry.
        int i = Choose(CombatMode.DoneMenu, null, words, last);
        return entries[Math.Clamp(i, 0, last)];
    }

    public SpeedCommand ChooseSpeed(FightMenu menu, byte speed, IReadOnlyList<SpeedCommand> entries)
    {
        // The view takes the current speed first, so the prompt itself is paced at it.
        View.Speed = speed;
        var t = Text;
        string prompt = t[CombatMsg.GameSpeed] + speed.ToString(System.Globalization.CultureInfo.InvariantCulture) + ") :";
        int last = entries.Count - 1;
        var words = new System.Collections.Generic.List<string>();
        words.AddRange(entries.Select(s => s switch
        {
            SpeedCommand.Slower => t[CombatMsg.Slower],
            SpeedCommand.Faster => t[CombatMsg.Faster],
            _ => t[CombatMsg.SpeedExit],
        }).Select(w => w.Trim()));
        int i = Choose(CombatMode.SpeedMenu, prompt, words, last);
        var speedAction = entries[Math.Clamp(i, 0, last)];
        // A higher number is slower, since pauses scale with it: SLOWER at speed 3 gives 4, FASTER
        // gives 2.
        View.Speed = (byte)(speedAction == SpeedCommand.Slower ? speed + 1 : speedAction == SpeedCommand.Faster ? speed - 1 : speed);
        return speedAction;
    }

    public MoveInput ChooseMove(FightMenu menu, int movementLeft)
    {
        View.Current = menu.Creature;
        View.StatusLine = null;
        View.MovePrompt = null;
        View.Mode = CombatMode.Move;
        var answer = Ask(new CombatMoveRequest(movementLeft));
        // The moves-left line is set after the answer and stays for the step that follows.
        View.MovePrompt = Text[CombatMsg.MoveLeft] + movementLeft.ToString(System.Globalization.CultureInfo.InvariantCulture);
        View.HitMarker = null;
        // Any other answer counts as Escape.
        return answer is MoveInput move ? move : MoveInput.Escape;
    }

    public AimKey ChooseAim(FightMenu menu, AimView aim)
    {
        // A begun spell is announced once before its aim.
        int cast = menu.BegunSpell;
        if (cast > 0 && !(_announced is (var who, var spell) && who == menu.Creature && spell == cast))
        { SayCast(menu.Creature, cast); _announced = (menu.Creature, cast); }
        // A walk toward a picked character keeps stepping until the candidate is reached or the
        // step limit runs out.
        var attacker = aim.Candidate;
        // Each Next returned during a walk moves the candidate on. The walk ends when the goal is
        // the candidate or after 256 steps.
        if (_goal != null && ReferenceEquals(attacker, _goal)) _goal = null;
        else if (_goal != null && ++_goalSteps <= 256) return AimKey.Next;
        else _goal = null;
        View.Page = null; View.Current = menu.Creature; Centered(attacker, 3, true); View.Mode = CombatMode.Aim;
        if (aim.Attack) View.StatusLine = Text[CombatMsg.Range] + aim.Distance.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ShowPanel(attacker);
        while (true)
        {
            var words = new List<string>(Text.Words(CombatMsg.AimNextPrevManual));
            if (words.Count < 3) words = new List<string> { "NEXT", "PREV", "MANUAL" };
            var keys = new List<object> { AimKey.Next, AimKey.Prev, AimKey.Manual };
            if (aim.TargetOffered) { words.Add(Text[CombatMsg.Target].Trim()); keys.Add(AimKey.Target); }
            var exit = Text.Words(CombatMsg.AimCenterExit);
            // CENTER is keyed by a string so it is told apart from the AimKey answers and handled
            // here.
            words.Add(exit.ElementAtOrDefault(0) ?? "CENTER"); keys.Add("center");
            words.Add(exit.ElementAtOrDefault(1) ?? "EXIT"); keys.Add(AimKey.Exit);
            View.Mode = CombatMode.Aim;
            object? picked = Ask(new ChoiceRequest(null, words, false, words.Count - 1) { MenuPrompt = Text[CombatMsg.AimPrompt].TrimEnd() });
            // A cell click on another character walks to her; on the candidate's own cell it
            // targets her when targeting is offered. CENTER re-centres on the candidate.
            if (picked is int code)
            {
                // An index outside the keys counts as EXIT.
                var key = code >= 0 && code < keys.Count ? keys[code] : AimKey.Exit;
                if (key is not string) return (AimKey)key;
                if (Square(attacker) is (var cx, var cy)) View.Center(cx, cy);
            }
            else if (picked is AimPick pick)
            {
                var hit = View.Fight?.Map?.At(pick.X, pick.Y);
                if (hit != null)
                {
                    if (!ReferenceEquals(hit, attacker)) return StepTo(hit);
                    // A click on the candidate's own cell targets her only when targeting is
                    // offered; otherwise the prompt is asked again.
                    if (aim.TargetOffered) break;
                }
            }
            else return AimKey.Exit;
        }
        return AimKey.Target;
    }

    /// <summary>Starts a walk toward one character.</summary>
    private AimKey StepTo(EclCharacter goal)
    {
        _goal = goal;
        _goalSteps = 0;
        return AimKey.Next;
    }

    /// <summary>The manual aim cursor: the character under the cursor shown, the range line, and
    /// one cursor step per answer; a clicked cell is walked toward a step at a time.</summary>
    public ManualInput ChooseManual(FightMenu menu, ManualView view)
    {
        View.Mode = CombatMode.Manual;
        View.Page = null;
        View.Current = menu.Creature;
        View.Panel.Clear();
        var at = view.Creature;
        if (at != null) View.ShowLines(at);
        else View.Shown = null;
        // The view follows the cursor cell.
        View.Scroll(view.X, view.Y, 3, 8, 1);
        // The range is shown only when the line to the cell is reached; otherwise the status line
        // is cleared.
        if (view.Attack) View.StatusLine = view.LineReached ? Text[CombatMsg.Range] + view.Distance.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        // A walk toward a clicked cell continues for up to 50 steps.
        if (_cursorGoal is (var gx, var gy))
        {
            // The first step of a walk counts as 1, so a walk takes at most 50 steps.
            if (++_cursorSteps <= 50 && StepToward((view.X, view.Y), (gx, gy)) is { } held) return new ManualInput(held);
            _cursorGoal = null;
        }
        while (true)
        {
            var answer = Ask(new CombatCursorRequest(view));
            // Target and Exit leave manual mode for the aim menu.
            if (answer is ManualInput hit) { if (hit == ManualInput.Target || hit == ManualInput.Exit) View.Mode = CombatMode.Aim; return hit; }
            if (answer is CursorWalk w)
            {
                if (StepToward((view.X, view.Y), (w.X, w.Y)) is { } step)
                {
                    _cursorGoal = (w.X, w.Y);
                    _cursorSteps = 1;
                    return new ManualInput(step);
                }
                // A click on the cursor's own cell gives no step, and the cursor is asked again.
                continue;
            }
            // Any other answer leaves as EXIT.
            View.Mode = CombatMode.Aim;
            return ManualInput.Exit;
        }
    }

    /// <summary>The direction code between two cells, or <c>null</c> on the same one.</summary>
    public static int? StepToward((int X, int Y) from, (int X, int Y) to)
    {
        // Only the signs count: from (2,5) to (6,1) the step is the one for +1, -1, however far
        // the goal.
        int dx = Math.Sign(to.X - from.X), dy = Math.Sign(to.Y - from.Y);
        for (int i = 0; i < 8; i++)
            if (CombatTables.DirDx[i] == dx && CombatTables.DirDy[i] == dy) return i;
        return null;
    }
    public bool ConfirmFlee(FightMenu menu) => YesNo(Text[CombatMsg.Flee]);
    public bool ConfirmAttackAlly(FightMenu menu, EclCharacter ally)
    {
        View.ShowLines(ally);
        return YesNo(Text[CombatMsg.AttackAlly]);
    }
    /// <summary>The spell page: the caster's memorised list with its level groups; CAST picks
    /// the spell on the chosen row.</summary>
    public int? ChooseSpell(FightMenu menu, IReadOnlyList<int> castable)
    {
        var (view, map, headings) = MemorisedList(menu.Creature, menu.Fight);
        // With no spell rows, null is returned before any screen is shown.
        if (map.All(s => s == 0)) return null;
        View.Mode = CombatMode.Spell;
        var cast = Word(FightCommand.Cast);
        var exit1 = Text.Words(CombatMsg.AimCenterExit).ElementAtOrDefault(1) ?? "EXIT";
        var request = new ListRequest(
            new[] { new ListLine(Name(menu.Creature), NameColour(menu.Creature), 1) },
            view, new[] { cast, exit1 }, 1, 5, FlightCellMax)
        { RowActions = new HashSet<int> { 0 }, Labels = headings, Paging = SpellPaging(2), Spell = SpellLists.Layout(menu.Creature, Resources().Texts, Msg.InMemory, true), Grey = true };
        var a = Ask(request) as ListAnswer;
        View.Mode = CombatMode.Menu;
        // Only CAST on a spell row picks; a heading row, a cancel or EXIT gives null.
        if (a == null || a.Action != 0 || a.Row < 0 || a.Row >= map.Count || map[a.Row] == 0) return null;
        int s = map[a.Row];
        // A spell not usable in combat keeps its list for the notice that follows.
        if (!menu.Fight.Spells.UsableInCombat(s)) View.KeptList = request;
        // An instant spell usable in combat is announced here and recorded, so the cast's own
        // announcement is skipped.
        if (menu.Fight.Spells.UsableInCombat(s) && menu.Fight.Spells.CastingTime(s) == 0) { SayCast(menu.Creature, s); _announced = (menu.Creature, s); }
        return s;
    }

    public void Notice(FightNotice notice, EclCharacter who)
    {
        var t = Text;
        // The kept spell list is released after the camp-only notice it was kept for.
        if (notice == FightNotice.CampOnly) { PageSay(t[CombatMsg.CampOnlySpell]); View.KeptList = null; return; }
        if (notice is FightNotice.MagicOn or FightNotice.MagicOff or FightNotice.NoEffect or FightNotice.GodIntervenes)
        {
            PageSay(notice switch
            {
                FightNotice.MagicOn => t[CombatMsg.MagicOn],
                FightNotice.MagicOff => t[CombatMsg.MagicOff],
                FightNotice.NoEffect => t[CombatMsg.DoesNotWork],
                _ => t[CombatMsg.GodsIntervene],
            });
            // The cursor is dropped after an intervention notice.
            if (notice == FightNotice.GodIntervenes) View.Cursor = null;
            return;
        }
        var text = notice switch
        {
            FightNotice.AlreadyBlocked => t[CombatMsg.Blocked],
            FightNotice.WeaponRequired => t[CombatMsg.NotWithThatWeapon],
            FightNotice.AlreadyBandaged => t[CombatMsg.IsBandaged],
            FightNotice.AttackSweeps => t[CombatMsg.Sweeps],
            FightNotice.Turning => t[CombatMsg.TurnsUndead],
            FightNotice.AlreadyTurned => t[CombatMsg.IsTurned],
            FightNotice.AlreadyDestroyed => t[CombatMsg.IsDestroyed],
            FightNotice.NothingHappens => t[CombatMsg.NothingHappens],
            FightNotice.Prepare => t[CombatMsg.BeginsCasting],
            FightNotice.AlreadyTargeted => t[CombatMsg.AlreadyTargeted],
            _ => "",
        };
        // An unknown notice with no character prints nothing; with a character it still shows her
        // name over an empty line.
        if (text.Length == 0 && who == null) return;
        Say(who, text);
    }

    /// <summary>An unfinished cast's abort prompt: YES prints SPELL ABORTED.</summary>
    public bool ConfirmAbortSpell(FightMenu menu)
    {
        // Colour 14 goes through the Amiga look's prompt-colour mapping.
        bool yes = YesNo(Text[CombatMsg.AbortSpell], 14);
        if (yes) Say(null, Text[CombatMsg.SpellAborted]);
        return yes;
    }

    /// <summary>Asks whether to continue the battle.</summary>
    public bool ContinueBattle()
    {
        // The message window is cleared so the last message is gone before the question.
        ClearMessageWindow();
        return YesNo(Text[CombatMsg.ContinueBattle]);
    }
}
