/*
 * Carries everything the money, shop and item screens share: the dialog, game text, party, coin
 * pool, treasure list, random source and a set of optional hooks. Most drawing hooks default to
 * no-ops, so screens can call them without checks. It also derives state the screens need. This
 * includes the current member, whether detection is active, composed item names, and turning a
 * menu answer into a member selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

public sealed class TradeContext
{
    /// <summary>
    /// Menu answers at or below this value encode a member index as MemberPick − answer. For
    /// example, −102 selects member 2.
    /// </summary>
    public const int MemberPick = -100;

    public required Dialog Dialog { get; init; }

    internal Action<string, int> SubRoutine { get; init; }

    public required GameText Text { get; init; }

    public required EclParty Party { get; init; }

    public required uint[] Pool { get; init; }

    public required List<byte[]> Treasure { get; init; }

    public required Func<int, int> Random { get; init; }

    /// The adventure's item type table. Null where it was not loaded;
    /// the recalculation then only redoes weight and item count.
    public BaseItemTable? ItemTypes { get; init; }

    /// <summary>
    /// With an item type table the full stat recalculation runs. Without one, only weight and item
    /// count are redone.
    /// </summary>
    public void Recalculate(EclCharacter c)
    {
        if (ItemTypes is { } types)
        {
            StatRecalc.Recalculate(c, types);
            return;
        }
        Carrying.RecalculateWeight(c);
        // The count is clamped to 255 because it is stored in a byte.
        c[StatRecalc.ItemCount] = (byte)Math.Min(c.Items.Count, 255);
    }

    public IReadOnlyList<string> TempleNames { get; init; }

    public TrainingTables Training { get; init; }

    public EffectHandlers Effects { get; init; }

    public Func<EffectHandlers>? ItemEffects { get; init; }

    /// <summary>
    /// Null when no ItemEffects factory is set. Otherwise each call builds fresh effect handlers
    /// and a message display, routes effect events to it, and calls the handler chosen by item[62].
    /// The finally block always takes the frame off the items page, even when the handler throws.
    /// </summary>
    public Action<EclCharacter, byte[], bool>? ItemHandler
    {
        get {
            var make = ItemEffects;
            if (make is null)
            {
                return null;
            }
            return (c, item, removed) =>
            {
                var fx = make();
                var shown = new OutsideEffectMessages(Dialog.Text, Dialog.Ask, () => GameSpeed, CombatTexts, () => false,
                    null, () => FrameOverItemsPage(true), HoldRosterName, RosterDrawn);
                fx.Event += (who, e) => shown.Show(who, e, fx);
                try
                {
                    fx.CallHandler(item[62], c, item, removed);
                }
                finally
                {
                    FrameOverItemsPage(false);
                }
            };
        }
    }

    public Action? ShowMemorised { get; init; }

    public Action<ProgramHaltException>? Halt { get; init; }

    public bool MessagesOnBottomLine { get; init; }

    public Func<EclCharacter, IReadOnlyList<ViewEntry>, int>? ViewPage { get; init; }

    public Func<EclCharacter, IReadOnlyList<ItemsEntry>, int, Func<byte[], string>, ListAnswer>? ItemsPage { get; init; }

    public Action<EclCharacter, byte[]>? UseItem { get; set; }

    public Action<int>? LootDetect { get; set; }

    public Func<EclCharacter, IReadOnlyList<int>, CoinTexts, (int Kind, ushort Amount)?> Coins { get; init; }

    public Action InterfaceRedraw { get; init; }

    public string? PickMenu { get; init; }

    public EclCharacter? TradeTarget { get; set; }

    public EclMemory? Memory { get; init; }

    /// <summary>
    /// Without game memory the speed is 1.
    /// </summary>
    public byte GameSpeed => Memory?.GameSpeed ?? 1;

    public EclCharacter? Current => Party.Current;

    /// <summary>
    /// True when any member has effect 5. The result feeds item name composition.
    /// </summary>
    public bool Detect => Party.Members.Any(m => m.HasEffect(5));

    /// <summary>
    /// ItemName trims trailing spaces. StoredItemName keeps them.
    /// </summary>
    public string ItemName(byte[] item)
        => AmigaView.Case(ItemNames.Compose(item, Word, Detect).TrimEnd());

    public string StoredItemName(byte[] item)
        => AmigaView.Case(ItemNames.Compose(item, Word, Detect));

    public bool PoolHasMoney => Pool.Any(v => v != 0);

    /// <summary>
    /// An empty party never selects. Answers −2, −3 and −4 pass fixed codes to PartySelection and
    /// report true. An encoded member answer selects that index only if it is within the party. A
    /// true result makes StayAtExit ask its question again.
    /// </summary>
    public bool SelectMember(int answer)
    {
        var n = Party.Members.Count;
        if (n == 0)
        {
            return false;
        }
        switch (answer)
        {
            case -2:
                PartySelection.Select(Party, 0x47);
                return true;
            case -3:
                PartySelection.Select(Party, 0x4F);
                return true;
            case -4:
                PartySelection.Select(Party, 0x00);
                return true;
        }
        if (answer <= MemberPick)
        {
            var index = MemberPick - answer;
            if (index < n)
            {
                Party.CurrentIndex = index;
                return true;
            }
        }
        return false;
    }

    public Action<IReadOnlyList<WindowLine>> ShowWindow { get; init; } = _ => { };

    public Action<TextWindow> TypesInto { get; init; } = _ => { };

    public Action<ListRequest> ShowPageUnder { get; init; } = _ => { };

    public Action<ListRequest> ShowPageAlone { get; init; } = _ => { };

    public Action<ListRequest> ShowPageBare { get; init; } = _ => { };

    public Action<bool> FrameTextBox { get; init; } = _ => { };

    public Action<EclCharacter?> HoldRosterName { get; init; } = _ => { };

    public Action RosterDrawn { get; init; } = () => { };

    public Action VenueRedrawn { get; init; } = () => { };

    public Action<EclCharacter> RosterDrawnLit { get; init; } = _ => { };

    public Action<bool> HoldPositionLine { get; init; } = _ => { };

    public CombatText CombatTexts { get; init; } = new();

    /// <summary>
    /// Used as the paging words of Take's coin list.
    /// </summary>
    public (string next, string prev) ListWords { get; init; } = ("NEXT", "PREV");

    /// <summary>
    /// The default word lookup returns null for every index.
    /// </summary>
    public Func<int, string?> Word { get; init; } = _ => null;

    public Func<byte, bool> IsScroll { get; init; } = _ => false;

    public Action ItemsFrameDrawn { get; init; } = () => { };

    public Action<bool> TalkOverItemsPage { get; init; } = _ => { };
    public Action<bool> FrameOverItemsPage { get; init; } = _ => { };
}

/// <summary>
/// The title and prompts handed to the Coins callback.
/// </summary>
public sealed record CoinTexts(string Title, string HowMuch, string WillYou);
