using GoldBox.Core.Ecl;
using static GoldBox.Core.Game.Carrying;
using static GoldBox.Core.Game.FightRules;

namespace GoldBox.Core.Game;

/// <summary>
/// The character sheet's hand-maintained fields (GAME.EXE seg023
/// `SetItemEffect`/`calc_sa_alth`). It derives AC, the damage dice,
/// THAC0, encumbrance, movement and the hands/weight/item-count fields from
/// the inventory, matching the in-game sheet to the point.
/// </summary>
public static class StatRecalc
{
    /// <summary>The money-bag marker (item byte 47).</summary>
    public const byte BagMarker = 186;

    /// <summary>Creature stat fields the recalc maintains.</summary>
    public static readonly CreatureRef ItemCount = CreatureField.ItemCount;
    /// <summary>Hands committed to carried items.</summary>
    public static readonly CreatureRef Hands = CreatureField.HandsUsed;
    /// <summary>Magic resistance, accumulated as items apply.</summary>
    public static readonly CreatureRef SaveBonus = CreatureField.SaveBonus;
    /// <summary>Encumbrance weight (0x1FD).</summary>
    public static readonly CreatureRef Weight = CreatureField.Encumbrance;
    /// <summary>THAC0 base (0x1E5): the class/level/race figure `SetItemTHAC0`
    /// reloads from at segment 22.</summary>
    public static readonly CreatureRef BaseThac0 = CreatureField.Thac0Base;
    /// <summary>AC base (0x1DB), the unarmoured AC.</summary>
    public static readonly CreatureRef BaseAc = CreatureField.AcBase;
    /// <summary>Movement base (0x1E2).</summary>
    public static readonly CreatureRef BaseMove = CreatureField.MovementBase;
    /// <summary>Race byte.</summary>
    public static readonly CreatureRef Race = CreatureField.Race;
    /// <summary>Whether the class qualifies for the STR bonuses.</summary>
    public static readonly CreatureRef StrBonusFlag = CreatureField.StrBonusAllowed;
    /// <summary>The sweep-attack level (GAME.EXE seg023 `calc_sa_alth`).</summary>
    public static readonly CreatureRef SweepBase = CreatureField.Levels + 2;

    /// <summary>Rewrites the derived sheet fields.</summary>
    public static void Recalculate(EclCharacter c, BaseItemTable items)
    {
        // The count and hands tally are bytes and wrap past 255; the weight sums are 16-bit and
        // wrap past 65535.
        byte count = 0;
        byte used = 0;
        ushort carried = 0;
        ushort marked = 0;
        bool bag = false;

        byte[][] eq = Equipment(c, items);

        foreach (byte[] item in c.Items)
        {
            count++;
            // Weight is little-endian in bytes 55-56. Byte 57 multiplies it when nonzero, so 30
            // with byte 57 at 5 gives 150, and 0 leaves the single weight.
            ushort weight = (ushort)(item[55] | item[56] << 8);
            if (item[57] > 0)
                weight = (ushort)(weight * item[57]);
            carried += weight;
            // Byte 52 nonzero marks an equipped item. Only equipped items feed the equipped
            // weight, the bag test and the hands tally.
            if (item[52] != 0)
            {
                marked += weight;
                if (item[47] == BagMarker)
                    bag = true;
                used += items[item[46], 1];
            }
        }

        c[ItemCount] = count;
        c[Hands] = used;
        // Each of the seven coin words adds one weight unit per coin.
        for (int k = 0; k < 7; k++)
            carried += c.Word(CreatureField.Money + 2 * k);

        // The damage dice restart from their base values, and AC from
        // its base value runs through the armour pieces below. The
        // unarmoured start stands in until a piece of armour or shield hits
        // its slot.
        for (int n = 1; n <= 2; n++)
        {
            c[CreatureField.Dice + (n - 1)] = c[CreatureField.BaseDice + (n - 1)];
            c[CreatureField.Sides + (n - 1)] = c[CreatureField.BaseSides + (n - 1)];
            c[CreatureField.DamageBonus + (n - 1)] = c[CreatureField.BaseBonus + (n - 1)];
        }

        // Slot 0 is the dexterity adjustment, 1 the shield, 2 the summed bonuses, 3 the best type
        // 9 bonus and 4 the best armour total; the final AC is their byte sum.
        var ac = new sbyte[] { 0, 0, 0, 0, 0 };
        bool magicArmour = false;
        // These reset to their base values on every call, so repeated recalculation never
        // accumulates.
        c[SaveBonus] = 0;
        c[Ac] = c[BaseAc];
        c[Movement] = c[BaseMove];
        c[Thac0] = c[BaseThac0];
        ac[0] = DexAc(c[Dex]);

        if (eq[0] == null)
        {
            // bare hands: the unarmed character's melee strength
            c[Thac0] = (byte)(c[Thac0] + StrHit(c));
            c[CreatureField.DamageBonus] =
                (byte)((sbyte)c[CreatureField.DamageBonus] + StrDamage(c));
        }
        else
        {
            Weapon(c, eq, items);
        }

        foreach (byte[] it in c.Items)
        {
            if (it[52] == 0)
                continue; // not equipped

            ArmourMove(c, it, items);
            AcItem(c, it, items, ac, ref magicArmour);
        }

        // Magical type 2 armour cancels the best type 9 bonus.
        if (magicArmour)
            ac[3] = 0;

        if (bag)
        {
            // the money bag is worth nothing to the carrier; it can still pull
            // the carried-weight total below the equipped weight, which then
            // stands as the floor
            carried = carried < 5000 ? (ushort)0 : (ushort)(carried - 5000);
            if (carried < marked)
                carried = marked;
        }
        // The weight is stored before the encumbrance check, which can only lower the movement
        // that ArmourMove set.
        c.SetWord(Weight, carried);
        Encumbrance(c, carried);

        // the final slot never falls below the running AC
        if (ac[4] < c[Ac])
            ac[4] = (sbyte)c[Ac];

        // Negative slots subtract through byte wraparound.
        byte armour = 0;
        foreach (sbyte a in ac)
            armour = (byte)(armour + a);
        c[Ac] = armour;
        // The rear AC leaves out the dexterity and shield slots. For example, slots 4, 2 and 3 at
        // 7, 1 and 0 give 6.
        c[AcRear] = (byte)(ac[4] + ac[2] + ac[3] - 2);
        // Both bytes are tested as signed, so 128 and above count as not positive and the level
        // falls back to 1.
        c[SweepLevel] = (sbyte)c[SweepBase] > 0 && (sbyte)c[Race] > 0
            ? c[SweepBase] : (byte)1;
    }

    /// <summary>
    /// The melee weapon: THAC0 adjustments, damage dice, and its bonus where
    /// the class qualifies for it.
    /// </summary>
    private static void Weapon(EclCharacter c, byte[][] eq, BaseItemTable items)
    {
        byte[] w = eq[0];
        int id = w[46];
        byte flags = items[id, 14];

        // This reload discards the THAC0 the caller set, so this method owns the whole weapon
        // figure.
        c[Thac0] = c[BaseThac0];
        if ((flags & 0x02) != 0)
            c[Thac0] = (byte)(c[Thac0] + DexAdjust(c[Dex]));
        // The item's byte 11 replaces the base damage bonus copied earlier rather than adding to
        // it.
        c[CreatureField.DamageBonus] = items[id, 11];

        if ((flags & 0x04) != 0)
        {
            c[Thac0] = (byte)(c[Thac0] + StrHit(c));
            c[CreatureField.DamageBonus] =
                (byte)((sbyte)c[CreatureField.DamageBonus] + StrDamage(c));
        }

        // Flag bits: 0x02 adds dexterity, 0x04 adds strength, 0x80 adds the slot 12 bonus and 0x01
        // adds the slot 11 bonus.
        sbyte bonus = (sbyte)w[50];
        if (flags > 0x7F) // dual flag: the held offhand adds a bonus
        {
            byte[] held = eq[12];
            if (held != null)
                bonus += (sbyte)held[50];
        }
        if ((flags & 0x01) != 0) // slot 11 adds its bonus
        {
            byte[] second = eq[11];
            if (second != null)
                bonus += (sbyte)second[50];
        }
        // Damage takes the bonus before the race increment, so that increment reaches THAC0 only.
        c[CreatureField.DamageBonus] = (byte)((sbyte)c[CreatureField.DamageBonus] + bonus);

        // race 2 aims item ids 36, 37 and 41-44 better
        if (c[Race] == 2 && (id is (> 40 and < 45) or 37 or 36))
            bonus++;

        c[Thac0] = (byte)(c[Thac0] + bonus);
        // Only the first dice and sides pair is replaced; the second keeps its base values.
        c[CreatureField.Dice] = items[id, 9];
        c[CreatureField.Sides] = items[id, 10];
    }

    /// <summary>An equipped armour item, magical or not.</summary>
    private static void ArmourMove(EclCharacter c, byte[] it, BaseItemTable items)
    {
        // Only type 2 items change movement. With several, the last one in inventory order wins.
        if (items[it[46], 0] != 2)
            return;

        int enc = it[55] | it[56] << 8;
        // For example, weight 150 keeps base movement, 151-399 gives 9 and 400 or more gives 6.
        c[Movement] = enc <= 150 ? c[BaseMove]
            : enc <= 399 ? (byte)9 : (byte)6;
        // Any nonzero byte 50 lifts 9 to 12 or 6 to 9; movement above 9 is left alone.
        if (it[50] != 0 && c[Movement] <= 9)
            c[Movement] = (byte)(c[Movement] + 3);
    }

    /// <summary>
    /// One equipped item's contribution to the AC array. Only items whose
    /// base AC byte has its top bit set count: a shield (type 1) sets slot 1,
    /// an item of base AC 0 adds its bonus (byte 50) to slot 2 - a type 9 item
    /// keeping the best bonus in slot 3 instead - and its byte 51 to the save
    /// bonus, and other armour keeps the best total in slot 4.
    /// </summary>
    private static void AcItem(EclCharacter c, byte[] it, BaseItemTable items, sbyte[] ac, ref bool magicArmour)
    {
        byte baseAc = items[it[46], 6];
        // The top bit flags armour and shields; the low seven bits hold the base AC.
        if (baseAc <= 127)
            return; // not armour or shield

        baseAc &= 127;
        byte type = items[it[46], 0];
        sbyte bonus = (sbyte)it[50];

        if (type == 1) // shield, plus its per-item AC byte (0x32)
        {
            // A shield overwrites slot 1, so the last shield in the list wins.
            ac[1] = (sbyte)(baseAc + bonus);
            return;
        }

        if (baseAc == 0)
        {
            // base AC 0: not armour at all; the item's byte 51 feeds the
            // magic-resistance total
            if (type == 9) // a magic shield
            {
                if (bonus > ac[3])
                    ac[3] = bonus;
            }
            else
            {
                ac[2] = (sbyte)(ac[2] + bonus);
            }
            // Byte 51 is added as a signed value.
            c[SaveBonus] = (byte)((sbyte)c[SaveBonus] + (sbyte)it[51]);
            return;
        }

        if (baseAc + bonus > ac[4])
        {
            ac[4] = (sbyte)(baseAc + bonus);
            // This flag is set only when positive-bonus type 2 armour becomes the best total.
            if (bonus > 0 && type == 2)
                magicArmour = true;
        }
    }

    /// <summary>
    /// Weight against the strength allowance: the table's movement figure
    /// only drops (GAME.EXE seg023 `SetItemEffect`, 6da2-6dcc).
    /// </summary>
    private static void Encumbrance(EclCharacter c, ushort weight)
    {
        // For example, an allowance of 1000 and a weight of 1700 give 700 over, which caps
        // movement at 9.
        short over = (short)(weight - StrengthAllowance(c));
        if (over < 0)
            over = 0;

        // Up to 512 over leaves movement as it is; the caps are 9 up to 768, 6 up to 1024 and 3
        // beyond.
        byte cap = over <= 512 ? c[Movement]
            : over <= 768 ? (byte)9 : over <= 1024 ? (byte)6 : (byte)3;
        if (cap < c[Movement])
            c[Movement] = cap;
    }

    /// <summary>The dexterity AC adjustment: -4 at 1-3, rising to 6 at 24-25.</summary>
    public static sbyte DexAc(byte dex) => (sbyte)(dex switch
    {
        >= 1 and <= 3 => -4,
        >= 4 and <= 6 => dex - 7,
        >= 15 and <= 18 => dex - 14,
        19 or 20 => 4,
        >= 21 and <= 23 => 5,
        24 or 25 => 6,
        _ => 0,
    });

    /// <summary>The strength to-hit bonus, zero where the class does not qualify.</summary>
    public static sbyte StrHit(EclCharacter c)
    {
        if (c[StrBonusFlag] == 0)
            return 0;

        // A missing strength code counts as 0, which gives no bonus.
        int code = StrengthCode(c) ?? 0;
        return (sbyte)(code switch
        {
            >= 1 and <= 3 => -3,
            4 or 5 => -2,
            6 or 7 => -1,
            >= 17 and <= 19 => 1,
            >= 20 and <= 22 => 2,
            >= 23 and <= 25 => 3,
            26 or 27 => 4,
            >= 28 and <= 30 => code - 23,
            _ => 0,
        });
    }

    /// <summary>The strength damage bonus, zero where the class does not qualify.</summary>
    public static sbyte StrDamage(EclCharacter c)
    {
        if (c[StrBonusFlag] == 0)
            return 0;

        int code = StrengthCode(c) ?? 0;
        // For example, code 20 gives 3, code 29 gives 12 and code 30 jumps to 14.
        return (sbyte)(code switch
        {
            1 or 2 => -2,
            >= 3 and <= 5 => -1,
            16 => 1,
            >= 17 and <= 19 => code - 16,
            >= 20 and <= 29 => code - 17,
            30 => 14,
            _ => 0,
        });
    }
}
