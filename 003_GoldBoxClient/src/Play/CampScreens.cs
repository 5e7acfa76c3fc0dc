/*
 * Runs the camp window and the menus reached from it. Each menu line is split into upper-cased
 * words and one hotkey per word, shown through `c.Dialog.Ask` with a `ChoiceRequest`, and the
 * answer is turned back into a hotkey character that a switch dispatches on. `Camp` sets
 * `State.Camping` for the session and loops until a command reports resting or the player leaves;
 * its finally block undoes the camp state even when a screen throws. The spell screens share
 * `c.LastPage`, which `SpellPage` resets and then sets, so later steps can redraw the last list
 * under a message or a question. Casting runs inside `WithCastMessages`, which holds event
 * handlers only for the cast. `RestUi` is the rest-screen object handed to
 * `c.Rest.RestForPreparation`; it draws the rest time on row 17 and its messages from row 19 down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using GoldBox.Data;
namespace GoldBox.Client.Play;

// The camp window and the screens behind it.
public static class CampScreens
{
    /// <summary>
    /// An answer code below every word index and apart from the party-move codes. `Speed` hands it
    /// to the dialog as the up answer, and that answer steps the game speed slower.
    /// </summary>
    internal const int Escaped = -10;
    public const int DisplayFirstRow = 4;
    /// <summary>
    /// Used in two ways: as the text row where camp messages begin, the row after the name on row
    /// 18, and as the row count given to the Display page's paging.
    /// </summary>
    public const int DisplayRows = 19;

    // Where the hotkey words start on the line; null when they run
    // together with single spaces.
    public static IReadOnlyList<int> MenuColumns(string line)
    {
        // Example: "Save  View" has two spaces, so `Split` yields an empty word between them.
        // "Save" starts at 0 and ends at 4, then `position` moves to 5 for the empty word and to 6
        // for "View". Since 6 - 4 > 1 the line is spread and the result is [0, 6]. With one space
        // the gap is 1 and the result is null.
        List<int> columns = new List<int>();
        bool spread = false;
        int position = 0;
        int end = -1;
        foreach (string word in line.Split(' '))
        {
            if (word.Length > 0)
            {
                // The first non-empty word always opens a column, even with no capital. A later
                // lowercase word opens none, but it still moves `end`, so the gap is measured from
                // the last word of any kind.
                if (word.IndexOfAny("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789".ToCharArray()) >= 0 || columns.Count == 0)
                {
                    if (columns.Count > 0 && position - end > 1) spread = true;
                    columns.Add(position);
                }
                end = position + word.Length;
            }
            // Every split piece, empty or not, advances the position by its length plus the one
            // space `Split` removed. This keeps `position` equal to the word's real column in the
            // line.
            position += word.Length + 1;
        }
        return spread ? columns : null;
    }

    // A word with no capital or digit belongs to the word before it;
    // each word's hotkey is its first capital or digit.
    public static (List<string> Words, string Hotkeys) ParseMenu(string line)
    {
        // `words` and `hotkeys` stay the same length: each added word appends exactly one hotkey,
        // and a merged lowercase word appends none. Example: "Save all View eXit" gives SAVE ALL,
        // VIEW, EXIT with hotkeys "SVX".
        List<string> words = new();
        StringBuilder hotkeys = new();
        foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            int at = word.IndexOfAny("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789".ToCharArray());
            // A lowercase word at the very start has nothing to join, so it becomes a word of its
            // own. Its hotkey is then its first letter, upper-cased.
            if (at < 0 && words.Count > 0)
            {
                words[words.Count - 1] += " " + word.ToUpperInvariant();
                continue;
            }
            words.Add(word.ToUpperInvariant());
            hotkeys.Append(at < 0 ? char.ToUpperInvariant(word[0]) : word[at]);
        }
        return (words, hotkeys.ToString());
    }

    // Asks for one of the line's words and gives back its hotkey. The
    // party-move answers (-2, -3, -4 and -100 down) select a member and
    // come back as '<', '>' or '='.
    internal static char Menu(CampContext c, string line, string prompt, bool partySelect = true,
        int? up = null, int? down = null, Action selectMember = null, IReadOnlyList<int> columns = null, int selected = 0)
    {
        (List<string> words, string hotkeys) = ParseMenu(line);
        // A non-int answer from the dialog falls back to the last word, which the menus here end
        // with an exit word. The same index is passed to the request as its default.
        int chosen = c.Dialog.Ask(new ChoiceRequest(null, words, false, words.Count - 1)
        {
            MenuPrompt = prompt?.TrimEnd(),
            PartySelect = partySelect,
            ExtendedKeysPickFirst = partySelect && selectMember == null,
            Hotkeys = hotkeys,
            UpAnswer = up,
            DownAnswer = down,
            Animates = true,
            Columns = columns,
            Selected = selected,
        }) is int answer ? answer : words.Count - 1;
        // Party-move codes are passed through unchanged, and any in-range index becomes its hotkey
        // character widened to int. Every other answer, such as an index past the words, becomes
        // 0.
        int pick = chosen == -2 || chosen == -3 || chosen == -4 || chosen <= -100 ? chosen
            : chosen >= 0 && chosen < words.Count ? hotkeys[chosen] : 0;
        switch (pick)
        {
            case -2: case -3: case -4: case <= -100:
                // With no callback given, the trade view moves its own member selection from the
                // raw code. A caller's `selectMember` replaces that entirely and never sees the
                // code.
                if (selectMember == null) c.Trade.SelectMember(pick);
                else selectMember();
                // -4 and every code at or below -100 come back as '=', so callers can treat all
                // member picks alike.
                return pick == -2 ? '<' : pick == -3 ? '>' : '=';
            default: return (char)pick; // '\0' when the answer is outside the words.
        }
    }

    /// <summary>
    /// The text is case-adjusted for the Amiga view before it reaches the panel; `EffectMessage`
    /// skips that step and passes its text as given.
    /// </summary>
    static void Say(CampContext c, EclCharacter who, string text, bool pause = true)
        => PanelMessage(c, who, AmigaView.Case(text), pause);

    // The camp menu, looping until a command rests the party or the
    // player leaves. Returns true once resting was done.
    public static bool Camp(CampContext c, string menuLine)
    {
        // The rest clock and healing counter start from zero each time the camp opens, so a new
        // rest never adds onto an earlier one.
        c.State.HealTicks = 0;
        Array.Clear(c.State.RestTime);
        c.State.Camping = true;
        c.Dialog.Text.Clear();
        c.Trade.FrameTextBox(false);
        c.Trade.RosterDrawn();
        c.Dialog.Text.Put(18, 1, c.Text[Msg.MakesCamp], 10);
        // The party is reset both here and in the finally block, so the camp starts and ends with
        // the same party handling whatever happened between.
        CampCare.ResetParty(c);
        bool rested = false;
        // The finally block clears `Camping` and the remembered cast target on every way out,
        // including the returns inside the loop and exceptions thrown by a screen.
        try
        {
        // The default line is used only when no menu line is passed in. `CampCare.MenuLine` may
        // reshape the line and prompt and supplies the word columns.
        var (line, prompt, columns) = CampCare.MenuLine(c, menuLine ?? "Save View Magic Rest Alter Exit",
            c.Text[Msg.CampPrompt]);

        // Only Magic, Rest and the commands left to `CampCare.Command` can set `rested`. All other
        // picks keep the loop going or leave it with false.
        while (!rested)
        {
            switch (Menu(c, line, prompt, columns: columns))
            {
                case '<': case '=': case '>': continue; // move keys only redraw the party.
                case 'S': // Save, then the quit question.
                    Save(c);
                    // Quitting needs both a yes and a host-supplied `Quit` callback. Without the
                    // callback a yes just returns to the camp menu.
                    if (c.Dialog.YesNo(c.Text[Msg.QuitToDos], 14) && c.Quit != null) c.Quit();
                    continue;
                case 'V': CharacterView.Run(c.Trade, Venue.Camp); continue;
                case 'M': rested = Magic(c); continue;
                case 'R': rested = Rest(c); continue;
                case 'A': Alter(c); continue;
                case '\0': case 'E': return false;
                // Catches every other hotkey, so a custom menu line can add commands without a
                // case here. The `break` leaves the switch only; the loop test then ends the camp
                // if the command rested.
                case var pick: rested = CampCare.Command(c, pick); break;
            }
        }
        return rested;
        }
        finally
        {
            // Only a rest changes the roster on screen, so the redraw is skipped otherwise.
            if (rested) c.Trade.RosterDrawn();
            CampCare.ResetParty(c);
            if (c.Cast != null) c.Cast.Remembered = null;
            c.State.Camping = false;
            c.Dialog.Text.Clear();
            c.Trade.FrameTextBox(false);
        }
    }

    // The party's save, slot A to J; Esc refuses. Returns whether the
    // save happened.
    public static bool Save(CampContext c)
    {
        char slot;
        SaveBook book = c.Saves;
        // A save book with paging switched on replaces the slot menu with its own picker, and null
        // from that picker means no slot was chosen.
        if (book is { PageOn: true })
        {
            char? picked = SavePages.PickSave(book, c.Dialog.Ask);
            if (picked == null) return false;
            slot = picked.Value;
        }
        else
        {
            // `Original` supplies the slot line before any display change, since hotkeys must come
            // from its capitals. A default of -1 means Esc or any non-int answer falls out as a
            // refusal below.
            var (words, hotkeys) = ParseMenu(c.Text.Original(Msg.SaveSlots));
            int chosen = c.Dialog.Ask(new ChoiceRequest(null, words, false, -1)
            {
                MenuPrompt = c.Text[Msg.SaveWhich].TrimEnd(),
                Hotkeys = hotkeys,
                Animates = c.State.Camping,
            }) is int answer ? answer : -1;
            // Only hotkeys A through J name a slot. An exit word or any other word in the line
            // refuses the save the same way as Esc.
            if (chosen < 0 || chosen >= words.Count || hotkeys[chosen] is < 'A' or > 'J') return false;
            slot = hotkeys[chosen];
        }
        bool amiga = AmigaView.On;
        // On the DOS view a "saving" notice stays up during the save and is cleared after it. The
        // Amiga view shows no notice.
        if (!amiga) c.Dialog.Show(c.Text[Msg.Saving], true);
        bool saved = true;
        // With no `Save` callback the report is null, so the save counts as done without anything
        // being written.
        string report = c.Save?.Invoke(slot); // an error report, or null on success
        if (report != null)
        {
            c.Dialog.Say(AmigaView.Case(report), true);
            saved = false;
        }
        else if (amiga)
        {
            // A successful Amiga save returns at once; it put nothing in the text window, so there
            // is nothing to clear.
            return true;
        }
        c.Dialog.Text.Clear();
        return saved;
    }

    // Resting, with the effects that end or start during it shown as
    // they happen.
    public static bool Rest(CampContext c)
    {
        // The handler is a local function so the very same delegate can be removed in the finally
        // block; the effect messages stop as soon as the rest ends.
        OutsideEffectMessages shown = c.OutsideMessages(true);
        void EffectShown(EclCharacter t, EffectEvent e) => shown.Show(t, e, c.Effects);
        if (c.Effects != null) c.Effects.Event += EffectShown;
        // The position line is held while resting and released in finally, even if resting throws.
        c.Trade.HoldPositionLine(true);
        try
        {
            // The result is whatever the rest routine reports: true once the party slept, false
            // when nothing was rested.
            bool slept = c.Rest.RestForPreparation(new RestUi(c));
            c.Dialog.Text.Clear();
            return slept;
        }
        finally
        {
            c.Trade.HoldPositionLine(false);
            if (c.Effects != null) c.Effects.Event -= EffectShown;
        }
    }

    // The magic menu. Returns true once resting was done from it.
    public static bool Magic(CampContext c)
    {
        // Every pass redraws the menu. Only a successful Rest leaves with true; Exit, Esc or any
        // unknown hotkey leaves with false.
        string line = c.Resources.MagicMenu ?? "Cast Memorize Scribe Display Rest Exit";
        for (;;)
        {
            char pick = Menu(c, line, null);
            switch (pick)
            {
                case '<': case '=': case '>': break;
                // The `MagicEntry` callback, if set, hears the command's name before its screen
                // opens.
                case 'C': c.MagicEntry?.Invoke("cast"); CastMenu(c); break;
                case 'M': c.MagicEntry?.Invoke("memorize"); Memorise(c); break;
                case 'S': c.MagicEntry?.Invoke("scribe"); Scribe(c); break;
                case 'D': c.MagicEntry?.Invoke("display"); Display(c); break;
                case 'R': c.MagicEntry?.Invoke("rest");
                    // A rest that did not happen, because it was refused or stopped, keeps the
                    // player in the magic menu.
                    if (Rest(c)) return true;
                    break;
                default: return false;
            }
        }
    }

    public static string SpellName(CampContext c, int spell) => SpellLists.SpellName(c.Resources, spell);

    // Whether the current member may perform the activity, with the
    // refusal said when not.
    static bool Allowed(CampContext c, CampActivity activity)
    {
        // With no current member the activity is refused silently, with no message.
        var who = c.Party.Current;
        if (who == null) return false;
        // Only `InCombat` and `WrongClass` refuse; any other result from the check lets the
        // activity go ahead.
        switch (CampSpells.Check(activity, who, c.Memory))
        {
            case CampRefusal.InCombat:
                Say(c, who, c.Text[Msg.NoMagicHere]);
                return false;
            case CampRefusal.WrongClass:
                // The wrong-class message is built from two texts: the shared lead-in and the
                // clause for the activity being refused.
                var kind = activity == CampActivity.Cast ? Msg.CondCast
                    : activity == CampActivity.Memorise ? Msg.CondMemorise : Msg.CondScribe;
                Say(c, who, c.Text[Msg.NoCondition] + c.Text[kind]);
                return false;
        }
        return true;
    }

    // Shows a spell page for the current member. Returns the spell
    // picked (0 for none) and whether a page was shown.
    static (int Spell, bool Native) SpellPage(CampContext c, CampSpells.ListKind kind, Msg? action,
        IReadOnlyList<ListLine> extra = null, ListPlace place = null, IReadOnlyList<WindowLine> box = null, byte[] scroll = null)
    {
        // Cleared first, so a caller reading `LastPage` after a failed call sees null rather than
        // an older page.
        c.LastPage = null;
        var who = c.Party.Current;
        if (who == null) return (0, false);
        // Null means the member has nothing for this kind of list. The caller then gets `Native`
        // false, which the screens here use to mean no page was shown.
        var page = SpellLists.Page(c.Text, c.Resources, c.Spells, who, kind, action, extra, place, box, scroll);
        if (page == null) return (0, false);
        var (request, available, disabled) = page.Value;
        c.LastPage = request;
        var answer = c.Dialog.Page(request);
        // The row is clamped to 0 because negative answers, such as Esc, would otherwise leave the
        // saved place off the list.
        if (place != null) { place.Row = Math.Max(0, answer.Row); place.Top = answer.Top; }
        // A page with no action is view-only and always yields 0. A pick also yields 0 when an
        // action key other than the default was pressed, when the row is off the list, or when the
        // line is disabled.
        if (action == null || answer.Action != 0 || answer.Row < 0 || answer.Row >= available.Count || disabled.Contains(answer.Row))
            return (0, true);
        // Example: with `available` [12, 40] and row 1 answered, spell 40 is returned.
        return (available[answer.Row], true); // The spell behind the line
    }

    public static void ShowMemorised(CampContext c)
        => SpellPage(c, CampSpells.ListKind.Memorised, null);

    // Casting from the memorised list until nothing is picked.
    public static void CastMenu(CampContext c)
    {
        // Forgetting the remembered target makes the first target question of this session start
        // with no default member.
        if (c.Cast != null) c.Cast.Remembered = null;
        // A host `CastCheck` replaces the usual class and combat check entirely. Its false ends
        // the session with no message from here.
        if (!(c.CastCheck?.Invoke() ?? Allowed(c, CampActivity.Cast))) return;
        bool anyLogged = false;
        ListRequest page = null;
        for (;;)
        {
            var who = c.Party.Current;
            // The current member is read again on every pass, so a member change during a cast
            // applies to the next page.
            if (who == null) break;
            (int spell, bool logged) = c.CastPage != null ? c.CastPage() : SpellPage(c, CampSpells.ListKind.Memorised, Msg.CastAction);
            // `anyLogged` records whether any page was drawn this session; only then does the
            // interface need redrawing at the end.
            anyLogged |= logged;
            if (spell == 0)
            {
                if (!logged)
                {
                    // Nothing memorised: the last page stays drawn beside
                    // the message.
                    c.Trade.ShowPageUnder(page);
                    // `page` is null on the first pass, so a member with nothing memorised from
                    // the start sees the message with no list under it.
                    try { Say(c, who, c.Text[Msg.NoSpellsMemorised]); }
                    finally { c.Trade.ShowPageUnder(null); }
                }
                if (anyLogged) Redrawn(c);
                break;
            }
            // Captured before casting, because the next pass's `SpellPage` resets `LastPage`. The
            // page from this pass is what stays under the message when the next pass finds
            // nothing.
            page = c.LastPage;
            // The list stays drawn under the effect messages.
            c.Trade.ShowPageUnder(page);
            // A host `CastSpell` callback replaces the built-in casting. Either way the list is
            // dropped from under the screen afterwards, even if the cast throws.
            try { if (c.CastSpell != null) c.CastSpell(who, spell); else CastOne(c, who, spell); }
            finally { c.Trade.ShowPageUnder(null); }
        }
    }

    // Picks a spell's target from the party, the remembered one first.
    internal static EclCharacter PickTarget(CampContext c, EclCharacter remembered)
    {
        // Every overlay left by the spell list or items page is dropped and the frame redrawn, so
        // the member picker opens on a plain screen.
        c.Trade.ShowPageUnder(null);
        c.Trade.TalkOverItemsPage(false);
        c.InterfaceRedraw?.Invoke();
        c.Trade.FrameTextBox(false);
        // `remembered` is offered as the first choice, and the member returned is whatever the
        // picker settles on.
        return MemberPick.Run(c.Trade, c.Text[Msg.CastOnWhom], remembered, c.Resources.TargetMenu);
    }

    // Casts one memorised spell outside combat.
    static void CastOne(CampContext c, EclCharacter who, int spell)
    {
        c.Dialog.Text.Clear();
        if (c.Cast == null) { c.Dialog.Say("CASTING NEEDS THE SPELL TABLE.", true); return; }
        // The spell's target mode decides the path: combat-only spells are never cast here, and
        // the player can only choose to drop them.
        if (c.Cast.TargetMode(spell) == CampCast.Combat)
        {
            // A combat-only spell can only be lost here.
            c.Dialog.Text.Put(DisplayRows, 1, SpellName(c, spell), 10);
            c.Dialog.Text.Put(20, 1, c.Text[Msg.CombatOnly], 10);
            // Only a yes removes the spell; a no leaves it memorised and returns to the list.
            if (c.Dialog.YesNo(c.Text[Msg.LoseIt], null, VenueScreens.PayColours)) c.Cast.Lose(spell);
            c.Dialog.Text.Clear();
            return;
        }
        // A spell whose effects are not modelled is refused rather than
        // cast free of charge.
        if (!((ReadOnlySpan<int>)FightSpells.Modelled).Contains(spell))
        {
            c.Dialog.Say(SpellName(c, spell) + ": NOT IN THIS BUILD YET.", true);
            return;
        }
        var (name, word) = (AmigaView.Case(who.Name), c.Text[Msg.Casts].Trim());
        var window = c.Dialog.Text;
        // Rows 18 to 22, columns 1 to 38, make up the message area. It is cleared before the
        // announcement and again after the pause.
        window.ClearRect(1, 18, 38, 22);
        window.Put(DisplayRows, 1, name, 11);
        window.Put(DisplayRows, 1 + name.Length + 1, word, 10);
        window.Put(20, 1, SpellName(c, spell), 10);
        // The pause grows with the game speed: at speed 4 it is 225 × 4 = 900 ms, and at 0 no
        // delay is requested at all.
        if (c.Memory.GameSpeed > 0)
            c.Dialog.Ask(new DelayRequest(TimeSpan.FromMilliseconds(225 * c.Memory.GameSpeed)));
        window.ClearRect(1, 18, 38, 22);
        // The target picker receives the remembered member from the cast and offers it first.
        WithCastMessages(c, c.Cast, () => c.Cast.Cast(spell, r => PickTarget(c, r)));
    }

    // Using a readied magic item outside combat.
    internal static void UseItem(CampContext c, EclCharacter who, byte[] item)
    {
        // A zero in byte 52 of the item record stops the use with the must-be-readied row message.
        // The checks after it fail silently with no message.
        if (item[52] == 0) { CharacterView.RowMessage(c.Trade, c.Resources.CombatTexts[CombatMsg.MustBeReadied]); return; }
        var cast = c.Cast;
        if (cast == null || c.Trade.ItemTypes == null || !FightSpells.IsUsable(c.Trade.ItemTypes, item)) return;
        // The user is made the current member, since the spell pages and messages below work on
        // the current member.
        if (!ReferenceEquals(c.Party.Current, who)) c.Party.SetCurrent(who);
        var window = c.Dialog.Text;
        // The hooks let the cast routine ask the screen questions: whether to go on with a
        // combat-only spell or item, whom to target, and how to clear the message area at the end.
        var hooks = new CampCast.Hooks
        {
            CombatOnly = (spell, fromItem) =>
            {
                window.ClearRect(1, 17, 38, 22);
                window.Put(DisplayRows, 1, fromItem ? c.Text[Msg.ThatItem] : SpellName(c, spell), 10);
                window.Put(20, 1, c.Text[fromItem ? Msg.CombatOnlyItem : Msg.CombatOnly], 10);
                // Unlike `CastOne`, this question names the item rather than the spell when the
                // effect comes from the item.
                return c.Dialog.YesNo(c.Text[fromItem ? Msg.UseIt : Msg.LoseIt], null, VenueScreens.PayColours);
            },
            PickMember = r => PickTarget(c, r),
            End = () => window.ClearRect(1, 18, 38, 22),
        };
        try
        {
            // The first callback shows the spell list for picking a spell from the item. It passes
            // the item as `scroll`, and 0 means nothing was picked.
            WithCastMessages(c, cast, () => cast.UseItem(c.Trade.ItemTypes, item, () =>
            {
                int chosen = SpellPage(c, CampSpells.ListKind.Memorised, Msg.CastAction, scroll: item).Spell;
                // After a pick the list stays drawn bare, so it remains visible under the messages
                // that follow.
                if (chosen != 0) c.Trade.ShowPageBare(c.LastPage);
                return chosen;
            }, (user, used) =>
            {
                // The second callback runs once the item is used. It frames the text over the
                // items page and shows the user, the "uses an item" text and the item's name on
                // row 22.
                c.Trade.FrameOverItemsPage(true);
                PanelMessage(c, user, c.Resources.CombatTexts[CombatMsg.UsesAnItem], false);
                string label = c.Resources.CombatTexts[CombatMsg.ItemLabel];
                window.Put(22, 1, label, 10);
                window.Put(22, 1 + label.Length, c.Trade.ItemName(used), 10);
                // One message delay after the charge is spent.
                var pause = AmigaView.MessagePause(c.Memory.GameSpeed);
                if (pause.Ticks > 0) c.Dialog.Ask(new DelayRequest(pause));
                window.ClearRect(1, 18, 38, 22);
            }, hooks));
        }
        finally
        {
            // Runs even if the use throws, so no page or item frame stays behind after an item is
            // used.
            c.Trade.ShowPageUnder(null);
            c.Trade.FrameOverItemsPage(false);
        }
    }

    // The detection spells cast on loot.
    internal static void LootDetect(CampContext c, int spell)
    {
        var cast = c.Cast;
        // Without the spell table the detection is refused with a message, in the same way as
        // `CastOne`.
        if (cast == null) { c.Dialog.Say("CASTING NEEDS THE SPELL TABLE.", true); return; }
        var window = c.Dialog.Text;
        var hooks = new CampCast.Hooks
        {
            PickMember = r => PickTarget(c, r),
            End = () => window.ClearRect(1, 18, 38, 22),
        };
        // The detection rules get only the member picker and the clearing step. There is no
        // combat-only question here.
        WithCastMessages(c, cast, () => LootRules.Detect(cast, spell, hooks));
    }

    // Runs a cast with its spell and effect messages shown; events with
    // no message of their own are listed afterwards, six at most.
    static void WithCastMessages(CampContext c, CampCast cast, Action run)
    {
        // `heard` gathers events that have no message of their own; they are shown together once
        // the cast is over.
        OutsideEffectMessages shown = c.OutsideMessages(false);
        var heard = new List<string>();
        void MessageEvent(EclCharacter t, int s, EffectEvent e)
        {
            // An event with a combat spell message shows that text at once. A person-heals event
            // with `s` equal to 3 uses the healed message instead, and any other event goes to the
            // list.
            var inRun = CombatText.SpellMessage(e);
            if (inRun != null)
                shown.Message(t, c.Resources.CombatTexts[inRun.Value.Item1], true);
            else if (e == EffectEvent.PersonHeals && s == 3)
                shown.Healed(t);
            else heard.Add(t.Name.ToUpperInvariant() + ": " + e.ToString().ToUpperInvariant());
        }
        void OnEffect(EclCharacter t, EffectEvent e)
        {
            // An effect's own text takes the announcement's place.
            var text = cast.Spells.Effects.EffectText;
            // The effect text is read from the shared effects object each time an event arrives.
            // Any text there wins over every other message for this event.
            if (text != null) { CampScreens.EffectMessage(c, t, Cut40(c.Resources.CombatTexts.Effect(text))); return; }
            if (e == EffectEvent.SpellNotEffective) { CampScreens.EffectMessage(c, t, c.Resources.CombatTexts[CombatMsg.Unaffected]); return; }
            var result = cast.Spells.Effects;
            // `Show` reports whether it printed something. Speed changes that it did not print are
            // dropped without being listed.
            if (shown.Show(t, e, result)) return;
            if (e is EffectEvent.SpeedsUp or EffectEvent.SlowsDown) return;
            heard.Add(t.Name.ToUpperInvariant() + ": " + e.ToString().ToUpperInvariant());
        }
        // The handlers are attached only while `run` executes and are always removed in finally,
        // so events from later casts never reach this session's list.
        cast.Spells.Event += MessageEvent;
        cast.Spells.Effects.Event += OnEffect;
        try { run(); }
        finally { cast.Spells.Event -= MessageEvent; cast.Spells.Effects.Event -= OnEffect; }
        // This is reached only when `run` returns normally. If it throws, the gathered lines are
        // never shown.
        if (heard.Count > 0)
        {
            c.Dialog.Text.Clear();
            // At most six lines are shown, one per row. Example: nine unmatched events show only
            // the first six, then wait for a key.
            foreach (string line in heard.Take(6))
            {
                c.Dialog.Show(line);
                c.Dialog.Text.NewLine();
            }
            c.Dialog.WaitKey();
            c.Dialog.Text.Clear();
        }
    }

    // Effect texts never show more than forty columns.
    static string Cut40(string s) => s.Length <= 40 ? s : s.Substring(0, 40);

    internal static void EffectMessage(CampContext c, EclCharacter who, string text)
        => PanelMessage(c, who, text, true);

    static void PanelMessage(CampContext c, EclCharacter who, string text, bool pause)
    {
        c.Trade.FrameTextBox(true);
        var window = c.Dialog.Text;
        // Rows 17 to 22 are cleared first, then the name goes on row 18 in the member's own
        // colour. The text wraps inside columns 1 to 38 from row 19 down to row 22.
        window.ClearRect(1, 17, 38, 22);
        window.Put(18, 1, AmigaView.Case(who.Name), CombatChooser.NameColour(who));
        window.PrintIn(1, DisplayRows, 38, 22, text, true, 10);
        // With a pause the message waits its delay and is cleared;
        // without one the caller clears it.
        if (!pause) return;
        // The pause comes from the game speed, and a zero span asks for no delay. Clearing starts
        // at row 18, so row 17 is left untouched.
        var span = AmigaView.MessagePause(c.Memory.GameSpeed);
        if (span.Ticks > 0) c.Dialog.Ask(new DelayRequest(span));
        window.ClearRect(1, 18, 38, 22);
    }

    // Marking spells to memorise at the next rest, with the slots left
    // shown beside the list.
    public static void Memorise(CampContext c)
    {
        // `Allowed` already returns false with no current member; `who` is still checked below
        // because the value is read again.
        if (!Allowed(c, CampActivity.Memorise)) return;
        var who = c.Party.Current;
        if (who == null) return;
        bool answered;
        bool done = false;
        // Spells already marked: keeping them ends the session, refusing
        // clears them.
        Msg prompt = Msg.MemoriseThese;
        // A member with spells already marked sees them first. Yes keeps the marks and skips the
        // memorise loop; no clears them and the loop starts from scratch.
        if (answered = SpellPage(c, CampSpells.ListKind.ToMemorise, null).Native)
        {
            if (!PageQuestion(c, c.Text[prompt])) CampSpells.ResetMemorise(who);
            else done = true;
        }
        // On the first pass the slot counts are drawn with no list under them. Later passes put
        // `LastPage` under them, since by then a memorise page exists.
        bool slot = false; // the slot counts have been drawn beside the list
        // The same `ListPlace` is passed on every pass, so the list reopens at the row and scroll
        // position of the last pick.
        var place = new ListPlace();
        while (!done)
        {
            // The loop stops with a message once no slot is left in any level. The test runs
            // before each page, so it also ends the loop right after the last slot is filled.
            if (!CampSpells.HasSlots(who))
            {
                Say(c, who, c.Text[Msg.CannotMemorise]);
                break;
            }
            // The slot box asks for spells left per level and class at draw time, so it reflects
            // the marks made on earlier passes.
            var slotBox = SpellLists.SlotBox(who, c.Text, (l, cls) => c.Spells.SlotsLeft(who, l, cls));
            SlotMessage(c, slotBox, slot ? c.LastPage : null);
            slot = answered = true;
            int chosen = SpellPage(c, CampSpells.ListKind.Memorise, Msg.MemoriseAction,
                SlotLines(c, who), place, slotBox).Spell;
            if (chosen == 0) break;
            // A spell that will not fit is just left unmarked.
            c.Spells.MarkMemorise(who, chosen);
        }
        // The closing question is asked only if the memorise page was shown at least once and
        // something is now marked. No clears every mark made this session.
        if (slot && SpellPage(c, CampSpells.ListKind.ToMemorise, null).Native)
            if (!PageQuestion(c, c.Text[Msg.MemoriseTheseAgain])) CampSpells.ResetMemorise(who);
        // `answered` is true when any page was drawn, and only then does the screen need to be
        // rebuilt.
        if (answered) Redrawn(c);
    }

    // The slot counts over the text box, the list page drawn under them
    // when given.
    static void SlotMessage(CampContext c, IReadOnlyList<WindowLine> box, ListRequest page)
    {
        var window = c.Dialog.Text;
        if (page != null) c.Trade.ShowPageUnder(page);
        c.Trade.FrameTextBox(true);
        try
        {
            window.ClearRect(1, 17, 38, 22);
            for (int i = 0; i < box.Count; i++)
                if (i == 1) window.PrintIn(1, box[i].Row, 38, 22, box[i].Text, true, box[i].Colour);
                else window.Put(box[i].Row, box[i].Column, box[i].Text, box[i].Colour);
        }
        finally { if (page != null) c.Trade.ShowPageUnder(null); }
    }

    // A yes/no asked with the last spell page drawn alone.
    static bool PageQuestion(CampContext c, string question)
    {
        // The last spell page is drawn alone behind the question, and it is removed again even if
        // asking throws.
        c.Trade.ShowPageAlone(c.LastPage);
        try { return c.Dialog.YesNo(question, 14); }
        finally { c.Trade.ShowPageUnder(null); }
    }

    static void Redrawn(CampContext c)
    {
        // A host redraw replaces the built-in one completely. Without it the text is cleared, the
        // text box reframed and the roster redrawn.
        if (c.InterfaceRedraw != null) { c.InterfaceRedraw(); return; }
        c.Dialog.Text.Clear();
        c.Trade.FrameTextBox(false);
        c.Trade.RosterDrawn();
    }

    // The memorise page's margin: the character's name, then the spells
    // left per level for each class that has slots.
    static List<ListLine> SlotLines(CampContext c, EclCharacter who)
    {
        // The first margin line is always there. The class rows follow only for classes with slots
        // at some level.
        var lines = new List<ListLine> { new ListLine(AmigaView.Case(who.Name) + " " + c.Text[Msg.CanMemorise], 10, 1) };
        for (int cls = 0; cls <= 1; cls++) // 0 cleric, 1 mage
        {
            // The class label is right-aligned to 18 characters. Each of levels 1 to 3 then adds a
            // space and a two-character right-aligned count, or two blanks where that level has no
            // slots.
            var row = new StringBuilder(c.Text[cls == 0 ? Msg.ClericSpells : Msg.MageSpells].PadLeft(18));
            bool any = false;
            for (int level = 1; level <= 3; level++)
            {
                bool has = CampSpells.SlotsFor(who, cls, level) != 0;
                any |= has;
                // Example: a mage with 2 level-1 spells left and no slots at levels 2 and 3 gets
                // the label followed by "  2", "   " and "   ".
                row.Append(' ').Append(has ? c.Spells.SlotsLeft(who, level, cls).ToString(CultureInfo.InvariantCulture).PadLeft(2) : "  ");
            }
            // A class with no slots at levels 1 to 3 adds no row at all.
            if (any) lines.Add(new ListLine(row.ToString(), 10, 1));
        }
        return lines;
    }

    // Marking scrolls to scribe into the spell book at the next rest.
    public static void Scribe(CampContext c)
    {
        // The flow follows `Memorise`: marked scrolls are offered for keeping first, then the
        // scribable list repeats until nothing is picked.
        if (!Allowed(c, CampActivity.Scribe)) return;
        var who = c.Party.Current;
        if (who == null) return;
        bool anyLogged;
        bool answered = false;
        bool done = false;
        // `anyLogged` starts as whether the marked-scrolls page was shown, and it decides the
        // final redraw.
        if (anyLogged = SpellPage(c, CampSpells.ListKind.ToScribe, null).Native)
        {
            if (!PageQuestion(c, c.Text[Msg.ScribeThese])) c.Spells.ResetScribe(who);
            else done = true; // keeping them ends the session
        }
        var place = new ListPlace();
        while (!done)
        {
            (int spell, bool logged) = SpellPage(c, CampSpells.ListKind.Scribable, Msg.ScribeAction, null, place);
            anyLogged |= logged;
            if (spell == 0)
            {
                // Only when no scribable page could be built at all does the player hear there are
                // no scrolls to copy. Leaving a shown page with no pick just ends the loop.
                if (!logged)
                {
                    Say(c, who, c.Text[Msg.NoCopyableScrolls]);
                    break;
                }
                answered = true;
                break;
            }
            answered = true;
            // Only the three refusals print a message and wait for a key. A successful mark goes
            // straight back to the list, which reopens at the saved place.
            switch (c.Spells.MarkScribe(who, spell))
            {
                case CampSpells.ScribeResult.AlreadyKnown: c.Dialog.WaitKey(c.Text[Msg.AlreadyKnow]); break;
                case CampSpells.ScribeResult.AlreadyWaiting: c.Dialog.WaitKey(c.Text[Msg.AlreadyScribing]); break;
                case CampSpells.ScribeResult.DontKnow: c.Dialog.WaitKey(c.Text[Msg.CannotScribe]); break;
            }
        }
        // The marks are offered again only if the scribable list was actually shown and something
        // is marked.
        if (answered && SpellPage(c, CampSpells.ListKind.ToScribe, null).Native)
            if (!PageQuestion(c, c.Text[Msg.ScribeTheseAgain])) c.Spells.ResetScribe(who);
        if (anyLogged) Redrawn(c);
    }

    // The spells and effects on each member, one labelled block each.
    public static void Display(CampContext c)
    {
        // `lines` opens with a blank line. `labels` holds the index of each member's name line so
        // the page can colour it as a label.
        var lines = new List<string> { " " };
        var labels = new HashSet<int>();
        foreach (var who in c.Party.Members)
        {
            labels.Add(lines.Count);
            lines.Add(AmigaView.Case(who.Name));
            var effects = c.Spells.Display(who);
            foreach (var effect in effects)
                lines.Add(" " + AmigaView.Case(effect.Spell > 0 ? SpellName(c, effect.Spell)
                    : effect.Funky ? c.Text[Msg.Funky] + effect.EffectId
                    : c.Text.EffectLabel(effect.EffectId) ?? ("EFFECT " + effect.EffectId)));
            if (effects.Count == 0) lines.Add(AmigaView.Case(c.Text[Msg.NoSpellEffects]));
            lines.Add(" ");
        }
        // The combat paging settings are copied, with only the row count changed to 19.
        var paging = SpellLists.Paging(c.Resources.CombatTexts) with { Rows = CampScreens.DisplayRows };
        // The page has no margin lines, and its only action is EXIT. It is shown for reading only,
        // with nothing picked from it.
        c.Dialog.Page(new ListRequest(new ListLine[0], lines, new[] { "EXIT" }, 0)
        {
            Labels = labels,
            Paging = paging,
            Spell = new SpellPageLayout("", 15, AmigaView.Case(c.Text[Msg.DisplayTitle]))
            {
                CentredTitle = true,
                LabelColour = AmigaView.On ? (byte)13 : (byte)11,
                AmigaTitlePen = AmigaView.On ? 30 : (int?)null,
            },
        });
        Redrawn(c);
    }

    // The pictures line: the Amiga line when there is one, else the DOS
    // line with its word columns.
    public static (List<string> Words, string Hotkeys, IReadOnlyList<int> Columns) PicsLine(string dosLine, string amigaLine)
    {
        // The Amiga line is read by its own parser and gets no columns. Only the DOS line is
        // measured for spread-out words.
        if (amigaLine != null) { var (w, h) = AmigaView.ParseLine(amigaLine); return (w, h, null); }
        var (words, hotkeys) = ParseMenu(dosLine);
        return (words, hotkeys, MenuColumns(dosLine));
    }

    public static void Alter(CampContext c)
    {
        // `CampCare.AlterLine` may change the default line and the prompt and supplies the
        // columns.
        var (line, prompt, columns) = CampCare.AlterLine(c,
            c.Resources.AlterMenu ?? "Order Drop Speed Icon Pics Exit", c.Text[Msg.AlterPrompt]);
        int after = 0; // the word highlighted when the menu comes back
        for (;;)
        {
            // `after` puts the highlight back on a word only after levelling. Every other return
            // to the menu starts on the first word.
            char pick = Menu(c, line, prompt, selected: after, columns: columns);
            after = 0;
            switch (pick)
            {
                case '<': case '=': case '>': continue; // move keys only redraw the party
                case 'L':
                    // Levelling is offered only where the host supplies it.
                    if (c.Care.Level() == null) return;
                    CampCare.Level(c);
                    // The index of L in the line's hotkeys becomes the word highlighted when the
                    // menu comes back.
                    after = ParseMenu(line).Hotkeys.IndexOf('L');
                    continue;
                case 'O': Order(c); continue;
                case 'D': Drop(c); continue;
                case 'S': Speed(c); continue;
                case 'I':
                    // The icon editor runs only when the host provides one and a member is
                    // current. Either way the roster is redrawn afterwards.
                    if (c.EditIcon is { } editIcon && c.Party.Current is { } current) editIcon(current);
                    else c.Dialog.Say("ICON: NOT IN THIS BUILD YET.", true);
                    c.Trade.RosterDrawn();
                    continue;
                case 'P': Pictures(c); continue;
            }
            // Any hotkey with no case here, including Exit, Esc and '\0', closes the menu.
            return;
        }
    }

    // Reordering the party: select a member, then place them by moving
    // up and down.
    public static void Order(CampContext c)
    {
        // The first menu line is used while selecting and the second while placing; each pass
        // shows the line for the current round.
        var lines = c.Resources.OrderMenus ?? new[] { "Select Exit", "Place Exit" };
        int choosing = 0; // 0 the selection round, 1 the placing
        for (;;)
        {
            var (words, hotkeys) = ParseMenu(lines[choosing]);
            int chosen = c.Dialog.Ask(new ChoiceRequest(null, words, false, words.Count - 1)
            {
                MenuPrompt = c.Text[Msg.PartyOrder].TrimEnd(),
                PartySelect = true,
                ExtendedKeysPickFirst = choosing == 0,
                Hotkeys = hotkeys,
                Animates = true,
            }) is int answer ? answer : words.Count - 1;
            // The same party-move codes as in `Menu`, handled here because in the placing round
            // they move the member instead of the highlight.
            if (chosen == -2 || chosen == -3 || chosen == -4 || chosen <= -100)
            {
                // While selecting the keys move the highlight; while
                // placing they move the selected member.
                if (choosing == 0) c.Trade.SelectMember(chosen);
                else if (chosen == -2) CampParty.MoveUp(c.Party);
                else if (chosen == -3) CampParty.MoveDown(c.Party);
                else
                {
                    // A member chosen directly moves only one step toward that slot per answer.
                    // Example: answer -102 gives target 2, so a current member at index 0 moves
                    // down once.
                    int target = -100 - chosen;
                    if (target < c.Party.CurrentIndex) CampParty.MoveUp(c.Party);
                    else if (target > c.Party.CurrentIndex) CampParty.MoveDown(c.Party);
                }
                c.Trade.RosterDrawn();
                continue;
            }
            // An out-of-range answer counts as Exit.
            char pick = chosen >= 0 && chosen < hotkeys.Length ? hotkeys[chosen] : 'E';
            // Only the two round-switching hotkeys keep the loop going; every other word ends the
            // ordering.
            if (pick != 'P' && pick != 'S') break;
            choosing = choosing == 0 ? 1 : 0;
            if (choosing == 1 && c.Party.Current is { } chosenWho)
            {
                // The selected member is announced with no pause, and the message stays while
                // placing. It is cleared when selecting starts again or when ordering ends.
                Say(c, chosenWho, c.Text[Msg.HasBeenSelected], false);
                continue;
            }
            c.Dialog.Text.Clear();
        }
        c.Dialog.Text.Clear();
    }

    // Dropping the current member from the party; with one member left
    // the only way out is quitting.
    public static void Drop(CampContext c)
    {
        var fellow = c.Party.Current;
        if (fellow == null) return;
        if (c.Party.Members.Count == 1)
        {
            // The last member can't be dropped. The only offer is to quit, which needs a yes and a
            // `Quit` callback.
            if (c.Dialog.YesNo(c.Text[Msg.QuitToDosDrop], 14) && c.Quit != null) c.Quit();
            return;
        }
        // The warning stays up with no pause while the drop question is asked.
        Say(c, fellow, c.Text[Msg.WillBeGone], false);
        if (c.Dialog.YesNo(c.Text[Msg.DropFromParty], 14))
        {
            // The farewell text is chosen from `LeavesWillingly` before the member is removed.
            Say(c, fellow, c.Text[CampParty.LeavesWillingly(fellow) ? Msg.BidsFarewell : Msg.DumpedInDitch]);
            // The drop goes through `CampParty`, which is given the party and the game memory.
            CampParty.Drop(c.Party, c.Memory);
            c.Trade.RosterDrawn(); // one fewer on the screen
        }
        else Say(c, fellow, c.Text[Msg.SighOfRelief]);
        c.Dialog.Text.Clear();
    }

    // The game speed, 0 to 9, stepped faster or slower.
    public static void Speed(CampContext c)
    {
        for (;;)
        {
            // The level is read again on every pass, so the text and the words always match the
            // current setting.
            int level = CampSettings.Speed(c.Memory);
            c.Dialog.Text.Clear();
            c.Dialog.Text.Put(18, 1, c.Text[Msg.GameSpeedIs] + level + c.Text[Msg.SpeedRange], 10);
            // Faster is offered only above 0 and Slower only below 9. At 0 the line has just
            // Slower and Exit, so the hotkeys shrink at either end.
            var (words, hotkeys) = ParseMenu((level > 0 ? c.Text.Original(Msg.Faster) : "") + (level < 9 ? c.Text.Original(Msg.Slower) : "") + c.Text.Original(Msg.SpeedExit));
            int chosen = c.Dialog.Ask(new ChoiceRequest(null, words, false, words.Count - 1)
            {
                MenuPrompt = c.Text[Msg.GameSpeedPrompt].TrimEnd(),
                Hotkeys = hotkeys,
                UpAnswer = Escaped, DownAnswer = -11,
                Animates = true,
            }) is int answer ? answer : words.Count - 1;
            // The down answer -11 steps faster and the up answer `Escaped` steps slower. Both are
            // handled before any word is looked up.
            if (chosen == -11) CampSettings.Faster(c.Memory);
            else if (chosen == Escaped) CampSettings.Slower(c.Memory);
            else switch (chosen >= 0 && chosen < hotkeys.Length ? hotkeys[chosen] : 'E')
            {
                case 'F': CampSettings.Faster(c.Memory); break;
                case 'S': CampSettings.Slower(c.Memory); break;
                default:
                    c.Dialog.Text.Clear();
                    return;
            }
        }
    }

    // The monster pictures and portraits toggles.
    public static void Pictures(CampContext c)
    {
        for (;;)
        {
            bool monsters = CampSettings.MonsterPictures(c.Memory);
            bool portraits = CampSettings.Portraits(c.Memory);
            // The line is rebuilt from the current settings on every pass, so each toggle flips
            // the On/Off wording the next time it is drawn.
            var (words, hotkeys, columns) = PicsLine(
                c.Text.Original(monsters ? Msg.MonstersOn : Msg.MonstersOff) + c.Text.Original(portraits ? Msg.PortraitsOn : Msg.PortraitsOff) + c.Text.Original(Msg.PicsExit),
                AmigaView.PicsLine(monsters, portraits));
            int chosen = c.Dialog.Ask(new ChoiceRequest(null, words, false, words.Count - 1) { Hotkeys = hotkeys, Columns = columns, Animates = true }) is int answer ? answer : words.Count - 1;
            switch (chosen >= 0 && chosen < hotkeys.Length ? hotkeys[chosen] : 'E')
            {
                case 'M': CampSettings.ToggleMonsters(c.Memory); break;
                case 'P': CampSettings.TogglePortraits(c.Memory); break;
                default: return; // Esc or Exit
            }
        }
    }

    // The rest screen: the rest time line, its menu and the messages
    // while resting.
    public sealed class RestUi : ICampRestUi
    {
        /// <summary>
        /// A zero-length delay; `StopAsked` uses it with input reporting to check for a key press
        /// without waiting.
        /// </summary>
        public static readonly TimeSpan Poll = TimeSpan.Zero;

        private CampContext c;
        public RestUi(CampContext c) => this.c = c;

        /// <summary>
        /// Answer codes for the arrow keys, kept apart from every word index and from the move
        /// codes used elsewhere.
        /// </summary>
        const int FieldLeft = -30; // The left arrow.
        const int FieldRight = -31; // The right arrow.

        // The rest time at row 17: days, hours and minutes, the
        // highlighted field in white.
        public void Draw(int highlight)
        {
            var text = c.Dialog.Text;
            text.ClearRow(17);
            var time = c.State.RestTime;
            // The Amiga view takes the raw text; the DOS view takes the text as the lookup gives
            // it.
            text.Put(17, 1, AmigaView.On ? c.Text.Raw(Msg.RestTime) : c.Text[Msg.RestTime], 10);
            int x = 11;
            // `RestTime` index 4 is drawn first and index 3 second, each as two digits followed by
            // a colon. The last field joins indexes 2 and 1 into one number, so 3 and 5 show as
            // "35".
            for (int row = 4; row >= 3; row--)
            {
                // The field whose index equals `highlight` is drawn in colour 15; index 2 stands
                // for the joined last field. Passing 0 highlights none of them.
                text.Put(17, x + 1, Two(time[row]), highlight == row ? (byte)15 : (byte)10);
                text.Put(17, x + 3, ":", 10);
                x += 3;
            }
            text.Put(17, x + 1, Two(10 * time[2] + time[1]), highlight == 2 ? (byte)15 : (byte)10);
        }

        static string Two(int v) => CampTime.TwoDigits((byte)v);

        // The rest menu's words, hotkeys, columns and the role of each
        // word: the Amiga line when it has all the roles, else the DOS
        // line read by its hotkeys.
        public static (List<string> Words, string Hotkeys, IReadOnlyList<int> Columns, RestTimeMenu.Key[] Roles) RestMenu(string dosLine, string amigaLine)
        {
            // The Amiga line is used only when it has exactly as many words as `EntryRoles`, since
            // its roles are then matched by position. Otherwise the DOS line is used.
            if (amigaLine != null)
            {
                var amiga = AmigaView.ParseLine(amigaLine);
                if (amiga.Words.Count == EntryRoles.Length)
                    return (amiga.Words, amiga.Hotkeys, null, EntryRoles);
            }
            var (dosWords, dosHotkeys) = CampScreens.ParseMenu(dosLine);
            return (dosWords, dosHotkeys,
                CampScreens.MenuColumns(dosLine), dosHotkeys.Select(
                k => k switch
                {
                    'R' => RestTimeMenu.Key.Forever,
                    'Y' => RestTimeMenu.Key.Nothing,
                    'H' => RestTimeMenu.Key.RoundsRest,
                    'M' => RestTimeMenu.Key.MagicOk,
                    'I' => RestTimeMenu.Key.Interrupt,
                    'D' => RestTimeMenu.Key.Recovering,
                    _ => RestTimeMenu.Key.None,
                }).ToArray());
        }

        public bool ChooseRestTime(RestTimeMenu menu)
        {
            c.Dialog.Text.Clear();
            var (words, hotkeys, columns, roles) = RestMenu(c.Text.Original(Msg.RestMenu), AmigaView.CampLine("Camp.RestMenu"));
            // Each role's word index becomes the answer for up, down and confirm. A role missing
            // from the line leaves that key unset instead of passing -1.
            int up = Array.IndexOf(roles, RestTimeMenu.Key.Interrupt);
            int down = Array.IndexOf(roles, RestTimeMenu.Key.Recovering);
            int close = Array.IndexOf(roles, RestTimeMenu.Key.Forever);
            bool? done;
            // The menu decides when to stop. Null from `Press` means keep asking, redrawing the
            // time with the current selection each time.
            do
            {
                Draw(menu.Selected);
                var chosen = c.Dialog.Ask(new ChoiceRequest(null, words, false, words.Count - 1)
                {
                    Hotkeys = hotkeys,
                    UpAnswer = up < 0 ? null : up, DownAnswer = down < 0 ? null : down,
                    LeftAnswer = FieldLeft, RightAnswer = FieldRight,
                    ConfirmAnswer = close < 0 ? null : close,
                    Columns = columns,
                }) is int answer ? answer : words.Count - 1;
                // The arrow codes become Left and Right. Any other answer outside the roles, such
                // as a non-int fallback past the list, becomes `None`.
                var key = chosen == FieldLeft ? RestTimeMenu.Key.Left
                    : chosen == FieldRight ? RestTimeMenu.Key.Right
                    : chosen >= 0 && chosen < roles.Length ? roles[chosen]
                    : RestTimeMenu.Key.None;
                done = menu.Press(key);
            }
            while (done == null);
            bool proceed = done.Value;
            // The time is drawn once more so it shows the menu's final selection after the choice.
            Draw(menu.Selected);
            return proceed;
        }

        // A key pressed while resting asks whether to stop.
        public bool StopAsked()
        {
            // The poll returns true only when a key was waiting. Then the time is redrawn with no
            // field highlighted and the stop question asked.
            if (c.Dialog.Ask(new DelayRequest(Poll) { ReportInput = true }) is true)
            {
                Draw(0);
                return c.Dialog.YesNo(c.Text[Msg.StopResting]);
            }
            return false;
        }

        public void ShowRestTime() => Draw(0);

        /// <summary>
        /// The roles of the Amiga rest line's words, in order: seven entries, the last with no
        /// role.
        /// </summary>
        public static readonly RestTimeMenu.Key[] EntryRoles =
        {
            RestTimeMenu.Key.Forever, RestTimeMenu.Key.Nothing, RestTimeMenu.Key.RoundsRest, RestTimeMenu.Key.MagicOk,
            RestTimeMenu.Key.Interrupt, RestTimeMenu.Key.Recovering, RestTimeMenu.Key.None,
        };

        /// <summary>
        /// `ICampRestUi` calls this form, which always redraws the rest time first.
        /// </summary>
        public void PartyHealed(bool anyone) => PartyHealed(anyone, true);
        public void PartyHealed(bool anyone, bool showRestTime)
        {
            if (showRestTime) Draw(0);
            // The roster is redrawn only when someone was actually healed.
            if (anyone) c.Trade.RosterDrawn();
            // The Amiga view pauses for a time set by the game speed; the DOS view waits for a
            // key.
            if (AmigaView.On) { c.Dialog.Text.Put(DisplayRows, 1, c.Text.Raw(Msg.PartyHealed), AmigaPen("restHeal", 10)); c.Dialog.Ask(new DelayRequest(AmigaView.TimedPause(c.Memory.GameSpeed))); }
            else { c.Dialog.Text.Put(DisplayRows, 1, c.Text[Msg.PartyHealed], 10); c.Dialog.WaitKey(); }
            ClearMessages();
        }

        /// <summary>
        /// The Amiga pen is used only when it falls in 16 to 31; any other value, or none, falls
        /// back to the given DOS colour.
        /// </summary>
        static byte AmigaPen(string key, byte dos) => (AmigaView.CallPen(key) is int a && a >= 16 && a <= 31) ? (byte)a : dos;

        public void Memorised(EclCharacter who, int spell) => SpellMessage(who, Msg.HasMemorised, spell);
        public void Scribed(EclCharacter who, int spell) => SpellMessage(who, Msg.HasScribed, spell);

        // A spell learned while resting: the name, the message and the
        // spell, then a pause or key.
        void SpellMessage(EclCharacter who, Msg text, int spell)
        {
            // The time is redrawn and the message rows cleared first, so the name and text start
            // on a clean area.
            Draw(0);
            ClearMessages();
            bool amiga = AmigaView.On;
            var name = AmigaView.Case(who.Name);
            c.Dialog.Text.Put(DisplayRows, 1, name, 11);
            c.Dialog.Text.Put(DisplayRows, name.Length + 2, amiga ? c.Text.Raw(text) : c.Text[text], 10);
            // On the Amiga view the resources' spell name is tried before the shared lookup.
            c.Dialog.Text.Put(20, 1, amiga ? AmigaView.Case(c.Resources.SpellName(spell) ?? CampScreens.SpellName(c, spell)) : CampScreens.SpellName(c, spell), 10);
            if (amiga) c.Dialog.Ask(new DelayRequest(AmigaView.TimedPause(c.Memory.GameSpeed)));
            else c.Dialog.WaitKey();
            ClearMessages();
        }

        public void Interrupted()
        {
            // Old messages are cleared before the time is redrawn, so the interruption shows alone
            // under the clock.
            ClearMessages();
            Draw(0);
            if (AmigaView.On)
            {
                c.Dialog.Text.Put(DisplayRows, 1, c.Text.Raw(Msg.Interrupted), AmigaPen("restInterrupt", 15));
                c.Dialog.Ask(new DelayRequest(AmigaView.TimedPause(c.Memory.GameSpeed)));
            }
            else { c.Dialog.Text.Put(DisplayRows, 1, c.Text[Msg.Interrupted], 15); c.Dialog.WaitKey(); }
        }

        /// <summary>
        /// Rows 18 to 22 are cleared, but row 17 is kept, so the rest time stays on screen.
        /// </summary>
        void ClearMessages() { for (int row = 18; row <= 22; row++) c.Dialog.Text.ClearRow(row); }
    }
}
