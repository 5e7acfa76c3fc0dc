/*
 * Runs the character sheet and the items screen behind it. Run loops over the current party member
 * and draws the stats page, either through a page callback or through a plain list built by Sheet.
 * A pick that names a party member switches to that member. Any other pick goes to the items
 * screen, a money drop, a money trade, a rename or the memorised spells. Items has two paths: one
 * lists the item names with action words, and ProgramItems hands ItemsEntry values to a page
 * callback. On the ProgramItems path most actions run between TalkOverItemsPage(true) and
 * TalkOverItemsPage(false). All of them share the current member, TradeTarget and Dialog on
 * TradeContext.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

/// <summary>The per-character stats sheet, and the items-list screen behind it.</summary>
public static class CharacterView
{
    // The message box's text cells, and the ink it uses when no pen is set.
    const int BoxLeft = 1;
    /// <summary>
    /// The box is two text rows tall, rows 21 and 22, and spans columns 1 to 38.
    /// </summary>
    const int BoxTop = 21;
    const int BoxRight = 38;
    const int BoxBottom = 22;
    const byte BoxColour = 14;

    /// <summary>
    /// Classes[m] labels the level byte at offset 150 + m in Sheet. Statuses is indexed by byte
    /// 268, and a value past its end is printed as a number.
    /// </summary>
    static readonly string[] Classes = ["CLERIC", "DRUID", "FIGHTER", "PALADIN", "RANGER", "MAGIC-USER", "THIEF", "MONK"];
    static readonly string[] Statuses = ["OKAY", "ANIMATED", "TEMP GONE", "RUNNING", "UNCONSCIOUS", "DYING", "DEAD", "STONED", "GONE"];

    /// <param name="page">Draws the stats page and returns the chosen entry.
    /// null falls back to the plain sheet.</param>
    public static void Run(TradeContext t, Venue venue, Func<EclCharacter, IReadOnlyList<ViewEntry>, int> page = null)
    {
        // When neither the argument nor t.ViewPage gives a callback, page stays null and the
        // built-in list page draws Sheet.
        page ??= t.ViewPage;
        EclCharacter shownBefore = null;
        // The trade pick starts highlighted on the member whose sheet was opened.
        t.TradeTarget = t.Current;
        // Each pass redraws for whoever is current, so a member switch through SelectMember takes
        // effect simply by looping.
        while (t.Current is { } c)
        {
            // The entry list is rebuilt every pass from the live character, with 1 passed in a
            // shop and 0 anywhere else.
            var entries = AmigaView.Entries(FightItemScreens.ViewEntries(c, venue == Venue.Shop ? (byte)1 : (byte)0), c);
            // A sheet kept from a money drop or a rename is shown as it was, without recalculating.
            if (shownBefore is null) t.Recalculate(c);
            // show is the kept copy when one exists, otherwise the live character.
            var show = shownBefore ?? c;
            // The kept copy lasts for one pass only; the pass after it recalculates again.
            shownBefore = null;

            // Without a callback, the sheet lines become the header and the entry words become the
            // actions. The page has no rows, and the last entry's index is passed as its default
            // action.
            int pick = page is null
                ? t.Dialog.Page(new ListRequest(Sheet(t, c), [], [.. entries.Select(Word)],
                    entries.Count - 1, 3, 18)
                { PartySelect = true, SharedHighlight = true }).Action
                : page(show, entries);
            if (t.SelectMember(pick)) continue;
            // A pick outside the list, such as a negative value on cancel, is treated as Exit.
            var entry = pick >= 0 && pick < entries.Count ? entries[pick] : ViewEntry.Exit;
            switch (entry)
            {
            case ViewEntry.Items: Items(t, venue); break;
            // Only with a page callback and a coin picker does this entry drop money. The copy it
            // returns is drawn on the next pass in place of a recalculated sheet.
            case ViewEntry.Exp when page is not null && t.Coins is { } coinSelect:
                shownBefore = DropMoney(t, c, venue, coinSelect, show); break;
            case ViewEntry.Gold when page is not null && t.Coins is { } tradeSelect:
                TradeMoney(t, c, tradeSelect); break;
            // Rename also returns a copy, so the next pass shows it without recalculating.
            case ViewEntry.Icon: shownBefore = Rename(t, c, show); break;
            case ViewEntry.Spells when t.ShowMemorised is { } memorised: memorised(); break;
            // These entries land here when their guards above fail. With a page callback the
            // message goes to the bottom line and waits for a key.
            case ViewEntry.Exp or ViewEntry.Gold or ViewEntry.Spells:
                NotBuilt(t, Word(entry), page is not null); break;
            // Exit, and any other entry not handled above, redraws the roster and closes the
            // sheet.
            default:
                t.RosterDrawn();
                return;
            }
        }
    }

    /// <summary>
    /// For example, ViewEntry.Items becomes "ITEMS".
    /// </summary>
    static string Word(ViewEntry e) => e.ToString().ToUpperInvariant();

    /// <summary>
    /// This is the venue code passed to the item rules; any venue not listed, such as the party
    /// menu, gives 0.
    /// </summary>
    public static byte Context(Venue venue) => venue switch
    {
        Venue.Shop => 1,
        Venue.Camp => 2,
        Venue.Loot => 6,
        Venue.Explore => 4,
        _ => 0,
    };

    /// <summary>Drops coins one unit at a time until nothing is held or the pick is cancelled.
    /// Returns the copy of the sheet that is shown next.</summary>
    internal static EclCharacter DropMoney(TradeContext t, EclCharacter c, Venue venue,
        Func<EclCharacter, IReadOnlyList<int>, CoinTexts?, (int, ushort)?> coins, EclCharacter shownBefore)
    {
        // The copy takes the shown sheet's record and item list. Its money bytes are then
        // overwritten from the live character on every pass.
        var shown = new EclCharacter(shownBefore.Record, 285, null);
        shown.Items.AddRange(shownBefore.Items);

        void CopyMoney()
        {
            // Fourteen bytes from FightItemScreens.Money are copied so the shown sheet's coins
            // match the live ones.
            for (var i = 0; i < 14; i++)
                shown[FightItemScreens.Money + i] = c[FightItemScreens.Money + i];
        }

        while (true)
        {
            CopyMoney();
            // held lists the coin kinds 0 to 6 that have a nonzero amount. When it is empty, there
            // is nothing left to drop.
            var held = Enumerable.Range(0, 7).Where(k => FightItemScreens.Coins(c, k) != 0).ToList();
            if (held.Count == 0) break;
            // A cancelled pick, or a kind that is not held, ends the drop.
            if (coins(shown, held, null) is not { } chosen || !held.Contains(chosen.Item1)) break;
            // The amount is clamped to what is held: asking for 500 when 120 are held drops 120.
            var amount = Math.Min(chosen.Item2, FightItemScreens.Coins(c, chosen.Item1));
            FightItemScreens.DropCoins(c, chosen.Item1, amount, Context(venue), t.Pool);
        }
        CopyMoney();
        return shown;
    }

    /// <summary>
    /// Asks for a name of up to 15 characters with its case kept. A null answer leaves the name
    /// unchanged. The copy returned is built before the answer is applied.
    /// </summary>
    static EclCharacter Rename(TradeContext t, EclCharacter c, EclCharacter shownBefore)
    {
        var rename = new EclCharacter(shownBefore.Record, 285, null);
        rename.Items.AddRange(shownBefore.Items);
        if (t.Dialog.Ask(new TextRequest(AmigaView.RenamePrompt(c), false, 15)
            { KeepsCase = true }) is string n) c.Name = n;
        return rename;
    }

    static void NotBuilt(TradeContext t, string what, bool bottomLine = false)
    {
        string missing = what + ": NOT IN THIS BUILD YET.";
        // The bottom-line form waits for a key; the other form says the message in the dialog.
        if (bottomLine || t.MessagesOnBottomLine)
            t.Dialog.Ask(new KeyRequest(missing) { Colour = 14 });
        else
            t.Dialog.Say(missing, colour: 14);
    }

    public static List<ListLine> Sheet(TradeContext t, EclCharacter c) => Sheet(t.Text, c);

    /// <summary>
    /// The name line uses colour 15, the money line colour 14, and every stat line colour 10.
    /// </summary>
    public static List<ListLine> Sheet(GameText text, EclCharacter c)
    {
        string I(int v) => v.ToString(CultureInfo.InvariantCulture);
        string L(Msg n) => text[n].Trim();

        var lines = new List<ListLine> { new ListLine(AmigaView.Case(c.Name), 15, 1) };
        // Exceptional strength shows as 18/xx, with 100 written as 00.
        var strength = c[16] == 18 && c[22] > 0
            ? "18/" + (c[22] == 100 ? "00" : I(c[22]).PadLeft(2, '0'))
            : I(c[16]);
        // Age is read as a word at offset 48, not as a single byte.
        lines.Add(new ListLine(L(Msg.Age) + " " + I(c.Word(48)), 10, 1));
        foreach (var (label, value) in new (Msg, string)[]
        {
            (Msg.Str, strength), (Msg.Int, I(c[17])), (Msg.Wis, I(c[18])),
            (Msg.Dex, I(c[19])), (Msg.Con, I(c[20])), (Msg.Cha, I(c[21])),
        })
            lines.Add(new ListLine(L(label) + " " + value, 10, 1));

        var levels = new List<string>();
        // Levels are read as signed bytes, and zero or negative ones are skipped. Fighter 3 with
        // magic-user 2 gives "FIGHTER 3/MAGIC-USER 2".
        for (var m = 0; m < 8; m++)
            if ((sbyte)c[150 + m] > 0) levels.Add(Classes[m] + " " + I((sbyte)c[150 + m]));
        lines.Add(new ListLine(L(Msg.Level) + " " + string.Join("/", levels), 10, 1));

        // Experience is little-endian across bytes 172 to 175: 0x10, 0x27, 0, 0 gives 10000.
        uint exp = c[172] | (uint)c[173] << 8 | (uint)c[174] << 16 | (uint)c[175] << 24;
        lines.Add(new ListLine(L(Msg.Exp) + " " + exp.ToString(CultureInfo.InvariantCulture), 10, 1));
        // HP shows byte 283 over byte 50. AC is 60 minus byte 273, so a stored 50 shows as AC 10.
        lines.Add(new ListLine($"HP {I(c[283])}/{I(c[50])}  AC {I(60 - c[273])}", 10, 1));
        byte status = c[268];
        // A status byte past the table, such as 12, prints as "12".
        lines.Add(new ListLine(L(Msg.Status) + " " + (status < Statuses.Length ? Statuses[status] : I(status)), 10, 1));
        lines.Add(new ListLine(MoneyScreens.MoneyLine(text, c), 14, 1));
        lines.Add(new ListLine($"{L(Msg.Encumbrance)} {I(c.Word(Money.Weight))}  {L(Msg.Movement)} {I(c[284])}", 10, 1));
        return lines;
    }

    /// <summary>
    /// A context with ItemsPage set uses the callback path instead of the list built below.
    /// </summary>
    public static void Items(TradeContext t, Venue venue)
    {
        if (t.ItemsPage is { } itemsPage)
        {
            ProgramItems(t, venue, itemsPage);
            return;
        }
        // The row and action are kept across passes, so the highlight stays put after each
        // command.
        var row = 0;
        var action = 0;
        while (t.Current is { } c)
        {
            // The character is recalculated and possibly sorted before every redraw, so the list
            // reflects the last action.
            t.Recalculate(c);
            PartyQol.SortIfOn(t, c);
            var actions = new List<string> { "READY" };
            // USE is left out on the party menu, which shifts the later indices. That is why
            // actions are matched by word below rather than by position.
            if (venue != Venue.PartyMenu) actions.Add("USE");
            actions.AddRange(["TRADE", "DROP", "HALVE", "JOIN"]);
            var sell = -1;
            var identify = -1;
            if (venue == Venue.Shop)
            {
                // SELL is offered only when byte 132 is below 128, byte 269 is zero, or the status
                // byte 268 is 1.
                if (c[132] < 128 || c[269] == 0 || c[268] == 1)
                {
                    // Outside a shop, sell and identify stay -1, so no answer can match them.
                    sell = actions.Count;
                    actions.Add("SELL");
                }
                identify = actions.Count;
                actions.Add("ID");
            }
            actions.Add("EXIT");
            var exit = actions.Count - 1;

            // Each row starts with "YES " or "NO  " according to item byte 52.
            var rows = c.Items.Select(i => (i[52] != 0 ? "YES " : "NO  ") + t.ItemName(i)).ToList();
            var header = new List<ListLine>
            {
                new ListLine(AmigaView.Case(c.Name), 15, 1),
                new ListLine(MoneyScreens.MoneyLine(t, c), 14, 1),
            };
            // With no items, Selected clamps to 0. The action index is clamped to exit, since the
            // action list can be shorter for another member. Every action before EXIT applies to
            // the highlighted row.
            var answer = t.Dialog.Page(new ListRequest(header, rows, actions, exit, 3, 18)
            {
                Selected = Math.Clamp(row, 0, Math.Max(0, rows.Count - 1)),
                SelectedAction = Math.Min(action, exit),
                RowActions = Enumerable.Range(0, exit).ToHashSet(),
                PartySelect = true,
            });
            if (t.SelectMember(answer.Action)) continue;
            // A negative action or EXIT closes the items screen.
            if (answer.Action < 0 || answer.Action == exit) return;
            row = answer.Row;
            action = answer.Action;
            // The highlight is kept even when the row is invalid, but then no command runs.
            if (answer.Row < 0 || answer.Row >= c.Items.Count) continue;

            var item = c.Items[answer.Row];
            var dialog = t.Dialog;
            if (answer.Action == sell)
                Sell(t, c, item);
            else if (answer.Action == identify)
                Identify(t, c, item);
            else if (actions[answer.Action] == "READY" && t.ItemTypes is { } types)
                Ready(t, c, item, types, venue);
            else if (actions[answer.Action] == "DROP")
            {
                // A null check result means the item must be unreadied first. True means a warning
                // must be accepted. False means the item goes without asking.
                if (ShopRules.SellCheck(item, t.IsScroll(item[46])) is not { } warn)
                {
                    dialog.Say(t.Text[Msg.MustBeUnreadied], colour: 10);
                    continue;
                }
                if (warn && !dialog.YesNo(t.Text[Msg.OkayToLose])) continue;
                var combatText = t.CombatTexts;
                dialog.Show(combatText[CombatMsg.Your] + t.StoredItemName(item) + combatText[CombatMsg.GoneForever], colour: 10);
                // The answer to DropIt is passed through to Drop.
                ItemCommands.Drop(c, item, dialog.YesNo(combatText[CombatMsg.DropIt]));
            }
            else if (actions[answer.Action] == "HALVE")
                Halve(t, c, item);
            else if (actions[answer.Action] == "JOIN")
                FightItemScreens.Join(c, item);
            else
                NotBuilt(t, actions[answer.Action]);
        }
    }

    /// <summary>
    /// Loops only while the current member holds items, so dropping, selling or trading the last
    /// one closes the page.
    /// </summary>
    static void ProgramItems(TradeContext t, Venue venue,
        Func<EclCharacter, IReadOnlyList<ItemsEntry>, int, Func<byte[], string>, ListAnswer> itemsPage)
    {
        var row = 0;
        // The frame is drawn once here, and drawn again only after a trade and after some uses.
        t.ItemsFrameDrawn();
        while (t.Current is { } c && c.Items.Count > 0)
        {
            PartyQol.SortIfOn(t, c);
            // A memory with null parts stands in when the context has none.
            var entries = FightItemScreens.ItemsEntries(c, Context(venue), null, t.Memory ?? new EclMemory(null, null));
            var answer = itemsPage(c, entries, row, t.ItemName);
            // -20 asks for the details of the highlighted item.
            if (answer.Action == -20 && answer.Row >= 0 && answer.Row < c.Items.Count)
            {
                row = answer.Row;
                PartyQol.ShowDetails(t, c, c.Items[answer.Row]);
                continue;
            }
            // Mark actions are handled before the exit test below, so a mark never closes the
            // page. The row is kept even when no item is marked.
            if (WeaponSetQol.IsMarkAction(answer.Action))
            {
                row = answer.Row;
                if (answer.Row >= 0 && answer.Row < c.Items.Count && t.ItemTypes is { } markTypes)
                    WeaponSetQol.Apply(c, c.Items[answer.Row], answer.Action, markTypes);
                continue;
            }
            // An out-of-range action, or the Exit entry, closes the page.
            if (answer.Action < 0 || answer.Action >= entries.Count || entries[answer.Action] == ItemsEntry.Exit) return;
            row = answer.Row;
            // An invalid row skips the command, but the character is still recalculated.
            if (answer.Row >= 0 && answer.Row < c.Items.Count)
            {
                var item = c.Items[answer.Row];
                var entry = entries[answer.Action];
                switch (entry)
                {
                case ItemsEntry.Sell:
                    // The try/finally turns the talk-over flag back off even when the sell throws.
                    t.TalkOverItemsPage(true);
                    try { SellOnPage(t, c, item); }
                    finally { t.TalkOverItemsPage(false); }
                    break;
                case ItemsEntry.Identify:
                    t.TalkOverItemsPage(true);
                    try { IdentifyOnPage(t, c, item); }
                    finally { t.TalkOverItemsPage(false); }
                    break;
                case ItemsEntry.Trade:
                    bool letGo;
                    t.TalkOverItemsPage(true);
                    try { letGo = LetGoOnPage(t, c, item); }
                    finally { t.TalkOverItemsPage(false); }
                    // The member pick runs after the talk-over flag is cleared, because TradeItem
                    // redraws the interface. The frame is redrawn afterwards whether or not the
                    // item was given.
                    if (letGo) TradeItem(t, c, item);
                    t.ItemsFrameDrawn();
                    break;
                case ItemsEntry.Use when t.UseItem is { } use:
                    t.TalkOverItemsPage(true);
                    try { use(c, item); }
                    finally { t.TalkOverItemsPage(false); }
                    // The frame is redrawn after a use only when item byte 52 is nonzero and
                    // either no type table exists or the item counts as usable.
                    if (item[52] != 0 && (t.ItemTypes is not { } usableTypes || FightSpells.IsUsable(usableTypes, item)))
                        t.ItemsFrameDrawn();
                    break;
                case ItemsEntry.Ready when t.ItemTypes is { } readyTypes:
                    t.TalkOverItemsPage(true);
                    try { Ready(t, c, item, readyTypes, venue); }
                    finally { t.TalkOverItemsPage(false); }
                    break;
                case ItemsEntry.Drop:
                    t.TalkOverItemsPage(true);
                    try
                    {
                        if (LetGoOnPage(t, c, item)) DropOnPage(t, c, item);
                    }
                    finally { t.TalkOverItemsPage(false); }
                    break;
                case ItemsEntry.Halve:
                    t.TalkOverItemsPage(true);
                    try { Halve(t, c, item); }
                    finally { t.TalkOverItemsPage(false); }
                    break;
                case ItemsEntry.Join:
                    // Join runs without the talk-over flag and shows no message here.
                    FightItemScreens.Join(c, item);
                    break;
                default:
                    NotBuilt(t, entry.ToString().ToUpperInvariant(), true);
                    break;
                }
            }
            // The character is recalculated after every command before the page is drawn again.
            t.Recalculate(c);
        }
    }

    /// <summary>
    /// The item-box pen, when set, overrides colour 14.
    /// </summary>
    static void BoxText(TradeContext t, string text, bool clear = true) =>
        t.Dialog.Text.PrintIn(BoxLeft, BoxTop, BoxRight, BoxBottom, text, clear,
            AmigaView.ItemBoxPen is { } pen ? (byte)pen : BoxColour);

    static void BoxBlank(TradeContext t) =>
        t.Dialog.Text.ClearRect(BoxLeft, BoxTop, BoxRight, BoxBottom);

    // Shows the text on the bottom line for the message pause; nothing when the pause is zero.
    internal static void RowMessage(TradeContext t, string text)
    {
        var pause = AmigaView.MessagePause(t.GameSpeed);
        if (pause.Ticks > 0) t.Dialog.Ask(new DelayRequest(pause) { BottomLine = (text, 10) });
    }

    /// <summary>
    /// Waits the same message pause with nothing on the bottom line, so the box text stays
    /// readable. When the pause is zero, it does nothing.
    /// </summary>
    static void PauseOnly(TradeContext t)
    {
        var pause = AmigaView.MessagePause(t.GameSpeed);
        if (pause.Ticks > 0) t.Dialog.Ask(new DelayRequest(pause));
    }

    /// <summary>
    /// The same unready check and warning as a drop run first. A refusal leaves without quoting a
    /// price.
    /// </summary>
    static void SellOnPage(TradeContext t, EclCharacter c, byte[] item)
    {
        var dialog = t.Dialog;
        if (!LetGoOnPage(t, c, item)) return;
        var price = ShopRules.SellPrice(item);
        BoxText(t, GameText.Cat(GameText.Cat(t.Text[Msg.IllGiveYou], price) + t.Text[Msg.GoldPiecesForYour], t.ItemName(item)));
        if (dialog.YesNo(t.Text[Msg.IsItADeal]))
        {
            RowMessage(t, t.Text[Msg.Sold]);
            // "Sold" is shown first. A second message follows only when Sell reports that the
            // character is now overloaded.
            if (ShopRules.Sell(c, t.Pool, item, Carrying.StrengthAllowance(c)))
                RowMessage(t, t.Text[Msg.SoldOverloaded]);
        }
        // The box is blanked whether or not the deal was taken.
        BoxBlank(t);
    }

    // Whether the item may leave the character: refused while it must be unreadied,
    // and asked about first when the warning applies.
    static bool LetGoOnPage(TradeContext t, EclCharacter c, byte[] item)
    {
        var dialog = t.Dialog;
        var proceed = ShopRules.SellCheck(item, t.IsScroll(item[46]));
        if (proceed == null)
        {
            RowMessage(t, t.Text[Msg.MustBeUnreadied]);
            BoxBlank(t);
            return false;
        }
        // False means no warning is needed.
        if (proceed == false) return true;
        // The character's name in its own colour, then the warning one space on.
        var name = AmigaView.Case(c.Name);
        // The box is cleared by hand because the warning is then printed with clear set to false,
        // after the coloured name and one space.
        dialog.Text.ClearRect(BoxLeft, BoxTop, BoxRight, BoxBottom);
        dialog.Text.Put(BoxTop, BoxLeft, name, CombatChooser.NameColour(c));
        dialog.Text.MoveTo(BoxLeft + name.Length + 1, BoxTop);
        BoxText(t, t.Text[Msg.ScribeWarning], clear: false);
        var refuse = !dialog.YesNo(t.Text[Msg.OkayToLose]);
        BoxBlank(t);
        return !refuse;
    }

    static void Ready(TradeContext t, EclCharacter c, byte[] item, BaseItemTable types, Venue venue)
    {
        // A message is shown only when the refusal asks for one. Any reason not listed falls to
        // "already using", followed by the blocking item's name when there is one.
        var refusal = ItemCommands.Ready(types, c, item, Context(venue), t.ItemHandler);
        if (refusal.Message)
        {
            var combatText = t.CombatTexts;
            RowMessage(t, refusal.Refusal switch
            {
                ReadyRefusal.Cursed => combatText[CombatMsg.Cursed],
                ReadyRefusal.WrongClass => combatText[CombatMsg.WrongClass],
                ReadyRefusal.HandsFull => combatText[CombatMsg.HandsFull],
                _ => combatText[CombatMsg.AlreadyUsing]
                    + (refusal.InTheWay is { } inTheWay ? t.StoredItemName(inTheWay) : ""),
            });
        }
    }

    static void DropOnPage(TradeContext t, EclCharacter c, byte[] item)
    {
        var combatText = t.CombatTexts;
        // The dropped item is named by its stored name, and the box is blanked after the answer.
        BoxText(t, combatText[CombatMsg.Your] + t.StoredItemName(item) + combatText[CombatMsg.GoneForever]);
        ItemCommands.Drop(c, item, t.Dialog.YesNo(combatText[CombatMsg.DropIt]));
        BoxBlank(t);
    }

    static void Halve(TradeContext t, EclCharacter c, byte[] item)
    {
        // A false result from FightItemScreens.Halve shows the cannot-halve message.
        if (!FightItemScreens.Halve(c, item)) RowMessage(t, t.CombatTexts[CombatMsg.CannotHalve]);
    }

    /// <summary>Redraws the interface behind a trade: the context's own redraw when it has one,
    /// otherwise a cleared text box and the roster.</summary>
    static void InterfaceRedraw(TradeContext t)
    {
        // A context's own redraw replaces all three default steps.
        if (t.InterfaceRedraw is { } redraw) { redraw(); return; }
        t.Dialog.Text.Clear();
        t.FrameTextBox(false);
        t.RosterDrawn();
    }

    /// <summary>Gives the item to another party member picked from the roster.</summary>
    static void TradeItem(TradeContext t, EclCharacter c, byte[] item)
    {
        // A cancelled pick gives nothing. A chosen member is remembered as the next default
        // target.
        InterfaceRedraw(t);
        var target = MemberPick.Run(t, t.Text[Msg.TradeWithWhom], t.TradeTarget, t.PickMenu);
        if (target is null) return;
        t.TradeTarget = target;
        // When GiveItem returns false, the overloaded message is shown.
        if (!TradeRules.GiveItem(c, target, item, Carrying.StrengthAllowance, t.Recalculate))
            RowMessage(t, t.Text[Msg.TradeOverloaded]);
    }

    /// <summary>The money trade: picks a party member, then hands over coins unit by unit
    /// until the giver has none left or the pick is cancelled.</summary>
    internal static void TradeMoney(TradeContext t, EclCharacter c,
        Func<EclCharacter, IReadOnlyList<int>, CoinTexts?, (int, ushort)?> coins)
    {
        // These texts replace the picker's defaults for the trade.
        var tradeTexts = new CoinTexts(t.Text[Msg.TradeSelectCoin], t.Text[Msg.TradeHowMuch],
            t.Text[Msg.WillYouTrade]);
        var traded = false;

        // Cancelling the coin pick after a trade goes back to the member pick;
        // cancelling before any trade leaves.
        for (; ; )
        {
            InterfaceRedraw(t);
            var target = MemberPick.Run(t, t.Text[Msg.TradeTo], t.TradeTarget, t.PickMenu);
            if (target is null) return;
            // The giver is recalculated before each member pick.
            t.Recalculate(c);

            // The picker sees this copy, whose money bytes are refreshed from the giver before
            // every coin pick.
            var sacHolder = new EclCharacter(c.Record, 285, null);
            sacHolder.Items.AddRange(c.Items);
            t.TradeTarget = target;
            var pickAgain = false;
            // Repeats for the same target while the giver still has money; running dry ends the
            // whole trade.
            do
            {
                for (var i = 0; i < 14; i++)
                    sacHolder[FightItemScreens.Money + i] = c[FightItemScreens.Money + i];
                var held = new List<int>();
                for (var unit = 0; unit < 7; unit++) if (FightItemScreens.Coins(c, unit) != 0) held.Add(unit);
                var select = coins(sacHolder, held, tradeTexts);
                if (select is not { } chosen || !held.Contains(chosen.Item1))
                {
                    // Before any trade, cancelling leaves. After one, cancelling goes back to pick
                    // another member.
                    if (!traded) return;
                    pickAgain = true;
                    break;
                }
                // The amount is clamped to what the giver holds of that kind.
                var amount = Math.Min(chosen.Item2, FightItemScreens.Coins(c, chosen.Item1));

                // A false GiveCoins shows the overloaded message, but the step still counts as a
                // trade.
                if (!TradeRules.GiveCoins(c, target, chosen.Item1, amount, Carrying.StrengthAllowance(target)))
                    RowMessage(t, t.Text[Msg.Overloaded]);
                traded = true;
            } while (TradeRules.HasMoney(c));

            if (!pickAgain) break;
        }
    }

    /// <summary>
    /// The identify offer is shown in the box. The result picks the text, and the box is blanked at
    /// the end in every case.
    /// </summary>
    static void IdentifyOnPage(TradeContext t, EclCharacter c, byte[] item)
    {
        var dialog = t.Dialog;
        BoxText(t, GameText.Cat(t.Text[Msg.IdentifyOffer], t.ItemName(item)));
        if (dialog.YesNo(t.Text[Msg.IdentifyDeal]))
            switch (ShopRules.Identify(c, t.Pool, item))
            {
                case ShopRules.IdentifyResult.NoneRemain:
                    BoxText(t, GameText.Cat(t.Text[Msg.NothingNew], t.ItemName(item)));
                    PauseOnly(t);
                    break;
                case ShopRules.IdentifyResult.NoMoney:
                    RowMessage(t, t.Text[Msg.IdentifyNoMoney]);
                    break;
                default:
                    BoxText(t, GameText.Cat(t.Text[Msg.LooksLike], t.ItemName(item)));
                    PauseOnly(t);
                    break;
            }
        BoxBlank(t);
    }

    /// <summary>
    /// The dialog version of selling used by the list path: it runs the same check, warning, price
    /// and deal as SellOnPage, but with Say and Show.
    /// </summary>
    public static void Sell(TradeContext t, EclCharacter c, byte[] item)
    {
        var dialog = t.Dialog;
        if (ShopRules.SellCheck(item, t.IsScroll(item[46])) is not { } proceed)
        {
            dialog.Say(t.Text[Msg.MustBeUnreadied], colour: 10);
            return;
        }
        if (proceed)
        {
            dialog.Show(AmigaView.Case(c.Name) + t.Text[Msg.ScribeWarning], colour: 10);
            if (!dialog.YesNo(t.Text[Msg.OkayToLose])) return;
        }
        var price = ShopRules.SellPrice(item);
        dialog.Show(GameText.Cat(GameText.Cat(t.Text[Msg.IllGiveYou], price) + t.Text[Msg.GoldPiecesForYour], t.ItemName(item)), colour: 10);
        if (!dialog.YesNo(t.Text[Msg.IsItADeal])) return;
        // The overload flag from Sell picks which one message is said.
        var overload = ShopRules.Sell(c, t.Pool, item, Carrying.StrengthAllowance(c));
        dialog.Say(t.Text[overload ? Msg.SoldOverloaded : Msg.Sold], colour: 10);
    }

    /// <summary>
    /// The dialog version of identify. Any result other than the two handled cases falls through to
    /// the "looks like" line.
    /// </summary>
    public static void Identify(TradeContext t, EclCharacter c, byte[] item)
    {
        var dialog = t.Dialog;
        dialog.Show(GameText.Cat(t.Text[Msg.IdentifyOffer], t.ItemName(item)), colour: 10);
        if (!dialog.YesNo(t.Text[Msg.IdentifyDeal])) return;
        switch (ShopRules.Identify(c, t.Pool, item))
        {
            case ShopRules.IdentifyResult.NoneRemain:
                dialog.Say(GameText.Cat(t.Text[Msg.NothingNew], t.ItemName(item)), colour: 10);
                return;
            case ShopRules.IdentifyResult.NoMoney:
                dialog.Say(t.Text[Msg.IdentifyNoMoney], colour: 10);
                return;
        }
        dialog.Say(GameText.Cat(t.Text[Msg.LooksLike], t.ItemName(item)), colour: 10);
    }
}
