using GoldBox.Core.Ecl;
using GoldBox.Core.Sound;

namespace GoldBox.Core.Game;

/// <summary>
/// The per-turn controller: how a creature takes its turn. The original is
/// owned by the UI -- the player menu, the combat AI, keyboard mirroring.
/// Controllers ask the engine for microsteps and attacks and decide what to do.
/// </summary>
public interface IFightController
{
    /// <summary>Take the whole turn or at least set initiative to -2.</summary>
    void Act(Fight fight, EclCharacter creature, bool auto);

    /// <summary>The rest of battle menu asking whether to fight on (FUN_00004bf0): true repeats the rounds.</summary>
    bool ContinueBattle() => false;

    /// <summary>The computer's controller this one hands turns to, if any.</summary>
    IFightController? Ai => null;
}

/// <summary>A controller that ends every turn: the engine test driver.</summary>
public sealed class EndActionsController : IFightController
{
    /// <summary>
    /// No creature ever attacks, so a fight driven by this controller runs until Run's round cap
    /// unless something else empties a team.
    /// </summary>
    public void Act(Fight fight, EclCharacter creature, bool auto) => fight.EndActions(creature);
}

/// <summary>
/// A combat in progress. Owns the engine state (per-creature records,
/// per-team attack and magic funds), takes the controller decisions and
/// drives rounds.
/// </summary>
public sealed class Fight
{
    public Fight(EclMemory memory, EncounterState encounter, BaseItemTable items,
        Func<ushort, ushort> random, IFightController controller, IFightGeometry geometry,
        IFightEffects? effects = null)
    {
        Memory = memory;
        Encounter = encounter;
        Items = items;
        Random = random;
        Controller = controller;
        Geometry = geometry;
        Effects = effects ?? NoFightEffects.Instance;
    }

    public EclMemory Memory { get; }
    public EncounterState Encounter { get; }
    public BaseItemTable Items { get; }
    public Func<ushort, ushort> Random { get; }
    public IFightController Controller { get; }
    public IFightGeometry Geometry { get; }
    public IFightEffects Effects { get; }
    public IFightMoves Moves { get; set; } = NoFightMoves.Instance;
    public IFightMap? Map => Geometry as IFightMap;
    public IFightSpells Spells { get; set; } = NoFightSpells.Instance;

    /// <summary>Recompute a combatant's derived stats (hands, attack bonus).</summary>
    public Action<EclCharacter>? Recalculate { get; set; }
    /// <summary>
    /// A Recalculate set by the front end replaces the default hand recalculation entirely.
    /// </summary>
    public void RecalculateStats(EclCharacter c)
    {
        if (Recalculate is { } r) { r(c); }
        else { MonsterAi.RecalcHands(this, c); }
    }
    public FightState State { get; } = new();

    /// <summary>The original's per-minute hook, at the end of each round.</summary>
    public Action? MinutePassed { get; set; }

    /// <summary>Notes on turns a controller left unfinished.</summary>
    public List<string> Diagnostics { get; } = [];

    /// <summary>
    /// Without a party this is a new empty list on every call, so anything added to it is lost.
    /// </summary>
    public List<EclCharacter> List => Memory.Party?.Members ?? [];

    public CombatRecord Record(EclCharacter c) => State.Record(c);

    /// <summary>Skips the question whether to fight on once the enemy is wiped out.</summary>
    public bool NoContinueQuestion { get; set; }

    public int Rounds { get; private set; }

    /// <summary>Battle-start code, deferred until rendering is set up; runs once at the start of Run.</summary>
    public Action? PendingStart { get; set; }

    /// <summary>Run rounds until one team is wiped out (or specials end the battle).</summary>
    public int Run(int maxRounds = 1000)
    {
        // Cleared before it runs, so it runs only once even if Run is entered again.
        if (PendingStart is { } pending) { PendingStart = null; pending(); }
        foreach (var c in List)
        {
            var record = Record(c);
            if (Encounter.NotParty.Contains(c)) { record[19] = 1; }
        }
        FightRules.CountTeams(List, State);
        // If a team is already empty, Round is never called and the result is the rounds already
        // counted.
        var done = State.TeamCount[0] == 0 || State.TeamCount[1] == 0;
        // Rounds is never reset, so a later Run call on the same fight gets only what is left of
        // the cap.
        while (!done && Rounds < maxRounds)
        {
            Round(out done);
            Rounds++;
        }
        return Rounds;
    }

    public void Round(out bool done)
    {
        FightRules.CountTeams(List, State);
        foreach (var c in List)
        {
            FightRules.BeginRound(c, Record(c), State, Items, Memory, Random, Effects);
        }
        // Written after every creature's round setup and before the first turn.
        Memory.Write(FightRules.SurpriseCell, 0);

        // Ends only when no creature has a positive initiative; each turn must lower its actor's
        // initiative or mark a delay.
        while (NextCreature() is { } actor)
        {
            Turn(actor);
        }
        EndOfRound(out done);
    }

    public EclCharacter? NextCreature()
    {
        var list = List;
        var turn = CombatRules.NextCreature(list.Select(c => Record(c).InitiativeValue).ToList(),
            () => FightRules.Dice(Random, 1, 100));
        // The index refers to the list read just above.
        return turn is { } index ? list[index] : null;
    }

    public void Turn(EclCharacter c)
    {
        var record = Record(c);
        // Resets the per-turn counters: the attack count and direction sum that
        // NoteAttackDirection adds to, and the guard flag that Guard sets.
        record[15] = 0;
        record[18] = 0;
        record[7] = 0;
        // turn-start effects
        Effects.Trigger(7, c, State);
        // Turn-start effects run even for creatures that cannot act; those return here without
        // becoming current and without TurnEnded.
        if (record.InitiativeValue <= 0) { return; }
        // Lowered before acting, so an initiative of 20 seen after Act was set during the turn and
        // is accepted as it stands.
        if (record.InitiativeValue == 20) { record.InitiativeValue = 19; }
        State.Current = c;
        RecalculateStats(c);
        TurnStarted?.Invoke(c);
        // character turn effects
        Effects.Trigger(15, c, State);
        // Rechecked because the turn effects can take away the creature's actions.
        if (record.InitiativeValue > 0)
        {
            // Delay and Postpone set this; without one of them, a positive initiative left by the
            // controller is ended below.
            _delayed = false;
            Controller.Act(this, c, c[CombatRules.AutoCombat] != 0);
            if (record.InitiativeValue > 0 && !_delayed && record.InitiativeValue != 20)
            {
                Diagnostics.Add($"controller left {c.Name} with initiative {record.InitiativeValue}; actions ended");
                // Ending actions here lets the round's turn loop finish.
                FightRules.EndActions(record);
            }
        }
        TurnEnded?.Invoke(c);
    }

    private bool _delayed;

    public void EndOfRound(out bool done)
    {
        // Runs before the round counter advances.
        MinutePassed?.Invoke();
        State.RoundCounter++;
        FightRules.UpdateHostileHpPercent(List, State);
        foreach (var c in List)
        {
            FightRules.EndOfRoundCreature(c, State, Effects);
        }
        // Bandage is only consulted when a dying handler is set, and the handler fires only when
        // Bandage returns something.
        if (PartyMemberDying is { } dying && FightMenu.Bandage(this, false) is not null) { dying(); }
        FightRules.CountTeams(List, State);
        RoundViewRedrawn?.Invoke();
        // Kept false only when the party stands, the enemy is gone and the controller asks to go
        // on.
        done = State.TeamCount[0] == 0 || State.TeamCount[1] == 0;
        // FUN_00004bf0: with the enemy wiped out and the flags set, ask to fight on.
        if (State.TeamCount[0] > 0 && State.TeamCount[1] == 0 && !NoContinueQuestion
            && Controller.ContinueBattle())
        {
            done = false;
        }
    }

    /// <summary>Ends the creature's actions for this round.</summary>
    public void EndActions(EclCharacter c) => FightRules.EndActions(Record(c));

    /// <summary>GuardMode: spend all remaining actions to protect against incoming attacks.</summary>
    public void Guard(EclCharacter c)
    {
        FightRules.EndActions(Record(c));
        // Set after ending the actions; cleared again when this creature's next turn starts.
        Record(c)[7] = 1;
        Guarded?.Invoke(c);
    }

    /// <summary>Defensive halt: initiative 1, turns again this round at the back of the order.</summary>
    public void Delay(EclCharacter c)
    {
        // Initiative 1 keeps it in the order, behind everyone with a higher initiative.
        Record(c).InitiativeValue = 1;
        _delayed = true;
    }

    /// <summary>Set-initiative action: the combatant moves down its order to the given initiative.</summary>
    public void Postpone(EclCharacter c, sbyte initiative)
    {
        Record(c).InitiativeValue = initiative;
        _delayed = true;
    }

    /// <summary>Counts an attack on the defender and adds the attacker's direction relative to the defender's facing.</summary>
    public void NoteAttackDirection(EclCharacter attacker, EclCharacter defender)
    {
        var record = Record(defender);
        record[15]++;
        // The offset from the defender's facing, folded so both sides count alike: facing 2 with
        // an attacker at 7 gives 5, folded to 3.
        var direction = (Geometry.DirectionToward(defender, attacker) - record[9] + 8) % 8;
        if (direction > 4) { direction = 8 - direction; }
        record[18] = (byte)((record[18] + direction) % 8);
    }

    /// <summary>One simple attack with full accounting (used by tests and engine experiments).</summary>
    public FightRules.AttackOutcome Attack(EclCharacter attacker, EclCharacter defender,
        bool fromBehind = false, byte[]? ammo = null)
    {
        // Counted before MakeAttack, so on the third attack in a round the count reaches 3 and the
        // defender does not turn.
        NoteAttackDirection(attacker, defender);
        return MakeAttack(attacker, defender, fromBehind, ammo);
    }

    private void MissileFlight(EclCharacter attacker, EclCharacter defender, byte[] item)
    {
        State.Sound.BeginResident();
        State.Sound.Cue(SoundCue.MissileOut);
        // Both sounds play even when the flight cannot be drawn.
        if (State.Flight is { } arrow && Geometry is CombatMap map && map.OnMap(attacker) && map.OnMap(defender))
        {
            var (fx, fy) = map.Position(attacker);
            var (tx, ty) = map.Position(defender);
            // Item arrays too short for byte 46 use 0.
            arrow(FlightAnimation.Missile(fx, fy, tx, ty,
                item.Length > 46 ? item[46] : (byte)0, Geometry.DirectionToward(attacker, defender)));
        }
        State.Sound.Cue(SoundCue.MissileIn);
        State.Sound.EndResident();
    }

    public FightRules.AttackOutcome MakeAttack(EclCharacter attacker, EclCharacter defender,
        bool fromBehind = false, byte[]? ammo = null)
    {
        var record = Record(defender);
        var attackerRecord = Record(attacker);
        AttackStarting?.Invoke(attacker, defender);
        // The defender turns to face the attacker unless it was attacked often
        // this round or the attack comes from behind.
        if (record[15] < 3 && !fromBehind)
        {
            var facingBefore = record[9];
            // The defender turns first, so its facing is set before the attacker's pose.
            record[9] = (byte)Geometry.DirectionToward(defender, attacker);
            DefenderTurned?.Invoke(defender, facingBefore);
        }
        AttackPanel?.Invoke(attacker);
        attackerRecord[9] = (byte)Geometry.DirectionToward(attacker, defender);
        AttackPosed?.Invoke(attacker);
        attackerRecord.Other = defender;
        // Stands when the attacker has no attacks in either slot.
        var outcome = new FightRules.AttackOutcome(false, defender[FightRules.InPlay] == 0, true);
        // Read before any missile flight or rolls, for AttackMade.
        var before = defender[FightRules.Hp];
        // Both the launcher and the projectile fly.
        if (ammo is not null) { MissileFlight(attacker, defender, ammo); }
        var weapon = FightRules.Equipment(attacker, Items)[0];
        if (weapon is not null && weapon.Length > 46 && weapon[46] == 47) { MissileFlight(attacker, defender, weapon); }
        if (attacker[CreatureField.Attacks] > 0 || attacker[CreatureField.Attacks + 1] > 0)
        {
            // The attacker is made current only for the rolls, so an attack made outside its own
            // turn leaves the turn's creature current afterwards.
            var saved = State.Current;
            State.Current = attacker;
            outcome = FightRules.RollAttacks(attacker, defender, fromBehind, State, Items,
                Memory, Random, Effects, Geometry);
            if (defender[FightRules.InPlay] == 0
                && Geometry is CombatMap mapD && mapD.OnMap(defender))
            {
                // the defender's own descent, left on the final frame
                // when the front end does not play it
                mapD.Downed(defender, State, !State.FrontEndPlaysDowned);
            }
            // Spent ammunition is dropped only when attacks were rolled.
            if (ammo is not null) { FightRules.DropSpentWeapon(attacker, ammo, State, Encounter, Items); }
            RecalculateStats(attacker);   // remove_magic_immunity can end an attack-mode morph mid-round
            State.Current = saved;
        }
        if (outcome.ActionsDone) { FightRules.EndActions(attackerRecord); }
        AttackMade?.Invoke(attacker, defender, outcome, before);
        return outcome;
    }

    /// <summary>Round begins (initiative already set), per party member and per monster: combat window redraw.</summary>
    public Action<EclCharacter>? TurnStarted { get; set; }

    /// <summary>The fight's text panel after a round.</summary>
    public Action? RoundViewRedrawn { get; set; }

    /// <summary>A party member is dying and can be bandaged: checked after each round.</summary>
    public Action? PartyMemberDying { get; set; }

    /// <summary>Turn ends: per creature.</summary>
    public Action<EclCharacter>? TurnEnded { get; set; }

    /// <summary>A finished attack, with the defender's HP before it: the round-string replay (creature_behaviour.md).</summary>
    public Action<EclCharacter, EclCharacter, FightRules.AttackOutcome, int>? AttackMade { get; set; }

    /// <summary>A combatant's new fight panel: the panels, the delayed-display hook.</summary>
    public Action<EclCharacter>? PanelShown { get; set; }

    /// <summary>A character went on guard: redraw its status.</summary>
    public Action<EclCharacter>? Guarded { get; set; }

    /// <summary>A walking creature is about to be drawn at the given cell.</summary>
    public Action<EclCharacter, (int, int)>? StepDrawing { get; set; }

    /// <summary>A walking creature has been drawn at the given cell.</summary>
    public Action<EclCharacter, (int, int)>? StepDrawn { get; set; }

    /// <summary>A guarding character strikes a creature coming near.</summary>
    public Action<EclCharacter>? GuardAttacking { get; set; }

    /// <summary>The attacker's weapon is drawn on the hand (FUN_00025a48 via Attack): panels, status.</summary>
    public Action<EclCharacter>? AttackPanel { get; set; }

    /// <summary>The attack panel has a figure on it: the defender is aimed (FUN_00010918 into RedrawRangedAttack).</summary>
    public Action<EclCharacter, EclCharacter>? AttackStarting { get; set; }

    /// <summary>The defender is turned to face the attacker, with its former facing.</summary>
    public Action<EclCharacter, byte>? DefenderTurned { get; set; }

    /// <summary>The defender's figure when a throw keeps an aim going onto another cell.</summary>
    public Action<EclCharacter>? AimCellRedrawn { get; set; }

    /// <summary>The throw has left the character's cell again (move between rolls, off-field).</summary>
    public Action<EclCharacter>? AimEnded { get; set; }

    /// <summary>An attack ready to go: wield weapon, return to the pose panel (FUN_00012926, end of FUN_0001e1a6).</summary>
    public Action<EclCharacter>? AttackPosed { get; set; }

    /// <summary>The AI simulated a throw at the defender: the target attack panel with the throw aimed (FUN_00010608, end of FUN_0001e1a6).</summary>
    public Action<EclCharacter, EclCharacter>? AiAttackAimed { get; set; }

    /// <summary>The AI starts either walk: the hostile-withdrawal mover's outlines, panels and box emit (FUN_00010918).</summary>
    public Action<EclCharacter>? AiMoveStarting { get; set; }
}
