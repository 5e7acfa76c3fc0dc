using System.Collections.Immutable;
using GoldBox.Core.Ecl;

namespace GoldBox.Client.Play;

/// <summary>Asks for a party member. Home and End step through the party, and a portrait pick
/// jumps to that member, before the choice is made.</summary>
public static class MemberPick {
    /// <remarks>The escape answer handed to the dialog.</remarks>
    internal const int Escaped = -10;

    /// <param name="menu">The menu line to offer; "Select Exit" when null.</param>
    public static EclCharacter? Run(TradeContext t, string prompt, EclCharacter? start, string? menu) {
        EclParty party = t.Party;
        (List<string> items, string hotkeys) = CampScreens.ParseMenu(menu ?? "Select Exit");
        EclCharacter? c = start;
        int pick;
        // Home, End, a portrait pick and escape all redraw and ask again; any other answer ends
        // the loop.
        while (true) {
            // Show the character being considered.
            t.RosterDrawnLit(c);
            object result = t.Dialog.Ask(new ChoiceRequest(
                null, items, false, Escaped) {
                MenuPrompt = prompt.TrimEnd(),
                PartySelect = true,
                Hotkeys = hotkeys,
                ConfirmAnswer = 0,
                ExtendedKeys = scan => scan switch {
                    71 => -2, // Home
                    79 => -3, // End
                    _ => null,
                },
            });

            // Anything but a number counts as the last line.
            pick = result is int i ? i : items.Count - 1;
            int count = party.Members.Count;
            // Escape does not end the prompt. It clears the member being considered and asks
            // again.
            if (pick == Escaped) {
                c = null;
                continue;
            }

            if (pick == -3) {
                // The next party member, wrapping at the last.
                c = count == 0 || c is null ? null : party.Members[(party.Members.IndexOf(c) + 1) % count];
                continue;
            }

            if (pick == -2) {
                // Adding count keeps the remainder non-negative: from slot 0 of 6, (0 + 5) % 6 is
                // slot 5. With no one considered it starts at the last member.
                c = count == 0 ? null : party.Members[c is null ? count - 1 : (party.Members.IndexOf(c) + count - 1) % count];
                continue;
            }

            // A slot past the party ends the loop and returns null.
            if (pick <= -100 && -100 - pick < count) {
                // A portrait pick: -100 minus the party slot.
                c = party.Members[-100 - pick];
                continue;
            }

            break;
        }

        // Only answer 0 returns the member; every other line returns null.
        return pick != 0 ? null : c;
    }
}
