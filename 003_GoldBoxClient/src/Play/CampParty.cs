using GoldBox.Core.Ecl;
using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

/// <summary>The camp's Alter rows on the party: moving the current member in the order, and dropping them.</summary>
public static class CampParty
{
    /// <summary>The current member changes places with the one before; the focus stays on them.</summary>
    public static void MoveUp(EclParty party) => Swap(party, party.CurrentIndex - 1);

    /// <summary>The current member changes places with the one after; the focus stays on them.</summary>
    public static void MoveDown(EclParty party) => Swap(party, party.CurrentIndex + 1);

    private static void Swap(EclParty party, int other)
    {
        int at = party.CurrentIndex;
        // At either end of the order nothing moves.
        if (at < 0 || at >= party.Members.Count || other < 0 || other >= party.Members.Count) return;
        (party.Members[at], party.Members[other]) = (party.Members[other], party.Members[at]);
        party.CurrentIndex = other;
    }

    /// <summary>A member up and about walks away; one who is down or worse is left behind.</summary>
    public static bool LeavesWillingly(EclCharacter c) => c[FightRules.Status] == 0;

    /// <summary>The current member leaves the party for good; the party size cell follows.</summary>
    public static void Drop(EclParty party, EclMemory memory)
    {
        PartyMenu.RemoveCurrent(party, memory.SpellGlobals);
        memory.Write(EclPartyRules.PartySizeCell, (ushort)party.Members.Count);
    }
}
