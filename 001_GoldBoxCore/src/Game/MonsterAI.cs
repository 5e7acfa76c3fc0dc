using System;
using System.Collections.Generic;
using System.Linq;
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// Automatic combat control: what a monster (or a party member switched
/// to auto by the player) does on its turn — cast, use an item, fight,
/// move.
/// </summary>
public sealed class MonsterAi : IFightController
{
    public MonsterAi(IReadOnlyList<byte> stepOffsets,
                     IFightController? menu = null,
                     TurnUndeadTable? turnUndead = null)
    {
        _steps = stepOffsets;
        Menu = menu;
        TurnUndeadTable = turnUndead;
    }

    public TurnUndeadTable? TurnUndeadTable { get; }
    public IFightController? Menu { get; }

    // Hooks to the keyboard, messages and item handling of the host.
    public Func<byte>? ReadKey { get; set; }
    public Func<bool>? AltX { get; set; }
    public Action<EclCharacter, AiMessage>? Message { get; set; }
    public Action<EclCharacter, byte[], bool>? ItemHandler { get; set; }
    public Action<EclCharacter>? Starting { get; set; }
    public Action<EclCharacter>? PanelRedrawn { get; set; }
    public Action<EclCharacter, ItemNotice, byte[]>? ReadyNotice { get; set; }

    public const int ForcedFlee = 16;
    public const int NoTurning = 17;
    public const int Fleeing = 20;
    public const int StepRow = 21;
    public const int TriggerTargetDefender = 1;
    public const int TriggerTargetAttacker = 0;
    public const int TriggerMoveAttack = 14;
    public const int TriggerMorale = 17;

    /// <summary>Memory cell that blocks item use while set.</summary>
    public const ushort NoItemUseCell = 0x49E5;

    /// <summary>Memory cell of the morale threshold.</summary>
    public const ushort MoraleThresholdCell = 0x6DC6;

    public const int SpellsCount = 21;

    private const byte KeySpace = 32;
    private const byte KeyAltX = 45;
    private const byte KeyQuickMagic = 50;

    public static readonly byte[] MoraleEffects = { 74, 75 };
    public static readonly byte[] CrossingEffects = { 32, 30, 111, 125 };

    public static readonly CreatureRef Class = CreatureField.Class;
    public static readonly CreatureRef Int = CreatureField.Abilities + 1;
    public static readonly CreatureRef ClericLevel = CreatureField.Levels;
    public static readonly CreatureRef HandsUsed = CreatureField.HandsUsed;
    public static readonly CreatureRef ClassMask = CreatureField.ItemUsability;
    public static readonly CreatureRef Alignment = CreatureField.Alignment;
    public static readonly CreatureRef NaturalDice = CreatureField.BaseDice;
    public static readonly CreatureRef NaturalSides = CreatureField.BaseSides;
    public static readonly CreatureRef NaturalBonus = CreatureField.BaseBonus;
    public static readonly CreatureRef SpellsFirst = CreatureField.SpellsMemorised;

    /// <summary>
    /// Defers to the menu controller; without one the battle does not go on.
    /// </summary>
    public bool ContinueBattle() => Menu?.ContinueBattle() ?? false;

    private readonly IReadOnlyList<byte> _steps;
    private byte _lastDir;
    private byte _blocked;

    /// <summary>
    /// Runs one creature's turn: automatically when auto is set, otherwise
    /// through the menu controller, or ends its actions when there is none.
    /// </summary>
    public void Act(Fight fight, EclCharacter creature, bool auto)
    {
        if (auto)
        {
            Turn(fight, creature);
            return;
        }
        if (Menu != null)
            Menu.Act(fight, creature, false);
        else
            fight.EndActions(creature);
    }

    /// <summary>
    /// The side a creature is hostile to.
    /// </summary>
    public static int EnemySide(EclCharacter c)
        => c[FightRules.Hostile] == 0 ? 1 : 0;

    private static byte D(Fight f, byte sides) => FightRules.Dice(f.Random, 1, sides);

    /// <summary>
    /// One creature's turn: check the keyboard, roll the step row, test
    /// morale, use an item, keep casting, turn undead or cast, else run
    /// move-and-attack rounds until the turn is done.
    /// </summary>
    public void Turn(Fight f, EclCharacter c)
    {
        var rec = f.Record(c);
        f.State.Current = c;
        Starting?.Invoke(c);

        bool done = CheckKeystroke(f, c);
        // An out-of-play creature still gets its step row rolled below.
        if (c[FightRules.InPlay] == 0) { f.EndActions(c); done = true; }
        OpeningDice(f, c);
        if (!done) done = CheckMorale(f, c);
        // Forced flight already has its own message in CheckMorale, so this one is only for
        // fleeing by choice.
        if (rec[Fleeing] != 0 && rec[ForcedFlee] == 0)
            Message?.Invoke(c, AiMessage.FleesInPanic);
        if (done) return;

        // The short-circuit order matters: an item is used before a running cast continues, and
        // both come before turning undead. Whichever happens first ends the creature's actions.
        if (UseItem(f, c) || CastBegun(f, c) || TryTurnUndead(f, c))
        {
            f.EndActions(c);
            return;
        }
        if (CastSpell(f, c))
            return;
        EquipWeapon(f, c);

        done = CheckKeystroke(f, c);
        int guard = 0;
        while (!done)
        {
            // The loop stops after 200 passes and ends the creature's actions.
            if (guard++ > 200) { f.Diagnostics.Add("AI loop for " + c.Name + " did not end; actions ended"); f.EndActions(c); return; }
            // Range 255 with relaxed set. Initiative 0 means no actions are left.
            if (AcquireTarget(f, c, 255, true, false) && rec.InitiativeValue > 0)
                done = MoveAttack(f, c);
            else
                done = FinishRound(f, c);
        }
    }

    /// <summary>
    /// Keeps a running spell going: a character already casting continues
    /// its spell instead of starting anything new. Returns whether casting
    /// was already under way.
    /// </summary>
    private static bool CastBegun(Fight f, EclCharacter c)
    {
        // A nonzero byte 0 of the record marks a cast under way.
        if (f.Record(c)[0] == 0) return false;
        f.Spells.ContinueCastingAuto(f, c);
        return true;
    }

    /// <summary>
    /// The per-round step row: kept unless it is out of range or a d4
    /// comes up 1, in which case it is rolled anew.
    /// </summary>
    public static void OpeningDice(Fight f, EclCharacter c)
    {
        var rec = f.Record(c);
        byte dice = rec[StepRow];
        if (dice == 0 || dice > 4 || D(f, 4) == 1)
            dice = D(f, 8) == 8 ? (byte)(D(f, 2) + 4) : D(f, 4);
        rec[StepRow] = dice;
    }

    /// <summary>
    /// Reads a pending key and handles the fight keys (space stops all
    /// automatic combat, Alt+X calls the gods, another toggles quick
    /// magic). Returns whether the creature's turn ends as a result.
    /// </summary>
    public bool CheckKeystroke(Fight f, EclCharacter c)
    {
        byte key = ReadKey?.Invoke() ?? 0;
        switch (key)
        {
            case KeySpace:
                foreach (var other in f.List.Where(o => o[CombatRules.Npc] < 128 && o[FightRules.Status] != 1))
                    other[CombatRules.AutoCombat] = 0;
                // Space turns automatic combat off for every party member whose status is not 1.
                // If this creature is then manual, initiative is set to Fleeing (20), which
                // MoveAttack treats as no actions left.
                if (c[CombatRules.AutoCombat] == 0) { f.Record(c).InitiativeValue = Fleeing; return true; }
                return false;
            case KeyAltX:
                if (AltX?.Invoke() == true)
                {
                    Message?.Invoke(c, AiMessage.GodsIntervene);
                    FightMenu.GodsIntervene(f);
                }
                return false;
            case KeyQuickMagic:
                f.State.QuickMagic = !f.State.QuickMagic;
                Message?.Invoke(c, f.State.QuickMagic ? AiMessage.QuickMagicOn : AiMessage.QuickMagicOff);
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Ends a monster's phase: immobile, ranged or moveless creatures
    /// use up their actions; others take a guard stance.
    /// </summary>
    public static bool FinishRound(Fight f, EclCharacter c)
    {
        if (FightRules.IsHelpless(c) || FightRules.HasRangedWeapon(c, f.Items) || f.Record(c).InitiativeValue == 0)
            f.EndActions(c);
        else
            f.Guard(c);
        return true;
    }

    /// <summary>
    /// The morale test: clears the morale effects, flees when forced to,
    /// then compares wounds, the side's losses and speed with the enemy.
    /// </summary>
    public bool CheckMorale(Fight f, EclCharacter c)
    {
        var rec = f.Record(c);
        rec[Fleeing] = 0;
        foreach (byte effect in MoraleEffects)
            FightRules.RemoveFirstEffect(c, effect, f.Effects);

        if (rec[ForcedFlee] != 0)
        {
            rec[Fleeing] = 1;
            Message?.Invoke(c, AiMessage.ForcedToFlee);
            return false;
        }
        if (c[CombatRules.Npc] <= 127) return false;

        // Only monsters (Npc 128 and up) test morale. The low 7 bits are doubled, so 50 gives 100.
        // Values over 102 become 0, and a zero morale never passes the tests below.
        byte morale = (byte)((c[CombatRules.Npc] & 127) << 1);
        if (morale > 102) morale = 0;
        f.State.Morale = morale;
        f.Effects.Trigger(TriggerMorale, c, f.State);
        // Example: 30 of 40 hp gives 75, so a morale of 25 or more keeps the creature fighting.
        int hpPercent = c[FightRules.HpMax] == 0 ? 0 : (short)(c[FightRules.Hp] * 100) / c[FightRules.HpMax];
        if (f.State.Morale >= 100 - hpPercent && f.State.Morale != 0)
            return false;

        f.State.Morale = f.State.HostileHpPercent;
        f.Effects.Trigger(TriggerMorale, c, f.State);
        // The second test uses the side's hostile hp percent against 100 minus the memory byte. It
        // can only pass for creatures with Hostile set.
        ushort threshold = (ushort)(100 - f.Memory.Read(MoraleThresholdCell));
        if (f.State.Morale >= threshold && f.State.Morale != 0 && c[FightRules.Hostile] != 0)
            return false;

        int enemyMove = HighestEnemyMovement(f, c);
        int ownMove = FightRules.CreatureMovement(c, f.Memory.Read(FightRules.PartyMoveCell), f.State, f.Effects) >> 1;
        // If no live enemy is faster than this creature, it flees. Fleeing does not end the turn;
        // MoveAttack steps it away.
        if (enemyMove <= ownMove)
        {
            rec[Fleeing] = 1;
            foreach (byte effect in MoraleEffects)
                FightRules.RemoveFirstEffect(c, effect, f.Effects);
            return false;
        }
        // If the enemy is faster, a creature with Int above 5 surrenders. Otherwise it fights on.
        if (c[Int] > 5)
        {
            Surrender(f, c);
            f.EndActions(c);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The movement of the quickest live enemy.
    /// </summary>
    public static int HighestEnemyMovement(Fight f, EclCharacter c)
    {
        int side = EnemySide(c);
        int result = 0;
        foreach (var own in f.List.Where(o => o[FightRules.Hostile] == side && o[FightRules.InPlay] != 0))
            result = Math.Max(result, FightRules.CreatureMovement(own, f.Memory.Read(FightRules.PartyMoveCell), f.State, f.Effects) >> 1);
        return result;
    }

    private void Surrender(Fight f, EclCharacter c)
    {
        if (c[FightRules.InPlay] == 0) return;
        Message?.Invoke(c, AiMessage.Surrenders);
        c[FightRules.InPlay] = 0;
        // A surrendering creature leaves play with status 4 and 0 hp, and is removed from the map.
        c[FightRules.Status] = 4;
        c[FightRules.Hp] = 0;
        f.Map?.Remove(c);
        f.EndActions(c);
        foreach (byte effect in FightRules.DroppedEffects)
            FightRules.RemoveFirstEffect(c, effect, f.Effects);
    }

    // Enemy search ---------------------------------------------------

    /// <summary>
    /// The enemies within range of a creature, as the fight search finds them.
    /// </summary>
    public static List<EclCharacter> EnemiesWithin(Fight f, EclCharacter c, int range)
        => FightSearch.EnemiesNear(f, c, range).ToList();

    /// <summary>
    /// Whether an attacker may target a creature: the target's effects,
    /// then the attacker's, may block it.
    /// </summary>
    public static bool CanTarget(Fight f, EclCharacter attacker, EclCharacter target)
    {
        if (target == null) return false;
        // A creature may always target itself.
        if (ReferenceEquals(attacker, target)) return true;
        f.State.TargetBlocked = 0;
        // Effects on the defender are checked first. The attacker's effects are only consulted if
        // the defender's effects did not block.
        f.Effects.Trigger(TriggerTargetDefender, target, f.State);
        if (f.State.TargetBlocked == 0)
        {
            var rec = f.Record(attacker);
            var saved = rec.Other;
            // The target is placed in rec.Other temporarily so that the attacker's effects can see
            // it, then the previous target is restored.
            rec.Other = target;
            f.Effects.Trigger(TriggerTargetAttacker, attacker, f.State);
            rec.Other = saved;
        }
        return f.State.TargetBlocked == 0;
    }

    /// <summary>
    /// Picks the target: keeps the current one while it is a live enemy the
    /// attacker may target, else tries random enemies in range. A second
    /// pass ignores obstacles and, when <paramref name="relaxed"/>, skips the
    /// targeting check. Returns whether a target is now chosen.
    /// </summary>
    public static bool AcquireTarget(Fight f, EclCharacter c, int range, bool relaxed, bool forceNew)
    {
        var rec = f.Record(c);
        var current = rec.Other;
        // && binds tighter than ||, so forceNew drops the target unconditionally. Otherwise the
        // target is dropped only when it is friendly, out of play or not targetable.
        if (forceNew || current != null &&
            (current[FightRules.Hostile] == c[FightRules.Hostile]
                || current[FightRules.InPlay] == 0
                || !CanTarget(f, c, current)))
        {
            rec.Other = null;
        }

        bool found = rec.Other != null;
        bool widened = false;
        bool second = false;
        while (!found && !second)
        {
            // There are at most two passes. The second pass ignores obstacles unless forceNew is
            // set; with forceNew it repeats the same search.
            second = widened;
            if (widened && !forceNew) SetIgnoreObstacles(f, true);

            int tries = 20;
            var within = EnemiesWithin(f, c, range);
            int count = within.Count;
            while (tries > 0 && !found && count > 0)
            {
                tries--;
                int roll = D(f, (byte)count);
                var candidate = within[roll - 1];
                if (candidate == null) continue;
                // With relaxed set and obstacles ignored, the targeting check is skipped.
                if (relaxed && f.State.IgnoreObstacles || CanTarget(f, c, candidate))
                {
                    found = true;
                    rec.Other = candidate;
                    break;
                }
                // Rejected candidates are nulled so that later rolls skip them. A roll that lands
                // on a null still uses up one of the 20 tries.
                within[roll - 1] = null;
                if (!within.Take(count).Any(x => x != null)) count = 0;
            }
            widened = true;
        }
        // Obstacle ignoring and the arena line mode are always reset on exit, even when the first
        // pass succeeded.
        SetIgnoreObstacles(f, false);
        return found;
    }

    private static void SetIgnoreObstacles(Fight f, bool on)
    {
        f.State.IgnoreObstacles = on;
        if (f.Map is CombatMap map) map.Arena.LineMode = (byte)(on ? 1 : 0);
    }

    /// <summary>
    /// A monster's move-and-attack round: close in and trade blows until
    /// the round's actions are spent or the target is abandoned. Returns
    /// whether the creature's turn is over.
    /// </summary>
    public bool MoveAttack(Fight f, EclCharacter c)
    {
        var rec = f.Record(c);
        // 8 means no previous step: (step + 4) % 8 is never 8. The blocked count is reset on every
        // MoveAttack call.
        _lastDir = 8;
        _blocked = 0;
        int tries = 0;
        bool more = true;
        bool done = false;

        f.Effects.Trigger(TriggerMoveAttack, c, f.State);

        if (rec.InitiativeValue == 0) more = false;
        int safety = 0;
        while (!done && more)
        {
            // Loop guard: after 500 passes the creature's actions end.
            if (safety++ > 500) { f.Diagnostics.Add("AI move/attack loop for " + c.Name + " did not end"); f.EndActions(c); return true; }
            int pass = 0;
            // rec[6] is the movement left. A fleeing creature keeps stepping while it has movement
            // and actions.
            while (rec[Fleeing] != 0 && rec[6] > 0 && rec.InitiativeValue > 0 && rec.InitiativeValue < Fleeing)
            {
                if (pass++ > 200) { f.EndActions(c); break; }
                MoveStep(f, c);
            }
            if (rec.InitiativeValue == 0 || rec.InitiativeValue == Fleeing)
            {
                more = false;
                continue;
            }
            done = false;
            // After more than 20 passes the round ends. FinishRound always returns true, so more
            // becomes false.
            if (++tries > Fleeing) { done = true; more = !FinishRound(f, c); }

            bool watch = false;
            byte range = 1;
            var oneItem = FightRules.Equipment(c, f.Items)[0];
            if (oneItem != null)
                range = (byte)(f.Items[oneItem[46], 12] - 1);
            if (range == 0 || range == 0xFF) range = 1;
            var watched = rec.Other;
            if (watched != null && (watched[FightRules.InPlay] == 0 || watched[FightRules.Hostile] == 0)) watched = null;
            if (watched != null && CanTarget(f, c, watched))
            {
                var arena = f.Map;
                if (arena != null)
                {
                    var (watchedX, watchedY) = arena.Position(watched);
                    var (attackerX, attackerY) = arena.Position(c);
                    if (arena.Line(f, attackerX, attackerY, watchedX, watchedY, range, out int dist) && dist >> 1 <= range)
                        watch = true;
                }
            }
            if (!watch)
            {
                var within = EnemiesWithin(f, c, range);
                if (within.Count == 0)
                {
                    if (AcquireTarget(f, c, 255, false, false))
                    {
                        MoveStep(f, c);
                        continue;
                    }
                    done = FinishRound(f, c);
                    continue;
                }
                watched = within[D(f, (byte)within.Count) - 1];
                // A non-throwable ranged weapon with an enemy adjacent: re-ready weapons instead
                // of attacking this pass.
                if (FightRules.HasRangedWeapon(c, f.Items) && !FightRules.HasThrowableWeapon(c, f.Items)
                    && EnemiesWithin(f, c, 1).Count > 0)
                {
                    EquipWeapon(f, c);
                    done = true;
                    continue;
                }
                if (f.Geometry.Distance(c, watched) == 1 || CanTarget(f, c, watched))
                    watch = true;
            }

            if (watch && watched != null)
            {
                f.AiAttackAimed?.Invoke(c, watched);
                if (SweepAttack.Try(f, c, watched, null))
                {
                    f.EndActions(c);
                    done = true;
                    continue;
                }
                byte[]? ammo = null;
                if (FightRules.HasRangedWeapon(c, f.Items))
                {
                    FightRules.FindRangedAmmo(c, f.Items, out ammo);
                    // A throwable weapon against an adjacent target attacks without ammo.
                    if (FightRules.HasThrowableWeapon(c, f.Items) && f.Geometry.Distance(c, watched) == 1)
                        ammo = null;
                }
                var outcome = f.Attack(c, watched, false, ammo);
                if (outcome.ActionsDone)
                    more = false;
                else if (watched[FightRules.InPlay] == 0)
                    done = true;
            }
        }

        return !more;
    }

    // Movement -------------------------------------------------------

    /// <summary>
    /// One instalment of movement: face the target (or back away when
    /// fleeing), try steps through the dice table until one is usable,
    /// and step or end the round.
    /// </summary>
    public void MoveStep(Fight f, EclCharacter c)
    {
        var rec = f.Record(c);
        f.AiMoveStarting?.Invoke(c);
        if (CheckKeystroke(f, c)) return;
        // At least 2 movement points are needed to move.
        if (rec[6] >> 1 <= 0 || rec.InitiativeValue <= 0)
        {
            FinishRound(f, c);
            return;
        }
        // A non-fleeing creature of class 0x05 never moves.
        if (rec[Fleeing] == 0 && c[Class] == 0x05)
        {
            FinishRound(f, c);
            return;
        }

        int baseDir;
        if (rec[Fleeing] == 0)
        {
            var target = rec.Other;
            baseDir = (target == null ? (f.Geometry is CombatMap arena ? arena.DirectionToward(c, null) : 0) : f.Geometry.DirectionToward(c, target)) & 0xFF;
        }
        else
        {
            // A fleeing creature always uses row 1 or 2.
            rec[StepRow] = D(f, 2);
            byte facing = f.Memory.Position.Facing;
            // Backs away from the party's facing, with byte wraparound: facing 0 gives 0 - 1 =
            // 255, which % 8 makes 7; facing 1 gives 0, 2 gives 2, 3 gives 3. Creatures with
            // Hostile 0 get the opposite direction.
            byte direction = (byte)(facing - ((facing + 2) % 4 >> 1));
            if (c[FightRules.Hostile] == 0) direction = (byte)(direction + 4);
            baseDir = direction % 8;
        }

        int stepsTried = 1;
        bool moved = false;
        while (stepsTried < 6 && !moved)
        {
            if (CanStep(f, c, stepsTried, baseDir, out bool edge)) break;
            // At the map edge a fleeing creature leaves the battle instead of trying further
            // steps.
            if (rec[Fleeing] != 0 & edge)
            {
                f.Moves.Flee(f, c);
                moved = true;
            }
            else
            {
                stepsTried++;
            }
        }

        if (moved)
        {
            // After leaving the battle, movement and the flee flag are cleared and the creature's
            // actions end.
            rec[6] = 0;
            rec[Fleeing] = 0;
            f.EndActions(c);
            return;
        }
        byte step = (byte)((baseDir + Step(rec[StepRow], stepsTried)) % 8);
        // Blocked means no usable step was found, or the step would undo the previous one. Each
        // time the row advances (6 wraps to 1). The second block drops the target and searches
        // again. The third block zeroes movement.
        if (stepsTried == 6 || ((step + 4) % 8) == _lastDir)
        {
            _blocked++;
            rec[StepRow] = (byte)(rec[StepRow] % 6 + 1);
            if (_blocked > 1)
            {
                rec.Other = null;
                if (_blocked > 2)
                {
                    rec[6] = 0;
                    moved = true;
                }
                else if (!AcquireTarget(f, c, 255, true, false))
                {
                    moved = FinishRound(f, c);
                }
            }
        }
        // When all five attempts fail, nothing moves this instalment.
        if (stepsTried < 6)
            _lastDir = step;
        else
            moved = true;
        if (moved) return;

        // The chosen direction is stored before the step is taken.
        rec[9] = step;
        f.State.Posed?.Invoke(c);
        f.Moves.Step(f, c, step);
        if (c[FightRules.InPlay] == 0)
            f.EndActions(c);
    }

    private byte Step(byte row, int attempt)
    {
        // Rows 1 to 6 and attempts 1 to 5 read entries 6 to 35. An index past the table gives 0,
        // so the step is baseDir unchanged.
        int index = 5 * row + attempt;
        return index < _steps.Count ? _steps[index] : (byte)0;
    }

    /// <summary>
    /// Whether a candidate step is usable: onto an empty square with
    /// movement to spare, diagonals costing half again as much, and
    /// terrain 30 only with one of the crossing effects.
    /// </summary>
    public bool CanStep(Fight f, EclCharacter c, int attempt, int baseDir, out bool edge)
    {
        edge = false;
        var rec = f.Record(c);
        var map = f.Map;
        if (map == null) return false;
        int dir = (Step(rec[StepRow], attempt) + baseDir) % 8;
        var (nxt, blocker) = map.Look(c, dir);
        // A zero terrain value marks the map edge.
        if (nxt == 0)
        {
            edge = true;
            return false;
        }
        if (blocker != null) return false;
        byte cost = map.MoveCost(nxt);
        byte allowance = rec[6];
        // The square's own cost must be below the allowance before the diagonal factor is applied.
        if (cost >= allowance) return false;
        // Odd directions are diagonals. Example: cost 1 costs 2 straight and 3 diagonally, so an
        // allowance of 2 permits only a straight step.
        byte price = (byte)(cost * ((dir & 1) != 0 ? 3 : 2));
        if (nxt == 30 && !CrossingEffects.Any(c.HasEffect))
            price = (byte)(allowance + 1);
        return allowance >= price;
    }

    // Spells ---------------------------------------------------------

    /// <summary>
    /// The individual cast decision: gated by priority, exempt for some
    /// spells, else decided by whether enemies are in range and whether
    /// the spell's area would touch a friendly.
    /// </summary>
    public static bool DecideCast(Fight f, EclCharacter c, int spell, int minPriority)
    {
        var (priority, closeCap, areaRadius) = f.Spells.AiInfo(spell);
        if (priority < minPriority) return false;

        // Spell 3 is cast on a wounded friend; other spells without the
        // close-cast value need no enemy; the rest need an enemy in range.
        if (spell != 3 && closeCap == 0) return true;
        if (spell == 3 && f.Spells.FindCureTarget(f, c)) return true;
        var within = EnemiesWithin(f, c, f.Spells.Range(f, c, spell));
        if (within.Count == 0) return false;

        if (areaRadius == 0) return true;
        // The area is refused if it would catch anyone not on the acting creature's enemy side.
        int side = EnemySide(f.State.Current ?? c);
        foreach (var enemy in within)
            if (AreaAround(f, enemy, areaRadius).Any(o => o[FightRules.Hostile] != side))
                return false;
        return true;
    }

    // The creatures within an area around a creature: from the target list
    // where the map offers one, otherwise from the fight search.
    private static IReadOnlyList<EclCharacter> AreaAround(Fight f, EclCharacter e, int radius)
    {
        if (f.Geometry is IFightTargetList lists && f.Map is { } map)
        {
            var (ex, ey) = map.Position(e);
            return lists.Around(ex, ey, radius);
        }
        return FightSearch.Nearby(f, e, radius);
    }

    /// <summary>
    /// Uses one of the creature's readied items whose spell effect the cast
    /// decision rates worthwhile, lowering the priority bar over a few
    /// rounds. Returns whether an item was used.
    /// </summary>
    public bool UseItem(Fight f, EclCharacter c)
    {
        var rec = f.Record(c);
        byte[]? pick = null;
        const int maxPriority = 7;
        int minPriority = maxPriority;
        // d7 sets the number of rounds. The bar falls by one each round, from 7 down to at most 1:
        // 3 rounds try bars 7, 6 and 5.
        int rounds = D(f, 7);
        // 0x49E5 is NoItemUseCell: items are never used while it is nonzero.
        if (rec[2] != 0 && f.State.TeamCount[EnemySide(c)] > 0 && f.Memory.Read(0x49E5) == 0)
        {
            for (int round = 1; round <= rounds; round++)
            {
                foreach (var item in c.Items)
                {
                    if (pick != null) break;
                    byte effect = item[61];
                    byte type = f.Items[item[46], 0];
                    if (type > 10 && type < 14) continue;
                    if (item[62] >= 128 || item[52] == 0 || effect == 0) continue;
                    // Effect numbers above 56 map down by 23, so 57 is rated as spell 34.
                    if (effect > 56) effect -= 23;
                    if (DecideCast(f, c, effect, minPriority)) pick = item;
                }
                minPriority--;
            }
        }
        if (pick == null) return false;
        f.Spells.UseItem(f, c, pick);
        return true;
    }

    /// <summary>
    /// Picks and casts a spell memorised by the creature: monsters always
    /// consider it, player characters only with quick magic on.
    /// </summary>
    public bool CastSpell(Fight f, EclCharacter c)
    {
        var rec = f.Record(c);
        var available = new List<byte>();
        if (rec[1] != 0)
            for (int slot = 0; slot < SpellsCount; slot++)
            {
                byte spell = c[SpellsFirst + slot];
                // Values of 0x80 and up are skipped. Duplicates stay in the list and so are drawn
                // more often.
                if (spell > 0 && spell < 0x80) available.Add(spell);
            }

        int pick = 0;
        const int maxPriority = 7;
        int minPriority = maxPriority;
        int rounds = D(f, 7);
        if (available.Count > 0)
        {
            bool eligible = c[CombatRules.Npc] > 127 || f.State.QuickMagic;
            if (eligible && f.State.TeamCount[EnemySide(c)] > 0)
            {
                for (int round = 1; round <= rounds && pick == 0; round++)
                {
                    // Up to three random draws per priority bar, and the same spell may be drawn
                    // again.
                    for (int check = 1; check < 4 && pick == 0; check++)
                    {
                        byte spell = available[D(f, (byte)available.Count) - 1];
                        if (DecideCast(f, c, spell, minPriority))
                            pick = spell;
                    }
                    minPriority--;
                }
            }
        }

        if (pick <= 0)
            return false;
        return f.Spells.CastAuto(f, c, pick);
    }

    /// <summary>
    /// Whether the creature turns undead: a cleric of at least level 1,
    /// while turning isn't forbidden and a target can still be turned.
    /// </summary>
    public bool TryTurnUndead(Fight f, EclCharacter c)
    {
        // The level is read as signed, so byte values of 128 and up count as no level.
        if (f.Record(c)[NoTurning] != 0 || (sbyte)c[ClericLevel] <= 0) return false;
        if (TurnUndead.NextTarget(f, c) == null) return false;
        TurnUndead.Run(f, c, TurnUndeadTable, null);
        return true;
    }

    /// <summary>
    /// Priority of an item as a weapon: its damage weighted with the item's
    /// and the base type's bonuses, a fixed value for type 85 against a
    /// turnable target, extra for items with multiple attacks, a bonus for
    /// one-handed ones; zero when the hands would be too full, the item is
    /// tied to another alignment, is of effect 83, or is cursed.
    /// </summary>
    public static byte WeaponPriority(Fight f, EclCharacter c, byte[] item)
        => WeaponPriority(f.Items, c, item, f.Record(c).Other, c[HandsUsed]);

    public static byte WeaponPriority(BaseItemTable items, EclCharacter c, byte[] item, EclCharacter? target, byte handsUsed)
    {
        int baseType = item[46];
        byte Field(int offset) => items[baseType, offset];
        // Byte arithmetic wraps. Example: 1 die of 8 gives 8; a +2 item adds 16 (24); a +1 base
        // bonus adds 2 (26); one-handed adds 3 (29).
        byte priority = (byte)(Field(9) * Field(10));
        if ((sbyte)item[50] > 0) priority = (byte)(priority + (sbyte)item[50] * 8);
        if ((sbyte)Field(11) > 0) priority = (byte)(priority + (sbyte)Field(11) * 2);
        if (baseType == 85 && target != null)
        {
            var attacker = target;
            // This sets rather than adds, so it overrides the damage figure; the later bonuses
            // still apply.
            if ((sbyte)attacker[CreatureField.UndeadTurnIndex] > 0) priority = 8;
        }
        if ((Field(14) & 8) != 0)
            priority = (byte)(priority + (Field(5) - 1) * 2);
        if (Field(1) <= 1) priority += 3;
        // handsUsed here already excludes the worn main and offhand items, because EquipWeapon
        // subtracts them before scoring.
        if (handsUsed + Field(1) > 3) priority = 0;
        if (item[62] == 132 && (item[61] & 0x0F) != c[Alignment]) priority = 0;
        if (item[61] == 83) priority = 0;
        if (item[54] != 0) priority = 0;
        return priority;
    }

    /// <summary>
    /// Totals the hands the worn items take.
    /// </summary>
    public static void RecalcHands(Fight f, EclCharacter c)
    {
        byte total = 0;
        foreach (var item in c.Items)
            if (item[52] != 0) total += f.Items[item[46], 1];
        c[HandsUsed] = total;
    }

    private byte Hands(Fight f, byte[] item) => f.Items[item[46], 1];

    /// <summary>
    /// Re-readies weapons to suit the situation: the best melee weapon or
    /// the best one beating the natural attacks, then, with a hand free,
    /// the best secondary item. Redraws the panel when anything changed.
    /// </summary>
    public void EquipWeapon(Fight f, EclCharacter c)
    {
        var worn = FightRules.Equipment(c, f.Items);
        // Hands of the currently worn items are freed first, so that candidates are scored as if
        // those items were not held.
        if (worn[0] != null) c[HandsUsed] = (byte)(c[HandsUsed] - Hands(f, worn[0]!));
        if (worn[1] != null) c[HandsUsed] = (byte)(c[HandsUsed] - Hands(f, worn[1]!));

        byte[]? bestMelee = null, bestOccult = null, bestRanged = null;
        // A melee candidate must score above 1. bestOccultScore starts at the natural attack's value (dice ×
        // sides + 2 × bonus), so bestOccult must beat the natural attacks.
        byte bestMeleeScore = 1, bestRangedScore = 0;
        byte bestOccultScore = (byte)(c[NaturalDice] * c[NaturalSides]);
        if ((sbyte)c[NaturalBonus] > 0) bestOccultScore = (byte)(bestOccultScore + (sbyte)c[NaturalBonus] * 2);
        foreach (var item in c.Items)
        {
            int baseType = item[46];
            bool usable = (f.Items[baseType, 13] & c[ClassMask]) != 0;
            byte flags = f.Items[baseType, 14];
            if (f.Items[baseType, 0] == 0 && usable)
            {
                byte score = WeaponPriority(f, c, item);
                if ((flags & 24) != 0 && score > bestMeleeScore) { bestMelee = item; bestMeleeScore = score; }
                if ((flags & 8) == 0 && score > bestOccultScore) { bestOccult = item; bestOccultScore = score; }
            }
            if (f.Items[baseType, 0] == 1 && usable)
            {
                // Type-1 items score their bonus + 1. A negative bonus scores 0 and is never
                // picked.
                byte score = (sbyte)item[50] >= 0 ? (byte)((sbyte)item[50] + 1) : (byte)0;
                if (score > bestRangedScore) { bestRanged = item; bestRangedScore = score; }
            }
        }

        bool bothRanged = bestMelee != null
            && f.Items[bestMelee[46], 12] > 1
            && (f.Items[bestMelee[46], 14] & 20) == 20;
        bool meleeEffect = false;
        if (bestMelee != null)
        {
            byte flags = f.Items[bestMelee[46], 14];
            byte[]? effect = null;
            if ((flags & 16) != 0) effect = bestMelee;
            if ((flags & 8) != 0)
            {
                if ((flags & 1) != 0) effect = worn[11];
                if ((flags & 128) != 0) effect = worn[12];
            }
            meleeEffect = effect != null || flags == 10;
        }
        // The melee pick wins only if it beats half the best other score, has its effect
        // available, and is either ranged-capable or has no adjacent enemy. Otherwise bestOccult
        // is used, which may be null.
        byte[]? main = bestMelee != null && bestMeleeScore > bestOccultScore >> 1 && meleeEffect
            && (bothRanged || EnemiesWithin(f, c, 1).Count == 0)
            ? bestMelee : bestOccult;

        bool changed = false;
        byte[]? wornMain = worn[0];
        // A worn main item with byte 54 set is never swapped out.
        if (wornMain == null || (wornMain != main && wornMain[54] == 0))
        {
            if (wornMain != null) Toggle(f, c, wornMain);
            f.RecalculateStats(c);
            var wornOffhand = FightRules.Equipment(c, f.Items)[1];
            if (wornOffhand != null && wornOffhand[54] == 0)
                c[HandsUsed] = (byte)(c[HandsUsed] - Hands(f, wornOffhand));
            if (main != null) Toggle(f, c, main);
            changed = true;
        }
        f.RecalculateStats(c);
        FightRules.RecalcAttacksLeft(c, f.Record(c), f.Items, f.State, f.Effects);

        var offhand = FightRules.Equipment(c, f.Items)[1];
        // True when the offhand slot may be replaced: it is empty, or holds an item that is
        // neither bestRanged nor has byte 54 set.
        bool keepOffhand = offhand == null || offhand != bestRanged && offhand[54] == 0;
        // Over two hands: shed the offhand if it can be shed, else the main item.
        if (c[HandsUsed] > 2)
        {
            if (offhand != null && offhand[54] == 0) Toggle(f, c, offhand);
            else if (main != null) Toggle(f, c, main);
            changed = true;
        }
        else if (c[HandsUsed] < 2 && keepOffhand)
        {
            if (offhand != null) Toggle(f, c, offhand);
            f.RecalculateStats(c);
            if (bestRanged != null) Toggle(f, c, bestRanged);
            changed = true;
        }

        f.RecalculateStats(c);
        if (changed) PanelRedrawn?.Invoke(c);
    }

    /// <summary>
    /// Readies or sheds an item, announcing any refusal through the
    /// ready notice.
    /// </summary>
    public void Toggle(Fight f, EclCharacter c, byte[] item)
    {
        var result = ItemCommands.Ready(f.Items, c, item, 5, ItemHandler);
        if (result.Message)
            ReadyNotice?.Invoke(c, FightItemScreens.Notice(result.Refusal),
                result.Refusal == ReadyRefusal.SlotTaken ? result.InTheWay! : item);
    }
}
