using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GoldBox.Client.Play;

/// <summary>Client-only party helpers.</summary>
public static class PartyQol
{
    public const int DetailsAction = -20;
    public const int DetailsColumn = 31;
    public const string DetailsWord = "DETAILS";
    /// <summary>The client settings. Null → the toggles read as off.</summary>
    public static ClientSettings Settings { get; set; }
    public static bool ItemDetails => Settings?.ItemDetails == true;
    public static bool SortItems => Settings?.SortItems == true;

    /// <summary>The details page's lines: the item record's fields, raw, as numbers. <paramref name="types"/>, when
    /// given, adds the ITEMS entry's numbers for the item's type.</summary>
    public static System.Collections.Generic.List<string> DetailLines(byte[] item, BaseItemTable types)
    {
        static string N(int v) => v.ToString(CultureInfo.InvariantCulture);
        static string S(int v) => (v >= 0 ? "+" : "") + N(v);
        // The record's fields sit at bytes 46 to 62, so the array needs at least 63 bytes.
        var type = item[46];
        int T(int field) => types[type, field];
        // Plus and save bonus are read as signed bytes (255 shows as -1, and zero as +0). Weight
        // and value are little-endian 16-bit numbers: bytes 0x2C, 0x01 give 300.
        var lines = new System.Collections.Generic.List<string>
        {
            $"TYPE {N(type)}  NAME WORDS {N(item[47])} {N(item[48])} {N(item[49])}",
            $"PLUS {S((sbyte)item[50])}  SAVE BONUS {S((sbyte)item[51])}",
            $"READIED {(item[52] != 0 ? "YES" : "NO")}  CURSED {(item[54] != 0 ? "YES" : "NO")}",
            item[53] == 0 ? "IDENTIFIED" : $"NOT IDENTIFIED (HIDE MASK {N(item[53])})",
            $"WEIGHT {N(item[55] | (item[56] << 8))}  COUNT {N(item[57])}  VALUE {N(item[58] | (item[59] << 8))}",
            $"PROPS {N(item[60])} {N(item[61])} {N(item[62])}  {PropsMeaning(item, types)}"
        };
        // Without an item table only the record's own lines are shown, and PropsMeaning skips the
        // scroll check.
        if (types == null) return lines;
        lines.Add("");
        lines.Add($"ITEMS ENTRY {N(type)}:");
        lines.Add($"SLOT {N(T(0))}  HANDS {N(T(1))}  AC CODE {N(T(6))}");
        // Table values are shown as signed bytes, so a bonus of 254 prints as -2.
        lines.Add($"DAMAGE L {N(T(2))}D{N(T(3))}{S(unchecked((sbyte)T(4)))}  S/M {N(T(9))}D{N(T(10))}{S(unchecked((sbyte)T(11)))}");
        lines.Add($"RATE {N(T(5))}/2  RANGE {N(T(12))}");
        lines.Add($"CLASS MASK {N(T(13))}  FLAGS {N(T(14))}");
        lines.Add($"BYTES 7, 8, 15: {N(T(7))} {N(T(8))} {N(T(15))}");
        return lines;
    }

    private static string PropsMeaning(byte[] item, BaseItemTable types)
    {
        // Order matters: a scroll type (slot code 11 to 13) wins over a worn handler (byte 62 of
        // 128 or more), which wins over charges.
        if (types is not null && types[item[46], 0] is >= 11 and <= 13) return "(SCROLL SPELLS)";
        if (item[62] >= 128) return $"(WORN, HANDLER {item[62]})";
        // Zero charges with a use set means unlimited use, not none.
        if (item[61] > 0) return item[60] != 0 ? $"(USE: {item[60]} CHARGES)" : "(USE: UNLIMITED)";
        return "";
    }

    /// <summary>The details page: the item's name and a title over its detail lines, each cut to 37 columns.</summary>
    public static CombatPage DetailsPage(EclCharacter c, byte[] item, string name, BaseItemTable types)
    {
        var lines = DetailLines(item, types);
        // Each row is cut to 37 columns. The name and title sit on rows 1 and 3, and the detail
        // rows run from 4 to 22 between frame rows 2 and 23.
        return new CombatPage
        {
            FrameRows = [0, 2, 23],
            Rows = [.. lines.Select(l => new string(l.Take(37).ToArray()))],
            RowCol = 1, FirstRow = 4, LastRow = 22, ShowSelection = false,
            Texts = { (1, 1, new string(name.Take(37).ToArray()), (byte)15), (1, 3, "ITEM DETAILS (THE RECORD'S NUMBERS)", (byte)10) }
        };
    }

    /// <summary>Shows the item's details page through the dialog, with a single exit choice.</summary>
    public static void ShowDetails(TradeContext t, EclCharacter c, byte[] item)
    {
        var page = DetailsPage(c, item, t.ItemName(item), t.ItemTypes);
        var exit = t.CombatTexts[CombatMsg.ViewExit].Trim();
        // A blank ViewExit text falls back to EXIT.
        t.Dialog.Ask(new CharacterPageRequest(page, [exit.Length > 0 ? exit : "EXIT"]) { Details = true });
        t.ItemsFrameDrawn();
    }

    /// <summary>Sorts the character's items (<see cref="PartyTools.SortItems"/>) when the setting is on and the item
    /// table is loaded.</summary>
    public static void SortIfOn(TradeContext t, EclCharacter c)
    {
        // Does nothing when the setting is off or no item table is loaded.
        if (SortItems && t.ItemTypes is { } types) PartyTools.SortItems(c, types);
    }
}
