using System.Globalization;
using GoldBox.Core;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

/// <summary>
/// The shop, temple and post-battle loot screens.
/// </summary>
public static class VenueScreens
{
    /// <summary>The party-letter keys.</summary>
    private const string MemberLetters = "GO";

    /// <summary>The first pick past the menu: the off-line words of <see cref="VenueOffLineWords"/>.</summary>
    private const int VenueOffLine = 200;

    /// <summary>The window title's text colour.</summary>
    public const int WindowTitlePen = 30;

    /// <summary>The item page's first data row.</summary>
    public const int ItemPageFirstRow = 4;
    /// <summary>The rows an item page offers.</summary>
    public const int ItemPageRows = 19;

    /// <summary>The width of a price row's name and price field.</summary>
    private const int PriceField = 30;

    /// <summary>The healer's window title's text colour.</summary>
    public const int HealTitlePen = 28;
    /// <summary>The healer's window's first row.</summary>
    public const int HealFirstRow = 4;
    /// <summary>The rows a healer page offers.</summary>
    public const int HealRows = 12;

    /// <summary>The first pick past the loot menu: the words of <see cref="LootOffLineWords"/>.</summary>
    private const int LootOffLine = 100;

    /// <summary>Key → pick for the venue lines: the party letters, a word's key, and the off-line words.</summary>
    private static Func<byte, int?> VenueKeys(string[] menu, string letters) => scan =>
        scan switch
        {
            (byte)'G' => -2,
            (byte)'O' => -3,
            _ when letters.Contains((char)scan) =>
                Array.FindIndex(menu, w => w[0] == (char)scan) is var i && i >= 0 ? i
                : (char)scan == 'T' ? VenueOffLine
                : (char)scan == 'S' ? VenueOffLine + 1
                : (char)scan == 'B' ? VenueOffLine + 2
                : (int?)null,
            _ => null,
        };

    /// <summary>
    /// Hands a choice to the context's sub-routine when one is set.
    /// </summary>
    private static bool Seam(TradeContext t, string word, int row = 0)
    {
        // Without a sub-routine the caller runs its built-in screen. With one, the sub-routine
        // takes the word and the row instead.
        if (t.SubRoutine == null) return false;
        t.SubRoutine(word, row);
        return true;
    }

    /// <summary>The chosen word: a menu index, or past <see cref="VenueOffLine"/> an off-line word.</summary>
    private static string VenueWord(string[] menu, int i) =>
        i < VenueOffLine ? menu[Math.Clamp(i, 0, menu.Length - 1)] : VenueOffLineWords[i - VenueOffLine];

    /// <summary>
    /// The words past <see cref="VenueOffLine"/>, for a key whose word the menu lacks.
    /// </summary>
    private static readonly string[] VenueOffLineWords = ["TAKE", "SHARE", "REDRAW"];

    /// <summary>The healer's ten cures, in order.</summary>
    private static readonly string[] OurCures =
        ["BLINDNESS", "SICKNESS", "LIGHT WOUNDS", "SERIOUS WOUNDS", "CRITICAL WOUNDS", "POISON", "RAISE", "CURSE", "STONE", "LEAVE"];

    /// <summary>
    /// The colours of the cure's pay question.
    /// </summary>
    public static readonly (byte Full, byte Reversed) PayColours = (15, 10);

    /// <summary>The words past <see cref="LootOffLine"/>, for a loot key whose word the menu lacks.</summary>
    private static readonly string[] LootOffLineWords = ["TAKE", "SHARE"];

    /// <summary>
    /// The shop: the roster, then the shop menu, until the party leaves.
    /// </summary>
    public static void Shop(TradeContext t)
    {
        // Each visit starts with an empty pool, so the first menu shows without TAKE and SHARE.
        Array.Clear(t.Pool);
        while (true)
        {
            t.RosterDrawn();
            // TAKE and SHARE appear only while the pool holds money, so indices shift between the
            // two menus. The answer is therefore matched by word, not by position.
            string[] menu = t.PoolHasMoney ? ["BUY", "VIEW", "TAKE", "POOL", "SHARE", "APPRAISE", "EXIT"]
                : ["BUY", "VIEW", "POOL", "APPRAISE", "EXIT"];
            // The default pick is EXIT. If the menu lacks a key's word, T and S still reach TAKE
            // and SHARE through the off-line picks 200 and 201.
            int answer = t.Dialog.Menu(menu, null, menu.Length - 1, true, MemberLetters, keys: VenueKeys(menu, "BVTSAE"));
            // A party-letter answer only changes the member; the loop then redraws the roster and
            // the menu.
            if (t.SelectMember(answer)) continue;
            switch (VenueWord(menu, answer))
            {
                case "BUY":
                    if (!Seam(t, "BUY")) Buy(t);
                    t.VenueRedrawn();
                    break;
                case "VIEW":
                    if (!Seam(t, "VIEW")) CharacterView.Run(t, Venue.Shop);
                    t.VenueRedrawn();
                    break;
                case "TAKE":
                    if (!Seam(t, "TAKE")) MoneyScreens.Take(t);
                    t.VenueRedrawn();
                    break;
                // The guard calls the sub-routine itself, so a handled POOL skips the built-in
                // screen. Unlike BUY, VIEW and TAKE, POOL and SHARE don't repaint the venue
                // afterwards.
                case "POOL" when Seam(t, "POOL"):
                    break;
                case "POOL":
                    MoneyScreens.Pool(t);
                    break;
                case "SHARE" when Seam(t, "SHARE"):
                    break;
                case "SHARE":
                    MoneyScreens.Share(t);
                    break;
                case "APPRAISE":
                    Appraise(t);
                    break;
                default:
                    // StayForMoney returning true keeps the party in the venue.
                    if (MoneyScreens.StayForMoney(t, Msg.ShopMoneyLeft, Msg.ShopGoBack)) break;
                    t.RosterDrawn();
                    return;
            }
        }
    }

    /// <summary>
    /// The shop's BUY row: what the shopkeeper has, at its prices, and the buying member's pay.
    /// </summary>
    public static void Buy(TradeContext t)
    {
        // This runs once before the loop; each row then reads its price from the item bytes.
        ShopRules.PriceStock(t.Treasure);
        int position = 0;
        // The loop ends when no member is current or the stock runs out.
        while (t.Current is { } member && t.Treasure.Count > 0)
        {
            var rows = t.Treasure.Select(it => PriceRow(t.StoredItemName(it), it)).ToList();
            var page = ItemPage(t, t.Text[Msg.ShopTitle], "BUY", rows, position);
            var answer = t.Dialog.Page(page);
            if (answer.Action != ListPageAction.LeftSideMenu
                || (uint)answer.Row >= (uint)t.Treasure.Count) break;
            // The page reopens on the row just chosen.
            var i = position = answer.Row;
            var result = ShopRules.Buy(member, t.Pool, t.Treasure[i], Carrying.StrengthAllowance(member),
                t.Recalculate);
            switch (result)
            {
                case ShopRules.BuyResult.Bought:
                    break;
                case ShopRules.BuyResult.NoRoom:
                    RowMessageOver(t, page, t.Text[Msg.ShopOverloaded]);
                    break;
                case ShopRules.BuyResult.Unaffordable:
                    RowMessageOver(t, page, t.Text[Msg.ShopNoMoney]);
                    break;
            }
        }
    }

    /// <summary>
    /// An item list page: the title, the rows, and <paramref name="word"/> with EXIT in the left-side menu.
    /// </summary>
    /// <param name="prompt">The message line's text; by default the items header.</param>
    public static ListRequest ItemPage(
        TradeContext t, string title, string word, IReadOnlyList<string> rows, int position,
        string? prompt = null) =>
        new(Array.Empty<ListLine>(), rows, new[] { word, "EXIT" }, 1,
            ItemPageFirstRow, 18)
        {
            Selected = position,
            RowActions = new HashSet<int> { 0 },
            Paging = new ListPaging(t.ListWords.next, t.ListWords.prev, ItemPageRows, 1),
            Spell = new(string.Empty, 15, AmigaView.Case(title.Trim()))
            {
                CentredTitle = true,
                AmigaTitlePen = AmigaView.On ? WindowTitlePen : null,
                Prompt = prompt ?? string.Concat(AmigaView.Case(t.Text[Msg.ItemsHeader].TrimEnd()), " "),
            },
        };

    /// <summary>
    /// A message over a held page: the page shown alone while the message lasts.
    /// </summary>
    public static void RowMessageOver(TradeContext t, ListRequest page, string text)
    {
        t.ShowPageAlone(page);
        CharacterView.RowMessage(t, text);
        t.ShowPageAlone(null);
    }

    /// <summary>
    /// One price row: the item's price right-justified in the price field, the name over its start.
    /// </summary>
    public static string PriceRow(string name, byte[] item)
    {
        // Bytes 58 and 59 of the item hold its price, low byte first. The price is right-justified
        // in the 30-wide field. For example, 0xF4 and 0x01 make 500, so the row is 27 spaces then
        // "500". A ushort has at most five digits, so the row is always 30 characters.
        var row = ((ushort)(item[58] | item[59] << 8)).ToString(CultureInfo.InvariantCulture).PadLeft(PriceField).ToCharArray();
        // The name overwrites the field from its start and is cut at 30 characters. A long name
        // can therefore cover the price digits.
        for (var i = 0; i < name.Length && i < PriceField; i++) row[i] = name[i];
        return new string(row);
    }

    /// <summary>The Amiga price row; null when the name doesn't fit.</summary>
    public static string? AmigaPriceRow(string name, ushort value)
    {
        var price = value.ToString(CultureInfo.InvariantCulture);
        var raw = new char[PriceField + 1 + price.Length + 1];
        raw.AsSpan(0, PriceField).Fill(' ');
        raw[PriceField] = '\0';
        for (var i = 0; i < price.Length; i++)
        {
            raw[PriceField + 1 + i] = price[i];
            // The price is written twice: right-justified inside the field, and again after the
            // null at the field's end.
            raw[PriceField - price.Length + i] = price[i];
        }
        raw[^1] = '\0';
        // Only a name shorter than the buffer is used. With price 250 the buffer is 35 characters,
        // so a name of 35 or more gives null.
        if (name.Length >= raw.Length) return null;
        name.CopyTo(raw);
        // The row ends at the first null. A name of up to 30 characters stops at the field's end.
        // A longer name covers that null and runs into the second copy, so a 31-character name
        // with price 15 gives the name followed by "15".
        return new string(raw, 0, Array.IndexOf(raw, '\0'));
    }

    /// <summary>
    /// The temple: the roster, then the temple menu with its heal list, until the party leaves.
    /// </summary>
    public static void Temple(TradeContext t)
    {
        Array.Clear(t.Pool);
        while (true)
        {
            t.RosterDrawn();
            string[] menu = t.PoolHasMoney ? ["HEAL", "VIEW", "TAKE", "POOL", "SHARE", "APPRAISE", "EXIT"]
                : ["HEAL", "VIEW", "POOL", "APPRAISE", "EXIT"];
            // No temple word starts with B, so B maps to the off-line REDRAW pick. H is not among
            // the key letters.
            int answer = t.Dialog.Menu(menu, null, menu.Length - 1, true, MemberLetters, keys: VenueKeys(menu, "BVTSAE"));
            if (t.SelectMember(answer)) continue;
            switch (VenueWord(menu, answer))
            {
                case "HEAL":
                    HealList(t);
                    t.VenueRedrawn();
                    break;
                case "VIEW":
                    if (!Seam(t, "VIEW")) CharacterView.Run(t, Venue.Shop);
                    t.VenueRedrawn();
                    break;
                case "TAKE":
                    if (!Seam(t, "TAKE")) MoneyScreens.Take(t);
                    t.VenueRedrawn();
                    break;
                case "POOL" when Seam(t, "POOL"):
                    break;
                case "POOL":
                    MoneyScreens.Pool(t);
                    break;
                case "SHARE" when Seam(t, "SHARE"):
                    break;
                case "SHARE":
                    MoneyScreens.Share(t);
                    break;
                case "APPRAISE":
                    Appraise(t);
                    break;
                // Only the temple needs this case. In the shop, B always finds BUY.
                case "REDRAW":
                    t.VenueRedrawn();
                    break;
                default:
                    if (MoneyScreens.StayForMoney(t, Msg.TempleMoneyLeft, Msg.TempleGoBack, 10)) break;
                    t.RosterDrawn();
                    return;
            }
        }
    }

    /// The shared appraisal; repaints the venue when the member had gems or jewellery to appraise.
    private static void Appraise(TradeContext t)
    {
        // The check comes before the appraisal. The repaint then follows what the member held
        // going in, whether the built-in screen or a sub-routine ran.
        bool wouldClear = t.Current is { } member
            && (member.Word(Money.Gems) != 0 || member.Word(Money.Jewellery) != 0);
        if (!Seam(t, "APPRAISE")) MoneyScreens.Appraise(t);
        if (wouldClear) t.VenueRedrawn();
    }

    /// The message for a cure the member doesn't need, if the cure has one.
    private static Msg? Absent(TempleRules.Cure cure) => cure switch
    {
        TempleRules.Cure.Blindness => Msg.NotBlind,
        TempleRules.Cure.Disease => Msg.NotDiseased,
        TempleRules.Cure.Poison => Msg.NotPoisoned,
        TempleRules.Cure.Raise => Msg.NotDead,
        TempleRules.Cure.Remove => Msg.NotCursed,
        TempleRules.Cure.Stone => Msg.NotStoned,
        _ => null,
    };

    /// <summary>
    /// The temple's heal row: the cure list for the current member, the chosen cure, then back to the list.
    /// </summary>
    public static void HealList(TradeContext t)
    {
        // A venue's own cure names replace the built-in ten.
        var names = (t.TempleNames ?? OurCures).Select(n => AmigaView.Case(n)).ToList();
        int position = 0;
        while (t.Current is { } healed)
        {
            string who = AmigaView.Case(healed.Name);
            var page = HealPage(t, names, who, position);
            var answer = t.Dialog.Page(page);
            // Only rows 0 to 8 are cures; row 9 is LEAVE. Any other action also leaves the list.
            if (answer.Action != ListPageAction.LeftSideMenu || answer.Row is < 0 or >= 9) { t.Dialog.Text.Clear(); return; }
            var i = position = answer.Row;
            // The page stays under the cure's messages. The finally releases it even when the cure
            // throws.
            t.ShowPageUnder(page);
            try
            {
                if (!Seam(t, "CURE", i)) Heal(t, healed, names, who, i);
            }
            finally { t.ShowPageUnder(null); }
        }
    }

    /// <summary>
    /// The healer page: the cure rows with HEAL and EXIT in the left-side menu, RETURN running HEAL,
    /// and the member's name in the title.
    /// </summary>
    public static ListRequest HealPage(TradeContext t, IReadOnlyList<string> names, string who, int position) =>
        new(Array.Empty<ListLine>(), names, new[] { "HEAL", "EXIT" }, 1,
            HealFirstRow, 18)
        {
            Selected = position,
            RowActions = new HashSet<int> { 0 },
            ReturnRunsFirstAction = true,
            Paging = new ListPaging("NEXT", "PREV", HealRows, 1),
            Spell = new(string.Empty, (byte)15, string.Concat(who, t.Text[Msg.HowCanWeHelp]))
            {
                WholeTitle = true,
                AmigaTitlePen = AmigaView.On ? HealTitlePen : null,
                RowColumn = 2,
                MenuColumn = 0,
                Box = Array.Empty<WindowLine>(),
            },
        };

    /// <summary>
    /// One cure: the offer when the member doesn't need it, the price and the pay, then the cure and
    /// its messages.
    /// </summary>
    internal static void Heal(TradeContext t, EclCharacter healed, List<string> names, string who, int i)
    {
        // The row becomes the cure by its index, so the names must keep the order of
        // TempleRules.Cure.
        var cure = (TempleRules.Cure)i;
        var dialog = t.Dialog;
        if (!TempleRules.Applies(cure, healed))
        {
            // A cure with no not-needed message, such as the wound cures, goes straight to the
            // price.
            if (Absent(cure) is { } offer)
            {
                // There is no pause here, so the message stays up while the yes/no question is
                // asked.
                MemberMessage(t, healed, who, AmigaView.Case(t.Text[offer]), pause: false);
                if (!dialog.YesNo(t.Text[Msg.CureAnyway])) return;
            }
        }
        var price = TempleRules.Price(cure);
        dialog.Show(GameText.Cat(names[i] + t.Text[Msg.WillOnlyCost], price) + t.Text[Msg.GoldPieces], true, 10);
        if (!dialog.YesNo(t.Text[Msg.PayForCure], colours: PayColours)) return;
        // Payer.None means neither the member nor the pool covered the price. In that case nothing
        // is cured.
        if (Money.Pay(healed, t.Pool, price) == Money.Payer.None)
        {
            CharacterView.RowMessage(t, t.Text[Msg.TempleNoMoney]);
            return;
        }
        dialog.Text.ClearRect(1, 18, 38, 22);
        MemberMessage(t, healed, who, t.Text[Msg.IsCured]);
        TempleRules.Apply(cure, healed, t.Random, t.Effects,
            (member, e) =>
            {
                if (CombatText.SpellMessage(e) is var (message, _))
                {
                    var text = t.CombatTexts[message];
                    // Spell messages are cut to 40 characters; a 45-character message shows its
                    // first 40.
                    MemberMessage(t, member, AmigaView.Case(member.Name), text.Length > 40 ? text[..40] : text);
                }
            },
            t.Training);
    }

    /// <summary>
    /// One of the healer's printings: the window cleared, the member's name in its name colour, the
    /// message, and a pause scaled by the game speed.
    /// </summary>
    private static void MemberMessage(TradeContext t, EclCharacter healed, string who, string text, bool pause = true)
    {
        var line = t.Dialog.Text;
        line.ClearRect(1, 17, 38, 22);
        line.Put(18, 1, who, CombatChooser.NameColour(healed));
        line.PrintIn(1, 19, 38, 22, text, true, 10);

        // Without a pause the message is left on screen for the caller.
        if (!pause) return;
        var gameSpeed = t.Memory?.GameSpeed ?? 0;
        // The pause runs only for game speeds 1 to 9; speed 0 or no memory means no pause. Off the
        // Amiga it is 225 ms per step, so speed 4 waits 900 ms.
        if (gameSpeed is > 0 and <= 9) t.Dialog.Ask(new DelayRequest(AmigaView.On ? AmigaView.TimedPause(gameSpeed) : TimeSpan.FromMilliseconds(225 * gameSpeed)));
        line.ClearRect(1, 18, 38, 22);
    }

    /// <summary>
    /// After a battle: the members taking a share, the summary, then the loot menu.
    /// </summary>
    public static void Loot(TradeContext t, AfterCombatOutcome outcome, bool duel, IReadOnlyList<EclCharacter> npcsTakingShare)
    {
        var dialog = t.Dialog;
        if (npcsTakingShare.Count > 0)
        {
            var notice = new TextWindow(1, 1, 38, 22);
            t.TypesInto(notice);
            int x = 0;
            foreach (var npc in npcsTakingShare)
            {
                // Names are two rows apart from row 5, so the third name lands on row 9.
                notice.PrintIn(5, 5 + x, 34, 22, AmigaView.Case(npc.Name) + t.Text[Msg.TakesShare], true, 10);
                x += 2;
            }
            t.ShowWindow(notice.WindowLines());
            dialog.MenuKey(t.Text[Msg.ShareContinue], t.Text.Original(Msg.ShareContinue));
            t.ShowWindow(null);
        }

        Summary(t, outcome, duel);
        LootMenu(t);
    }

    /// <summary>
    /// The victory / defeat / fled summary with the experience gained, then press-enter and a blank
    /// menu window.
    /// </summary>
    public static void Summary(TradeContext t, AfterCombatOutcome outcome, bool duel)
    {
        var dialog = t.Dialog;
        dialog.Text.Clear();
        // In a duel only won or lost counts. Otherwise HostileFound gives Victory before a flight
        // is checked.
        var message = duel ? outcome.Won ? Msg.WonDuel : Msg.LostDuel
            : outcome.HostileFound ? Msg.PartyWon
            : outcome.PartyFled ? Msg.PartyFled
            : Msg.MonstersRejoice;
        // A lost duel or a flight earns nothing. A lost battle still shows the experience share.
        int experience = message is Msg.LostDuel or Msg.PartyFled ? 0 : outcome.ExperienceShare;
        t.ShowWindow(new WindowLine[]
        {
            new(1, 3, t.Text[message]),
            new(1, 5, GameText.Cat(t.Text[duel ? Msg.DuelistReceives : Msg.EachReceives], experience)),
            new(1, 7, t.Text[Msg.ExperiencePoints]),
        });
        dialog.MenuKey(t.Text[Msg.PressEnter], t.Text.Original(Msg.PressEnter));
        t.ShowWindow(null);
        dialog.Text.Clear();
    }

    /// <summary>
    /// The loot menu's loop: the words from what the party holds, until the party leaves.
    /// </summary>
    public static void LootMenu(TradeContext t)
    {
        t.VenueRedrawn();
        while (true)
        {
            bool pool = t.PoolHasMoney;
            bool items = t.Treasure.Count > 0;
            // This is recomputed on each pass. A nonzero spell adds DETECT to the menu and enables
            // its key.
            int detectSpell = LootRules.DetectSpell(t.Current, items);
            // The words are upper-cased so that they match the case labels and the key words.
            var menu = LootRules.MenuWords(pool, items, detectSpell != 0).Select(w => w.ToUpperInvariant()).ToList();
            int answer = t.Dialog.Menu(
                menu,
                null,
                menu.Count - 1,
                true,
                MemberLetters,
                returnStepsFirst: true,
                keys: scan =>
                {
                    if (LootRules.ExtendedKey(scan, detectSpell != 0)?.ToUpperInvariant() is not { } word) return null;
                    int index = menu.IndexOf(word);
                    // A key whose word the menu lacks maps past 100 into the off-line words.
                    return index >= 0 ? index : LootOffLine + Array.IndexOf(LootOffLineWords, word);
                });
            if (t.SelectMember(answer)) continue;
            Action<int>? detect;
            switch (answer >= LootOffLine ? LootOffLineWords[answer - LootOffLine] : menu[Math.Clamp(answer, 0, menu.Count - 1)])
            {
                case "VIEW":
                    CharacterView.Run(t, Venue.Loot);
                    break;
                case "TAKE":
                    LootTake(t);
                    break;
                case "POOL":
                    MoneyScreens.Pool(t);
                    break;
                case "SHARE":
                    MoneyScreens.Share(t);
                    break;
                case "DETECT":
                    detect = t.LootDetect;
                    if (detect == null) t.Dialog.Say("CASTING NEEDS THE SPELL TABLE.", true, 14);
                    else { detect(detectSpell); } break;
                default:
                    // With no money and no items left, the party leaves without the exit question.
                    if (!(pool || items)) return;
                    var pen = AmigaView.CallPen("treasureClaim");
                    if (!MoneyScreens.StayAtExit(t, Msg.TreasureLeft, Msg.ClaimTreasure,
                        pen is >= 16 and <= 31 ? (byte?)pen.Value : null)) return;
                    break;
            }
        }
    }

    /// <summary>
    /// The loot's TAKE sub-menu: MONEY, ITEMS and EXIT, with the party letters.
    /// </summary>
    public static void LootTake(TradeContext t)
    {
        LootRules.Take(new LootRules.TakeSteps
        {
            Flags = () => (t.PoolHasMoney, t.Treasure.Count > 0),
            Menu = () =>
            {
                string[] menu = ["MONEY", "ITEMS", "EXIT"];
                int answer = t.Dialog.Menu(menu, t.Text[Msg.TakePrompt], 2, true, MemberLetters, returnStepsFirst: true,
                    keys: VenueKeys(menu, "MIE"));
                // G and O pass through as keys for the party selection. A member pick returns 255,
                // and anything else counts as EXIT.
                return answer switch
                {
                    0 => (byte)'M',
                    1 => (byte)'I',
                    -2 => (byte)'G',
                    -3 => (byte)'O',
                    _ => t.SelectMember(answer) ? (byte)255 : (byte)'E',
                };
            },
            Coins = () => MoneyScreens.Take(t),
            Items = () => TakeItems(t),
            Select = key => PartySelection.Select(t.Party, key),
            Redraw = t.VenueRedrawn,
            PartyList = t.RosterDrawn,
        });
    }

    /// <summary>
    /// The loot's items: each taken item goes to the current member, or the overload message shows
    /// over the page when the member can't carry it.
    /// </summary>
    public static void TakeItems(TradeContext t)
    {
        if (t.Current is not { } member) return;
        ListRequest? page = null;
        LootRules.TakeItems(t.Treasure, position =>
        {
            page = ItemPage(t, t.Text[Msg.LootTitle], "TAKE", t.Treasure.Select(t.StoredItemName).ToList(), position, AmigaView.LootItemsPrompt);
            var answer = t.Dialog.Page(page);
            // Any answer outside the left-side menu is returned as 0 with its row.
            return (answer.Action == ListPageAction.LeftSideMenu ? (byte)'T' : (byte)0, answer.Row);
        },
            item =>
            {
                if (ShopRules.GiveCopy(member, item, Carrying.StrengthAllowance(member), t.Recalculate))
                    return true;
                // The page shown is the one built last by the page step.
                RowMessageOver(t, page!, t.Text[Msg.ShopOverloaded]);
                return false;
            },
            t.VenueRedrawn);
    }

    /// <summary>The camp menu.</summary>
    public static bool Camp(CampContext c, string menuLine) => CampScreens.Camp(c, menuLine);
}
