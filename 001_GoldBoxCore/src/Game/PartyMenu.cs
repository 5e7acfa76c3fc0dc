using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// Party membership and the formation changes. The menu is gated on whether the party has a
/// current member and whether training is available, and Enabled() reproduces that gate.
/// </summary>
public static class PartyMenu
{
    /// <summary>
    /// Enabled returns exactly this many flags, one per menu entry.
    /// </summary>
    public const int Count = 11;
    public const ushort TrainMaskCell = 0x6DA8;

    /// <summary>
    /// Entries 0, 5 and 10 are always on. With a current member, entries 1, 2, 4, 6, 8 and 9 are
    /// on, and entry 3 follows training. Without one, only entry 7 is added.
    /// </summary>
    public static bool[] Enabled(bool hasCurrent, bool trainOn, bool[]? previous = null)
    {
        var e = new bool[Count];

        e[0] = e[5] = e[10] = true;
        if (hasCurrent)
        {
            e[1] = e[2] = e[4] = true;
            e[6] = e[8] = e[9] = true;
            // Once entry 3 is on in previous, it stays on even after trainOn turns false.
            e[3] = trainOn || (previous is not null && previous[3]);
        }
        else
        {
            e[7] = true;
        }
        return e;
    }

    public static readonly CreatureRef Npc = CreatureField.Npc;
    public static readonly CreatureRef IconOrder = CreatureField.IconOrder;
    public static readonly CreatureRef RandomByte = CreatureField.RandomByte;
    public static readonly CreatureRef InPlay = CreatureField.InPlay;

    /// <summary>
    /// An NPC byte below 0x80 marks a player character.
    /// </summary>
    public static bool IsPlayerCharacter(EclCharacter c) => c[Npc] < 0x80;

    /// <summary>
    /// Join a character to the party: the icon-order byte is set to the lowest number from
    /// 0 to 7 that no party member already holds, the character is appended and becomes the
    /// current member, and levelStats then runs on them.
    /// </summary>
    public static void Join(EclParty party, EclCharacter c, Action<EclCharacter>? levelStats)
    {
        // 0xFF lies outside 0 to 7, so this character's own byte never counts as taken.
        c[IconOrder] = 0xFF;
        var taken = party.Members.Select(m => m[IconOrder]).Where(x => x < 8).ToHashSet();
        byte order = 0;
        while (order < 8 && taken.Contains(order)) order++;
        c[IconOrder] = order;

        party.Members.Add(c);
        party.CurrentIndex = party.Members.Count - 1;

        levelStats?.Invoke(c);
    }

    /// <summary>
    /// Add to the party and return whether the character was added and how many player
    /// characters the party then holds. A player character counts towards six, every other
    /// creature towards eight, and a member with the same name and random byte is refused.
    /// </summary>
    public static (bool Added, int PlayerCharacters) TryAdd(
        EclParty party, EclCharacter c, Action<EclCharacter>? levelStats)
    {
        // The first member joins without the duplicate or size checks, and the count returned here
        // is 0 whatever the character is.
        if (party.Members.Count == 0)
        {
            Join(party, c, levelStats);
            return (true, 0);
        }

        var players = 0;
        foreach (var m in party.Members)
        {
            // A duplicate ends the scan early, so players counts only the members before the
            // match.
            if (m.Name == c.Name && m[RandomByte] == c[RandomByte]) return (false, players);
            if (IsPlayerCharacter(m)) players++;
        }

        var playerChar = IsPlayerCharacter(c);
        // && binds before ||. A player character is limited only by the six-player cap, and any
        // other creature by eight members in all.
        if (playerChar && players < 6 || !playerChar && party.Members.Count < 8)
        {
            Join(party, c, levelStats);
            return (true, playerChar ? players + 1 : players);
        }
        return (false, players);
    }

    public static int CountPlayerCharacters(EclParty party) => party.Members.Count(IsPlayerCharacter);

    /// <summary>The full test: six player characters, or eight members altogether.</summary>
    public static bool AddFull(EclParty party, int playerCharacters) =>
        playerCharacters > 5 || party.Members.Count > 7;

    /// <summary>
    /// Leave the party: the spell globals are told, the member is removed, and the focus
    /// moves to the member before the one that left, or to the first of those remaining
    /// when the first left.
    /// </summary>
    public static void RemoveCurrent(EclParty party, SpellGlobals? globals = null)
    {
        int index = party.CurrentIndex;
        // An out-of-range current index leaves the party untouched.
        if (index < 0 || index >= party.Members.Count) return;

        globals?.MemberLeft(party.Members[index]);
        party.Members.RemoveAt(index);
        // Removing index 3 moves the focus to 2. Removing index 0 moves it to 0, or to -1 when
        // nobody is left.
        party.CurrentIndex = index == 0
            ? (party.Members.Count > 0 ? 0 : -1)
            : index - 1;
    }

    /// <summary>
    /// Step the focus: a negative step presses Home (the member before), any other step
    /// presses End (the member after).
    /// </summary>
    public static void Select(EclParty party, int step) =>
        Game.PartySelection.Select(party, step < 0 ? PartySelection.Home : PartySelection.End);
}
