using GoldBox.Client.Screens;
using GoldBox.Core;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

/// <summary>The inventory screen's page assembly: the character's item list under its name,
/// title and heading.</summary>
public static class ItemsPages
{
    /// <summary>One inventory verb's spelled word.</summary>
    public static string Word(CombatText text, ItemsEntry e) => e switch
    {
        ItemsEntry.Ready => text[CombatMsg.ItemsReady].Trim(),
        ItemsEntry.Use => text[CombatMsg.ItemsUse].Trim(),
        ItemsEntry.Trade => text[CombatMsg.ItemsTrade].Trim(),
        ItemsEntry.Drop => text[CombatMsg.ItemsDrop].Trim(),
        ItemsEntry.Halve => text[CombatMsg.ItemsHalve].Trim(),
        ItemsEntry.Join => text[CombatMsg.ItemsJoin].Trim(),
        ItemsEntry.Sell => text[CombatMsg.ItemsSell].Trim(),
        ItemsEntry.Id => text[CombatMsg.ItemsId].Trim(),
        _ => text[CombatMsg.ViewExit].Trim(),
    };

    /// <summary>The character's inventory list. <paramref name="items"/> are the item rows; each
    /// row shows YES or NO for its equipped flag, then <paramref name="itemName"/>'s text, then
    /// <paramref name="mark"/>'s character in brackets when it gives one other than a space.
    /// <paramref name="grey"/> dims the page. In the Amiga view the rows are also put into
    /// <paramref name="listCells"/>, or into a new 38-column window when none is given.</summary>
    public static CombatPage Build(
        CombatText text, EclCharacter c, IReadOnlyList<byte[]> items, Func<byte[], string> itemName,
        int selected, bool grey, TextWindow? listCells = null, Func<byte[], char>? mark = null)
    {
        string Text(CombatMsg m) => AmigaView.On ? text.Raw(m) : text[m];
        string Mark(byte[] i) => mark?.Invoke(i) is char m && m != ' ' ? " (" + m + ")" : "";

        string bot = Text(CombatMsg.YesNo);
        string[] yesNo = bot.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // When the yes/no text has fewer than two words, the missing one falls back to YES or NO.
        string yes = yesNo.ElementAtOrDefault(0) ?? "YES", no = yesNo.ElementAtOrDefault(1) ?? "NO";
        // Byte 52 of an item row is its equipped flag. The word is padded to 5 so the names line
        // up, e.g. " YES  " plus the item's name.
        List<string> lines = [.. items.Select(i => " " + (i[52] != 0 ? yes : no).PadRight(5) + itemName(i) + Mark(i))];
        // Clamping keeps the selection on a row; with no items it is 0, and 7 over three items
        // becomes 2.
        var page = new CombatPage
        {
            Grey = grey,
            FrameRows = [0, 2, 23],
            Rows = lines,
            RowCol = 1, FirstRow = 5, LastRow = 22,
            Selected = Math.Clamp(selected, 0, Math.Max(0, lines.Count - 1)),
        };
        if (AmigaView.On)
        {
            page.ListCells = listCells ?? new TextWindow(page.RowCol, page.FirstRow, 38, page.LastRow) { KeepsFrameSpill = true };
            int first = PageChrome.PageTop(page);
            // Only rows from the page top onward go into the list window.
            page.ListCells.ListRows([.. lines.Skip(first).Select(r => (r, (byte)10))]);
        }
        string name = AmigaView.Case(c.Name);
        page.Texts.Add((1, 1, name + AmigaView.Case("'s"), CombatSheet.NameColour(c)));
        // With a 5-letter name, the name and "'s" fill columns 1 to 7, so the title starts at
        // column 9.
        page.Texts.Add((name.Length + 4, 1, Text(CombatMsg.ItemsTitle).Trim(), 10));
        page.Texts.Add((1, 3, Text(CombatMsg.ItemsHeading).Trim(), 15));
        if (mark != null)   // the head mark over the marked column
            page.Texts.Add((24, 3, "SETS", 11));
        return page;
    }
}
