using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

public sealed partial class FightSpells
{
    /// <summary>Item byte: a wand's charges.</summary>
    public const int ItemCharges = 60;
    /// <summary>Item byte: a wand's power, the spell it casts.</summary>
    public const int ItemPower = 61;
    /// <summary>Item byte: below 128 a wand that casts its power.</summary>
    public const int ItemKind = 62;
    /// <summary>Item byte: a stacked item's count.</summary>
    public const int ItemCount = 57;
    /// <summary>The number of memorised-spell slots.</summary>
    public const int MemorisedSlots = 21;

    /// <summary>Whether the item's base kind is 11 to 13, the ones read as a scroll.</summary>
    public static bool IsScroll(BaseItemTable items, byte[] item)
    {
        // Byte 46 of the item indexes the base-item table, column 0.
        byte kind = items[item[46], 0];
        return kind >= 11 && kind <= 13;
    }

    /// <summary>A scroll, or an item with a power that casts it.</summary>
    public static bool IsUsable(BaseItemTable items, byte[] item)
        => IsScroll(items, item) || (item[ItemPower] > 0 && item[ItemKind] < 128);

    /// <summary>Uses an item in a fight with the default picks.</summary>
    public void UseItem(Fight fight, EclCharacter user, byte[] item) => UseItemNow(fight, user, item);

    /// <summary>
    /// Uses a wand or reads a scroll. A scroll casts <paramref name="scrollSpell"/>;
    /// a wand casts its power. <paramref name="playerPick"/> is the player's
    /// target pick; a creature in auto combat picks by itself;
    /// <paramref name="cast"/> replaces the cast. A scroll loses the page,
    /// a wand a charge. Returns false when the spell did not go off.
    /// </summary>
    public bool UseItemNow(Fight fight, EclCharacter user, byte[] item, int scrollSpell = 0,
        Func<int, bool>? playerPick = null, Func<int, bool, bool>? cast = null)
    {
        Bind(fight);
        // At first UsingItem is set only for a wand. This gates the power shift and ItemUsed,
        // which a scroll does not get.
        UsingItem = false;
        bool scroll = IsScroll(fight.Items, item);
        int spell = 0;
        if (scroll) { spell = scrollSpell; }
        else if (item[ItemPower] > 0 && item[ItemKind] < 128) { UsingItem = true; spell = item[ItemPower]; }
        if (spell == 0) { return false; }
        // A wand power above 56 is lowered by 23; power 60 casts spell 37.
        if (UsingItem && spell > 56) { spell -= 23; }
        if (UsingItem) { ItemUsed?.Invoke(user, item); }
        // From here on both scroll and wand cast at item level 6 and leave the memory alone.
        UsingItem = true;
        bool auto = user[CombatRules.AutoCombat] != 0;
        bool ok;
        try { ok = cast != null ? cast(spell, auto) : CastNow(fight, user, spell,
            auto ? () => PickAuto(fight, user, spell) : () => playerPick?.Invoke(spell) ?? false); }
        finally { UsingItem = false; }
        // A spell usable in a fight spends the actions and counts as done, so the item is spent
        // even when the cast found no target.
        if (Table[spell].WhenCast != 0) { FightRules.EndActions(fight.Record(user)); ok = true; }   // spent whether it went off or not
        if (!ok) { return false; }
        SpendItem(user, item, scroll, spell);
        return true;
    }

    /// <summary>
    /// Spends what the use cost: a scroll's page, else a stacked item's count
    /// or a charge; an item whose last charge is gone is removed.
    /// </summary>
    public static void SpendItem(EclCharacter user, byte[] item, bool scroll, int spell)
    {
        if (scroll) { RemoveScrollSpell(user, item, spell); return; }
        // An item with no charges is never spent. A stack loses one of its count before any
        // charge.
        if (item[ItemCharges] > 0) {
            if (item[ItemCount] > 1) { item[ItemCount]--; }
            else if (--item[ItemCharges] == 0) { user.Items.Remove(item); }
        }
    }

    /// <summary>
    /// Empties the scroll's page holding the spell and counts it down; the
    /// scroll is removed when the count falls below 0xD2. A page not found
    /// is left alone.
    /// </summary>
    public static void RemoveScrollSpell(EclCharacter user, byte[] scroll, int spell)
    {
        int page = 0;
        // Pages are bytes 60 to 62, compared without bit 128. When several pages match, the last
        // one is emptied.
        for (int p = 1; p <= 3; p++) { if ((scroll[59 + p] & 0x7F) == (spell & 0x7F)) { page = p; } }
        if (page == 0) { return; }
        scroll[59 + page] = 0;
        // Example: a count of 0xD2 drops to 0xD1 and the scroll is removed.
        scroll[48]--;
        if (scroll[48] < 0xD2) { user.Items.Remove(scroll); }
    }
}
