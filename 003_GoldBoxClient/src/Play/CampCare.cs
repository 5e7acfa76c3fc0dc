using System;
using System.Linq;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using GoldBox.Data.Module;

namespace GoldBox.Client.Play;

// The camp menu's optional rows: Fix, the spell sets and the
// difficulty level. Each row is switched off by its setting.
public static class CampCare
{
    public const string SetsMenu = "Store Restore Exit";
    public const string LevelMenu = "Novice Squire Veteran Adept Champion";
    public const string LevelWord = "Level";

    /// <summary>
    /// Each option reads the settings at every call, so a changed setting applies without
    /// rebuilding the options.
    /// </summary>
    public static CampCareOptions Options(
        ClientSettings settings, QolSaveSections qol
    ) {
        var opt = new CampCareOptions {
            Fix = () => settings.CampFix,
            FixPools = () => settings.CampFixPools,
            SpellSets = () => settings.CampSpellSets,
            RestRememorise = () => settings.CampRestRememorise,
            Level = () => settings.DifficultyChoice,
            SetLevel = l => {
                // Saves only on a real change, so picking the current level writes nothing.
                if (settings.DifficultyChoice != l)
                {
                    settings.DifficultyChoice = l;
                    settings.Save();
                }
            },
        };
        opt.Sets.Register(qol);
        // Follows the same setting as RestRememorise, read at each call.
        FightSpells.KeepCastSpells = () => settings.CampRestRememorise;
        return opt;
    }

    // Resets the whole party's memorised spells, or only each
    // member's scribe state when resting re-memorises.
    public static void ResetParty(CampContext c)
    {
        if (!c.Care.RestRememorise())
            c.Spells.ResetParty(c.Party.Members);
        else
            foreach (var who in c.Party.Members)
                c.Spells.ResetScribe(who);
    }

    // Adds the Fix and seTs words to the camp menu line.
    public static System.ValueTuple<string, string, System.Collections.Generic.IReadOnlyList<int>> MenuLine(
        CampContext c, string line, string prompt
    ) {
        // Command checks the same pair, so the Fix word shows only when the F key would run it.
        bool fix = c.Care.Fix() && c.Fix != null;
        bool sets = c.Care.SpellSets();
        if (!fix && !sets)
            return (line, prompt, null);

        // The words go before the last word starting with 'E'.
        var words = line.Split(' ',
            System.StringSplitOptions.RemoveEmptyEntries).ToList();
        // With both rows on, "View Rest Exit" becomes "View Rest Fix seTs Exit". A line with no E
        // word gets the words at the end.
        int at = words.FindLastIndex(w => w.Length > 0
            && char.ToUpperInvariant(w[0]) == 'E');
        if (at < 0) at = words.Count;
        var extra = new System.Collections.Generic.List<string>();
        if (fix)
            extra.Add("Fix");
        if (sets)
            extra.Add("seTs");
        words.InsertRange(at, extra);
        line = string.Join(' ', words);

        // One row with the prompt when it fits in 40 cells,
        // otherwise the line alone.
        string tr = prompt?.TrimEnd();
        int len = line.Length;
        // The 1 is the space between prompt and line: a 10-character prompt fits with a line of up
        // to 29.
        if (tr != null && tr.Length > 0 && tr.Length + 1 + len <= 40)
            return (line, tr, null);
        // Fits only with no space between. The offsets start at -1 and grow by each item's length
        // plus one, so "Rest" and "Fix" give -1 and 4.
        if (tr != null && tr.Length > 0 && tr.Length + len <= 40)
        {
            var items = CampScreens.ParseMenu(line).Item1;
            var cols = new System.Collections.Generic.List<int>();
            int at2 = -1;
            foreach (var it in items)
            {
                cols.Add(at2);
                at2 += it.Length + 1;
            }
            return (line, tr, cols);
        }
        // The prompt is dropped when even that does not fit.
        return (line, null, null);
    }

    // Adds the Level word to the alter menu line.
    public static System.ValueTuple<string, string, System.Collections.Generic.IReadOnlyList<int>> AlterLine(
        CampContext c, string line, string prompt
    ) {
        if (c.Care.Level() == null)
            return (line, prompt, null);
        // The word goes before the last word starting with 'E'.
        var words = line.Split(' ',
            System.StringSplitOptions.RemoveEmptyEntries).ToList();
        int at = words.FindLastIndex(w => w.Length > 0
            && char.ToUpperInvariant(w[0]) == 'E');
        // Placed the same way as in MenuLine.
        words.Insert(at < 0 ? words.Count : at, LevelWord);
        line = string.Join(' ', words);

        // One row with the prompt when it fits in 40 cells.
        string tr = prompt?.TrimEnd();
        if (tr != null && tr.Length > 0 && tr.Length + 1 + line.Length <= 40)
            return (line, tr, null);
        return (line, null, null);
    }

    // The Level chooser: the current level is preselected and a
    // picked item becomes the new difficulty.
    public static void Level(CampContext c)
    {
        if (c.Care.Level() is not DifficultyLevel level)
            return;
        var (levels, hot) = CampScreens.ParseMenu(LevelMenu);
        var pick = c.Dialog.Ask(new ChoiceRequest(
            null, levels, false, levels.Count
        ) {
            Hotkeys = hot,
            Selected = (int)level,
            SelectedAlways = true,
            Animates = true,
            PartySelect = true,
            ExtendedKeysPickFirst = true,
        });
        // A non-int answer becomes levels.Count, outside the range below, so the level stays as it
        // was.
        int idx = pick is int n ? n : levels.Count;
        // A party member picked from the portraits is handed on.
        if (idx is -2 or -3 or -4 or <= -100)
        {
            c.Trade.SelectMember(idx);
            return;
        }
        // The index maps straight onto DifficultyLevel, so LevelMenu must list the levels in the
        // enum's order.
        if (idx >= 0 && idx < levels.Count)
            c.Care.SetLevel((DifficultyLevel)idx);
    }

    // Runs the camp's own rows: 'T' the spell sets, 'F' Fix.
    public static bool Command(CampContext c, char key)
    {
        switch (key)
        {
            case 'F':
                if (c.Care.Fix() && c.Fix != null)
                    return Fix(c);
                break;
            case 'T':
                if (c.Care.SpellSets())
                    Sets(c);
                break;
        }
        // True only when Fix ran and reported a change; the spell sets and other keys give false.
        return false;
    }

    // The camp's Fix: each member's missing effect is set back,
    // its messages shown through the out-of-combat layer.
    public static bool Fix(CampContext c)
    {
        if (c.Fix!.Missing() == 0)
            return false;
        // With pools on, a nonzero value at 0x49E5 blocks the Fix.
        if (c.Fix.Pools() && c.Memory.Read(0x49E5) is not 0)
            return false;
        var shown = c.OutsideMessages(true);
        Action<EclCharacter, EffectEvent> show = (t, e) => shown.Show(t, e, c.Effects);
        // Attached only for this run; the finally block detaches it, even when the run throws.
        if (c.Effects != null)
            c.Effects.Event += show;
        c.Fix.Said = (t, e) =>
        {
            if (CombatText.SpellMessage(e) is not { } sel)
                return;
            // The message is cut to 40 characters.
            var body = c.Resources.CombatTexts[sel.Item1];
            // A 55-character text shows only its first 40.
            shown.Message(t, body.Length > 40
                ? body[..40] : body, true);
        };
        c.Trade.HoldPositionLine(true);
        try
        {
            bool any = c.Fix.Run(new CampScreens.RestUi(c),
                () => c.Trade.RosterDrawn());
            // Cleared only when the run returns normally.
            c.Dialog.Text.Clear();
            return any;
        }
        finally
        {
            c.Fix.Said = null;
            c.Trade.HoldPositionLine(false);
            if (c.Effects != null)
                c.Effects.Event -= show;
        }
    }

    // "Store Restore Exit": a per-character stored set of
    // memorised spells, spent back through MarkMemorise.
    public static void Sets(CampContext c)
    {
        // Any pick but R or S leaves, Exit included.
        while (true)
        {
            char pick = CampScreens.Menu(c, SetsMenu, "SPELLS:");
            if (pick == 'R')
            {
                int n = Restore(c.Care.Sets, c.Party.Members, c.Spells);
                Say(c,
                    n > 0 ? "SPELLS RESTORED: REST TO MEMORIZE."
                        : "NO SPELLS TO RESTORE.");
            }
            else if (pick == 'S')
                Say(c, Store(c.Care.Sets, c.Party.Members, c.Spells) > 0
                        ? "SPELLS STORED." : "NO SPELLS TO STORE.");
            else
                break;
        }
    }

    // Shows the acknowledgement on rows 18..22 until a key.
    private static void Say(CampContext c, string text)
    {
        // Rows are cleared before and after, so the message leaves nothing on the menu.
        for (int r = 18; r <= 22; r++)
            c.Dialog.Text.ClearRow(r);
        c.Dialog.Text.Put(19, 1, text, 0x0A);
        c.Dialog.WaitKey(null);
        for (int r = 18; r <= 22; r++)
            c.Dialog.Text.ClearRow(r);
    }

    // Stores each member's memorised spells. Returns the
    // characters stored.
    public static int Store(
        SpellSetStore store, System.Collections.Generic.IEnumerable<EclCharacter> party,
        CampSpells spells
    ) {
        int n = 0;
        foreach (var who in party)
        {
            // Members without slots are skipped and keep any earlier stored set.
            if (!CampSpells.HasSlots(who))
                continue;
            var set = new System.Collections.Generic.List<int>();
            // The high bit is dropped, so the set holds only the low seven bits of each byte.
            for (int i = 0; i < 21; i++)
            {
                byte b = who[CampSpells.Memorised + i];
                if (b != 0)
                    set.Add(b & 0x7F);
            }
            // An empty set never replaces one already stored.
            if (set.Count > 0)
            {
                store.Set(who.Name, set);
                n++;
            }
        }
        return n;
    }

    // Re-memorises each member's stored set: spells still held
    // are kept, the others are pended when the member knows them.
    // Returns the spells pended.
    public static int Restore(
        SpellSetStore store, System.Collections.Generic.IEnumerable<EclCharacter> party,
        CampSpells spells
    ) {
        int n = 0;
        foreach (var who in party)
        {
            var stored = store.For(who.Name);
            if (stored == null)
                continue;
            // The reset runs before the memorised bytes are read, so the held spells are those
            // left after it.
            CampSpells.ResetMemorise(who);
            var rest = new System.Collections.Generic.List<int>();
            for (int i = 0; i < 21; i++)
            {
                // These bytes keep their high bit, so a stored spell matches only a held byte
                // without it.
                byte b = who[CampSpells.Memorised + i];
                if (b != 0)
                    rest.Add(b);
            }
            // Each held copy absorbs one stored copy: a stored 5, 5 with one 5 held pends one. A
            // spell counts only if it is 1..67, inside the record, known, and accepted by
            // MarkMemorise.
            foreach (int spell in stored)
                if (!rest.Remove(spell) && spell is > 0 and <= 67
                    && who.OffsetOf(CampSpells.Known) + spell < who.Record.Length
                    && who[who.OffsetOf(CampSpells.Known) + spell] != 0
                    && spells.MarkMemorise(who, spell))
                    n++;
        }
        return n;
    }
}
