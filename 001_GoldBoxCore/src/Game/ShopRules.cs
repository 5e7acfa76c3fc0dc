using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The shops' rules on a character: carrying, buying, selling, identifying, appraising gems
/// and jewellery, and pooling, sharing and taking the party's money.
/// </summary>
public static class ShopRules
{
    public const int MaxItems = 16;
    public const ushort IdentifyPrice = 200;

    public static readonly CreatureRef ItemCount = CreatureField.ItemCount;

    private const int ItemWeight = 55;
    private const int ItemCountByte = 57;
    private const int ItemValue = 58;
    private const int ItemType = 46;
    private const int ItemHidden = 53;

    /// <summary>
    /// A copy fits when the character holds fewer than 16 items and the copy's weight (times
    /// its count, for a stack), added to the carried weight, stays within the carry limit.
    /// </summary>
    public static bool CanCarry(EclCharacter c, byte[] item, int strengthAllowance)
    {
        if (c[ItemCount] >= MaxItems) return false;
        ushort weight = Word(item, ItemWeight);
        // A stack count of 0 means a single item. The product wraps at 16 bits: weight 10 with
        // count 20 gives 200.
        if (item[ItemCountByte] > 0) weight *= item[ItemCountByte];
        // The sum is cut to 16 bits before the limit test.
        return (ushort)(c.Word(Money.Weight) + weight) <= Money.CarryLimit(strengthAllowance);
    }

    /// <summary>Gives a price of one to stock items that have none.</summary>
    public static void PriceStock(IEnumerable<byte[]> stock)
    {
        foreach (byte[] item in stock)
            if (Word(item, ItemValue) == 0)
            {
                // Byte 59 is the high byte of the value word, so the price becomes exactly 1.
                item[ItemValue] = 1;
                item[59] = 0;
            }
    }

    /// <summary>
    /// Give a copy of the stock record to the character, failing (and carrying nothing) when
    /// CanCarry says no; bytes 42 to 45 are cleared on the copy as it is given.
    /// </summary>
    public static bool GiveCopy(EclCharacter c, byte[] item, int strengthAllowance,
        Action<EclCharacter> recalculate)
    {
        // Weight is recalculated before the test so the carried total is current, and again after
        // the item is added.
        recalculate(c);
        if (!CanCarry(c, item, strengthAllowance)) return false;
        byte[] copy = (byte[])item.Clone();
        Array.Clear(copy, 42, 4);
        c.Items.Add(copy);
        recalculate(c);
        return true;
    }

    /// <summary>
    /// Buy when the character's gold or the pool's covers the price and the copy can be
    /// carried; the price is then paid.
    /// </summary>
    public static BuyResult Buy(EclCharacter c, uint[] pool, byte[] stockItem,
        int strengthAllowance, Action<EclCharacter> recalculate)
    {
        ushort price = Word(stockItem, ItemValue);
        // Either the character's gold, cut to 16 bits, or the pool alone must cover the price.
        // Neither combines with the other.
        if ((ushort)Money.CharacterGold(c) < price && Money.PoolGoldTotal(pool) < price)
            return BuyResult.NotEnoughMoney;
        if (!GiveCopy(c, stockItem, strengthAllowance, recalculate)) return BuyResult.CannotCarry;
        Money.Pay(c, pool, price, false);
        return BuyResult.Bought;
    }

    /// <summary>
    /// The refund: half the item's value, and for a stack that half times the count,
    /// divided by 20.
    /// </summary>
    public static ushort SellPrice(byte[] item)
    {
        ushort value = (ushort)(Word(item, ItemValue) / 2);
        // The product is cut to 16 bits before dividing. Value 100 with count 10 gives 50 × 10 /
        // 20 = 25. A count of 0 or 1 gives the plain half, 50.
        if (item[ItemCountByte] > 1) value = (ushort)((ushort)(item[ItemCountByte] * value) / 20);
        return value;
    }

    /// <summary>
    /// A readied item (byte 52) cannot be sold, which is null; otherwise true for a scroll
    /// with any of bytes 60 to 62 above 127.
    /// </summary>
    public static bool? SellCheck(byte[] item, bool isScroll)
    {
        // A readied item answers null before the scroll test.
        if (item[52] != 0) return null;
        return isScroll && (item[60] > 127 || item[61] > 127 || item[62] > 127);
    }

    /// <summary>
    /// The item leaves the character, a fifth of the refund comes back as platinum and the
    /// remainder as gold. When the refund would overload the character, they take only the
    /// platinum they can carry and the pool takes the rest; returns whether the pool did.
    /// </summary>
    public static bool Sell(EclCharacter c, uint[] pool, byte[] item, int strengthAllowance)
    {
        ushort price = SellPrice(item);
        c.Items.Remove(item);
        // A refund of 23 gives 4 platinum and 3 gold.
        ushort platinum = (ushort)(price / 5);
        ushort remainder = (ushort)(price % 5);
        bool overflowed = false;

        // limit is how much still fits. The gold remainder below is added whatever the weight.
        if (Money.Overloaded(c, (ushort)(platinum + remainder), strengthAllowance,
            out ushort limit))
        {
            if (limit > platinum) c.SetWord(Money.Platinum, (ushort)(c.Word(Money.Platinum) + platinum));
            else
            {
                c.SetWord(Money.Platinum, (ushort)(c.Word(Money.Platinum) + limit));
                // Pool slot 4 takes the platinum that does not fit.
                pool[4] += (uint)platinum - limit;
                overflowed = true;
            }
        }
        else c.SetWord(Money.Platinum, (ushort)(c.Word(Money.Platinum) + platinum));

        c.SetWord(Money.Gold, (ushort)(c.Word(Money.Gold) + remainder));
        return overflowed;
    }

    /// <summary>IdentifyMenu: 200 gold for one item, from the character's gold or the pool's.</summary>
    public static IdentifyResult Identify(EclCharacter c, uint[] pool, byte[] item)
    {
        // Payment comes first, so an item already identified still costs 200.
        bool paid = Money.Pay(c, pool, IdentifyPrice, true) != 0;
        if (!paid) return IdentifyResult.NotEnoughMoney;
        if (item[ItemHidden] == 0) return IdentifyResult.AlreadyIdentified;
        item[ItemHidden] = 0;
        return IdentifyResult.Identified;
    }

    /// <summary>
    /// A gem's value by a d100 roll: 10, 50, 100, 500, 1000 or 5000.
    /// </summary>
    public static ushort GemValue(int d100)
    {
        // Bands are 1–25, 26–50, 51–70, 71–90 and 91–99, and anything above 99 gives 5000. A roll
        // of 0 or below gives 10.
        return d100 <= 25 ? (ushort)10 : d100 <= 50 ? (ushort)50
            : d100 <= 70 ? (ushort)100 : d100 <= 90 ? (ushort)500
            : d100 <= 99 ? (ushort)1000 : (ushort)5000;
    }

    /// <summary>A jewel's value: a d100 roll picks a range, then a random amount within it
    /// is added to the range's floor.</summary>
    public static ushort JewelleryValue(Func<int, int> random)
    {
        // The first value in each pair is passed to random and added to the floor, not used as an
        // upper bound. A gate of 45 gives random(2500) + 500.
        int gate = random(100) + 1;
        (int ceiling, int floor) = gate switch
        {
            <= 10 => (900, 100),
            <= 20 => (1000, 200),
            <= 40 => (1500, 300),
            <= 50 => (2500, 500),
            <= 70 => (5000, 1000),
            <= 90 => (6000, 2000),
            _ => (10000, 2000),
        };
        return (ushort)(random(ceiling) + floor);
    }

    /// <summary>
    /// Take one gem or jewel off the character's counter and value it. When the caller keeps
    /// it and the character can carry it, it becomes an item; otherwise a fifth of its value
    /// is paid in platinum. Null when the counter is empty.
    /// </summary>
    public static ushort? Appraise(EclCharacter c, uint[] pool, bool jewellery,
        Func<int, int> random, Func<ushort, bool, bool> keep, int strengthAllowance)
    {
        CreatureRef counter = jewellery ? Money.Jewellery : Money.Gems;
        if (c.Word(counter) == 0) return null;
        // The counter drops before valuing, so the gem or jewel is spent whether it is kept or
        // paid out.
        c.SetWord(counter, (ushort)(c.Word(counter) - 1));

        ushort value = jewellery ? JewelleryValue(random) : GemValue(random(100) + 1);
        // Carrying means one more unit of weight fits and fewer than 16 items are held. keep sees
        // this, but an item is made only when both agree.
        bool carried = !Money.Overloaded(c, 1, strengthAllowance, out _)
            && c[ItemCount] < MaxItems;
        if (keep(value, carried) && carried)
        {
            // The value's low byte goes to 58 and its high byte to 59, matching Word.
            byte[] item = new byte[63];
            item[49] = (byte)(jewellery ? 214 : 101);
            item[ItemType] = 70;
            item[ItemValue] = (byte)value;
            item[59] = (byte)(value >> 8);
            item[ItemWeight] = 1;
            c.Items.Add(item);
        }
        else Money.AddPlatinum(c, pool, (ushort)(value / 5), strengthAllowance);
        return value;
    }

    /// <summary>
    /// Pool the coins of every member whose NPC byte is 0 or 179, taking the coins' weight
    /// off them. Always returns true.
    /// </summary>
    public static bool PoolMoney(IEnumerable<EclCharacter> party, uint[] pool)
    {
        foreach (EclCharacter c in party)
        {
            byte npc = c[CreatureField.Npc];
            // Only NPC bytes 0 and 179 pool, the same test Share uses to count members.
            if (npc != 0 && npc != 179) continue;
            for (int kind = 0; kind < 7; kind++)
            {
                // Seven kinds of coin, as words two bytes apart. Each coin weighs one unit.
                ushort n = c.Word(Money.Coins + 2 * kind);
                pool[kind] += n;
                c.SetWord(Money.Weight, (ushort)(c.Word(Money.Weight) - n));
                c.SetWord(Money.Coins + 2 * kind, 0);
            }
        }
        return true;
    }

    /// <summary>
    /// Share the pool among the members whose NPC byte is 0 or 179: each player character
    /// takes an even lot of every kind, as much as they can carry, and one more of the
    /// remainder when it fits; what is left goes to whoever still has room, and what fits
    /// nobody stays in the pool. Returns whether anything stayed. The program halts with
    /// error 200 when the pool holds coins and no member counts.
    /// </summary>
    public static bool Share(IReadOnlyList<EclCharacter> party, uint[] pool,
        Func<EclCharacter, int> strengthAllowance)
    {
        int members = 0;
        foreach (EclCharacter c in party)
        {
            byte npc = c[CreatureField.Npc];
            // 179 counts in the divisor but is at least 0x80. Such members skip the even-lot pass
            // and get coins only in the leftover pass.
            if (npc is 0 or 179) members++;
        }

        ushort[] lots = new ushort[7];
        ushort[] remainders = new ushort[7];
        for (int kind = 0; kind < 7; kind++)
        {
            // 103 gold among 4 members gives a lot of 25 and a remainder of 3.
            int coin = (int)pool[kind];
            if (coin <= 0) continue;
            // The halt happens only when there are coins to divide.
            if (members == 0)
                throw new ProgramHaltException(200,
                    "Share: no member with 0x84 = 0 or 0xB3 (pool div 0, run-time error 200)");
            lots[kind] = (ushort)(coin / members);
            remainders[kind] = (ushort)(coin % members);
        }

        foreach (EclCharacter c in party)
        {
            if (c[CreatureField.Npc] >= 0x80) continue;
            int capacity = strengthAllowance(c);
            // Kinds are handed out from 6 down, so the higher kinds use up the carrying room
            // first.
            for (int kind = 6; kind >= 0; kind--)
            {
                CreatureRef at = Money.Coins + 2 * kind;
                if (!Money.Overloaded(c, lots[kind], capacity, out ushort fits)) AddCoins(c, at, lots[kind]);
                else
                {
                    AddCoins(c, at, fits);
                    // What did not fit goes back to the remainder, and this member gets no extra
                    // coin of this kind.
                    remainders[kind] = (ushort)(remainders[kind] + lots[kind] - fits);
                    continue;
                }

                // The extra coin is given only when the whole remainder would fit, not just one
                // coin.
                if (remainders[kind] > 0 && !Money.Overloaded(c, remainders[kind], capacity, out _))
                {
                    AddCoins(c, at, 1);
                    remainders[kind]--;
                }
            }
        }

        for (int kind = 6; kind >= 0; kind--)
        {
            if (remainders[kind] == 0) continue;
            foreach (EclCharacter c in party)
            {
                // This pass includes every member, whatever the NPC byte. A member with no room is
                // skipped.
                ushort room = (ushort)Math.Max(0, Money.CarryLimit(strengthAllowance(c)) - c.Word(Money.Weight));
                if (room == 0) continue;
                ushort n = Math.Min(remainders[kind], room);
                AddCoins(c, Money.Coins + 2 * kind, n);
                remainders[kind] -= n;
            }
        }

        bool any = false;
        for (int kind = 0; kind < 7; kind++)
        {
            // The pool keeps only what fit nobody. The lots handed out are gone from it.
            pool[kind] = remainders[kind];
            any |= remainders[kind] != 0;
        }
        return any;
    }

    /// <summary>
    /// The most of one coin kind the character can take: the pool, capped at 65,535 and by
    /// the room left in the kind's count and in the weight word.
    /// </summary>
    public static ushort TakeMaximum(EclCharacter c, uint pool, int kind)
    {
        // Capping by the room in both words stops either from wrapping. A count of 65,000 with a
        // weight of 60,000 allows 535.
        return (ushort)Math.Min(Math.Min(Math.Min(pool, 0xFFFF), 0xFFFF - c.Word(Money.Coins + 2 * kind)),
            0xFFFF - c.Word(Money.Weight));
    }

    /// <summary>
    /// Take coins of one kind from the pool: the amount is capped by TakeMaximum, refused
    /// with false when carrying it would overload the character, and otherwise cut to what
    /// the pool holds and added to the kind's count and to the weight word.
    /// </summary>
    public static bool Take(EclCharacter c, uint[] pool, int kind, ushort amount, int strengthAllowance)
    {
        // The cap ignores the real pool. The overload test runs on the capped amount before it is
        // cut to what the pool holds.
        amount = Math.Min(amount, TakeMaximum(c, 0xFFFF, kind));
        if (Money.Overloaded(c, amount, strengthAllowance, out _)) return false;
        if (pool[kind] < amount) amount = (ushort)pool[kind];
        pool[kind] -= amount;
        CreatureRef at = Money.Coins + 2 * kind;
        AddCoins(c, at, amount);
        return true;
    }

    private static void AddCoins(EclCharacter c, CreatureRef at, ushort n)
    {
        // Each coin adds one to the weight word.
        c.SetWord(at, (ushort)(c.Word(at) + n));
        c.SetWord(Money.Weight, (ushort)(c.Word(Money.Weight) + n));
    }

    /// <summary>
    /// A little-endian word: the low byte comes first.
    /// </summary>
    private static ushort Word(byte[] r, int o) => (ushort)(r[o] | r[o + 1] << 8);

    /// <summary>BuyItem's result codes.</summary>
    public enum BuyResult
    {
        Bought, CannotCarry, NotEnoughMoney,
        NoRoom = CannotCarry, Unaffordable = NotEnoughMoney,
    }

    /// <summary>IdentifyMenu's answers.</summary>
    public enum IdentifyResult
    {
        Identified, AlreadyIdentified, NotEnoughMoney,
        NoneRemain = AlreadyIdentified, NoMoney = NotEnoughMoney,
    }
}
