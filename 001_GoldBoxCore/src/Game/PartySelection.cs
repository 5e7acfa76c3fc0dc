using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The party focus keys: Home (0x47) steps back, End (0x4F) steps forward, and any other
/// key moves the focus to the first member.
/// </summary>
public static class PartySelection
{
    public const byte Home = 0x47;
    public const byte End = 0x4F;

    /// <summary>
    /// With three members, Home from 0 gives 2 and End from 2 gives 0.
    /// </summary>
    public static void Select(EclParty party, byte key)
    {
        var members = party.Members;
        // An empty party clears the focus to -1 whatever the key.
        if (members.Count == 0)
        {
            party.CurrentIndex = -1;
            return;
        }

        // An out-of-range index counts as no current member, which Home and End treat differently.
        int current = party.CurrentIndex >= 0 && party.CurrentIndex < members.Count ? party.CurrentIndex : -1;
        switch (key)
        {
            case Home: // 0x47: the member before; the last from the first and from no one alike
                party.CurrentIndex = current == 0 || current < 0 ? members.Count - 1 : current - 1;
                break;
            case End: // 0x4F: the member after; the first from the last, and no change from no one
                if (current >= 0)
                    party.CurrentIndex = current + 1 < members.Count ? current + 1 : 0;
                break;
            default: // any other key sets the focus to the first member
                party.CurrentIndex = 0;
                break;
        }
    }
}
