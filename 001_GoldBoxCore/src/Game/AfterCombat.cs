using System.Linq;
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>The outcome of the post-combat routine.</summary>
public sealed record AfterCombatOutcome(
    bool PartyDefeated,
    bool PartyFled,
    bool Won,
    bool HostileFound,
    int ExperienceShare,
    int MonstersDefeated);

/// <summary>The post-combat routine: settles the party's statuses, shares out
/// the defeated hostiles' experience, money and treasure, and removes the
/// hostiles and the non-party characters.</summary>
public sealed class AfterCombat
{
  private readonly EclMemory _memory;
  private readonly EncounterState _state;
  private readonly Func<ushort, ushort> _random;
  private readonly List<string> _diagnostics;

  /// <summary>The combat result variable.</summary>
  public const ushort CombatResult = 28103;

  /// <summary>The count of defeated monsters.</summary>
  public const ushort MonstersDefeated = 28104;

  /// <summary>The party-size variable.</summary>
  public const ushort PartySize = 28222;

  /// <summary>Set when the combat pays no treasure items.</summary>
  public const ushort NoCombatItems = 28131;

  /// <summary>The mirror-duel flag.</summary>
  public const ushort MirrorDuel = 28134;

  /// <summary>(0) The party survived.</summary>
  public const ushort ResultWon = 0;

  /// <summary>(128) Party wiped out.</summary>
  public const ushort ResultDestroyed = 128;

  /// <summary>(129) Party fled.</summary>
  public const ushort ResultFled = 129;

  /// <summary>The variables cleared when the combat ends.</summary>
  public static readonly ushort[] ClearedAtEnd =
  [
    FightRules.MonsterThac0Cell,
    FightRules.PartyThac0Cell,
    FightRules.PartyMoveCell,
    NoCombatItems,
    MirrorDuel,
  ];

  /// <summary>Whether a hostile was found while sharing out the experience.</summary>
  private bool _hostileFound;

  /// <summary>The post-combat routine over the engine's memory and the
  /// encounter state.</summary>
  public AfterCombat(EclMemory memory, EncounterState state, Func<ushort, ushort> random, List<string> diagnostics)
  {
    (_memory, _state, _random, _diagnostics) = (memory, state, random, diagnostics);
  }

  /// <summary>The party.</summary>
  private List<EclCharacter> List => _memory.Party?.Members ?? [];

  /// <summary>Whether the character is not a party member.</summary>
  private bool NotParty(EclCharacter c) => _state.NotParty.Contains(c);

  /// <summary>(status) The character's status.</summary>
  private static CreatureStatus StatusOf(EclCharacter c) => (CreatureStatus)c[CombatRules.Status];

  /// <summary>Sets the character OKAY and back in play.</summary>
  private static void SetOkay(EclCharacter c)
  {
    c[CombatRules.Status] = (byte)CreatureStatus.Okay;
    c[CombatRules.InPlay] = 1;
  }

  /// <summary>Runs the post-combat routine.</summary>
  public AfterCombatOutcome Run()
  {
    // The result starts as won. The flee branch of Results may overwrite it, and Finish may later
    // overwrite it with destroyed.
    _memory.Write(CombatResult, ResultWon);
    // Reset on every run, because Share sets it only when it meets a hostile.
    _hostileFound = false;
    AfterCombatOutcome outcome = Results();
    // Cleanup runs after Results so that hostiles still in the list can hand over their money and
    // items to Share first.
    int monsters = Cleanup();
    return outcome with { MonstersDefeated = monsters, HostileFound = _hostileFound };
  }

  /// <summary>Records a defeated party unless the fight was a duel, otherwise
  /// discards the treasure; then clears the end-of-combat variables.</summary>
  public void Finish(AfterCombatOutcome outcome)
  {
    if (outcome.PartyDefeated && !_state.Duel)
    {
      _memory.Write(CombatResult, ResultDestroyed);
    }
    else
    {
      _state.TreasureItems.Clear();
    }
    _memory.TypesText = true;
    foreach (ushort variable in ClearedAtEnd)
    {
      _memory.Write(variable, 0);
    }
  }

  /// <summary>Settles the party's statuses and shares out the experience. The
  /// walk over the party advances only when no member is removed; a removed
  /// member slides the next into the same index.</summary>
  private AfterCombatOutcome Results()
  {
    List<EclCharacter> members = List;
    int inPlay = 0;
    bool any = true;
    bool fled = false;
    // Only the members ahead of the first non-party character count, here and in the loops below.
    foreach (EclCharacter memberP in members.TakeWhile(c => !NotParty(c)))
    {
      if (StatusOf(memberP) == CreatureStatus.Fled)
      {
        fled = true;
      }
    }
    if (_state.Duel)
    {
      any = false;
    }
    bool won = false;
    int share = 0;
    if (!_state.Duel)
    {
      foreach (EclCharacter member in members.TakeWhile(c => !NotParty(c)))
      {
        // In a mirror duel every member counts here, whatever its status. One non-hostile member
        // with Npc below 128 is enough to keep the party from being wiped out.
        if (StatusOf(member) is CreatureStatus.Okay or CreatureStatus.Animated or CreatureStatus.Fled
            || _memory.Read(MirrorDuel) == 1)
        {
          if (member[CombatRules.Hostile] == 0 && member[CombatRules.Npc] < 128)
          {
            any = false;
          }
        }
        // A member still standing outweighs any flight: won clears fled, even when a fleeing
        // member came earlier in the list.
        if (StatusOf(member) is CreatureStatus.Okay or CreatureStatus.Animated)
        {
          won = true;
          fled = false;
        }
        // Counts the members out of play or animated. Share takes this count off the party size.
        if (member[CombatRules.InPlay] == 0 || StatusOf(member) == CreatureStatus.Animated)
        {
          inPlay++;
        }
      }
      if (won)
      {
        share = Share(inPlay);
        CombatRules.AwardExperience(members, share);
      }
      if (any)
      {
        // A wiped-out party loses every leading member, and each removal lowers PARTY_SIZE.
        // PARTY_SIZE is then forced to 0.
        while (members.Count > 0 && !NotParty(members[0]))
        {
          Remove(0, true);
        }
        _memory.Write(PartySize, 0);
      }
      else
      {
        int index = 0;
        while (index < members.Count)
        {
          if (members[index] is not { } member || NotParty(member))
          {
            break;
          }
          // Without flight the survivors recover: fled members return, dying ones die, and
          // unconscious ones with hit points above 0 wake.
          if (!fled)
          {
            switch (StatusOf(member))
            {
              case CreatureStatus.Fled:
                SetOkay(member);
                break;
              case CreatureStatus.Dying:
                member[CombatRules.Status] = (byte)CreatureStatus.Dead;
                break;
              case CreatureStatus.Unconscious:
                if (member[CombatRules.HpCurrent] > 0)
                {
                  SetOkay(member);
                }
                break;
            }
            index++;
            continue;
          }
          // With flight, fled members stay and the rest are removed. The index does not advance
          // after a removal, because the next member slides into its place.
          _memory.Write(CombatResult, ResultFled);
          if (StatusOf(member) == CreatureStatus.Fled)
          {
            SetOkay(member);
            index++;
            continue;
          }
          Remove(index, true);
        }
      }
    }
    else
    {
      // Iterates a copy. inPlay is still 0 here, so a duel share divides by the whole party size.
      foreach (EclCharacter member in members.ToList())
      {
        if (member[CombatRules.InPlay] == 1 && StatusOf(member) == CreatureStatus.Okay
            && member[CombatRules.Hostile] != 1)
        {
          won = true;
          share = Share(inPlay);
          CombatRules.AwardExperience(members, share);
        }
      }
      foreach (EclCharacter member in members)
      {
        CreatureStatus status = StatusOf(member);
        if (status is CreatureStatus.Okay or CreatureStatus.Animated)
        {
          member[CombatRules.InPlay] = 1;
        }
        if (StatusOf(member) == CreatureStatus.Dying)
        {
          member[CombatRules.Status] = (byte)CreatureStatus.Dead;
        }
      }
    }
    return new AfterCombatOutcome(any, fled, won, false, share, 0);
  }

  /// <summary>The winners' experience share: the hostiles' experience plus
  /// the pooled money's and the thrown items' experience, divided over the
  /// party size less the members not counted. In a mirror duel it is a hundred
  /// times the current character's highest level. Hostiles still present hand
  /// over their money, and their items go to the front of the treasure: charged
  /// items always, the others with probability 3/10 while fewer than eight
  /// items have been taken.</summary>
  private int Share(int notInPlay)
  {
    if (_state.Duel && _memory.Read(MirrorDuel) != 0)
    {
      EclCharacter? one = _memory.Party?.Current;
      // A current character whose highest level is 9 gets 900.
      return one is null ? 0 : (short)(ushort)((sbyte)one[CombatRules.LevelHighest] * 100);
    }
    long credit = 0;
    int taken = 0;
    foreach (EclCharacter member in List)
    {
      if (member[CombatRules.Hostile] == 1 && StatusOf(member) != CreatureStatus.Fled)
      {
        _hostileFound = true;
        // Seven coin words, two bytes apart, starting at CombatRules.Money.
        for (int c = 0; c < 7; c++)
        {
          _state.Money[c] += member.Word(CombatRules.Money + 2 * c);
        }
        credit += CombatRules.CreatureExperience(member);
        if (_memory.Read(NoCombatItems) != 1)
        {
          foreach (byte[] carried in member.Items)
          {
            // Bytes 58 and 59 form a little-endian word. Any nonzero value takes the item without
            // the draw.
            bool enchanted = (ushort)(carried[58] | (carried[59] << 8)) > 0;
            // taken counts charged items too, so they use up the eight-item allowance of the drawn
            // ones. Charged items themselves are never capped.
            if (enchanted || (taken < 8 && _random(10) + 1 <= 3))
            {
              taken++;
              byte[] treasure = (byte[])carried.Clone();
              treasure[52] = 0;
              // Front insertion puts new treasure ahead of LastThrownItem, so the walk below
              // credits it.
              _state.TreasureItems.Insert(0, treasure);
            }
          }
        }
      }
    }
    credit += CombatRules.PoolExperience(_state.Money);
    foreach (byte[] thrown in _state.TreasureItems)
    {
      // This is a reference comparison: only the very array held as LastThrownItem stops the walk.
      // If that array is absent, every treasure item is credited.
      if (thrown == _state.LastThrownItem)
      {
        break;
      }
      credit += CombatRules.ItemExperience(thrown);
    }
    // The ushort cast wraps a negative difference, so 3 - 4 gives 65535. With credit 1200,
    // PARTY_SIZE 6 and 2 members not counted, the share is 300.
    int divisor = (ushort)(_memory.Read(PartySize) - notInPlay);
    if (divisor == 0)
    {
      _diagnostics.Add("[?] after combat: experience divided by 0 (the program's long division halts it); share 0");
      return 0;
    }
    return (int)(credit / divisor);
  }

  /// <summary>Removes the non-party characters and the hostiles, counting
  /// those that are not in play, and resets the current character.</summary>
  private int Cleanup()
  {
    List<EclCharacter> members = List;
    int killed = 0;
    _memory.Write(MonstersDefeated, 0);
    for (int index = 0; index < members.Count;)
    {
      EclCharacter member = members[index];
      // Non-party characters leave without lowering PARTY_SIZE. Hostiles listed as party members
      // do lower it.
      bool notParty = NotParty(member);
      if (notParty || member[CombatRules.Hostile] == 1)
      {
        // Anything removed while out of play counts as defeated.
        if (member[CombatRules.InPlay] != 1)
        {
          killed++;
        }
        Remove(index, !notParty);
      }
      else
      {
        index++;
      }
    }
    _memory.Write(MonstersDefeated, (ushort)killed);
    // Cleared only after the loop, since NotParty reads this set.
    _state.NotParty.Clear();
    EclParty? party = _memory.Party;
    if (party is not null)
    {
      party.CurrentIndex = party.Members.Count > 0 ? 0 : -1;
    }
    return killed;
  }

  /// <summary>Removes a member from the party, the monsters and the
  /// non-party set; lowers PARTY_SIZE when asked.</summary>
  private void Remove(int index, bool decrementPartySize)
  {
    // The member is read before RemoveAt so that it can also be dropped from the monsters and the
    // non-party set.
    EclCharacter member = List[index];
    List.RemoveAt(index);
    _state.Monsters.Remove(member);
    _state.NotParty.Remove(member);
    if (decrementPartySize)
    {
      // At PARTY_SIZE 0 the ushort cast wraps to 65535.
      _memory.Write(PartySize, (ushort)(_memory.Read(PartySize) - 1));
    }
  }
}
