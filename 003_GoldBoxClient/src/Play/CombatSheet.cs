using System.Globalization;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using GoldBox.Data;

namespace GoldBox.Client.Play;

/// <summary>A character's sheet as text cells: name, gender, race, age, alignment and class, the six
/// ability scores, the money held, level and experience, armour class, hit points, THAC0, damage,
/// encumbrance and movement, then the gear and the status.</summary>
public static class CombatSheet
{
    public const byte White = 15, Green = 10, Yellow = 14;
    /// <summary>The name's colour: one for a character not in play, yellow for the second kind, another
    /// for the rest.</summary>
    public static byte NameColour(EclCharacter c) =>
        c[269] == 0 ? (byte)12 : c[270] == 1 ? Yellow : (byte)11;
    // Every number the sheet prints, in invariant digits.
    private static string N(long v) => v.ToString(CultureInfo.InvariantCulture);
    /// <summary>The host's wording or the fallback, in the surround's letters.</summary>
    private static string Or(string? s, string fallback) => AmigaView.Case(s ?? fallback);
    /// <summary>Which currencies the character holds, top-down.</summary>
    public static List<int> MoneyKinds(EclCharacter c)
    {
        var kinds = new List<int>();
        for (int k = 6; k >= 0; k--)
            if (c.Word(136 + 2 * k) > 0) kinds.Add(k);
        return kinds;
    }

    /// <summary>A currency's name, host wording or the sheet's table.</summary>
    public static string CoinName(ClientResources r, int kind) => Or(r.SheetCoin(kind), kind >= 0 && kind < 7 ? Coins[kind] : "?");
    /// <summary>The amount report's currency: the text table's coin on Amiga, the sheet's name
    /// otherwise.</summary>
    public static string AmountCoinName(ClientResources r, int kind) =>
        AmigaView.On && kind is >= 0 and < 7 ? r.Texts.Coin(kind) : CoinName(r, kind);

    /// <summary>The currency a listed row names, found by its name; the row's index otherwise.</summary>
    public static int PickedCoin(ClientResources r, int listed) =>
        CoinRows.KindOf(CoinName(r ?? new ClientResources(), listed)) is >= 0 and var k ? k : listed;

    /// <summary>The money row's cells: its name, set right to end at column 19, and the amount.</summary>
    public static ((int, string) name, (int, string) value) MoneyLine(ClientResources r, EclCharacter c, int kind)
    {
        string label = CoinName(r, kind);
        // Starting at 20 minus the length puts the name's last letter in column 19, so "GP" starts
        // at 18.
        return ((20 - label.Length, label), (MoneyValueCol, N(c.Word(136 + 2 * kind))));
    }

    public const int MoneyFirstRow = 7;
    public const int MoneyNameEnd = 19;
    public const int MoneyValueCol = 21;

    public static List<(int col, int row, string text, byte colour)> Build(
        ClientResources r, EclCharacter c, byte[]? weapon, byte[]? armour, Func<byte[], string> itemName,
        (string label, byte[] item)? spare = null)
    {
        var texts = r.Texts;
        string T(Msg cp) => AmigaView.On ? texts.Raw(cp) : texts[cp];
        var lines = new List<(int, int, string, byte)>();
        void Put(int col, int row, string text, byte colour) => lines.Add((col, row, AmigaView.Case(text), colour));

        // Row 1: the name, then the tag of a character not led by the player.
        string name = AmigaView.Case(c.Name);
        Put(1, 1, name, NameColour(c));
        // A byte above 127 means its high bit is set. The tag starts two blank columns after the
        // name.
        if (c[132] > 127) Put(name.Length + 3, 1, T(Msg.NpcTag), Green);
        // Rows 3-5: gender, race and age, then alignment and class.
        int col = 1;
        foreach (string token in new[] { Or(r.Gender(c[158]),
                     c[158] < Genders.Length ? Genders[c[158]] : "?"),
                 Or(r.Race(c[46]), "RACE " + N(c[46])) })
        {
            Put(col, 3, token, White);
            // Each token is followed by one blank column. The age follows the race on the same
            // row.
            col += token.Length + 1;
        }
        Put(col, 3, GameText.Cat(T(Msg.Age), N(c.Word(48))), White);
        Put(1, 4, Or(r.Alignment(c[160]), "ALIGNMENT " + N(c[160])), White);
        Put(1, 5, Or(r.ClassName(c[47]), "CLASS " + N(c[47])), White);
        // Rows 7-12: the six ability scores, with the percentile of an 18 strength.
        var stats = new[] { Msg.Str, Msg.Int, Msg.Wis, Msg.Dex, Msg.Con, Msg.Cha };
        for (int i = 0; i < 6; i++)
        {
            int statRow = MoneyFirstRow + i;
            Put(1, statRow, T(stats[i]), Green);
            byte value = c[16 + i];
            // One-digit scores move right a column, so every score ends at column 6.
            Put(value < 10 ? 6 : 5, statRow, N(value), Green);
            if (i == 0 && value == 18 && c[22] > 0)
            {
                byte percent = c[22];
                // A percentile of 100 prints as 00, and values under 10 get a leading zero, so 7
                // shows (07).
                string p = percent == 100 ? "00" : percent < 10 ? "0" + N(percent) : N(percent);
                Put(7, statRow, "(" + p + ")", Green);
            }
        }
        // The held currencies' rows from row 7.
        int money = 7;
        foreach (int kind in MoneyKinds(c))
        {
            var (nm, val) = MoneyLine(r, c, kind);
            Put(nm.Item1, money, nm.Item2, Green);
            Put(val.Item1, money, val.Item2, Green);
            money++;
        }
        // Row 15: the levels held, then the experience.
        Put(1, 15, T(Msg.Level), White);
        Put(7, 15, string.Join("/",
            Enumerable.Range(0, 8).Where(s => (sbyte)c[150 + s] > 0).Select(s => N(c[150 + s]))), White);
        // The experience is four bytes, low byte first, for example 10 27 00 00 in hex gives
        // 10000. Bits shifted into the sign of the int are turned back into a positive value by
        // the uint cast.
        uint xp = (uint)(c[172] | c[173] << 8 |
                         c[174] << 16 | c[175] << 24);
        Put(17, 15, GameText.Cat(T(Msg.Exp), N(xp)), White);
        // Rows 17-18: armour class, hit points (yellow when hurt), THAC0, damage, encumbrance and movement.
        Put(1, 17, T(Msg.AcLabel), White);
        byte shown = c[273];
        // Armour class is stored offset by 60: 60 shows 0, 55 shows 5, and 62 shows -2.
        Put(4, 17, (shown > 60 ? "-" : "") + N(Math.Abs(shown - 60)), Green);
        Put(1, 18, T(Msg.HpLabel), White);
        Put(4, 18, N(c[283]), c[283] < c[50] ? Yellow : Green);
        Put(9, 17, T(Msg.Thac0Label), White);
        // This shows 60 minus the stored byte, for example 40 shows 20.
        Put(15, 17, N((byte)(60 - c[272])), Green);
        string damage = N(c[277]) + "d" + N(c[279]);
        sbyte extra = (sbyte)c[281];
        // A zero bonus adds nothing, so 1, 8 and -1 gives "1d8-1".
        if (extra > 0) damage += "+" + N(extra);
        else if (extra < 0) damage += "-" + N((byte)Math.Abs(extra));
        Put(8, 18, T(Msg.DamageLabel), White);
        Put(15, 18, damage, Green);
        Put(22, 17, T(Msg.Encumbrance), White);
        Put(34, 17, N(c.Word(258)), Green);
        byte move = c[284];
        // Doubling comes before halving, so with both effects 12 becomes 24 and then 12 again.
        if (c.HasEffect(42)) move <<= 1;
        if (c.HasEffect(39)) move >>= 1;
        Put(25, 18, T(Msg.Movement), White);
        Put(34, 18, N(move), Green);
        // The spare hand, named.
        if (spare is var (label, it))
        {
            Put(1, MoneyNameEnd, label, 7);
            Put(8, MoneyNameEnd, itemName(it), 7);
        }
        // Rows 20-22: the weapon and armour names, then the status.
        int row = 20;
        if (weapon != null) { Put(1, row, T(Msg.WeaponLabel), White); Put(8, row, itemName(weapon), Green); }
        // The row advances even when there is no item, which keeps the status on row 22.
        row++;
        if (armour != null) { Put(2, row, T(Msg.ArmorLabel), White); Put(8, row, itemName(armour), Green); }
        row++;
        Put(1, row, T(Msg.Status), White);
        byte status = c[268];
        Put(8, row, Or(r.StatusName(status),
            status < Statuses.Length ? Statuses[status] : N(status)), Green);
        return lines;
    }

    static readonly string[] Genders = ["MALE", "FEMALE"];
    static readonly string[] Statuses = ["OKAY", "ANIMATED", "TEMP GONE", "RUNNING", "UNCONSCIOUS", "DYING", "DEAD", "STONED", "GONE"];
    static readonly string[] Coins = ["CP", "SP", "EP", "GP", "PP", "GEMS", "JEWELS"];
}
