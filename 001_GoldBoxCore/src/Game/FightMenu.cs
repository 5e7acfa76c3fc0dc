using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// The player's creature's menu loop and its submenus: moving, aiming and attacking, casting, turning undead, the
/// Done and speed submenus, and handing the creature to the computer.
///
/// <see cref="Run"/> drives a creature's menu turn; <see cref="Perform"/> carries out a chosen <see cref="FightCommand"/>.
/// The chooser supplies every interactive decision, so the menu logic itself stays headless.
public sealed class FightMenu
{
    /// <summary>
    /// While the memory cell at this address holds anything but 0, Cast is left off the menu even
    /// for a creature with spells memorised.
    /// </summary>
    public const ushort NoMagicCell = 18917;
    /// <summary>
    /// Written as 1 once the player confirms an attack on an ally.
    /// </summary>
    public const ushort AttackedAlliesCell = 28211;
    /// <summary>
    /// `TRIGGER 1`, fired on the target before the attacker's trigger; a block here skips the
    /// attacker's trigger.
    /// </summary>
    public const int TriggerTargetDefender = 1;

    /// `TRIGGER 0`, the attacker's "attack target" trigger.
    public const int TriggerTargetAttacker = 0;

    /// How far the aim looks for candidates.
    public const int AimSearchRange = 127;

    /// The range value that stands for the readied weapon's own range.
    public const int RangeFromWeapon = 255;

    /// <summary>
    /// The limit is shared by every menu of this instance and never reset, so refusals in the main,
    /// Done, speed, aim and spell menus all add up.
    /// </summary>
    private const int MaxRejected = 1000;

    public static readonly CreatureRef SpellsFirst = (CreatureRef)CreatureField.SpellsMemorised;
    /// <summary>
    /// Inclusive upper bound, so 21 memorised-spell fields are scanned.
    /// </summary>
    public static readonly CreatureRef SpellsLast = CreatureField.SpellsMemorised + 20;
    public static readonly CreatureRef ItemCount = (CreatureRef)CreatureField.ItemCount;

    /// The eight step directions, clockwise from north.
    public static readonly (int X, int Y)[] Steps =
    {
        (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1),
    };

    public FightMenu(Fight fight, EclCharacter creature, IFightMenuChooser chooser, IFightController ai = null,
        IFightItemScreens screens = null, TurnUndeadTable turnTable = null)
    {
        Fight = fight;
        Creature = creature;
        Chooser = chooser;
        // Without a controller, Quick hands the creature to one that just ends its actions.
        Ai = ai ?? new EndActionsController();
        Screens = screens ?? NoFightItemScreens.Instance;
        TurnTable = turnTable;
    }

    public Fight Fight { get; }
    public EclCharacter Creature { get; }
    public IFightMenuChooser Chooser { get; }
    public IFightController Ai { get; }

    /// The screens the View and Use entries open.
    public IFightItemScreens Screens { get; }

    /// The turn-undead outcome table handed to the turning attempt.
    public TurnUndeadTable TurnTable { get; }

    /// The creature's combat record: `[0]` the spell begun last round, `[1]` casting allowed, `[6]` movement left in
    /// half squares, `[9]` facing, `[14]` cleared by bandaging, `[17]` bars turning undead, `[19]` bars bandaging.
    public CombatRecord Record => Fight.Record(Creature);

    /// The creature's weapon sets; without them Fire is never offered and no set is swapped.
    public WeaponSets WeaponSets { get; init; }

    /// Whether the hidden Gods Intervene command works.
    public bool CheatEnabled { get; init; }

    /// The game speed the speed submenu changes; 0 fastest, 9 slowest.
    public byte GameSpeed { get; set; }

    /// Refused choices so far; at <see cref="MaxRejected"/> the creature's actions end.
    public int Rejected { get; private set; }

    /// The spell begun last round while it is being cast, else 0.
    public int BegunSpell { get; private set; }

    private void Notice(FightNotice n, EclCharacter who = null)
        => Chooser.Notice(n, who);

    /// A creature's menu turn. A creature out of play just ends its actions; a spell begun last round is cast now and
    /// ends them; otherwise the menu repeats until a command ends the turn.
    public void Run()
    {
        var actor = Creature;
        if (actor[FightRules.InPlay] == 0)
        {
            Fight.EndActions(actor);
            return;
        }

        var record = Record;
        // Record `[0]` is cleared before casting, so a spell begun last round is cast once even if
        // casting throws or reenters the menu.
        if (record[0] > 0)
        {
            int spell = record[0];
            record[0] = 0;
            BegunSpell = spell;
            try
            {
                CastNow(spell, begun: true);
            }
            finally
            {
                BegunSpell = 0;
            }

            Fight.EndActions(actor);
            return;
        }

        var done = false;
        while (!done)
        {
            // Fired on every pass before the rows are built, so the trigger's effects show in the
            // rows listed.
            Fight.Effects.Trigger(15, actor, Fight.State);
            var entries = Entries();
            FightCommand cmd;
            // A refused choice re-asks with the same rows; a bail-out leaves the turn with actions
            // already ended by Reject.
            while (!Accepted(cmd = Chooser.Choose(this, entries), entries))
            {
                if (Reject())
                {
                    return;
                }
            }

            done = Perform(cmd);
        }
    }

    /// Counts a refused choice. After <see cref="MaxRejected"/> of them the creature's actions end with a diagnostic,
    /// so a chooser that keeps picking hidden entries cannot hang the round. Returns true when the loop must bail.
    private bool Reject()
    {
        // The 1000th refusal is the first to bail; the 999 before it only re-ask.
        if (++Rejected < MaxRejected)
        {
            return false;
        }

        Fight.Diagnostics.Add($"menu chooser kept choosing hidden entries for {Creature.Name}; actions ended");
        Fight.EndActions(Creature);
        return true;
    }

    /// The hidden keyboard commands are always accepted; the others only while listed.
    private static bool Accepted(FightCommand cmd, IReadOnlyList<FightCommand> entries)
        => (int)cmd >= (int)FightCommand.ToggleQuickMagic || entries.Contains(cmd);

    /// The rows the menu displays, in order.
    public IReadOnlyList<FightCommand> Entries()
    {
        var actor = Creature;
        var record = Record;
        var rows = new List<FightCommand>();
        // Record `[6]` is in half squares; Move (below) zeroes anything under a whole square, so
        // one half square left hides this row.
        if (record[6] > 0)
        {
            rows.Add(FightCommand.Move);
        }

        rows.Add(FightCommand.View);
        rows.Add(FightCommand.Aim);
        if (WeaponSets is { } sets && sets.FireOffered(Fight, actor))
        {
            rows.Add(FightCommand.Fire);
        }

        if (actor[ItemCount] > 0)
        {
            rows.Add(FightCommand.Use);
        }

        var knows = false;
        // One memorised spell in any slot is enough.
        for (CreatureRef f = SpellsFirst; f.Index <= SpellsLast.Index; f += 1)
        {
            if (actor[f] > 0)
            {
                knows = true;
            }
        }

        if (knows && record[1] != 0 && Fight.Memory.Read(NoMagicCell) == 0)
        {
            rows.Add(FightCommand.Cast);
        }

        // Read as signed, so a stored 128 to 255 counts as no cleric level.
        if ((sbyte)actor[TurnUndead.ClericLevel] > 0 && record[17] == 0)
        {
            rows.Add(FightCommand.Turn);
        }

        rows.Add(FightCommand.Quick);
        rows.Add(FightCommand.Done);
        return rows;
    }

    /// Every hostile creature is taken out of play and killed, and every creature's actions end.
    public static void GodsIntervene(Fight fight)
    {
        foreach (var c in fight.List)
        {
            if (c[FightRules.Hostile] == 1)
            {
                c[FightRules.InPlay] = 0;
                // Status 6 is what this command sets for a killed creature; the map icon is
                // cleared as well.
                c[FightRules.Status] = 6;
                fight.Map?.ClearIconSize(c);
            }

            // Every creature's actions end, hostile or not, so the round finishes.
            fight.EndActions(c);
        }
    }

    /// A routine hooked over the player's entries; it receives the chosen command instead of the built-in handling.
    internal System.Func<FightCommand, bool> SubRoutine { get; set; }

    /// Carries out one menu command, redrawing as it goes. Returns true when the creature's menu turn ends.
    public bool Perform(FightCommand cmd)
    {
        var actor = Creature;
        // A hooked sub-routine replaces the Move, View, Aim, Use, Cast, Turn and Done entries.
        var sub = SubRoutine;
        switch (cmd)
        {
            case FightCommand.Move:
                return sub != null ? sub(cmd) : Move();

            case FightCommand.View:
            {
                var done = sub != null ? sub(cmd) : Screens.View(Fight, actor, this);
                // The screen may have changed the equipment.
                FightRules.RecalcAttacksLeft(actor, Record, Fight.Items, Fight.State, Fight.Effects);
                return done;
            }

            case FightCommand.Aim:
                if (sub == null)
                {
                    // A hooked routine skips the melee swap as well as the built-in aim.
                    MeleeSetIfCornered();
                }

                return sub != null ? sub(cmd) : Aim();

            case FightCommand.Fire:
                // Ready the missile weapon, then aim.
                return WeaponSets is { } fireSets && fireSets.ReadyMissile(Fight, actor) && Aim();

            case FightCommand.Use:
            {
                var done = sub != null ? sub(cmd) : Screens.Use(Fight, actor, this);
                FightRules.RecalcAttacksLeft(actor, Record, Fight.Items, Fight.State, Fight.Effects);
                return done;
            }

            case FightCommand.Cast:
                return sub != null ? sub(cmd) : Cast();

            // A turning attempt ends the creature's actions.
            case FightCommand.Turn:
                if (sub != null)
                {
                    sub(cmd);
                }
                else
                {
                    TurnUndead.Run(Fight, actor, TurnTable, Notice);
                }

                // Actions end after the attempt whether a hooked routine or the built-in turning
                // ran.
                Fight.EndActions(actor);
                return true;

            // The computer takes the creature over and acts for it now.
            case FightCommand.Quick:
                MakeQuick(Fight, actor);
                Ai.Act(Fight, actor, auto: true);
                return true;

            case FightCommand.Done:
                return sub != null ? sub(cmd) : DoneMenu();

            // The hidden keyboard commands.
            case FightCommand.ToggleQuickMagic:
                Fight.State.QuickMagic = !Fight.State.QuickMagic;
                Notice(Fight.State.QuickMagic ? FightNotice.QuickMagic : FightNotice.NoQuickMagic);
                return false;

            case FightCommand.PartyToManual:
                foreach (var c in Fight.List)
                {
                    // Only creatures with Npc below 128 drop to manual; the rest keep their
                    // control.
                    if (c[CombatRules.Npc] < 128)
                    {
                        c[CombatRules.AutoCombat] = 0;
                    }
                }

                return false;

            // Initiative 20, and every creature under the computer's control.
            case FightCommand.AllQuick:
                // Only the acting creature's initiative is set; the others are just put under
                // computer control.
                Record.InitiativeValue = 20;
                foreach (var c in Fight.List)
                {
                    MakeQuick(Fight, c);
                }

                return true;

            case FightCommand.GodsIntervene:
            {
                if (!CheatEnabled)
                {
                    Notice(FightNotice.DoesNotWork);
                    return false;
                }

                Notice(FightNotice.GodsIntervene);
                GodsIntervene(Fight);
                return true;
            }

            default:
                return false;
        }
    }

    /// The Done submenu's rows: Guard unless a ranged weapon that cannot be thrown is readied, Bandage while an ally
    /// needs it.
    public IReadOnlyList<DoneCommand> DoneEntries()
    {
        var list = new List<DoneCommand>();
        // Guard is hidden only for a ranged weapon that cannot be thrown, the same case in which
        // stepping into a foe is refused.
        if (!FightRules.HasRangedWeapon(Creature, Fight.Items) || FightRules.HasThrowableWeapon(Creature, Fight.Items))
        {
            list.Add(DoneCommand.Guard);
        }

        list.Add(DoneCommand.Delay);
        list.Add(DoneCommand.Quit);
        // A probe: with false the first dying ally is found but not bandaged.
        if (Bandage(Fight, false) != null)
        {
            list.Add(DoneCommand.Bandage);
        }

        list.Add(DoneCommand.Speed);
        list.Add(DoneCommand.Exit);
        return list;
    }

    /// Guard, delay, quit or bandage, which end the actions, or change speed and choose again; Exit returns to the
    /// main menu without ending the actions.
    public bool DoneMenu()
    {
        var actor = Creature;
        var entries = DoneEntries();
        while (true)
        {
            var pick = Chooser.ChooseDone(this, entries);
            if (!entries.Contains(pick))
            {
                // At the limit Reject has already ended the actions, so the turn is reported over.
                if (Reject())
                {
                    return true;
                }

                continue;
            }

            switch (pick)
            {
                case DoneCommand.Guard:
                    Fight.Guard(actor);
                    return true;
                case DoneCommand.Delay:
                    Fight.Delay(actor);
                    return true;
                case DoneCommand.Quit:
                    Fight.EndActions(actor);
                    return true;
                case DoneCommand.Bandage:
                    if (Bandage(Fight, bandage: true) is { } healed)
                    {
                        Notice(FightNotice.Bandaged, healed);
                    }

                    Fight.EndActions(actor);
                    return true;
                case DoneCommand.Speed:
                    SpeedMenu();
                    // Speed returns here to choose again; the rows are not rebuilt because speed
                    // changes none of them.
                    continue;
            }

            // Only Exit gets here; false makes Run rebuild and show the main menu.
            return false;
        }
    }

    /// Slower is listed while the speed is below 9, Faster while above 0; the menu repeats until Exit.
    private void SpeedMenu()
    {
        while (true)
        {
            var options = new List<SpeedCommand>();
            // Listing Slower only below 9 and Faster only above 0 keeps GameSpeed within 0 to 9,
            // so the byte never wraps.
            if (GameSpeed < 9)
            {
                options.Add(SpeedCommand.Slower);
            }

            if (GameSpeed > 0)
            {
                options.Add(SpeedCommand.Faster);
            }

            options.Add(SpeedCommand.Exit);
            var choice = Chooser.ChooseSpeed(this, GameSpeed, options);
            if (!options.Contains(choice))
            {
                if (Reject())
                {
                    return;
                }

                continue;
            }

            if (choice == SpeedCommand.Slower)
            {
                GameSpeed++;
            }
            else if (choice == SpeedCommand.Faster)
            {
                GameSpeed--;
            }
            else
            {
                return;
            }
        }
    }

    /// The first friendly dying creature whose record `[19]` does not bar bandaging; with <paramref name="bandage"/> it
    /// is bandaged (status 4, record `[14]` cleared). The caller prints the message.
    public static EclCharacter Bandage(Fight fight, bool bandage)
    {
        EclCharacter healed = null;
        foreach (var c in fight.List)
        {
            // Only the first match is taken and, with bandage, changed; later dying allies are
            // left alone.
            if (fight.Record(c)[19] == 0 && c[FightRules.Hostile] == 0 &&
                c[FightRules.Status] == 5 && healed == null)
            {
                healed = c;
                if (bandage)
                {
                    c[FightRules.Status] = 4;
                    fight.Record(c)[14] = 0;
                }
            }
        }

        return healed;
    }

    /// Puts C under the computer's control and drops its opponent if that one is on its own side.
    public static void MakeQuick(Fight fight, EclCharacter c)
    {
        c[CombatRules.AutoCombat] = 1;
        var record = fight.Record(c);
        var other = record.Other;
        // Equal Hostile values mean the opponent is on the same side, so the computer would not
        // keep an ally as its target.
        if (other != null && other[FightRules.Hostile] == c[FightRules.Hostile])
        {
            record.Other = null;
        }
    }

    /// The player's movement. Each pass asks for a direction, Escape (back to the starting square and facing) or
    /// Return. Stepping into a creature attacks it, stepping off the map flees once confirmed. Returns true when the
    /// creature's actions are over.
    public bool Move()
    {
        var actor = Creature;
        var record = Record;
        // The movement left and the facing at the start, restored by Escape.
        byte startMovement = record[6];
        byte startFacing = record[9];
        var map = Fight.Map;
        var start = map?.Position(actor);

        var done = false;
        var input = new MoveInput(8);
        // Needs at least a whole square (two halves); the chooser is shown whole squares, e.g. 7
        // halves shows 3.
        while (record[6] > 1 && input != MoveInput.Return && input != MoveInput.Escape)
        {
            input = Chooser.ChooseMove(this, record[6] >> 1);
            if (input == MoveInput.Escape)
            {
                // Retreat to the same square and facing as the start.
                record[6] = startMovement;
                // With no map nothing is moved back and the turn goes on; a failed placement back
                // ends the menu turn.
                done = start is (int sx, int sy) && !map.Place(actor, sx, sy);
                record[9] = startFacing;
            }
            else if (input.IsDirection)
            {
                int index = input.Direction;
                // Facing is taken before stepping, so a blocked step or an attack still turns the
                // creature.
                record[9] = (byte)index;
                EclCharacter foe = null;
                var offMap = false;
                if (map != null)
                {
                    var (x, y) = map.Position(actor);
                    int tx = x + Steps[index].X, ty = y + Steps[index].Y;
                    foe = map.At(tx, ty);
                    // Off-map is tested only for an empty target square.
                    offMap = foe == null && map.IsOffMap(tx, ty);
                }

                // The creature's own square is ignored, so the step is tried as a normal move.
                if (foe != null && foe != actor)
                {
                    AttackByMove(foe, ref done);
                }
                else if (offMap)
                {
                    if (Chooser.ConfirmFlee(this))
                    {
                        // The step takes the creature off the map before its actions end.
                        Fight.Moves.Step(Fight, actor, index);
                        Fight.EndActions(actor);
                        done = true;
                    }
                    else
                    {
                        // A refused flight keeps the loop going with movement unchanged.
                        done = false;
                    }
                }
                else if (Fight.Moves.Step(Fight, actor, index) == StepResult.Blocked)
                {
                    Notice(FightNotice.Blocked);
                }
                else if (actor[FightRules.InPlay] == 0 || FightRules.IsHelpless(actor))
                {
                    Fight.EndActions(actor);
                    done = true;
                }
            }
        }

        // Less than a whole square left counts as none.
        if (record[6] < 2)
        {
            // A single half square left is dropped, e.g. 1 becomes 0, so Move disappears from the
            // menu.
            record[6] = 0;
        }

        return done;
    }

    /// Stepping into a creature attacks it in melee: a missile weapon in hand gives way to a melee set first, and a
    /// ranged weapon that cannot be thrown refuses the attack.
    public void AttackByMove(EclCharacter defender, ref bool done)
    {
        var actor = Creature;
        if (WeaponSets is { } sets && WeaponSets.MissileInHand(Fight.Items, actor))
        {
            // Swapping first means the ranged check below sees the melee set.
            sets.ReadyMelee(Fight, actor);
        }

        if (FightRules.HasRangedWeapon(actor, Fight.Items) && !FightRules.HasThrowableWeapon(actor, Fight.Items))
        {
            Notice(FightNotice.NotWithThatWeapon);
            // Refused attacks leave `done` as the caller set it.
            return;
        }

        if (!CanAttack(defender))
        {
            return;
        }

        // The opponent is recorded before the sweep attempt, so it stays set even when the attack
        // is swept.
        Record.Other = defender;
        if (SweepAttack.Try(Fight, actor, defender, Notice))
        {
            done = true;
            return;
        }

        done = Fight.Attack(actor, defender, fromBehind: false, ammo: null).ActionsDone;
    }

    /// An attack on an ally must be confirmed; once confirmed, allies count as attacked, every active party member
    /// turns hostile and the teams are counted again. A creature under the computer's control never asks.
    public bool CanAttack(EclCharacter defender)
    {
        var actor = Creature;
        // A defender on the enemy side, or an attacker under computer control, attacks without
        // being asked.
        if (FightSearch.EnemySide(defender) == actor[FightRules.Hostile] || actor[CombatRules.AutoCombat] != 0)
        {
            return true;
        }

        if (!Chooser.ConfirmAttackAlly(this, defender))
        {
            return false;
        }

        Fight.Memory.Write(AttackedAlliesCell, 1);
        foreach (var c in Fight.List)
        {
            // Only creatures with status 0 and Npc above 127 change side.
            if (c[FightRules.Status] == 0 && c[CombatRules.Npc] > 127)
            {
                c[FightRules.Hostile] = 1;
                // New allegiance, so any old opponent link goes.
                Fight.Record(c).Other = null;
            }
        }

        // Teams are recounted after the side change so the fight's tallies match.
        FightRules.CountTeams(Fight.List, Fight.State);
        return true;
    }

    /// The readied weapon's range: field 12 of its base item, stored one more; no weapon, 0 or 255 give 1.
    public static int AimRange(EclCharacter c, BaseItemTable items)
    {
        var weapon = FightRules.Equipment(c, items)[0];
        // The byte cast wraps a stored 0 to 255; e.g. stored 6 gives range 5, stored 1 gives 0 and
        // stored 0 gives 255, both of which become 1.
        byte max = weapon != null ? (byte)(items[weapon[46], 12] - 1) : (byte)1;
        return max is 0 or 255 ? 1 : max;
    }

    /// Fires the target's trigger and, unless it blocked, the attacker's with the target as its opponent; false when
    /// either blocked. A creature may always target itself, and nobody targets an empty cell.
    public static bool Targetable(Fight fight, EclCharacter attacker, EclCharacter target)
    {
        if (target == null)
        {
            return false;
        }

        if (target == attacker)
        {
            return true;
        }

        var state = fight.State;
        // Cleared first so an earlier block does not carry over; the triggers set it to block.
        state.TargetBlocked = 0;
        fight.Effects.Trigger(TriggerTargetDefender, target, state);
        if (state.TargetBlocked == 0)
        {
            var record = fight.Record(attacker);
            var stand = record.Other;
            // The attacker's trigger sees the target as its opponent only while it runs; the
            // previous opponent is put back after.
            record.Other = target;
            fight.Effects.Trigger(TriggerTargetAttacker, attacker, state);
            record.Other = stand;
        }

        return state.TargetBlocked == 0;
    }

    /// Whether the candidate may be attacked: in range, not the attacker, and for a ranged weapon with ammunition and
    /// no enemy adjacent unless the weapon can be thrown.
    public bool TargetOffered(EclCharacter candidate, int range)
    {
        var actor = Creature;
        if (Fight.Geometry.Distance(actor, candidate) > range)
        {
            return false;
        }

        if (candidate == actor)
        {
            return false;
        }

        if (!FightRules.HasRangedWeapon(actor, Fight.Items))
        {
            return true;
        }

        // A ranged weapon without ammunition offers no target, even adjacent ones.
        if (!FightRules.FindRangedAmmo(actor, Fight.Items, out _))
        {
            return false;
        }

        return FightSearch.EnemiesNear(Fight, actor, 1).Count == 0 || FightRules.HasThrowableWeapon(actor, Fight.Items);
    }

    /// Aims and attacks at the readied weapon's range.
    public bool Aim() => AimAt(RangeFromWeapon, attack: true, squareMode: false, out _, out _);

    /// A missile weapon in hand with an enemy adjacent gives way to a melee set.
    private void MeleeSetIfCornered()
    {
        var actor = Creature;
        if (WeaponSets is { } sets && GoldBox.Core.Game.WeaponSets.MissileInHand(Fight.Items, actor) &&
            FightSearch.EnemiesNear(Fight, actor, 1).Count > 0)
        {
            sets.ReadyMelee(Fight, actor);
        }
    }

    /// Picks a target among the creatures nearby. Attack mode also confirms the target and attacks it.
    /// `squareMode`: spell aiming at a square rather than a creature; empty squares are accepted too.
    private bool AimAt(int range, bool attack, bool squareMode, out EclCharacter result, out (int X, int Y)? square)
    {
        var found = AimLoop(range, attack, squareMode, out result, out square);
        if (attack)
        {
            Fight.AimEnded?.Invoke(Creature);
        }

        return found;
    }

    /// The candidate walk of <see cref="AimAt"/>.
    private bool AimLoop(int range, bool attack, bool squareMode, out EclCharacter result, out (int X, int Y)? square)
    {
        var actor = Creature;
        result = null;
        square = null;
        // Any other range is cut to a byte, e.g. 300 becomes 44; 0 and 255 then fall back to 1.
        range = range == RangeFromWeapon ? AimRange(actor, Fight.Items) : (byte)range;
        if (range is 0 or RangeFromWeapon)
        {
            range = 1;
        }

        var candidates = FightSearch.Nearby(Fight, actor, AimSearchRange);
        if (candidates.Count == 0)
        {
            return false;
        }

        var index = 0;
        // Direction of the last shift; skipping untargetable candidates follows it.
        var direction = 1;
        var skipped = 0;
        var found = false;
        while (true)
        {
            var candidate = candidates[index];
            if (!Targetable(Fight, actor, candidate))
            {
                // Give up after one full sweep without a targetable candidate.
                if (++skipped > candidates.Count)
                {
                    return found;
                }

                // Skipping keeps the direction the player last moved in, so Prev skips backwards.
                index = Wrap(index + direction, candidates.Count);
                continue;
            }

            skipped = 0;
            // Spell aiming only checks distance; attack aiming also checks ammunition and adjacent
            // enemies.
            var offered = attack ? TargetOffered(candidate, range) : Fight.Geometry.Distance(actor, candidate) <= range;
            var view = new AimView(candidate, Fight.Geometry.Distance(actor, candidate), range, offered) { Attack = attack };
            switch (Chooser.ChooseAim(this, view))
            {
                case AimKey.Next:
                    direction = 1;
                    index = Wrap(index + 1, candidates.Count);
                    AimFlight(candidate, candidates[index]);
                    continue;
                case AimKey.Prev:
                    direction = -1;
                    index = Wrap(index - 1, candidates.Count);
                    AimFlight(candidate, candidates[index]);
                    continue;
                case AimKey.Target:
                    if (!view.TargetOffered)
                    {
                        // Picking a target that is not offered counts against the refusal limit.
                        if (Reject())
                        {
                            return true;
                        }

                        continue;
                    }

                    if (!attack)
                    {
                        result = candidate;
                        square = Fight.Map is { } m && m.OnMap(candidate) ? m.Position(candidate) : null;
                        Fight.AimCellRedrawn?.Invoke(candidate);
                        return true;
                    }

                    found = TargetAttack(candidate);
                    Fight.AimCellRedrawn?.Invoke(candidate);
                    if (found)
                    {
                        return true;
                    }

                    // A cancelled attack searches again.
                    candidates = FightSearch.Nearby(Fight, actor, AimSearchRange);
                    if (candidates.Count == 0)
                    {
                        return false;
                    }

                    index = index >= candidates.Count ? 0 : index;
                    continue;
                case AimKey.Manual:
                    break;
                default:
                    // Any other key ends the aim with nothing picked.
                    return found;
            }

            // Manual aiming starts from the current candidate.
            found = Manual(candidate, range, attack, squareMode, out result, out square);
            if (found)
            {
                return true;
            }

            // Rebuilt after manual aiming for the same reason as after a cancelled attack.
            candidates = FightSearch.Nearby(Fight, actor, AimSearchRange);
            if (candidates.Count == 0)
            {
                return false;
            }

            index = index >= candidates.Count ? 0 : index;
        }
    }

    /// A shift off either end of the list lands on the other.
    private static int Wrap(int i, int n) => ((i % n) + n) % n;

    /// Animates the aim cursor's step between two creatures on the map.
    private void AimFlight(EclCharacter from, EclCharacter to)
    {
        // No animation when no flight handler is set or either creature is off the map.
        if (Fight.State.Flight is not { } flight || Fight.Map is not { } map || !map.OnMap(from) || !map.OnMap(to))
        {
            return;
        }

        var (fromX, fromY) = map.Position(from);
        var (toX, toY) = map.Position(to);
        flight(FlightAnimation.AimCursor(fromX, fromY, toX, toY));
    }

    /// Aims a spell cast from an item and hands the pick to the spell engine; false when aiming was given up.
    public bool PickForItem(int spell)
    {
        if (Fight.Spells is not FightSpells spells)
        {
            return false;
        }

        // Aiming repeats until it succeeds, the player confirms giving up, or the refusal limit is
        // hit.
        do
        {
            var (ok, targets, square) = AimSpell(spell);
            if (ok)
            {
                return spells.Pick(Fight, Creature, spell, targets, square);
            }
        }
        while (!Chooser.ConfirmAbortSpell(this) && !Reject());

        return false;
    }

    /// Manual aiming: the cursor steps one square at a time from <paramref name="start"/>. A square in line of sight
    /// and in range holding a targetable creature may be picked, in square mode an empty one too. Returns whether a
    /// pick was made, with `result` and `square` set to it.
    public bool Manual(EclCharacter start, int range, bool attack, bool squareMode, out EclCharacter result, out (int X, int Y)? square)
    {
        var actor = Creature;
        result = null;
        square = null;
        if (Fight.Geometry is not CombatMap map || !map.OnMap(start) || !map.OnMap(actor))
        {
            return false;
        }

        var (hx, hy) = map.Position(start);
        // Direction 8 is used on the first pass and after any input that is not a direction.
        var dir = 8;
        while (true)
        {
            // The cursor stays within columns 0 to 49 and rows 0 to 24.
            hx = Math.Clamp(hx + CombatTables.DirDx[dir], 0, 49);
            hy = Math.Clamp(hy + CombatTables.DirDy[dir], 0, 24);
            var (occ, sq) = map.Contents(hx, hy);
            var (ax, ay) = map.Position(actor);
            int cx = hx, cy = hy, keep = RangeFromWeapon;
            // Walks from the actor towards the cursor; `keep` comes back as the distance, halved
            // below, e.g. 14 becomes 7.
            var objective = map.WalkLine(ax, ay, ref cx, ref cy, ref keep);
            var direct = objective;
            keep >>= 1;
            EclCharacter pick = null;
            if (objective)
            {
                if (occ > 0)
                {
                    pick = map.SlotCreature(occ);
                }
                else if (sq == 0x1F)
                {
                    foreach (var body in map.Bodies)
                    {
                        // Several bodies on one square leave the last one found as the pick.
                        if (body != null && (byte)body.X == hx && (byte)body.Y == hy)
                        {
                            pick = body.Creature;
                        }
                    }
                }
            }

            // Out of range, or a square no one can pass.
            if ((byte)range < keep || map.Tables.Cost((byte)sq) == RangeFromWeapon)
            {
                objective = false;
            }

            if (pick != null)
            {
                if (!Targetable(Fight, actor, pick))
                {
                    objective = false;
                }

                if (attack)
                {
                    // In attack mode the actor itself and a body with no occupant cannot be
                    // attacked.
                    if (pick == actor || (occ == 0 && sq == 0x1F))
                    {
                        objective = false;
                    }
                    else if (FightRules.HasRangedWeapon(actor, Fight.Items))
                    {
                        if (!FightRules.FindRangedAmmo(actor, Fight.Items, out _))
                        {
                            objective = false;
                        }
                        else if (FightSearch.EnemiesNear(Fight, actor, 1).Count > 0 && !FightRules.HasThrowableWeapon(actor, Fight.Items))
                        {
                            objective = false;
                        }
                    }
                }
            }
            else if (!squareMode)
            {
                objective = false;
            }

            var input = Chooser.ChooseManual(this, new ManualView(hx, hy, pick, keep, range, objective, attack) { LineReached = direct });
            if (input == ManualInput.Target)
            {
                var ok = false;
                if (objective)
                {
                    result = pick;
                    square = (hx, hy);
                    ok = !attack || (pick != null && TargetAttack(pick));
                }

                if (!ok)
                {
                    // A refused or cancelled pick clears both outputs so the caller sees nothing
                    // picked.
                    result = null;
                    square = null;
                }

                return ok;
            }

            if (input == ManualInput.Exit)
            {
                return false;
            }

            dir = input.IsDirection ? input.Direction : 8;
        }
    }

    /// Confirms and carries out an attack on the picked target. A sweep attack ends the actions; a ranged weapon
    /// draws its ammunition, except a throwable one used on an adjacent target. False when the attack was not
    /// confirmed.
    public bool TargetAttack(EclCharacter target)
    {
        var actor = Creature;
        if (!CanAttack(target))
        {
            return false;
        }

        if (SweepAttack.Try(Fight, actor, target, Notice))
        {
            Fight.EndActions(actor);
            return true;
        }

        byte[] drawn = null;
        if (FightRules.HasRangedWeapon(actor, Fight.Items) && FightRules.FindRangedAmmo(actor, Fight.Items, out var ammo))
        {
            drawn = ammo;
            // A throwable weapon used on an adjacent target attacks without drawing ammunition.
            if (FightRules.HasThrowableWeapon(actor, Fight.Items) && Fight.Geometry.Distance(actor, target) == 1)
            {
                drawn = null;
            }
        }

        return Fight.Attack(actor, target, fromBehind: false, ammo: drawn).ActionsDone;
    }

    /// The combat spell list: a chosen spell is cast now, begun for a later round, or refused as a camp-only spell.
    public bool Cast()
    {
        var actor = Creature;
        var castable = Fight.Spells.Castable(Fight, actor);
        int spell;
        // No pick or a spell number of 0 or below goes back to the main menu without ending the
        // turn.
        if (Chooser.ChooseSpell(this, castable) is not { } picked || picked <= 0)
        {
            return false;
        }

        spell = picked;
        switch (FightSpells.CombatCastStep(Fight.Spells, Record, spell, out var delay))
        {
            case CombatCastOutcome.CastNow:
                CastNow(spell, begun: false);
                Fight.EndActions(actor);
                return true;

            case CombatCastOutcome.Begun:
                Notice(FightNotice.BeginsCasting, actor);
                // Begun spells are postponed by the delay from the cast step, and the next Run
                // casts them from record `[0]`.
                Fight.Postpone(actor, delay);
                return true;

            case CombatCastOutcome.CampOnly:
                Notice(FightNotice.CampOnlySpell);
                return false;

            default:
                return false;
        }
    }

    /// Aims the spell and casts it; a spell begun last round continues its casting instead.
    private void CastNow(int spell, bool begun)
    {
        var actor = Creature;
        bool ok;
        List<EclCharacter> targets;
        (int X, int Y)? square;
        while (true)
        {
            (ok, targets, square) = AimSpell(spell);
            if (ok)
            {
                break;
            }

            // Declining to give up aims again; the refusal limit returns without casting.
            if (!Chooser.ConfirmAbortSpell(this))
            {
                if (Reject())
                {
                    return;
                }

                continue;
            }

            break;
        }

        if (begun)
        {
            // A begun spell goes to ContinueCasting with whatever the aim gave, never to Cast or
            // CastOn.
            Fight.Spells.ContinueCasting(Fight, actor, spell, targets, square);
            return;
        }

        if (targets.Count > 1)
        {
            Fight.Spells.CastOn(Fight, actor, spell, targets);
        }
        else
        {
            Fight.Spells.Cast(Fight, actor, spell, targets.Count > 0 ? targets[0] : null, square);
        }
    }

    /// The spell's area (low nibble of its record) steers the targeting: 0 the caster, 15 one creature, 8 and up a
    /// square, else one to four creatures.
    public (bool Ok, List<EclCharacter> Targets, (int X, int Y)? Square) AimSpell(int spell)
    {
        var actor = Creature;
        // Spells that are not FightSpells are treated as area 0, so they always target the caster.
        int kind = Fight.Spells is FightSpells realtime ? realtime.Table[spell].Area & 0x0F : 0;
        var targets = new List<EclCharacter>();
        if (kind == 0)
        {
            return (true, targets, null); // self-targeted
        }

        var range = Fight.Spells.Range(Fight, actor, spell);
        (int X, int Y)? square = null;
        if (kind == 15) // one creature
        {
            if (AimOne(false, out _) is not { } pick)
            {
                return (false, targets, null);
            }

            targets.Add(pick);
            return (true, targets, null);
        }

        if (kind >= 8) // a square
        {
            var first = AimOne(true, out var done);
            // `square` is written by AimOne through the captured local, so it holds the square of
            // this aim.
            if (!done || square == null)
            {
                return (false, targets, null);
            }

            if (first != null)
            {
                targets.Add(first);
            }

            return (true, targets, square);
        }

        // One to four creatures.
        int picks = (kind & 3) + 1;
        while (picks > 0)
        {
            if (AimOne(false, out _) is not { } pick)
            {
                // An aim with no pick still uses up one of the picks.
                picks--;
                continue;
            }

            if (targets.Contains(pick))
            {
                // A duplicate uses up no pick but counts against the refusal limit; at the limit
                // the picks so far are kept.
                Notice(FightNotice.AlreadyTargeted, pick);
                if (!Reject())
                {
                    continue;
                }

                break;
            }

            targets.Add(pick);
            picks--;
        }

        return (targets.Count > 0, targets, null);

        EclCharacter AimOne(bool squareMode, out bool done)
        {
            done = AimAt(range, attack: false, squareMode, out var result, out square);
            // The aimed creature, or none, becomes the caster's opponent.
            Record.Other = result;
            return result;
        }
    }
}
