using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>Ch31: the item-use command of combat and the shop. Both draw the pack as
/// readyable items plus the gold rows, act on the chosen entry, and draw again.
///
/// The screens are chosen from the fight's own bytes: a backpack with gold in it is
/// dealt with, one without is not, and "readying in combat takes time" since that is
/// when the lists were built (screens.c). Presentation lives behind ChoiceScreen, the
/// same split as the camp controller. <paramref name="itemHandler"/> is where ready()
/// calls the item's handler, as with the camp's screens.</summary>
public sealed class FightItemScreens(
    IItemScreenChooser chooser,
    Action<EclCharacter, byte[], bool>? itemHandler = null) : IFightItemScreens {
    /// <summary>Both sides' screens, screen 0.</summary>
    public IItemScreenChooser Chooser { get; } = chooser;
    /// <summary>Ready's handler hook; null, the chosen item is not setting off as its own
    /// handler would from here.</summary>
    public Action<EclCharacter, byte[], bool>? ItemHandler { get; } = itemHandler;

    /// <summary>Fight context. The monsters call posing_party_str with 5, the handler
    /// arguments decode 10. It is the value tested for not dealing with monsters, so
    /// the safe one is any other.</summary>
    public const byte InFight = 5;
    /// <summary>Shop context.</summary>
    public const byte InShop = 1;
    /// <summary>Spell slots 129-149, the spells screen's range.</summary>
    public const int SpellSlots = 21;
    /// <summary>Coin kinds, items.h.</summary>
    public const int CoinKinds = 7;
    /// <summary>Z3C0F, the magic cell the unready check reads, effects.h.</summary>
    public const ushort NoMagicCell = 0x49E5;

    private FightMenu? _menu;

    /// <summary>The character's spell slots/money view of c.Body.</summary>
    public static readonly CreatureRef Spells = CreatureField.SpellsMemorised;
    public static readonly CreatureRef Money = CreatureField.Money;
    public static readonly CreatureRef Npc = CreatureField.Npc;
    public static readonly CreatureRef ItemCount = CreatureField.ItemCount;
    public static readonly CreatureRef Weight = CreatureField.Encumbrance;

    /// <summary>
    /// Each coin kind is a little-endian 16-bit count at Money + 2 * kind, so the seven kinds span
    /// 14 bytes. For example, bytes 0x10 and 0x02 give 0x0210, which is 528 coins.
    /// </summary>
    public static ushort Coins(EclCharacter c, int kind) =>
        (ushort)(c[Money + 2 * kind] | c[Money + 2 * kind + 1] << 8);

    /// <summary>
    /// Writes in the same low-then-high layout that Coins reads. Because the value is a ushort, a
    /// count can never go above 65535.
    /// </summary>
    static void SetCoins(EclCharacter c, int kind, ushort v) {
        c[Money + 2 * kind] = (byte)v;
        c[Money + 2 * kind + 1] = (byte)(v >> 8);
    }

    /// <summary>
    /// True if any one of the seven kinds is nonzero. Drop, Trade and the money loop all depend on
    /// this.
    /// </summary>
    static bool HasMoney(EclCharacter c) =>
        Enumerable.Range(0, CoinKinds).Any(k => Coins(c, k) > 0);

    /// <summary>The monster check, from both sides: npc < 128 (the party, and NPCs in
    /// the party who deal like everyone else), and a stationary monster at 0 in play
    /// with status (india.c:1565, amiga.asm:8174).</summary>
    static bool MayDeal(EclCharacter c) =>
        !(c[Npc] >= 128 && c[FightRules.InPlay] != 0 && c[FightRules.Status] != 1);

    /// <summary>ViewEntries from live state, with shops, amigas.asm:8076.</summary>
    public static IReadOnlyList<ViewEntry> ViewEntries(EclCharacter c, byte context)
    {
        var list = new List<ViewEntry>();
        if (c.Items.Count > 0) list.Add(ViewEntry.Items);
        if (Enumerable.Range(0, SpellSlots).Any(i => c[Spells + i] > 0)) list.Add(ViewEntry.Spells);
        // Trade is never offered in the fight context. It needs money and a character who may
        // deal.
        if (MayDeal(c) && HasMoney(c) && context != InFight) list.Add(ViewEntry.Trade);
        // Drop is offered whenever any coins are held, whether or not the character may deal.
        if (HasMoney(c)) list.Add(ViewEntry.Drop);
        list.Add(ViewEntry.Exit); // always the last two
        return list;
    }

    /// <summary>The amiga's view, which has none of the world view's rename row but does
    /// have ours: Ecl holds the common.ovl source (ViewEntriesAmigaSource), so an amiga
    /// player's name goes through the camp screens like everyone else's. Inserted before
    /// the two closing rows, where DrawItemScreen put an amiga party member's.</summary>
    public static IReadOnlyList<ViewEntry> WithAmigaRename(IReadOnlyList<ViewEntry> entries,
        EclCharacter c)
    {
        // Characters with npc >= 128 get no rename row. A list that already has one is returned
        // unchanged, so the row is never doubled.
        if (c[Npc] >= 128 || entries.Contains(ViewEntry.Rename)) return entries;
        // Exit is taken out and put back after Rename, so Rename sits just before it. If Exit was
        // absent, it is not added.
        var list = entries.Where(x => x != ViewEntry.Exit).ToList();
        list.Add(ViewEntry.Rename);
        if (entries.Contains(ViewEntry.Exit)) list.Add(ViewEntry.Exit);
        return list;
    }

    /// <summary>ItemsEntries from live state. Use needs a memory cell (openwindow.c:583),
    /// so Use/Read needs one it does not have. Halve goes before Join in the world's
    /// build; the shop's Sell goes last but three, before Id and Exit.</summary>
    public static IReadOnlyList<ItemsEntry> ItemsEntries(EclCharacter c, byte context,
        CombatRecord? record, EclMemory memory)
    {
        // Ready is always offered, and always first.
        var list = new List<ItemsEntry> { ItemsEntry.Ready };
        // Use needs the character in play and a zero magic cell. It also needs context 2, 3 or 4,
        // or the fight context with a record whose byte 2 is set.
        if (c[FightRules.InPlay] != 0 && memory.Read(NoMagicCell) == 0 &&
            (context == 2 || context == 3 || context == 4 ||
             (context == InFight && record != null && record[2] != 0)))
            list.Add(ItemsEntry.Use);
        if (MayDeal(c) && context != InFight) list.Add(ItemsEntry.Trade);
        list.Add(ItemsEntry.Drop);
        // Halving adds an item, so it is only offered while the count byte is under 16.
        if (c[ItemCount] < 16) list.Add(ItemsEntry.Halve);
        list.Add(ItemsEntry.Join);
        // Sell and Id exist only in the shop context. Sell also needs a character who may deal.
        if (MayDeal(c) && context == InShop) list.Add(ItemsEntry.Sell);
        if (context == InShop) list.Add(ItemsEntry.Id);
        list.Add(ItemsEntry.Exit);
        return list;
    }

    /// <summary>Which actions redraw the screen's own rows (l1_view_items's jump drawer).
    /// The spell-screen exits fall through to the same drawitemscreen, and that is the
    /// one redraw Money does not have.</summary>
    public static bool RedrawsViewPage(ViewEntry e) =>
        e is ViewEntry.Items or ViewEntry.Spells or ViewEntry.Trade;

    /// <summary>openwindow's l1_view_items (openwinsrc/openwin.c:201): the easy-fight
    /// item screen, printed by hand rather than as ChoiceScreenSource's tables.</summary>
    public bool View(Fight fight, EclCharacter c)
    {
        bool ready = false;
        // Stats are recalculated once before the first draw, as well as after the actions that
        // redraw.
        fight.RecalculateStats(c); // drawitemscreen's posing row has no F4
        while (!ready)
        {
            var entries = ViewEntries(c, InFight);
            var e = Chooser.ChooseView(c, entries);
            // A choice outside the offered list ends the loop the same way Exit does.
            if (!entries.Contains(e) || e == ViewEntry.Exit) break;
            switch (e)
            {
                case ViewEntry.Items:
                    ready = Use(fight, c);
                    break;
                case ViewEntry.Drop:
                    DropMoney(c, InFight, null);
                    break;
                case ViewEntry.Trade:
                    Chooser.Notice(ItemNotice.NotModelled, c, null);
                    break;
            }
            // Once Use has readied, the loop ends without a further recalculation.
            if (!ready && RedrawsViewPage(e))
                fight.RecalculateStats(c);
        }
        return ready;
    }

    /// <summary>The item-use command, CommandChooser flow.</summary>
    public bool Use(Fight fight, EclCharacter c, FightMenu menu) =>
        FromMenu(menu, () => Use(fight, c));

    public bool View(Fight fight, EclCharacter c, FightMenu menu) =>
        FromMenu(menu, () => View(fight, c));

    bool FromMenu(FightMenu menu, Func<bool> screen)
    {
        // The previous menu is restored even if the screen throws, so nested calls leave the outer
        // menu in place. UseItem reads _menu to decide how to aim.
        var old = _menu;
        _menu = menu;
        try { return screen(); }
        finally { _menu = old; }
    }

    /// <summary>l1_use_item: the easy-fight item-use loop (openwinsrc/openwin.c:96). The
    /// memory gate is with the caller, as with SpellsWindow; returns ready, which sets
    /// off the spell screen's own loop as Spells does.</summary>
    public bool Use(Fight fight, EclCharacter c)
    {
        bool ready = false;
        // The loop runs on the count byte, not the list. It stops when the byte reaches 0, when
        // Use readies, or on Exit.
        while (!ready && c[ItemCount] > 0)
        {
            // The count byte and the list can disagree. Stats are recalculated before asking
            // again.
            if (c.Items.Count == 0) { fight.RecalculateStats(c); continue; }
            var entries = ItemsEntries(c, FightItemScreens.InFight, fight.Record(c), fight.Memory);
            var (e, item) = Chooser.ChooseItem(c, entries, c.Items);
            if (!entries.Contains(e) || e == ItemsEntry.Exit) break;
            // If no item was chosen, or the chosen item is no longer in the pack, nothing happens
            // and the list is drawn again.
            if (item == null || !c.Items.Contains(item)) { fight.RecalculateStats(c); continue; }
            switch (e)
            {
                case ItemsEntry.Ready:
                    Ready(fight, c, item);
                    break;
                case ItemsEntry.Use:
                    ready = UseItem(fight, c, item);
                    break;
                case ItemsEntry.Drop:
                    if (CanLetGo(fight.Items, c, item) && Chooser.ConfirmDrop(c, item))
                        c.Items.Remove(item);
                    break;
                case ItemsEntry.Halve:
                    if (!Halve(c, item)) Chooser.Notice(ItemNotice.CannotHalve, c, item);
                    break;
                case ItemsEntry.Join:
                    Join(c, item);
                    break;
                default:
                    Chooser.Notice(ItemNotice.NotModelled, c, item);
                    break;
            }
            // Stats are recalculated after every action, including refusals.
            fight.RecalculateStats(c);
        }
        return ready;
    }

    /// <summary>ReadyItem's yes branch: setitem → item-use. The refusal is built, so the
    /// player hears why (openwindow.c:113; the fight screen re-shows the list afterwards).</summary>
    void Ready(Fight fight, EclCharacter c, byte[] item)
    {
        var r = ItemCommands.Ready(fight.Items, c, item, FightItemScreens.InFight, ItemHandler);
        // A SlotTaken refusal names the item already in the slot, not the chosen one. Refusals
        // without Message stay silent.
        if (r.Message)
            Chooser.Notice(Notice(r.Refusal), c, r.Refusal == ReadyRefusal.SlotTaken ? r.InTheWay : item);
    }

    /// <summary>ReadyRefusal as its notice (remaining Sword message block).</summary>
    public static ItemNotice Notice(ReadyRefusal r) => r switch
    {
        ReadyRefusal.WrongClass => ItemNotice.WrongClass,
        ReadyRefusal.SlotTaken => ItemNotice.SlotTaken,
        ReadyRefusal.HandsFull => ItemNotice.HandsFull,
        _ => ItemNotice.Cursed,
    };

    /// <summary>l1_use_item's chosen branch (openwinsrc/openwin.c:231).</summary>
    bool UseItem(Fight fight, EclCharacter c, byte[] item)
    {
        // Byte 52 nonzero means readied. Only readied items may be used.
        if (item[52] == 0)
        {
            Chooser.Notice(ItemNotice.MustBeReadied, c, item);
            return false;
        }
        if (!FightSpells.IsUsable(fight.Items, item)) return false; // silently, as in play
        if (fight.Spells is not FightSpells spells)
        {
            fight.Diagnostics.Add("[?] item use needs FightSpells");
            return false;
        }
        // Only scrolls ask which spell to cast. Every other item passes 0.
        int sp = FightSpells.IsScroll(fight.Items, item)
            ? Chooser.ChooseScrollSpell(c, item) : 0;
        // Under a menu, aiming goes through its PickForItem. Otherwise the chooser aims.
        return spells.UseItemNow(fight, c, item, sp,
            _menu != null ? _menu.PickForItem : spell => PlayerPick(fight, spells, c, spell));
    }

    /// <summary>No menu: a plain player casting an item's spell aims through the chooser.</summary>
    bool PlayerPick(Fight fight, FightSpells spells, EclCharacter user, int spell)
    {
        var aim = Chooser.AimItem(fight, user, spell);
        // A null aim means the player backed out, so the item is not used.
        return aim != null && spells.Pick(fight, user, spell, aim.Value.Item1, aim.Value.Item2);
    }

    /// <summary>l1_let_go's scroll gate (openwinsrc/openwin.c:548): a scroll's spells
    /// still to cast ((60..2) >= 128) cast now or stay (ljsn_item, ln. 562). A second
    /// ready is refused in the lower screen rather than here.</summary>
    public bool CanLetGo(BaseItemTable items, EclCharacter c, byte[] item)
    {
        // A readied item cannot be dropped. The player is told to unready it first.
        if (item[52] != 0)
        {
            Chooser.Notice(ItemNotice.MustBeUnreadied, c, item);
            return false;
        }
        // Non-scrolls may go. A scroll may go without asking only when bytes 60-62 are all 127 or
        // below. Otherwise the player must confirm losing it.
        return !FightSpells.IsScroll(items, item) ||
               item[60] <= 127 && item[61] <= 127 && item[62] <= 127 ||
               Chooser.ConfirmLoseScroll(c, item);
    }

    /// <summary>l1_halve_item (openwinsrc/openwin.c:324): hi is stack size >> 1, 0 a
    /// refusal, the original unready and its new half-based copy inserted after it.</summary>
    public static bool Halve(EclCharacter c, byte[] item)
    {
        // Byte 57 is the stack size. For example, 7 splits into a copy of 3 while the original
        // keeps 4. A stack of 0 or 1 is refused.
        int hi = item[57] >> 1;
        if (hi == 0) return false;
        var copy = (byte[])item.Clone();
        copy[57] = (byte)hi;
        // The new half is always unready. The original keeps its ready state.
        copy[52] = 0;
        item[57] = (byte)(item[57] - hi);
        c.Items.Insert(c.Items.IndexOf(item) + 1, copy);
        return true;
    }

    /// <summary>l1_join_item (openwinsrc/openwin.c:344): gather alike stacks into one
    /// (the bytes after son unchecked). Value up to the stack cap joins, the rest starts a
    /// new run that keeps doing so. On the amiga c is the reg33 the header is given as.</summary>
    public static void Join(EclCharacter c, byte[] item)
    {
        var first = item;
        int sum = item[57];
        // The loop iterates over a snapshot, because stacks are removed from c.Items during the
        // loop.
        foreach (var it in c.Items.ToList())
        {
            // Stacks are skipped if they are the current target, empty, differ in bytes 46-51 or
            // 54-56, or have byte 60 at 2 or more.
            if (it == first || it[57] == 0 || it[47] != first[47] || it[48] != first[48] ||
                it[49] != first[49] || it[46] != first[46] || it[50] != first[50] ||
                it[51] != first[51] || it[54] != first[54] || it[55] != first[55] ||
                it[56] != first[56] || it[60] >= 2) continue;
            // A stack that fits under the 255 cap is absorbed and removed. The target's byte 57 is
            // only written at the end.
            if (sum + it[57] <= 255)
            {
                sum += it[57];
                c.Items.Remove(it);
            }
            else
            {
                // On overflow the target is filled to 255, and the remainder becomes the next
                // target. For example, with sum 200 and a stack of 100, that stack keeps 45 and
                // carries on joining.
                first[57] = 255;
                it[57] = (byte)(it[57] - (255 - sum));
                sum = it[57];
                first = it;
            }
        }
        // The running sum lands on whichever stack is the target last.
        first[57] = (byte)sum;
    }

    /// <summary>l1_drop_item's money loop (openwinsrc/openwin.c:422): ChooseCoins ends the
    /// menu, then how many to put down; the context decides whose coins, and
    /// RedrawsViewPage whether the screen's own rows redraw. The lowest kind with money.</summary>
    public void DropMoney(EclCharacter c, byte context, uint[]? pool)
    {
        while (HasMoney(c))
        {
            var kinds = Enumerable.Range(0, CoinKinds).Where(k => Coins(c, k) != 0).ToList();
            var pick = Chooser.ChooseCoins(c, kinds);
            // The loop ends on no pick or on a kind that was not offered.
            if (pick is not (var kind, var count) || !kinds.Contains(kind)) break;
            // The amount is clamped to what is held, so the subtraction below cannot go below
            // zero. Asking for 50 with 30 held drops 30.
            ushort amount = Math.Min(count, Coins(c, kind));
            DropCoins(c, kind, amount, context, pool);
        }
    }

    /// <summary>The drop itself, after the chooser and the clamp: take the coins off
    /// the character (weight with them) and put them where the context says.</summary>
    public static void DropCoins(EclCharacter c, int kind, ushort amount,
        byte context, uint[]? pool)
    {
        SetCoins(c, kind, (ushort)(Coins(c, kind) - amount));
        // Weight is a little-endian 16-bit value, reduced by one unit per coin dropped.
        ushort w = (ushort)(c[Weight] | c[Weight + 1] << 8);
        w -= amount;
        c[Weight] = (byte)w;
        c[Weight + 1] = (byte)(w >> 8);
        // Dropped coins go into the pool only in context 1 or 6, and only when the pool has a slot
        // for that kind. In any other context they simply leave the character.
        if (context == InShop || context == 6)
            if (pool != null && kind < pool.Length) pool[kind] += amount;
    }
}
