using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// Passing items and money between the party - GAME.EXE seg017 give_item and
/// spend_money. Both can be refused, in which case nothing changes hands.
/// </summary>
public static class TradeRules
{
    /// <summary>
    /// Passes an item to another character, failing when the recipient cannot
    /// carry it (level gate, size, or total weight). The recipient is
    /// recalculated before and after.
    /// </summary>
    public static bool GiveItem(EclCharacter giver, EclCharacter pick, byte[] item,
        Func<EclCharacter, int> strengthAllowance, Action<EclCharacter> recalculate)
    {
        // The recipient is recalculated first so CanCarry sees current weight.
        recalculate(pick);
        if (!ShopRules.CanCarry(pick, item, strengthAllowance(pick)))
            return false;

        // The recipient gets its own array with bytes 42-45 cleared; the giver's entry is matched
        // by reference.
        var copy = (byte[])item.Clone();
        Array.Clear(copy, 42, 4);
        pick.Items.Add(copy);
        int i = giver.Items.FindIndex(x => x == item);
        if (i >= 0)
            giver.Items.RemoveAt(i);
        recalculate(pick);
        return true;
    }

    /// <summary>
    /// Passes money to another character, failing when the recipient's
    /// encumbrance would exceed its limit. When giver and recipient are the
    /// same character, the weight stays as it is.
    /// </summary>
    public static bool GiveCoins(EclCharacter giver, EclCharacter pick, int kind, ushort amount,
        int pickStrengthAllowance)
    {
        // Only the recipient's load is checked, even when giver and recipient are the same
        // character.
        if (Money.Overloaded(pick, amount, pickStrengthAllowance, out _))
            return false;

        CreatureRef o = Money.Coins + 2 * kind;
        giver.SetWord(o, (ushort)(giver.Word(o) - amount));
        pick.SetWord(o, (ushort)(pick.Word(o) + amount));
        if (!ReferenceEquals(giver, pick))
        {
            giver.SetWord(Money.Weight, (ushort)(giver.Word(Money.Weight) - amount));
            // Coin weight moves one unit per coin, matching the recalculation's coin sum.
            pick.SetWord(Money.Weight, (ushort)(pick.Word(Money.Weight) + amount));
        }
        return true;
    }

    /// <summary>Whether the character holds any coin.</summary>
    public static bool HasMoney(EclCharacter c) =>
        Enumerable.Range(0, 7).Any(k => c.Word(Money.Coins + 2 * k) != 0);
}
