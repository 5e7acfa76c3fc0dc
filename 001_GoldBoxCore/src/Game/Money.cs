using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// GOLDBOX Money — coin carrying, platinum, encumbrance.
/// </summary>
public static class Money
{
    // Coins is an array of five words; Gold and Platinum are its last two entries.
    public static readonly CreatureRef Coins = (CreatureRef)CreatureField.Money;
    public static readonly CreatureRef Gold = CreatureField.Money + 6;
    public static readonly CreatureRef Platinum = CreatureField.Money + 8;
    public static readonly CreatureRef Gems = CreatureField.Money + 10;
    public static readonly CreatureRef Jewellery = CreatureField.Money + 12;
    public static readonly CreatureRef Weight = (CreatureRef)CreatureField.Encumbrance;

    /// <summary>Coin denominations worth 1/10/100/200/1000 cp.</summary>
    public static readonly int[] CoinValue = [1, 10, 100, 200, 1000];

    /// <summary>Party pool indices for gold, platinum, gems and jewellery.</summary>
    public const int PoolGold = 3;
    public const int PoolPlatinum = 4;
    public const int PoolGems = 5;
    public const int PoolJewellery = 6;

    /// <summary>Character's coins in gold, rounded to the nearest 200 cp.</summary>
    public static int CharacterGold(EclCharacter c)
    {
        int total = 0;
        // Coin words are two bytes apart, so entry i sits at Coins + 2*i, which puts Gold at index
        // 3 and Platinum at index 4.
        for (int i = 0; i < 5; i++) total += c.Word(Coins + 2 * i) * CoinValue[i];
        // Copper is converted to 200 cp units, rounded to the nearest: 299 cp gives 1 and 300 cp
        // gives 2.
        return (total + 100) / 200;
    }

    public static int PoolGoldTotal(uint[] pool)
    {
        int total = 0;
        for (int i = 0; i < 5; i++) total += (int)pool[i] * CoinValue[i];
        // The pool uses the same five slots and rounding as a character's coins.
        return (total + 100) / 200;
    }

    /// <summary>Replaces the character's coins with the given gold as platinum and gold.</summary>
    public static void SetCharacterGold(EclCharacter c, ushort gold)
    {
        // All five coins are cleared first so that leftover lower coins do not add to the new
        // total.
        for (int i = 0; i < 5; i++) c.SetWord(Coins + 2 * i, 0);
        // One platinum is 1000 cp, which is 5 of these units. For example, 13 becomes 2 platinum
        // and 3 gold.
        c.SetWord(Platinum, (ushort)(gold / 5));
        c.SetWord(Gold, (ushort)(gold % 5));
    }

    /// <summary>Replaces the pool's coins with the given gold as platinum and gold.</summary>
    public static void SetPoolGold(uint[] pool, ushort gold)
    {
        // Slot 4 is overwritten below, so only slots 0 to 3 need clearing.
        pool[0] = 0; pool[1] = 0; pool[2] = 0; pool[3] = 0;
        pool[4] = (uint)(gold / 5);
        pool[3] = (uint)(gold % 5);
    }

    /// <summary>Carry limit: strength allowance + 1500.</summary>
    public static ushort CarryLimit(int strengthAllowance)
        => (ushort)(strengthAllowance + 1500);

    /// <summary>True when a platinum amount would exceed the carry limit; room is what still fits.</summary>
    public static bool Overloaded(EclCharacter c, ushort add, int strengthAllowance, out ushort room)
    {
        ushort limit = CarryLimit(strengthAllowance);
        ushort weight = c.Word(Weight);
        // If the strength allowance is 0, the weight is 1400 and 200 is added, then 1600 is over
        // 1500 and room is 100.
        if ((ushort)(weight + add) > limit) { room = weight >= limit ? (ushort)0 : (ushort)(limit - weight); return true; }
        room = 0; return false;
    }

    /// <summary>
    /// Adds platinum to the character; what exceeds the carry limit spills
    /// into the party pool. Returns true when the character was overloaded.
    /// </summary>
    public static bool AddPlatinum(EclCharacter c, uint[] pool, ushort amount, int strengthAllowance)
    {
        if (Overloaded(c, amount, strengthAllowance, out var room))
        {
            // Each platinum coin adds one to the weight, so only room coins are kept.
            c.SetWord(Platinum, (ushort)(c.Word(Platinum) + room));
            c.SetWord(Weight, (ushort)(c.Word(Weight) + room));
            // The rest goes to the pool. With amount 200 and room 100, the pool gains 100.
            pool[4] += (uint)amount - room;
            return true;
        }
        c.SetWord(Platinum, (ushort)(c.Word(Platinum) + amount));
        c.SetWord(Weight, (ushort)(c.Word(Weight) + amount));
        return false;
    }

    /// <summary>Who paid for a purchase.</summary>
    public enum Payer { None, Character, Pool }

    /// <summary>
    /// Character purse first, else the party purse. Returns who paid.
    /// </summary>
    public static Payer Pay(EclCharacter c, uint[] pool, ushort price, bool wideCharacterTotal = false)
    {
        // Prices use the same 200 cp units as CharacterGold.
        int character = CharacterGold(c);
        // The narrow form compares the character total truncated to 16 bits.
        if (wideCharacterTotal ? character >= price : (ushort)character >= price)
        {
            SetCharacterGold(c, (ushort)(character - price));
            return Payer.Character;
        }
        // The pool is tried only when the character cannot cover the whole price, and a payment is
        // never split between them.
        int total = PoolGoldTotal(pool);
        if (total >= price)
        {
            // Paying re-denominates all remaining coins into platinum and gold.
            SetPoolGold(pool, (ushort)(total - price));
            return Payer.Pool;
        }
        return Payer.None;
    }
}
