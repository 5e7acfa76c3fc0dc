using GoldBox.Core.Ecl;
using GoldBox.Core.Sound;

namespace GoldBox.Core.Game;

/// <summary>
/// Movement and fleeing: the cost of each step, the attacks of opportunity a step draws from the creatures
/// left behind, the guards that strike at a creature moving next to them, and the dice with which a fighter
/// that still has foes around is allowed to flee.
/// </summary>
public sealed class FightMoves : IFightMoves
{
    public FightMoves(CombatMap map) => Map = map;

    public CombatMap Map { get; }

    public const byte EffectNoFreeAttack1 = 0x4B;
    public const byte EffectNoFreeAttack2 = 0x4A;

    public const int TriggerCanTarget = 0;
    public const int TriggerCanBeTargeted = 1;

    /// <summary>
    /// One player move: a blocked square stops it, a step off the arena is a flee attempt, and the square's
    /// cost must be covered by the movement left.
    /// </summary>
    public StepResult Step(Fight fight, EclCharacter c, int direction)
    {
        CombatRecord record = fight.Record(c);

        // The heading is stored before any check, so even a blocked step or a flee attempt leaves
        // the creature facing that way.
        record[9] = (byte)direction;
        (int fault, int cost) = Map.Probe(c, direction);

        if (fault > 0)
        {
            return StepResult.Blocked;
        }

        // A zero cost marks a step off the arena. A failed flee reports Blocked, and the turn has
        // already been ended inside Flee.
        if (cost == 0)
        {
            return Flee(fight, c) ? StepResult.Fled : StepResult.Blocked;
        }

        // record[6] is the movement left this turn. Here it is compared with the table cost of the
        // square, while MoveOne later deducts a flat charge per direction.
        if (Map.Tables.Cost(cost) > record[6])
        {
            return StepResult.Blocked;
        }

        return MoveAfterChecks(fight, c, direction);
    }

    /// <summary>
    /// A move that the checks have already passed: the attacks of opportunity, then the step.
    /// </summary>
    public StepResult MoveAfterChecks(Fight fight, EclCharacter c, int direction)
    {
        CombatRecord record = fight.Record(c);

        // Free attacks are taken before the step, so the mover can drop on the square it is
        // leaving and never move.
        AttacksOfOpportunity(fight, c, direction);

        if (c[FightRules.InPlay] == 0)
        {
            FightRules.EndActions(record);
            return StepResult.Dropped;
        }

        StepResult stepped = MoveOne(fight, c, direction) ? StepResult.Done : StepResult.Blocked;

        if (c[FightRules.InPlay] == 0)
        {
            FightRules.EndActions(record);
            stepped = StepResult.Dropped;
        }

        fight.Effects.Terrain(c, fight.State);
        return stepped;
    }

    /// <summary>One step: the charge it costs, the move itself, and the guards of adjacent foes.</summary>
    public bool MoveOne(Fight fight, EclCharacter c, int direction)
    {
        CombatRecord record = fight.Record(c);
        // Odd directions cost 3 and even ones 2. With 2 left, an odd step zeroes the movement and
        // is refused.
        byte charge = (byte)((direction & 1) != 0 ? 3 : 2);
        if (charge > record[6])
        {
            record[6] = 0;
            return false;
        }

        record[6] -= charge;
        int slot = Map.Slot(c);
        (int x, int y) from = Map.SlotPosition(slot);
        // The sbyte cast wraps coordinates into -128..127.
        int nx = unchecked((sbyte)(from.x + CombatTables.DirDx[direction & 255]));
        int ny = unchecked((sbyte)(from.y + CombatTables.DirDy[direction & 255]));
        // The drawing hooks bracket the move: StepDrawing gets the new square before the slot
        // changes, and StepDrawn gets the old square after the rebuild.
        fight.StepDrawing?.Invoke(c, (nx, ny));
        Map.SetSlotPosition(slot, nx, ny);
        Map.Rebuild();
        fight.StepDrawn?.Invoke(c, from);
        // Clearing record[15] means a creature that has just moved is not held to its facing arc
        // when it later takes a free attack.
        record[15] = record[18] = 0;
        fight.State.Sound.Cue(SoundCue.Step);

        // Guards strike after the move. A mover that drops or is left helpless loses the rest of
        // its movement.
        GuardsAttack(fight, c);
        if (c[FightRules.InPlay] == 0 || FightRules.IsHelpless(c))
        {
            record[6] = 0;
        }

        return true;
    }

    /// <summary>Guard stance: each creature next to the one that moved and still on guard gets its attack.</summary>
    public void GuardsAttack(Fight fight, EclCharacter c)
    {
        int count = Map.CountTargets(c, 1);
        // The neighbours are copied here, so the loop keeps using this list even if later calls
        // refill PotentialTargets.
        int[] neighbours = Map.PotentialTargets.ToArray();
        for (int i = 0; i < count; i++)
        {
            if (c[FightRules.InPlay] == 0)
            {
                break;
            }

            EclCharacter? other = Map.SlotCreature(neighbours[i]);
            if (other is null)
            {
                continue;
            }

            CombatRecord otherRecord = fight.Record(other);
            if (otherRecord[7] == 0 || FightRules.IsHelpless(other))
            {
                continue;
            }

            fight.GuardAttacking?.Invoke(c);
            // The guard stance is spent before the swing, so each guard attacks at most once.
            otherRecord[7] = 0;
            fight.Attack(other, c, false, null);
        }
    }

    /// <summary>
    /// Attacks of opportunity: the creatures next to the slot being left, minus those that will still be next
    /// to the mover once it has stepped, each get one free swing if they face it.
    /// </summary>
    public void AttacksOfOpportunity(Fight fight, EclCharacter c, int direction)
    {
        int previousSlot = Map.Slot(c);
        int count = Map.CountTargets(c, 1);
        if (count == 0)
        {
            return;
        }

        int[] neighbours = Map.PotentialTargets.Take(count).ToArray();
        (int x, int y) from = Map.SlotPosition(previousSlot);
        int dx = CombatTables.DirDx[direction & 255];
        int dy = CombatTables.DirDy[direction & 255];
        // The mover's slot is shifted to the destination only long enough to count who would still
        // be adjacent, and is restored below.
        Map.SetSlotPosition(previousSlot,
            unchecked((sbyte)(from.x + dx)), unchecked((sbyte)(from.y + dy)));
        int afterCount = Map.CountTargets(c, 1);
        HashSet<int> staying = [.. Map.PotentialTargets.Take(afterCount)];
        Map.SetSlotPosition(previousSlot, from.x, from.y);
        for (int i = 0; i < count; i++)
        {
            if (staying.Contains(neighbours[i]))
            {
                // Zero marks a neighbour that keeps contact and so gets no free attack. Slot
                // numbers start at 1, so 0 never names a creature.
                neighbours[i] = 0;
            }
        }

        for (int i = 0; i < count; i++)
        {
            if (neighbours[i] == 0 || c[FightRules.InPlay] == 0)
            {
                continue;
            }

            EclCharacter? attacker = Map.SlotCreature(neighbours[i]);
            if (attacker is null
                || FightRules.IsHelpless(attacker)
                || !CanTarget(fight, attacker, c)
                || attacker.HasEffect(EffectNoFreeAttack1)
                || attacker.HasEffect(EffectNoFreeAttack2))
            {
                continue;
            }

            CombatRecord attackerRecord = fight.Record(attacker);
            byte heading = attackerRecord[9];
            // Arcs heading+6 to heading+10 taken mod 8 are the five directions within two steps of
            // the heading. For heading 0 they are 6, 7, 0, 1, 2.
            for (int arc = (byte)(heading + 6); arc <= (byte)(heading + 10); arc++)
            {
                // The arc only limits the swing when the attacker has no initiative left and
                // record[15] is set. Otherwise the first arc passes.
                if (attackerRecord.InitiativeValue <= 0 && attackerRecord[15] != 0
                    && !IsInCone(attacker, c, arc % 8))
                {
                    continue;
                }

                // The last weapon with attacks left is used. With none left, it is weapon 1, or
                // weapon 2 when there are no primary attacks.
                int first = attacker[FightRules.BaseAttacksPrimary] == 0 ? 2 : 1;
                for (int weapon = 1; weapon <= 2; weapon++)
                {
                    if (attacker[FightRules.AttacksLeft + weapon] > 0)
                    {
                        first = weapon;
                    }
                }

                // A spent weapon is given one attack, so a free swing never fails for lack of
                // attacks.
                if (attacker[FightRules.AttacksLeft + first] == 0)
                {
                    attacker[FightRules.AttacksLeft + first] = 1;
                }

                attackerRecord[4] = (byte)first;
                EclCharacter? attackerOther = attackerRecord.Other;
                fight.MakeAttack(attacker, c, true, null);
                // The attacker's chosen opponent is put back, so the free swing does not retarget
                // it.
                attackerRecord.Other = attackerOther;
                if (c[FightRules.InPlay] == 0)
                {
                    break;
                }

                fight.PanelShown?.Invoke(c);
                // One swing per neighbour at most: the loop leaves after the first arc that allows
                // it.
                break;
            }
        }
    }

    /// <summary>Whether the second creature lies in the given direction from the first.</summary>
    private bool IsInCone(EclCharacter from, EclCharacter to, int dir)
    {
        (int x, int y) a = Map.Position(from);
        (int x, int y) b = Map.Position(to);
        return CombatMap.IsDirToward(a.x, a.y, b.x, b.y, dir);
    }

    /// <summary>
    /// Whether one creature may be aimed at another: the target's own effects are asked first, then the
    /// attacker's, with the target set as its opponent for the while.
    /// </summary>
    public static bool CanTarget(Fight fight, EclCharacter attacker, EclCharacter? target)
    {
        if (target is null)
        {
            return false;
        }

        // A creature may always aim at itself, and no effects are asked.
        if (ReferenceEquals(attacker, target))
        {
            return true;
        }

        // TargetBlocked is cleared first, so only the triggers run below can block. The attacker's
        // trigger is skipped once the target's has blocked.
        fight.State.TargetBlocked = 0;
        fight.Effects.Trigger(TriggerCanBeTargeted, target, fight.State);
        if (fight.State.TargetBlocked == 0)
        {
            CombatRecord record = fight.Record(attacker);
            EclCharacter? saved = record.Other;
            record.Other = target;
            fight.Effects.Trigger(TriggerCanTarget, attacker, fight.State);
            record.Other = saved;
        }

        return fight.State.TargetBlocked == 0;
    }

    /// <summary>
    /// An attempt to leave the arena. With no foe around the fighter flees; otherwise it flees if it is faster
    /// than the fastest foe, or if it is as fast and a coin says so.
    /// </summary>
    public bool Flee(Fight fight, EclCharacter c)
    {
        bool fled = false;
        if (Map.CountTargets(c, 255) == 0)
        {
            fled = true;
        }
        else
        {
            ushort partyMoveModifier = fight.Memory.Read(FightRules.PartyMoveCell);
            // Both rates are halved before comparing. For example, 12 becomes 6 against a fastest
            // foe's 9 becomes 4, and the flight succeeds.
            byte own = (byte)(FightRules.CreatureMovement(c, partyMoveModifier, fight.State, fight.Effects) >> 1);
            byte theirs = HighestEnemyMovement(fight, c);
            // Only a strictly faster fighter always escapes. A tie succeeds when a 1 comes up on
            // Dice(1, 2).
            if (theirs < own)
            {
                fled = true;
            }
            else if (theirs == own && FightRules.Dice(fight.Random, 1, 2) == 1)
            {
                fled = true;
            }
        }

        // The message is skipped only for a successful flight by a creature already out of play.
        if (!fled || c[FightRules.InPlay] != 0)
        {
            fight.State.FleeMessage?.Invoke(c, fled);
        }

        if (fled)
        {
            PutOutOfPlay(fight, c, CreatureStatus.Fled);
        }

        // The turn ends whether or not the flight worked.
        FightRules.EndActions(fight.Record(c));
        return fled;
    }

    /// <summary>The movement rate of the fastest creature on the other side of the fight, halved.</summary>
    public static byte HighestEnemyMovement(Fight fight, EclCharacter c)
    {
        // Hostile 0 faces side 1; any other value faces side 0.
        byte otherSide = (byte)(c[FightRules.Hostile] == 0 ? 1 : 0);
        ushort partyMoveModifier = fight.Memory.Read(FightRules.PartyMoveCell);
        byte best = 0;
        foreach (EclCharacter other in fight.List)
        {
            if (other[FightRules.Hostile] == otherSide && other[FightRules.InPlay] != 0)
            {
                byte movement = (byte)(FightRules.CreatureMovement(other, partyMoveModifier, fight.State,
                    fight.Effects) >> 1);
                if (movement > best)
                {
                    best = movement;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Takes a creature off the battlefield, once: creatures already out of play are left alone, a fleeing one
    /// keeps its hit points, and the effects that end with the fight are removed.
    /// </summary>
    public void PutOutOfPlay(Fight fight, EclCharacter c, CreatureStatus status)
    {
        // Returning early keeps status and hit points from being overwritten for a creature
        // already taken off.
        if (c[FightRules.InPlay] == 0)
        {
            return;
        }

        c[FightRules.InPlay] = 0;
        c[FightRules.Status] = (byte)status;
        if (status != CreatureStatus.Fled)
        {
            // Only a fleeing creature keeps its hit points.
            c[FightRules.Hp] = 0;
        }

        Map.TakeOff(c);
        FightRules.EndActions(fight.Record(c));
        // One instance of each listed effect is removed, not every copy.
        foreach (byte spell in FightRules.DroppedEffects)
        {
            FightRules.RemoveFirstEffect(c, spell, fight.Effects);
        }
    }
}
