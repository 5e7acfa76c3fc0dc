/*
 * Builds the camp's spell list pages from CampSpells data. Page turns a member's list of one kind,
 * or a scroll's list, into a ListRequest. Alongside the request it returns the spell value of each
 * line and the indexes of the level-heading lines. Paging supplies the NEXT/PREV words and Layout
 * supplies the header. ShowMemorised shows the Known list as a page. SlotBox builds the window
 * lines that count the spell slots a member has left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

// A list's remembered position.
public sealed class ListPlace
{
    public int Row { get; set; }
    public int Top { get; set; }
}

// The spell-memory screen and its list chooser.
public static class SpellLists
{
    // Pages span rows 5..18.
    public const int FirstRow = 5;

    // The NEXT/PREV paging words, with English fallbacks.
    public static ListPaging Paging(CombatText text, bool memorize = false, int wordsAt = 0)
    {
        // A missing first or second word falls back to NEXT or PREV. The third value is 11 on the
        // memorise page and 18 otherwise.
        var a = text.Words(CombatMsg.AimNextPrevManual);
        return new(
            a.ElementAtOrDefault(0) ?? "NEXT",
            a.ElementAtOrDefault(1) ?? "PREV",
            memorize ? 11 : 18, wordsAt);
    }

    // The page layout: the member's name, the list's title and
    // the optional choose prompt.
    public static SpellPageLayout Layout(
        EclCharacter who, GameText text, Msg list, bool prompt,
        IReadOnlyList<WindowLine> box = null
    )
    {
        // The choose prompt has trailing spaces trimmed, then exactly one space appended.
        return new(
            AmigaView.Case(who.Name), CombatChooser.NameColour(who),
            AmigaView.Case(text[Msg.SpellsWord] + text[list]))
        {
            Prompt = prompt
                ? AmigaView.Case(text[Msg.ChooseSpell].TrimEnd()) + " "
                : null,
            Box = box,
        };
    }

    // One list page's rows, with level headings as labels.
    public static (ListRequest, List<int>, HashSet<int>)? Page(
        GameText text, ClientResources res, CampSpells spells,
        EclCharacter who, CampSpells.ListKind kind, Msg? action,
        IReadOnlyList<ListLine> extra = null,
        ListPlace place = null, IReadOnlyList<WindowLine> box = null,
        byte[] scroll = null
    ) {
        // When a scroll is given, its own list is used and the kind is ignored.
        var rows = scroll != null
            ? CampSpells.ScrollList(spells.Table, who, scroll, res.ItemSlot(scroll))
            : spells.List(who, kind, it => res.ItemSlot(it));
        // An empty list yields null, so callers such as ShowMemorised show nothing.
        if (rows.Count == 0)
            return null;
        var lines = new List<string>();
        var labels = new HashSet<int>();
        var values = new List<int>();
        foreach (var r in rows)
        {
            // A heading's index is taken before it is added and gets value 0, so values stays
            // aligned with lines. For example, a heading for level 1 followed by spells 5 and 7
            // gives values [0,5,7] and labels {0}.
            if (r.HeadingLevel is { } level)
            {
                labels.Add(lines.Count);
                // "LEVEL <n>" fallback.
                lines.Add(AmigaView.Case(
                    res.LevelName(level) ?? "LEVEL " + level.ToString(
                        CultureInfo.InvariantCulture)));
                values.Add(0);
            }
            // Pending spells get a " *" prefix, the others two spaces, so the names line up.
            lines.Add((r.Pending ? " *" : "  ") + SpellName(res, r.Spell));
            values.Add(r.Spell);
        }
        // Any kind not named in the switch is titled ToBeScribed.
        Msg list = scroll != null ? Msg.OnScroll
            : kind switch {
                CampSpells.ListKind.Known => Msg.InMemory,
                CampSpells.ListKind.Spellbook => Msg.InSpellBook,
                CampSpells.ListKind.Scrolls => Msg.OnScrolls,
                CampSpells.ListKind.ToMemorise => Msg.ToBeMemorised,
                _ => Msg.ToBeScribed,
            };
        var track = new List<ListLine>
        {
            new(AmigaView.Case(who.Name) + " " + text[Msg.SpellsWord] + text[list], 0x0B, 1)
        };
        if (action != null)
            track.Add(new(text[Msg.ChooseSpell], 0x0D, 1));
        if (extra != null)
            track.AddRange(extra);
        // EXIT is always the last word. Its index, words.Length - 1, is passed both to the request
        // and to Paging.
        var words = action is { } act
            ? new[] { text[act], "EXIT" }
            : new[] { "EXIT" };
        // Without a remembered place, the page opens at row 0 with the top at 0.
        return (new ListRequest(track, lines, words, words.Length - 1,
            FirstRow, 18)
        {
            Labels = labels,
            RowActions = new HashSet<int> { 0 },
            Paging = Paging(res.CombatTexts, action == Msg.MemoriseAction,
                words.Length - 1),
            Selected = place?.Row ?? 0,
            Top = place?.Top ?? 0,
            Spell = Layout(who, text, list, action != null, box),
        }, values, labels);
    }

    public static string SpellName(ClientResources res, int spell)
        => AmigaView.Case(res.SpellName(spell) ?? ("SPELL " +
            spell.ToString(CultureInfo.InvariantCulture)));

    public static void ShowMemorised(
        Dialog dialog, GameText text, ClientResources res,
        CampSpells spells, EclCharacter who
    ) {
        if (who == null) return;
        // The values and labels are discarded; a null page shows nothing.
        if (Page(text, res, spells, who, CampSpells.ListKind.Known,
                null) is var (request, _, _))
            dialog.Page(request);
    }

    // The box of spell slots left: the member's name, the
    // "can memorise" line, then one row per class with slots,
    // a count per spell level 1..3.
    public static IReadOnlyList<WindowLine> SlotBox(
        EclCharacter who, GameText text, Func<int, int, int> slotsLeft
    ) {
        // The name goes on row 18, the can-memorise line on row 19, and the class rows start at
        // row 20.
        var box = new List<WindowLine>
        {
            new(1, 18, AmigaView.Case(who.Name), CombatChooser.NameColour(who)),
            new(1, 19, AmigaView.Case(text[Msg.CanMemorise].Trim()), 0x0A) { Glyphs = true },
        };
        int row = 20;
        // Class 0 uses the cleric title and class 1 the mage title. A class with no slots at
        // levels 1..3 is skipped and takes no row.
        for (int cls = 0; cls <= 1; cls++)
        {
            if (!Enumerable.Range(1, 3).Any(l => CampSpells.SlotsFor(who, cls, l) != 0))
                continue;
            box.Add(new(1, row, AmigaView.Case(
                text[cls == 0 ? Msg.ClericSpells : Msg.MageSpells].TrimEnd()).PadLeft(18), 0x0A));
            for (int level = 1; level <= 3; level++)
            {
                if (CampSpells.SlotsFor(who, cls, level) == 0)
                    continue;
                // The count is cast to byte and cut to two characters. Level 1 sits at column 20,
                // level 2 at 23 and level 3 at 26.
                string left = ((byte)slotsLeft(level, cls)).ToString(
                    CultureInfo.InvariantCulture);
                box.Add(new(20 + 3 * (level - 1), row,
                    left.Length > 2 ? left[..2] : left, 0x0A));
            }
            row++;
        }
        return box;
    }
}
