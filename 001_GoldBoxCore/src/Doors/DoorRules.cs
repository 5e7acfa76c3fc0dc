using GoldBox.Core.Ecl;

namespace GoldBox.Core.Doors;

/// <summary>The door prompt's choices, in menu order.</summary>
public enum DoorAction
{
    /// <summary>Force the door: the strongest member who has not tried yet.</summary>
    Bash,

    /// <summary>Pick the lock: the best lock-picker who has not tried yet.</summary>
    Pick,

    /// <summary>A memorised Knock spell opens it.</summary>
    Knock,
}

/// <summary>
/// What the party has already tried at the door in front of it: each member
/// bashes once and picks once. Forgotten when the party leaves the square.
/// </summary>
public sealed class DoorMenuFlags
{
    /// <summary>Party indices of the members who have bashed.</summary>
    internal HashSet<int> Bashed { get; } = new();

    /// <summary>Party indices of the members who have picked.</summary>
    internal HashSet<int> Picked { get; } = new();

    /// <summary>A fresh door: nobody has tried it.</summary>
    public void Reset()
    {
        Bashed.Clear();
        Picked.Clear();
    }
}

/// <summary>What the door rules need of one party member.</summary>
/// <param name="Able">Status 0: the member can act.</param>
/// <param name="OpenLocks">The open-locks percentage; 0 without thief levels.</param>
/// <param name="KnockSlot">The memorised-spell slot holding Knock, or -1.</param>
public sealed record DoorMember(bool Able, int Strength, int StrengthExceptional, int OpenLocks, int KnockSlot)
{
    /// <summary>The memorised spells' offset in the character record: AreaLoop
    /// clears <c>SpellSlotsOffset + KnockSlot</c> when a Knock is spent.</summary>
    public const int SpellSlotsOffset = 23;

    /// <summary>The memorised spell bytes scanned for Knock.</summary>
    public const int SpellSlots = 21;

    /// <summary>The Knock spell's number; a byte with the waiting bit (0x80)
    /// is not memorised yet.</summary>
    public const byte KnockSpell = 31;

    /// <summary>Thief levels sit at class 6 of the levels field; open locks
    /// is the second thief skill.</summary>
    private static readonly CreatureRef ThiefLevel = CreatureField.Levels + 6;
    private static readonly CreatureRef OpenLocksSkill = CreatureField.ThiefSkills + 1;

    public static DoorMember FromCharacter(EclCharacter c)
    {
        int knock = -1;
        // The first slot holding Knock is the one spent.
        for (int i = 0; i < SpellSlots && knock < 0; i++)
            if (c[SpellSlotsOffset + i] == KnockSpell) knock = i;
        return new DoorMember(
            c[CreatureField.Status] == 0,
            c[CreatureField.Abilities],
            c[CreatureField.StrengthExceptional],
            (sbyte)c[ThiefLevel] > 0 ? c[OpenLocksSkill] : 0,
            knock);
    }
}

/// <summary>How one try at a door went.</summary>
/// <param name="Member">The party index of the member who tried, -1 for nobody.</param>
/// <param name="KnockSlot">The spell slot a Knock was cast from, -1 otherwise.</param>
public sealed record DoorAttempt(bool Opened, int Member, int KnockSlot = -1)
{
    /// <summary>Nobody could try.</summary>
    public static DoorAttempt Nobody { get; } = new(false, -1);
}

/// <summary>
/// The door prompt's rules: which choices a locked or barred door offers
/// the party, and how a bash, a pick or a Knock goes. A locked door can be
/// bashed (a d6 against the basher's open-doors score) or picked (a d100
/// against open locks); a barred door only bashed (a d100 against bend
/// bars), since its bar is on the far side. Knock opens either.
/// </summary>
public static class DoorRules
{
    /// <summary>The choices the door offers; none seals it.</summary>
    public static IReadOnlyList<DoorAction> MenuChoices(DoorBarrier barrier, IReadOnlyList<DoorMember> members, DoorMenuFlags flags)
    {
        var choices = new List<DoorAction>();
        if (barrier is not (DoorBarrier.Closed or DoorBarrier.Barred)) return choices;
        if (Basher(members, flags) >= 0) choices.Add(DoorAction.Bash);
        if (barrier == DoorBarrier.Closed && Picker(members, flags) >= 0) choices.Add(DoorAction.Pick);
        if (Caster(members) >= 0) choices.Add(DoorAction.Knock);
        return choices;
    }

    /// <summary>The strongest able member who has not bashed this door
    /// throws a shoulder at it.</summary>
    public static DoorAttempt Bash(DoorBarrier barrier, IReadOnlyList<DoorMember> members, TurboPascalRandom rng, DoorMenuFlags flags)
    {
        int who = Basher(members, flags);
        if (who < 0) return DoorAttempt.Nobody;
        flags.Bashed.Add(who);
        var m = members[who];
        bool opened = barrier == DoorBarrier.Barred
            ? rng.Next(100) + 1 <= BendBars(m.Strength, m.StrengthExceptional)
            : rng.Next(6) + 1 <= OpenDoors(m.Strength, m.StrengthExceptional);
        return new DoorAttempt(opened, who);
    }

    /// <summary>The best able lock-picker who has not tried this lock
    /// works at it; a barred door has no lock to pick.</summary>
    public static DoorAttempt Pick(DoorBarrier barrier, IReadOnlyList<DoorMember> members, TurboPascalRandom rng, DoorMenuFlags flags)
    {
        if (barrier != DoorBarrier.Closed) return DoorAttempt.Nobody;
        int who = Picker(members, flags);
        if (who < 0) return DoorAttempt.Nobody;
        flags.Picked.Add(who);
        return new DoorAttempt(rng.Next(100) + 1 <= members[who].OpenLocks, who);
    }

    /// <summary>The first able member with Knock memorised casts it: the
    /// door opens, and the caller spends the slot.</summary>
    public static DoorAttempt Knock(IReadOnlyList<DoorMember> members)
    {
        int who = Caster(members);
        return who < 0 ? DoorAttempt.Nobody : new DoorAttempt(true, who, members[who].KnockSlot);
    }

    /// <summary>The open-doors score: a d6 at or under it forces a locked
    /// door. 18 is graded by exceptional strength (100 is 18/00).</summary>
    public static int OpenDoors(int strength, int exceptional) =>
        strength <= 7 ? 1 : strength <= 15 ? 2 : strength < 18 || strength == 18 && exceptional <= 50 ? 3
        : strength == 18 && exceptional < 100 ? 4 : 5;

    /// <summary>The bend-bars percentage: a d100 at or under it forces a
    /// barred door.</summary>
    public static int BendBars(int strength, int exceptional) => strength switch
    {
        <= 7 => 0,
        <= 9 => 1,
        <= 11 => 2,
        <= 13 => 4,
        <= 15 => 7,
        16 => 10,
        17 => 13,
        18 => exceptional switch { 0 => 16, <= 50 => 20, <= 75 => 25, <= 90 => 30, <= 99 => 35, _ => 40 },
        _ => 40,
    };

    /// <summary>Ties go to the earlier member.</summary>
    private static int Basher(IReadOnlyList<DoorMember> members, DoorMenuFlags flags) =>
        Best(members, i => !flags.Bashed.Contains(i), m => m.Strength * 101 + m.StrengthExceptional);

    private static int Picker(IReadOnlyList<DoorMember> members, DoorMenuFlags flags) =>
        Best(members, i => members[i].OpenLocks > 0 && !flags.Picked.Contains(i), m => m.OpenLocks);

    private static int Caster(IReadOnlyList<DoorMember> members) =>
        Best(members, i => members[i].KnockSlot >= 0, _ => 0);

    /// <summary>The able member passing the test with the highest score;
    /// -1 for none.</summary>
    private static int Best(IReadOnlyList<DoorMember> members, Func<int, bool> test, Func<DoorMember, int> score)
    {
        int best = -1;
        for (int i = 0; i < members.Count; i++)
            if (members[i].Able && test(i) && (best < 0 || score(members[i]) > score(members[best])))
                best = i;
        return best;
    }
}
