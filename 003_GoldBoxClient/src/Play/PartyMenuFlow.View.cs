using GoldBox.Core.Ecl;
using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

/// <summary>Viewing a character and the character sheet's item page.</summary>
public sealed partial class PartyMenuFlow
{
    /// <summary>View a character: the character sheet over the party's trade context.</summary>
    public void View()
    {
        EclMemory memory = GameMemory ?? _loaded?.Memory;
        TextWindow box = new()
        {
            WordTyped = () =>
            {
                // There is no word delay without a memory or at speed 0.
                if (memory?.GameSpeed is byte speed and > 0)
                {
                    _ask(new DelayRequest(TextWindow.AmigaWordDelay(speed)) { Chained = true });
                }
            },
            Typed = () =>
            {
                // The per-character delay is 10 ms times the speed, e.g. speed 3 gives 30 ms, and
                // applies only when the memory types text.
                if (memory is { TypesText: true } && memory.GameSpeed is byte speed and > 0)
                {
                    _ask(new DelayRequest(TimeSpan.FromMilliseconds(10 * speed)) { Chained = true });
                }
            },
        };
        // Declared first so that the ShowMemorised lambda can capture t and read its Dialog, Text
        // and Current.
        TradeContext t = null;
        t = new()
        {
            Dialog = new Dialog(_ask, box),
            TalkOverItemsPage = on => TextOverPage = on ? box : null,
            FrameOverItemsPage = on => TextOverPageFramed = on,
            Text = Resources?.Texts ?? new GameText(),
            CombatTexts = CombatTexts,
            Party = Party,
            Pool = new uint[7],
            ItemEffects = () => new EffectHandlers(n => Random.Next(n), null)
            {
                List = () => Party.Members,
                CurrentCharacter = () => Party.Current
            },
            Treasure = [],
            Random = n => Random.Next((ushort)n),
            Word = Resources?.ItemWord ?? (_ => null),
            IsScroll = Resources?.IsScroll ?? (_ => false),
            ItemTypes = _items,
            Halt = Halt,
            // The magic screen's memorised list, where spell tables are loaded.
            ShowMemorised = Resources is { } r && r.Spells is var table && table != null
                ? () => SpellLists.ShowMemorised(t.Dialog, t.Text, r,
                    new CampSpells(table, it => r.ItemSlot(it) is > 10 and < 14), t.Current)
                : null,
            MessagesOnBottomLine = true,
            ItemsPage = ItemsPage,
            ItemsFrameDrawn = ItemsFrameDrawn,
            Coins = Coins,
            Memory = memory,
            PickMenu = Resources?.TargetMenu,
            InterfaceRedraw = () => PickScreen = true,
            RosterDrawnLit = who => PickLit = who,
        };
        // Both are reset even when the view throws, so the menu never keeps a sheet overlay.
        try
        {
            CharacterView.Run(t, Venue.PartyMenu, ViewPage);
        }
        finally
        {
            PickScreen = false;
            TextOverPage = null;
        }
    }

    /// <summary>The combat texts of the run, or an empty set.</summary>
    private CombatText CombatTexts => Resources?.CombatTexts ?? new CombatText();

    /// <summary>An item's display name.</summary>
    private string ItemName(byte[] item) => AmigaView.Case(ItemNames.Compose(item,
        Resources?.ItemWord ?? (_ => null), Party.Members.Any(m => m.HasEffect(5))).Trim());

    /// <summary>The sheet's frame was drawn: the next item page draws in place.</summary>
    public void ItemsFrameDrawn() => _itemsCells = null;

    /// <summary>The item page's cells from the last page drawn.</summary>
    private TextWindow _itemsCells;

    public ListAnswer ItemsPage(EclCharacter c, IReadOnlyList<ItemsEntry> entries, int row,
        Func<byte[], string> itemName = null)
    {
        CombatText text = CombatTexts;
        CombatPage page = ItemsPages.Build(text, c, c.Items, itemName ?? ItemName, row, false, _itemsCells,
            WeaponSetQol.On ? (byte[] it) => WeaponSetQol.MarkLetter(c, it, Resources?.ItemTypes) : null);
        // Kept so the next page draws over these cells. ItemsFrameDrawn clears them after a full
        // frame redraw.
        _itemsCells = page.ListCells;
        if (PartyQol.ItemDetails)
        {
            page.Texts.Add((0x1F, 3, "DETAILS", 0x0B));
        }

        Highlight.ItemList();
        Highlight.ListEntered(page.Selected, page.Rows.Count);
        // The last entry is back. A non-list answer returns back at the same row.
        int back = entries.Count - 1;
        return _ask(new CharacterPageRequest(page, entries.Select(e => ItemsPages.Word(text, e)).ToList(), null, back)
        {
            ItemsPage = true,
        }) as ListAnswer ?? new ListAnswer(back, row, 0);
    }

    /// <summary>Set while the sheet asks for an interface redraw.</summary>
    public bool PickScreen { get; set; }

    /// <summary>The lit name in the party roster; null lights nothing.</summary>
    public EclCharacter PickLit { get; set; }

    /// <summary>The sheet's text window while its item page is drawn, null otherwise.</summary>
    public TextWindow TextOverPage { get; set; }

    /// <summary>Whether the text over the item page is framed; framing drops the frame's spill
    /// from the item page's cells.</summary>
    public bool TextOverPageFramed
    {
        get => _textOverPageFramed;
        set
        {
            _textOverPageFramed = value;
            if (value)
            {
                // Only switching framing on drops the spill. Switching it off leaves the cells as
                // they are.
                _itemsCells?.DropFrameSpill(16, 23);
            }
        }
    }

    private bool _textOverPageFramed;

    /// <summary>The rows shown while a new character's name is built up, with their pen; null
    /// otherwise.</summary>
    public (List<string> Rows, int Pen)? DeveloperRow { get; private set; }

    /// <summary>One page of the view sheet: answers the chosen entry, the last one on cancel.</summary>
    public int ViewPage(EclCharacter c, IReadOnlyList<ViewEntry> entries)
    {
        object answer = _ask(new SheetRequest(c, entries.Select(_texts.ViewWord).ToList())
        {
            Prompt = _texts.ViewPrompt,
            PartySelect = false,
            CancelAction = entries.Count - 1,
            IsView = true,
        });
        // A cancel or non-number answer is the last entry.
        return answer is int i ? i : entries.Count - 1;
    }

    /// <summary>
    /// The sheet's coin picker (the money words of the view): the coin kinds offered with what the
    /// character holds of each, then the amount. Null on a cancel or an answer that is no number.
    /// Without texts the words are those of dropping coins.
    /// </summary>
    public (int Kind, ushort Amount)? Coins(EclCharacter c, IReadOnlyList<int> kinds, CoinTexts texts)
    {
        GameText words = Resources?.Texts ?? new GameText();
        texts ??= new CoinTexts(CombatTexts[CombatMsg.SelectCoin], CombatTexts[CombatMsg.HowMuch], CombatTexts[CombatMsg.WillYouDrop]);
        var rows = kinds.Select(k => (AmigaView.CoinListName(k) ?? words.Coin(k)) + " "
            + FightItemScreens.Coins(c, k).ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
        var answer = _ask(new ListRequest([], rows, ["EXIT"], 0, 2, 18)
        {
            EnterPicks = true,
            Spell = new("", 10, "")
            {
                CentredTitle = true,
                RowColumn = MoneyScreens.CoinKindsColumn, Prompt = AmigaView.Case(texts.Title.TrimEnd()) + " ",
            },
        }) as ListAnswer;
        // Only a pick of a listed row goes on to the amount.
        if (answer is not { Action: ListRequest.RowPicked } || answer.Row < 0 || answer.Row >= kinds.Count) return null;
        int kind = kinds[answer.Row];
        string line = AmigaView.AmountPrompt(GameText.Cat(GameText.Cat(texts.HowMuch, words.Coin(kind)), texts.WillYou));
        string? text = AmigaView.Number(_ask, new TextRequest(line, true, AmigaView.AmountLength(AmigaView.On)) { Maximum = FightItemScreens.Coins(c, kind) });
        return ushort.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out ushort amount)
            ? (kind, amount) : null;
    }
}
