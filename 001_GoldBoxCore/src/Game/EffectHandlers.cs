/*
 * Runs the behaviour behind each effect a creature carries: an effect is a byte record in the
 * creature's Effects list, and its first byte chooses the handler. Trigger looks up a trigger
 * class in Classes and passes each listed id to TriggerEffect. TriggerEffect finds the record on
 * the creature, or for aura ids on someone in range, and hands it to CallHandler. CallHandler
 * works through its switch, then CallMoreHandlers, then CallHoldHandlers. Handlers talk to each
 * other only through the shared FightState (PendingDamage, AttackRoll, DamageFlags, Morale,
 * RateX2) and the EffectCells (SaveRoll, SaveType, PendingEffect, Lock, Spell, Other), so a caller
 * sets those cells before it triggers and reads them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The effect behaviours: each effect on a character is a 9-byte record whose
/// first byte picks one of these handlers (0 to 139).
///
/// A handler changes the fight's damage, chance to hit, save roll and target
/// state. Everything a handler reads or writes of the fight is in
/// <see cref="FightState"/>, and the attacks it must make go through the
/// <see cref="MakeAttack"/> of the attached fight.
/// </summary>
public sealed class EffectHandlers : IFightEffects
{
    /// <summary>The NPC byte that marks a charmed creature.</summary>
    public const byte AnimatedMember = 179;

    /// <summary>The default reach of handler 84's line of sight.</summary>
    public const int CharmGazeRangeResidue = 15960;

    /// <summary>
    /// The random source FightRules.Dice draws from through the Dice helper, so every roll the
    /// handlers make comes from here.
    /// </summary>
    private readonly Func<ushort, ushort> _random;
    /// <summary>
    /// Set only by Attach. While it is null, the handler attacks, the charm gaze and the lightning
    /// breath report a diagnostic and do nothing.
    /// </summary>
    private Fight? _attached;
    /// <summary>
    /// Keyed by reference, so two creatures with equal bytes keep separate entries. Each entry
    /// holds Thac0, Ac and AcRear in that order, as RecalculateStats first saw them while no
    /// Recalculate delegate was set.
    /// </summary>
    private readonly Dictionary<EclCharacter, byte[]> _baseline = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The fight every handler reads and writes through F. Trigger, Terrain and Attach replace it,
    /// and EclTrigger swaps it out for the length of one call.
    /// </summary>
    private FightState _fight = new();

    // -- the storage ------------------------------------------------------

    /// <summary>The living creatures in play.</summary>
    public Func<IReadOnlyList<EclCharacter>> List { get; set; } =
        () => Array.Empty<EclCharacter>();

    /// <summary>The creature whose turn is being worked out.</summary>
    public Func<EclCharacter?> CurrentCharacter { get; set; } = () => null;

    /// <summary>The effect handlers' own cells.</summary>
    public EffectCells Cells { get; } = new();

    /// <summary>
    /// What the dispatch could not be sure of, so the case is still the handful
    /// of lines it stands for rather than nothing at all.
    /// </summary>
    public List<string> Diagnostics { get; } = new();

    /// <summary>
    /// Stinking clouds keyed by caster and index. CloudGone drops a cloud from this list and lays
    /// the cells of the rest again.
    /// </summary>
    public List<StinkingCloud> Clouds {get;} = new();

    /// <summary>The reach handler 84's line of sight walks.</summary>
    internal int CharmGazeRange { get; set; } = CharmGazeRangeResidue;

    /// <summary>
    /// The random function is kept as given. Without name tables an empty EffectNameTables is made,
    /// and the name checks of handlers 18, 26, 47 and 48 then compare against its contents.
    /// </summary>
    public EffectHandlers(Func<ushort, ushort> random, EffectNameTables? names = null)
    {
        // Every dice roll of the handlers goes through this function, so a fixed sequence here
        // makes the outcomes repeatable.
        _random = random;
        Names = names ?? new EffectNameTables();
    }

    /// <summary>The name tables the handlers compare creatures with.</summary>
    public EffectNameTables Names { get; }

    /// <summary>
    /// True during a fight. Outside one the aura test finds everyone with the
    /// effect in range.
    /// </summary>
    public bool InCombat { get; set; }

    /// <summary>The map distances.</summary>
    public IFightGeometry? Geometry { get; set; }

    /// <summary>The item types the dispatch looks items up in.</summary>
    public BaseItemTable? Items { get; set; }

    /// <summary>The aura test - the combat map's answer.</summary>
    public IFightAuraRange? AuraRange { get; set; }

    /// <summary>The tile a creature stands on.</summary>
    public IFightTerrain? TerrainMap { get; set; }

    /// <summary>The creature leaving play.</summary>
    public Action<EclCharacter>? LeaveMap { get; set; }

    /// <summary>The recalculation of a creature's statistics.</summary>
    public Action<EclCharacter>? Recalculate { get; set; }

    /// <summary>What the handlers tell the player.</summary>
    public event Action<EclCharacter, EffectEvent>? Event;

    /// <summary>
    /// Binds the dispatch to a live fight, so that List and CurrentCharacter read the fight itself
    /// and handlers that act, such as MakeAttack, reach it through _attached.
    /// </summary>
    public void Attach(Fight fight)
    {
        // Both the state and the fight are stored, because Trigger may later swap _fight for
        // another state while _attached stays the same.
        _fight = fight.State;
        _attached = fight;
        InCombat = true;
        // The lambdas read fight.List and fight.State.Current at each call, so they follow the
        // fight as it changes instead of freezing the list from attach time.
        List = () => fight.List;
        CurrentCharacter = () => fight.State.Current;
        Geometry = fight.Geometry;
        Items = fight.Items;
        // The ??= keeps any aura test or terrain map set beforehand, and otherwise uses the
        // geometry only if it implements those interfaces.
        AuraRange ??= fight.Geometry as IFightAuraRange;
        TerrainMap ??= fight.Geometry as IFightTerrain;
    }

    /// <summary>
    /// Calls the delegate on every access, so a handler sees whoever is acting at the moment it
    /// runs.
    /// </summary>
    private EclCharacter? Current => CurrentCharacter();
    private FightState F => _fight;
    /// <summary>
    /// Count and sides are cast to byte here, so a value over 255 wraps before it reaches
    /// FightRules.Dice.
    /// </summary>
    private byte Dice(int count, int sides) => FightRules.Dice(_random, (byte)count, (byte)sides);
    /// <summary>
    /// Does nothing when there are no subscribers, so handlers emit without checking.
    /// </summary>
    private void Emit(EclCharacter c, EffectEvent e) => Event?.Invoke(c, e);
    /// <summary>
    /// Stores each distinct message once, however often the same gap is hit during a fight.
    /// </summary>
    private void Diag(string s)
    {
        if (!Diagnostics.Contains(s)) Diagnostics.Add(s);
    }

    /// <summary>The live entry points.</summary>
    public void Trigger(int trigger, EclCharacter c, FightState fight)
    {
        // The state is stored before anything else runs, so that the recalculation and every
        // handler this call reaches work on the fight passed in.
        _fight = fight;
        // Trigger 11 first restores the statistics (through the engine, or the baseline for
        // Thac0/Ac/AcRear). The class-11 handlers (33, 17, 30 and others) then change fresh values
        // instead of adding onto last round's changes.
        if (trigger == 11) RecalculateStats(c);

        // A trigger class that is not in Classes runs no handler; only the trigger-11
        // recalculation above can still take place.
        if (!Classes.TryGetValue(trigger, out var ids)) return;
        foreach (var id in ids) TriggerEffect(c, id);
    }

    /// <summary>
    /// The Length check keeps a short record from being indexed at byte 4. A record with a zero
    /// flag is dropped without its handler.
    /// </summary>
    public void Removed(EclCharacter c, byte[] effect)
    {
        // only effects flagged to call on removing get the handler run
        if (effect.Length > 4 && effect[4] != 0) CallHandler(effect[0], c, effect, true);
    }

    /// <summary>
    /// Replaces the fight state and runs TerrainCheck for one creature, for example as it steps
    /// onto a square.
    /// </summary>
    public void Terrain(EclCharacter c, FightState fight)
    {
        _fight = fight;
        TerrainCheck(c);
    }

    // -----------------------------------------------------------------
    // The dispatch and the effect storage
    // -----------------------------------------------------------------

    /// <summary>
    /// Looks for the effect on the character, or failing that - only for the
    /// auras - on anyone in range. One copy found in range stops the hunt.
    /// </summary>
    public void TriggerEffect(EclCharacter c, byte id)
    {
        // The creature's own copy comes first. When it has one, the aura search below is skipped
        // altogether.
        var node = FindEffect(c, id);
        bool toCall = node != null;

        // Only AuraEffects ids (21, 45, 46, 49) are looked for on others. Any other effect the
        // creature lacks runs nothing.
        if (!toCall && Array.IndexOf(AuraEffects, id) >= 0)
            foreach (var other in List())
            {
                if (toCall) break;                        // one is enough
                var found = FindEffect(other, id);
                if (found is null) continue;
                // node takes the copy found even when it then fails the range test; then toCall
                // stays false and the next creature is tried, so the handler's parameter always
                // comes from the copy that passed.
                node = found;
                // Outside a fight no range is asked: the first creature in List that carries the
                // effect is enough.
                if (!InCombat) { toCall = true; continue; }
                // the reach: 49 at 6, the others 1
                if (AuraRange is { } aura)
                    toCall = aura.InAuraRange(other, c, id == 49 ? 6 : 1);
                else
                    Diag($"[?] aura effect {id} in a fight needs the combat map's range test");
            }

        // The handler runs on c (the creature whose trigger fired) but with the record found, so
        // an aura's parameter comes from its bearer. Example: c lacks 49, an ally 4 squares off
        // has it, range 6 passes, and handler 49 runs for c with the ally's byte 3.
        if (toCall) CallHandler(id, c, node, false);
    }

    /// <summary>
    /// Returns the first matching record in list order. Zero-length entries are skipped instead of
    /// failing on e[0].
    /// </summary>
    public static byte[]? FindEffect(EclCharacter c, byte id) =>
        c.Effects.FirstOrDefault(e => e.Length > 0 && e[0] == id);

    /// <summary>
    /// Stores a new effect record: the id, the minutes, the parameter and the
    /// "on remove" flag.
    /// </summary>
    public static byte[] AddEffect(EclCharacter c, byte id, ushort minutes, byte param, bool onRemove)
    {
        // A 9-byte record: id, minutes split little-endian over bytes 1 and 2, parameter,
        // on-remove flag, and bytes 5 to 8 left at zero. Example: 14400 minutes is 0x3840, stored
        // as 0x40 then 0x38.
        var node = new byte[9];
        node[0] = id;
        node[1] = (byte)minutes;
        node[2] = (byte)(minutes >> 8);
        node[3] = param;
        node[4] = onRemove ? (byte)1 : (byte)0;
        // Appended with no check for an existing copy, so callers that want one copy per id look
        // first, as handlers 43, 44, 101 and AddEffectWithMessage do.
        c.Effects.Add(node);
        return node;
    }

    /// <summary>
    /// Removes the effect - calling the handler first when the record is
    /// flagged to do so.
    /// </summary>
    public void RemoveEffect(EclCharacter c, byte id, byte[]? node = null)
    {
        // With no record given, the first copy of the id is the one taken. A missing effect is
        // silently ignored.
        node ??= FindEffect(c, id);
        if (node is null) return;
        // The handler runs with removed = true while the record is still in Effects. Handlers that
        // put their own effect back (15, 43, 44, 50, 57, 62, 78, 102) use this call to renew
        // themselves unless Cells.Lock is set.
        if (node[4] != 0) CallHandler(id, c, node, true);
        // Matches by reference, so the exact record is dropped even when other copies with the
        // same bytes exist.
        var index = c.Effects.FindIndex(x => x == node);
        if (index >= 0) c.Effects.RemoveAt(index);
    }

    /// <summary>What a fallen creature drops.</summary>
    public void RemoveEffectsHp0(EclCharacter c)
    {
        // Each id in FightRules.DroppedEffects is removed once, so only its first copy goes, and
        // flagged records run their removal handlers as they go.
        foreach (var id in FightRules.DroppedEffects)
            RemoveEffect(c, id);
    }

    /// <summary>Removes every invisibility.</summary>
    public void RemoveInvisibility(EclCharacter c)
    {
        while (FindEffect(c, 25) is { } found) RemoveEffect(c, 25, found);
    }

    /// <summary>
    /// Adds an effect the way a spell or a monster gives it: the effect-added
    /// handlers may cancel it, a save cancels it when <paramref name="saveNegates"/>
    /// is 1, a longer or permanent copy replaces the one in place, and the
    /// message is told with <paramref name="text"/> as its wording.
    /// </summary>
    public bool AddEffectWithMessage(EclCharacter c, byte id, ushort minutes, byte param, bool onRemove,
        byte saveNegates, bool saved, EffectEvent? message = null, string? text = null)
    {
        // PendingEffect carries the id to the effect-added handlers of class 9 (105 to 125); any
        // of them can cancel it by zeroing the cell through Nullify.
        Cells.PendingEffect = id;
        Trigger(9, c, F);
        // && binds tighter than ||, so the effect fails when a handler cancelled it, or when the
        // save succeeded and saveNegates is 1.
        if (Cells.PendingEffect == 0 || saved && saveNegates == 1)
        {
            Emit(c, EffectEvent.Unaffected);
            return false;
        }

        var existing = FindEffect(c, id);
        if (existing is not null)
        {
            // Bytes 1 and 2 rebuild the remaining minutes written by AddEffect. Zero means the
            // copy in place is permanent.
            ushort left = (ushort)(existing[1] | (existing[2] << 8));
            // The old copy goes when the new one is longer than a timed old one, or when the new
            // one is permanent. Example: 10 left and 20 new replaces it; 10 left and 5 new leaves
            // it, and the new record is added next to it.
            if (left > 0 && minutes > left || minutes == 0) RemoveEffect(c, id, existing);
        }
        AddEffect(c, id, minutes, param, onRemove);

        if (text is not null)
        {
            // EffectText is readable by event handlers only for the length of this Emit; the
            // finally clears it even if a subscriber throws.
            EffectText = text;
            try { Emit(c, message ?? EffectEvent.EffectGained); }
            finally { EffectText = null; }
        }
        else if (message is { } m)
        {
            Emit(c, m);
        }
        return true;
    }

    /// <summary>The wording of the message being told, while it is told.</summary>
    public string? EffectText { get; private set; }

    /// <summary>
    /// Used by the self-renewing handlers to put their effect back with the on-remove flag set.
    /// Cells.Lock stops this, so a removal made under the lock ends the chain.
    /// </summary>
    private bool AddEffectIfNoLock(EclCharacter c, byte id, byte param, ushort minutes)
    {
        if (Cells.Lock != 0) return false;
        AddEffect(c, id, minutes, param, true);
        return true;
    }

    /// <summary>Cancels the pending damage and effect - any, or only <paramref name="id"/>.</summary>
    private void Nullify(byte id)
    {
        // An id of 0 cancels whatever is pending. Any other id cancels only when that effect is
        // the one being added, and the pending damage is cleared with it.
        if (id == 0 || Cells.PendingEffect == id)
        {
            F.PendingDamage = 0;
            Cells.PendingEffect = 0;
        }
    }

    // -----------------------------------------------------------------
    // The saving throws and the helpers the damage path shares
    // -----------------------------------------------------------------

    /// <summary>
    /// The d20 plus the save bonus plus <paramref name="modifier"/>, against
    /// the save of the type. A 1 is a failure and a 20 a success without asking.
    /// </summary>
    public bool SavingThrow(EclCharacter c, int type, int modifier)
    {
        // The raw d20 goes into Cells.SaveRoll first. A natural 1 or 20 returns before SaveType is
        // set and before trigger 12, so the save handlers do not run on those rolls.
        Cells.SaveRoll = Dice(1, 20);
        if (Cells.SaveRoll == 1) return false;
        if (Cells.SaveRoll == 20) return true;
        // Both the bonus and the modifier are read as signed bytes, so negative values lower the
        // roll. Example: 12 + 1 + (-2) = 11, and the save holds when the creature's save value for
        // the type is 11 or less.
        Cells.SaveRoll = (byte)(Cells.SaveRoll + (sbyte)c[SaveBonus] + (sbyte)(byte)modifier);
        Cells.SaveType = (byte)type;
        // The class-12 handlers (such as 8 and 9 adding 2, 33 taking 4, 111 and 125 setting 100
        // for type 0) change Cells.SaveRoll before the comparison below.
        Trigger(12, c, F);
        return c[Saves + (sbyte)(byte)type] <= Cells.SaveRoll;
    }

    /// <summary>
    /// The non-weapon damage - <paramref name="saveReduction"/> 1 nullifies it
    /// on a save, 2 halves it, anything else deals it whole.
    /// </summary>
    public void NonWeaponDamage(EclCharacter c, byte damage, byte saveReduction, bool saved)
    {
        // The raw damage goes into the shared cell so the damage-taken handlers of class 6 can
        // halve, lower or cancel it before the save is applied.
        F.PendingDamage = damage;
        Trigger(6, c, F);
        if (saved)
        {
            // Halving shifts right, so odd damage rounds down: 7 becomes 3.
            if (saveReduction == 1) F.PendingDamage = 0;
            else if (saveReduction == 2) F.PendingDamage = (byte)(F.PendingDamage >> 1);
        }
        // Damage brought to 0 by a handler or a save ends here with no message and no loss of the
        // casting.
        if (F.PendingDamage == 0) return;

        Emit(c, EffectEvent.NonWeaponDamage);
        FightRules.InflictDamage(c, F.PendingDamage, InCombat ? F : null);
        if (InCombat)
        {
            // In a fight the victim's combat record is touched: byte 1 is cleared, and a nonzero
            // byte 0 is treated as a casting in progress that the hit throws away.
            var rec = F.Record(c);
            rec[1] = 0;
            if (rec[0] > 0)               // an aimed casting is thrown away
            {
                Emit(c, EffectEvent.CastingLost);
                SpellLost?.Invoke(c, rec[0]);
                rec[0] = 0;
            }
        }
        // A creature still in play only gets the damage message. The fall below runs only when
        // InflictDamage has taken it out of play.
        if (c[InPlay] != 0) { Emit(c, EffectEvent.DamageDone); return; }

        Emit(c, EffectEvent.GoesDown);
        if (InCombat)
        {
            // Trigger 13 runs the going-down handlers (99, 100, 103, 75, 74). Handler 99 can bring
            // the creature back, which is why InPlay is checked again before LeaveMap.
            RemoveEffectsHp0(c);
            Trigger(13, c, F);
            if (c[InPlay] == 0) LeaveMap?.Invoke(c);
        }
        Emit(c, EffectEvent.GoesDownDone);
    }

    /// <summary>The casting thrown away (the caster and the spell).</summary>
    public Action<EclCharacter, byte>? SpellLost { get; set; }

    /// <summary>A status reaching a creature.</summary>
    public void InflictStatus(EclCharacter c, byte status, EffectEvent message)
    {
        // The message goes out even when the creature is already dead; only the status change is
        // skipped.
        Emit(c, message);
        var was = c[Status];
        // Statuses 6, 7 and 8 end the call, so a second killing blow does not run the drop and
        // trigger-13 steps again.
        if (was is 6 or 7 or 8) return;               // already dead

        c[Status] = status;
        c[InPlay] = 0;
        c[Hp] = 0;
        RemoveEffectsHp0(c);
        // As in NonWeaponDamage, a going-down handler may revive the creature, so LeaveMap runs
        // only if it is still out of play.
        Trigger(13, c, F);
        if (c[InPlay] == 0) LeaveMap?.Invoke(c);
        Emit(c, EffectEvent.StatusDone);
    }

    /// <summary>The levels the drain is stripping.</summary>
    public int DrainCount { get; private set; }

    /// <summary>
    /// The hit points of a creature whose status is one of the healable. Below
    /// the maximum with <paramref name="bypass"/> the healing always lands;
    /// otherwise effect 50 stops it, and so does <paramref name="bypass"/>.
    /// </summary>
    public bool RestoreHitPoints(EclCharacter c, byte hp, bool bypass = false)
    {
        // Any status outside HealableStatus (0, 1, 4, 5) refuses the healing before anything else
        // is checked.
        if (Array.IndexOf(HealableStatus, c[Status]) < 0) return false;

        // With bypass and hit points below maximum this block is skipped and the healing lands.
        // Without bypass, effect 50 blocks it and otherwise it lands. With bypass at or above
        // maximum, it returns false.
        if (c[Hp] >= c[HpMax] || bypass is false)
        {
            if (FindEffect(c, 50) is not null) return false;
            if (bypass) return false;
        }

        c[Hp] = (byte)(c[Hp] + hp);
        // The sum is capped at HpMax, so a creature with 8 of 10 healed by 5 ends on 10.
        if (c[Hp] > c[HpMax])
            c[Hp] = c[HpMax];

        // An out-of-play creature of status 5 becomes status 4. Outside a fight a status-4
        // creature then goes through handler 78, which tries Revive with its current hit points.
        if (c[InPlay] == 0)
        {
            if (c[Status] == 5)
                c[Status] = 4;
            if (c[Status] == 4 && InCombat is false)
                CallHandler(78, c, null, true);
        }
        return true;
    }

    /// <summary>
    /// The terrain check - only terrain 30 gets one, and only if the creature
    /// has none of the effects 30, 31, 32, 111 and 125. A save gives a round of
    /// coughing; failing that, 2 to 5 rounds of nausea.
    /// </summary>
    public void TerrainCheck(EclCharacter c)
    {
        // Creatures out of play get no check, and neither does any square but terrain 30, the
        // value CloudGone lays on cloud cells.
        if (c[InPlay] == 0) return;
        if (TerrainMap is null)
        {
            if (InCombat) Diag("[?] terrain check needs the combat map (IFightTerrain)");
            return;
        }
        if (TerrainMap.TerrainUnder(c) != 30) return;
        // Any one of these effects (including 111 and 125, which also nullify other effects)
        // spares the creature.
        foreach (var immune in new byte[] { 30, 31, 32, 111, 125 })
            if (FindEffect(c, immune) is not null) return;

        bool saved = SavingThrow(c, 0, 0);
        if (saved)
        {
            // saveNegates is 0 here, so the save only picks the milder effect. Handler 30 runs at
            // once so the armour-class loss applies this round.
            AddEffectWithMessage(c, 30, 1, 0xFF, false, 0, true, EffectEvent.Coughing, "EffectMsg.Coughs");
            CallHandler(30, c, null, false);
        }
        else
        {
            // Dice(1, 4) + 1 gives 2 to 5 minutes of effect 31. Its handler then ends the
            // creature's actions for this turn.
            var rounds = (ushort)(Dice(1, 4) + 1);
            AddEffectWithMessage(c, 31, rounds, 0xFF, false, 0, false, EffectEvent.EffectGained, "EffectMsg.Nausea");
            CallHandler(31, c, null, false);
        }
    }

    // -----------------------------------------------------------------
    // The glue between the single handlers and the fight
    // -----------------------------------------------------------------

    private void RecalculateStats(EclCharacter c)
    {
        // An engine delegate, when set, does the whole recalculation and the baseline is neither
        // read nor written.
        if (Recalculate is { } recalc) { recalc(c); return; }
        // without the engine: the statistics as they were first seen, which
        // the effects then modify (chance to hit and armour class)
        if (_baseline.TryGetValue(c, out var stats))
        {
            c[CreatureField.Thac0] = stats[0];
            c[CreatureField.Ac] = stats[1];
            c[CreatureField.AcRear] = stats[2];
        }
        else
        {
            // The first call for a creature only records the current values and leaves them as
            // they are, so the baseline is whatever the creature held when first seen.
            _baseline[c] = new[] { c[CreatureField.Thac0], c[CreatureField.Ac], c[CreatureField.AcRear] };
        }
    }

    /// <summary>A new fight starts from the effect-free statistics again.</summary>
    public void ResetBaseline(EclCharacter c) => _baseline.Remove(c);

    /// <summary>
    /// An entry point for the ECL VM's effect calls. The VM has no fight, so
    /// it runs on an empty one; a save class takes the roll as the save roll,
    /// any other as the attack roll.
    /// </summary>
    public int EclTrigger(EclCharacter m, int cls, int roll, int saveType = 0)
    {
        // The fight and the combat flag are saved and the finally restores them, so a VM call made
        // during a fight leaves the fight's state as it was.
        var (savedFight, savedInCombat) = (_fight, InCombat);
        _fight = new FightState();
        // With InCombat false the aura test accepts any bearer, and damage is inflicted without
        // the fight state.
        InCombat = false;
        try
        {
            if (cls == 12)
            {
                // For the save class, the VM's roll stands in for the d20 result that SavingThrow
                // would have put here, and the class-12 handlers adjust it.
                Cells.SaveRoll = (byte)roll;
                Cells.SaveType = (byte)saveType;
                Trigger(12, m, _fight);
                return Cells.SaveRoll;
            }
            // Any other class passes the roll as a signed attack roll (200 becomes -56) and
            // returns what the handlers left in AttackRoll.
            _fight.AttackRoll = (sbyte)(byte)roll;
            Trigger(cls, m, _fight);
            return _fight.AttackRoll;
        }
        finally
        {
            (_fight, InCombat) = (savedFight, savedInCombat);
        }
    }

    /// <summary>
    /// Lends the dispatch out of a party: the list of play and who acts are the
    /// party's, and the party's effect calls come here with its last save type.
    /// </summary>
    public void AttachTo(EclPartyRules rules)
    {
        // A party that is not there yet gives a new empty list at each call instead of failing.
        List = () => rules.Memory.Party?.Members ?? new List<EclCharacter>();
        CurrentCharacter = () => rules.Memory.Party?.Current;
        // rules.LastSaveType is read each time the party calls in, so the save type follows the
        // party's most recent save.
        rules.EffectTrigger = (m, cls, roll) => EclTrigger(m, cls, roll, rules.LastSaveType);
    }

    // -----------------------------------------------------------------
    // The handlers
    // -----------------------------------------------------------------

    /// <summary>
    /// Runs an effect's handler; <paramref name="removed"/> is the call made as
    /// the effect is taken off. The empty handlers return at once, and the ones
    /// not here go on to the item and monster handlers.
    /// </summary>
    public void CallHandler(byte id, EclCharacter c, byte[]? node, bool removed)
    {
        // The ids in EmptyHandlers only mark a creature: they are checked for by other handlers
        // (24 by 25, 55 by 22, 127 by the gaze) and have no switch case.
        if (Array.IndexOf(EmptyHandlers, id) >= 0) return;
        var rec = F.Record(c);
        // Byte 3 is the effect parameter. Handlers called without a record (such as 30 and 31 from
        // TerrainCheck) get 0, and the cases that use node! expect a record.
        byte param = node is not null && node.Length > 3 ? node[3] : (byte)0;

        switch (id)
        {
            case 1:
                F.Morale = (byte)(F.Morale + 5);
                F.AttackRoll++;
                return;
            case 2:
                // Morale is floored at 0 instead of wrapping: 3 becomes 0, 9 becomes 4.
                F.Morale = F.Morale < 5 ? (byte)0 : (byte)(F.Morale - 5);
                F.AttackRoll--;
                return;
            case 3:
            {
                // Cells.Other is set from the combat record so later steps and listeners see the
                // creature this one is facing.
                Cells.Other = rec.Other;
                var other = Cells.Other;
                if (other is not null && other[CreatureType] == 4)
                {
                    F.AttackRoll += 2;
                    F.PendingDamage = (byte)(F.PendingDamage + 2);
                }
                return;
            }
            case 6:
            {
                Cells.Other = rec.Other;
                // The bonus goes to both the attack roll and the damage, and DamageFlags becomes 9
                // even when the other creature's type gives no bonus.
                int bonus = Cells.Other?[CreatureType] switch
                {
                    10 => 1,
                    9 or 12 => 2,
                    4 => 3,
                    _ => 0,
                };
                F.AttackRoll = (sbyte)(F.AttackRoll + bonus);
                F.PendingDamage = (byte)(F.PendingDamage + bonus);
                F.DamageFlags = 9;
                return;
            }
            case 8:
            case 45:
                // Reads the acting creature's alignment, not the bearer's. Only alignments 2, 5
                // and 8 here (0, 3 and 6 for 9 and 46) give the +2 save and -2 to hit.
                if (Current is { } evil && evil[Alignment] is 2 or 5 or 8)
                {
                    Cells.SaveRoll = (byte)(Cells.SaveRoll + 2);
                    F.AttackRoll -= 2;
                }
                return;
            case 9:
            case 46:
                if (Current is { } good && good[Alignment] is 0 or 3 or 6)
                {
                    Cells.SaveRoll = (byte)(Cells.SaveRoll + 2);
                    F.AttackRoll -= 2;
                }
                return;
            case 10:
                // Damage flagged with bit 2 is halved (rounding down) and the save gets 3 more;
                // handler 20 does the same for bit 1.
                if ((F.DamageFlags & 2) != 0)
                {
                    F.PendingDamage = (byte)(F.PendingDamage >> 1);
                    Cells.SaveRoll = (byte)(Cells.SaveRoll + 3);
                }
                return;
            case 11:
                Charm(c, node!, removed, rec);
                return;
            case 14:
                c[Cha] = param;
                return;
            case 15:
                // Self-renewing: each run (including the removal call) puts a 10-minute copy back
                // and deals 1 point. The damage is skipped once the creature is down to 1 hit
                // point.
                if (AddEffectIfNoLock(c, 15, param, 10) && c[Hp] > 1)
                {
                    F.DamageFlags = 0;
                    NonWeaponDamage(c, 1, 0, false);
                    Emit(c, EffectEvent.HandlerDamageListed);
                }
                return;
            case 17:
                // Raises Ac to at least 57 if it is lower. The save gains 1, and damage from spell
                // 15 is cancelled.
                if (c[CreatureField.Ac] < 57) c[CreatureField.Ac] = 57;
                Cells.SaveRoll++;
                if (Cells.Spell == 15) F.PendingDamage = 0;
                return;
            case 18:
            {
                Cells.Other = rec.Other;
                var other = Cells.Other;
                // Each table entry matching the other creature's name adds 1; up to 4 entries are
                // checked (8 for handler 26).
                if (other is not null && other[CreatureType] == 1 && other[Size] == 1)
                    for (int i = 0; i < 4; i++)
                        if (NameIs(other, Names.GnomeFoes, i)) F.AttackRoll++;
                return;
            }
            case 20:
                if ((F.DamageFlags & 1) != 0)
                {
                    F.PendingDamage = (byte)(F.PendingDamage >> 1);
                    Cells.SaveRoll = (byte)(Cells.SaveRoll + 3);
                }
                return;
            case 21:
                // The message only shows when record byte 2 was set. Bytes 1 and 2 are cleared
                // either way.
                if (rec[2] != 0) Emit(c, EffectEvent.Silenced);
                rec[2] = 0;
                rec[1] = 0;
                return;
            case 22:
                // The lock makes handler 15 skip its self-renewal, so removing effect 15 ends it
                // instead of putting it back.
                if (FindEffect(c, 55) is not null) InflictStatus(c, 6, EffectEvent.PoisonDeath);
                Cells.Lock = 1;
                RemoveEffect(c, 15);
                Cells.Lock = 0;
                return;
            case 23:
                SpiritualHammer(c, removed);
                return;
            case 25:
                // The target is blocked unless the acting creature carries effect 24. The -4 to
                // hit applies either way.
                if (Current is null || FindEffect(Current, 24) is null) F.TargetBlocked = 1;
                F.AttackRoll -= 4;
                return;
            case 26:
            {
                Cells.Other = rec.Other;
                var other = Cells.Other;
                if (other is not null && other[CreatureType] == 1 && other[Size] == 1)
                    for (int i = 0; i < 8; i++)
                        if (NameIs(other, Names.DwarfFoes, i)) F.AttackRoll++;
                return;
            }
            case 28:
                // Dice(1, param + 1) above 1 gives param chances in param+1. Example: param 3
                // rolls a d4, and 2 to 4 cancels a single-target spell. Each cancellation uses up
                // one of the count in byte 3.
                if (Dice(1, (byte)(param + 1)) > 1 && Cells.Spell > 0 && Cells.MultiTarget == 0)
                {
                    Nullify(0);
                    Emit(c, EffectEvent.LostImage);
                    node![3]--;
                    if (node[3] == 0) RemoveEffect(c, 28);
                }
                return;
            case 29:
                // Removes a quarter, rounded down: 10 becomes 8, 3 stays 3.
                F.PendingDamage = (byte)(F.PendingDamage - (F.PendingDamage >> 2));
                return;
            case 30:
                if (rec[2] != 0) Emit(c, EffectEvent.Coughing);
                rec[2] = 0;
                rec[1] = 0;
                // The statistics are restored first, so the -2 below is taken from the baseline
                // and does not pile up across rounds. Example: AcRear 55 becomes 53, and 51
                // becomes 50, the floor.
                RecalculateStats(c);
                c[CreatureField.AcRear] = c[CreatureField.AcRear] > 52 ? (byte)(c[CreatureField.AcRear] - 2) : (byte)50;
                c[CreatureField.Ac] = c[CreatureField.AcRear];
                if (ReferenceEquals(c, Current)) Emit(c, EffectEvent.PanelRedrawn);
                return;
            case 31:
            case 51:
            case 52:
            case 53:
                FightRules.EndActions(rec);
                return;
            case 32:
                // Clearing the on-remove flag stops a later removal of this record from running
                // the handler again.
                node![4] = 0;
                // Under the lock the creature is not killed, but the field resets below still run.
                if (Cells.Lock == 0) InflictStatus(c, 6, EffectEvent.Collapses);
                // The high nibble of the parameter becomes the creature's side, and the creature
                // is handed to automatic control.
                c[Hostile] = (byte)(param >> 4);
                c[Auto] = 1;
                c[UndeadLevel] = 0;
                c[AttackLevel] = c[FighterLevel];
                c[MoveBase] = 12;
                if (c[Npc] == AnimatedMember) c[Npc] = 0;
                c[CreatureType] = 0;
                return;
            case 33:
                F.AttackRoll -= 4;
                c[CreatureField.Ac] = (byte)(c[CreatureField.Ac] - 4);
                c[CreatureField.AcRear] = (byte)(c[CreatureField.AcRear] - 4);
                Cells.SaveRoll = (byte)(Cells.SaveRoll - 4);
                return;
            case 34:
                // Runs the strength drain and the damage drain with the same record, so both renew
                // off one effect.
                CallHandler(43, c, node, removed);
                CallHandler(44, c, node, removed);
                return;
            case 35:
                Cells.SaveRoll++;
                F.AttackRoll++;
                return;
            case 36:
                F.AttackRoll -= 4;
                Cells.SaveRoll = (byte)(Cells.SaveRoll - 4);
                return;
            case 37:
                // A creature with a positive initiative value cannot be targeted, and the attack
                // is marked as wasted with -1.
                if (rec.InitiativeValue > 0)
                {
                    F.TargetBlocked = 1;
                    F.AttackRoll = -1;
                }
                return;
            case 39:
                // Bit 4 of the parameter marks the one-time step: the first run sets it and adds 1
                // to the Age word. Later runs only double RateX2.
                if ((param & 16) == 0)
                {
                    node![3] = (byte)(param + 16);
                    Emit(c, EffectEvent.Ages);
                    c.SetWord(Age, (ushort)(c.Word(Age) + 1));
                }
                F.RateX2 = (byte)(F.RateX2 * 2);
                return;
            case 41:
            {
                var attacker = Current;
                var missile = attacker is not null ? MissileOf(attacker) : null;
                // Only a missile whose byte 50 is 0 is turned aside, and then with chance 100;
                // DodgeMissile still needs range above 1 and an armed attacker.
                if (missile is not null && missile[50] == 0) DodgeMissile(c, 100);
                return;
            }
            case 42:
                F.RateX2 = (byte)(F.RateX2 >> 1);
                return;
            case 43:
                // Self-renewing every 60 minutes: strength drops by 1 per run while above 3. At 3,
                // a permanent effect 31 is added if none is present.
                if (AddEffectIfNoLock(c, 43, param, 60))
                {
                    if (c[Str] > 3)
                    {
                        Emit(c, EffectEvent.Weakens);
                        c[Str]--;
                        return;
                    }
                    if (FindEffect(c, 31) is null) AddEffect(c, 31, 0, 255, false);
                }
                return;
            case 44:
                // Self-renewing every 10 minutes: 1 damage per run while hit points exceed 1. At
                // 1, a permanent effect 31 is added if none is present.
                if (AddEffectIfNoLock(c, 44, param, 10))
                {
                    if (c[Hp] > 1)
                    {
                        F.DamageFlags = 0;
                        NonWeaponDamage(c, 1, 0, false);
                        Emit(c, EffectEvent.HandlerDamageListed);
                        return;
                    }
                    if (FindEffect(c, 31) is null) AddEffect(c, 31, 0, 255, false);
                }
                return;
            case 47:
            {
                Cells.Other = rec.Other;
                var attacker = Current;
                // Only an attacker of type 1 whose size, without bit 7, is 2 takes the -4, once
                // for each GiantFoes entry matching the other creature's name.
                if (attacker is not null && attacker[CreatureType] == 1 && (attacker[Size] & 127) == 2
                    && Cells.Other is { } other)
                    for (int i = 0; i < 8; i++)
                        if (NameIs(other, Names.GiantFoes, i)) F.AttackRoll -= 4;
                return;
            }
            case 48:
            {
                var attacker = Current;
                if (attacker is not null && attacker[CreatureType] == 1
                    && (NameIs(attacker, Names.GnomeDefenseFoes, 0) || NameIs(attacker, Names.GnomeDefenseFoes, 1)))
                    F.AttackRoll -= 4;
                return;
            }
            case 49:
                // Bit 4 of the parameter is compared with the creature's side: the same side gets
                // handler 35's +1, the other side -1 to hit and -1 to saves.
                if (c[Hostile] == (byte)((param & 16) >> 4))
                {
                    CallHandler(35, c, node, removed);
                    return;
                }
                F.AttackRoll--;
                Cells.SaveRoll--;
                return;
            case 50:
                // Self-renewing every 14400 minutes. The bypass heals 1 point while below maximum,
                // although effect 50 itself blocks ordinary healing in RestoreHitPoints.
                if (AddEffectIfNoLock(c, 50, param, 14400) && RestoreHitPoints(c, 1, true))
                    Emit(c, EffectEvent.Healed);
                return;
            case 56:
                // Adds effect 25 for 1 minute, which blocks targeting and costs 4 to hit.
                AddEffect(c, 25, 1, 12, false);
                return;
            case 57:
                // Under the lock the whole handler is skipped, so a locked removal neither lowers
                // charisma nor renews.
                if (Cells.Lock != 0) return;
                Emit(c, EffectEvent.Rots);
                // Charisma drops by 2 but not below 3: 7 becomes 5, and 4 becomes 3.
                c[Cha] = c[Cha] > 2 ? (byte)(c[Cha] - 2) : (byte)0;
                if (c[Cha] < 3) c[Cha] = 3;
                // The high nibble counts the runs left. Example: handler 87's roll of 3 gives
                // param 0x3F. It renews as 0x2F, then as 0x1F, and the run at nibble 1 takes the
                // creature away with status 8.
                if (param >> 4 > 1)
                {
                    node![3] = (byte)(param - 16);
                    AddEffectIfNoLock(c, 57, node[3], 43200);
                    return;
                }
                InflictStatus(c, 8, EffectEvent.RotsAway);
                return;
            case 58:
                rec[6] = 0;
                // Only while movement is being worked out is the rate zeroed; at other times only
                // record byte 6 is cleared.
                if (F.CalculatingMovement) F.RateX2 = 0;
                return;
            case 59:
                // A permanent effect 98 follows, which then restores 3 hit points each time its
                // handler runs.
                AddEffect(c, 98, 0, 255, false);
                return;
            case 61:
                if ((F.DamageFlags & 1) != 0)
                {
                    byte dice = F.DamageDice;
                    // 2 comes off per damage die, but the damage is kept at least the dice count.
                    // Example: 3 dice and 20 damage leave 14. Without flag bit 8 the damage is
                    // then cancelled altogether.
                    for (int n = 1; n <= dice; n++)
                    {
                        F.PendingDamage = (byte)(F.PendingDamage - 2);
                        if (F.PendingDamage < F.DamageDice) F.PendingDamage = F.DamageDice;
                    }
                    Cells.SaveRoll = (byte)(Cells.SaveRoll + 4);
                    if ((F.DamageFlags & 8) == 0) Nullify(0);
                }
                return;
            case 62:
                if (AddEffectIfNoLock(c, 62, param, 60) && RestoreHitPoints(c, 1, true))
                    Emit(c, EffectEvent.Healed);
                return;
            case 64:
                // The poison goes to the creature in the bearer's combat record, not to the
                // bearer. The number is the save modifier (+4 for 65, +2 for 66, -2 for 70).
                PoisonAttack(c, 0);
                return;
            case 65:
                PoisonAttack(c, 4);
                return;
            case 66:
                PoisonAttack(c, 2);
                return;
            case 70:
                PoisonAttack(c, -2);
                return;
            case 67:
                // The paralysis length in minutes: 2d8 here, 63 for handler 68, and 1d9+10 for
                // handler 69.
                ParalysingHit(c, Dice(2, 8));
                return;
            case 68:
            {
                var other = rec.Other;
                // Handler 68 spares a target of race 2.
                if (other is not null && other[Race] != 2) ParalysingHit(c, 63);
                return;
            }
            case 69:
                ParalysingHit(c, (ushort)(Dice(1, 9) + 10));
                return;
            case 71:
                F.TargetBlocked = 1;
                F.AttackRoll -= 4;
                return;
            case 72:
                // 95 in 100 adds effect 25 for 1 minute.
                if (Dice(1, 100) <= 95) AddEffect(c, 25, 1, 12, false);
                return;
            default:
            {
                // An id not handled by either later stage is reported once through Diagnostics and
                // otherwise ignored.
                bool handled = false;
                CallMoreHandlers(id, c, node, removed, ref handled);
                if (!handled) Diag($"[?] effect handler {id} not modelled");
                return;
            }
        }
    }

    private void CallMoreHandlers(byte id, EclCharacter c, byte[]? node, bool removed, ref bool handled)
    {
        // UnmodelledHandlers is empty, so this early return is only reached once ids are listed
        // there.
        if (Array.IndexOf(UnmodelledHandlers, id) >= 0) return;
        handled = true;
        var rec = F.Record(c);
        byte param = node is not null && node.Length > 3 ? node[3] : (byte)0;

        switch (id)
        {
            case 4:
                Emit(c, EffectEvent.StartsTraining);
                // The training itself comes when this 43200-minute effect is removed: its
                // on-remove flag runs handler 7, which raises constitution.
                AddEffect(c, 7, 43200, 255, true);
                return;
            case 7:
                TrainingManual(c);
                return;
            case 12:
            case 38:
                StrengthEffect(c, node!);
                return;
            case 78:
                // Tries to bring the creature back with the hit points it has; if its square is
                // taken, a 1-minute copy is added so the try repeats.
                if (!Revive(c, c[Hp])) AddEffectIfNoLock(c, 78, param, 1);
                return;
            case 79:
                F.DamageFlags = 9;
                // DamageDiceRoll records the dice count even without a target, so later handlers
                // that read DamageDice see 2 here (1 for handler 80).
                if (rec.Other is { } burned) NonWeaponDamage(burned, DamageDiceRoll(2, 10), 0, false);
                else DamageDiceRoll(2, 10);
                return;
            case 80:
                F.DamageFlags = 16;
                if (rec.Other is { } struck) NonWeaponDamage(struck, DamageDiceRoll(1, 4), 0, false);
                else DamageDiceRoll(1, 4);
                return;
            case 87:
            {
                var other = rec.Other;
                Cells.Other = other;
                // A creature already carrying effect 50 is not diseased again. Otherwise it gets
                // 50 (which blocks ordinary healing) and the charisma rot of 57.
                if (other is null || FindEffect(other, 50) is not null) return;
                AddEffect(other, 50, 14400, 255, true);
                // The parameter is 1d6 in the high nibble plus 15, so handler 57 runs that many
                // times before the creature rots away.
                AddEffect(other, 57, 43200, (byte)(Dice(1, 6) * 16 + 15), true);
                Emit(other, EffectEvent.Diseased);
                return;
            }
            case 89:
                if (node is null) return;
                // In round 0 with no attack roll, the flag bit 4 is cleared and only the low
                // nibble is kept. Afterwards the first run wastes one attack (-1) and sets bit 4,
                // so the loss comes once until the next reset.
                if (F.RoundCounter == 0 && F.AttackRoll == 0)
                {
                    node[3] = (byte)(param & 15);
                    return;
                }
                if ((param & 16) == 0)
                {
                    F.AttackRoll = -1;
                    node[3] = (byte)(param | 16);
                }
                return;
            case 90:
                // Handler 90 gives the constitution bonus to type-0 saves; handler 97 gives it to
                // types 2 and 4.
                if (Cells.SaveType == 0) Cells.SaveRoll = (byte)(Cells.SaveRoll + ConSaveBonus(c));
                return;
            case 91:
                // Spell 15 is cancelled outright with a message; other damage is cancelled only
                // when it carries flag bit 4.
                if (Cells.Spell == 15)
                {
                    Nullify(0);
                    Emit(c, EffectEvent.Unaffected);
                    return;
                }
                if ((F.DamageFlags & 4) != 0) Nullify(0);
                return;
            case 93:
                if ((F.DamageFlags & 1) != 0) F.PendingDamage >>= 1;
                return;
            case 94:
            {
                var attacker = Current;
                if (attacker is not null && MissileOf(attacker) is { } missile
                    && Items is { } items && (items[missile[46], 7] & 129) != 0)
                    F.PendingDamage >>= 1;
                return;
            }
            case 95:
                // The flag is cleared before the kill, so when the death removes this record again
                // its handler does not run a second time.
                node![4] = 0;
                if (c[InPlay] != 0) InflictStatus(c, 6, EffectEvent.FallsDead);
                return;
            case 96:
            {
                var attacker = Current;
                var missile = attacker is not null ? MissileOf(attacker) : null;
                // Damage is cancelled unless the attacker has a missile whose byte 50 is nonzero,
                // or whose byte 49 is 177.
                if (missile is null || missile[50] == 0 && missile[49] != 177) F.PendingDamage = 0;
                return;
            }
            case 97:
                if (Cells.SaveType is 2 or 4) Cells.SaveRoll = (byte)(Cells.SaveRoll + ConSaveBonus(c));
                return;
            case 98:
                c[Hp] = (byte)(c[Hp] + 3);
                if (c[Hp] > c[HpMax]) c[Hp] = c[HpMax];
                return;
            case 99:
            {
                byte hp = 0;
                // Status 5 gets 6 minus record byte 14 (when that byte is below 6), and status 4
                // gets a flat 6. Other statuses are not revived.
                if (c[Status] == 5 && rec[14] < 6) hp = (byte)(6 - rec[14]);
                if (c[Status] == 4) hp = 6;
                if (hp > 0 && Revive(c, hp))
                {
                    // The revival lasts 2 to 5 minutes: effect 95 has its on-remove flag set, and
                    // its handler kills the creature when the effect is removed.
                    AddEffect(c, 95, (ushort)(Dice(1, 4) + 1), 255, true);
                    // Clearing the flag before removing itself keeps this removal from running
                    // handler 99 again.
                    node![4] = 0;
                    RemoveEffect(c, 99, node);
                }
                return;
            }
            case 100:
                // Unless the damage carries flag bit 0 or bit 4, effect 102 is added for 3d6
                // minutes; its removal tries to revive at full hit points.
                if ((F.DamageFlags & 1) == 0 && (F.DamageFlags & 16) == 0)
                    AddEffect(c, 102, Dice(3, 6), 255, true);
                return;
            case 101:
                // Adds effect 59 for 3 minutes unless 98 or 59 is already there. 59's removal then
                // adds a permanent 98, which heals 3 per run.
                if (FindEffect(c, 98) is null && FindEffect(c, 59) is null)
                    AddEffect(c, 59, 3, 255, true);
                return;
            case 102:
                // Revives at HpMax; if the square is taken, a 1-minute copy is added so the try
                // repeats.
                if (!Revive(c, c[HpMax])) AddEffectIfNoLock(c, 102, param, 1);
                return;
            case 103:
                node![4] = 0;
                Emit(c, EffectEvent.EscapeView);
                // Status 3 takes the creature out of play but keeps its hit points.
                PutOutOfPlay(c, 3, EffectEvent.Escapes);
                return;
            case 104:
                DodgeMissile(c, 60);
                return;
            case 105:
                MagicResistance(50);
                return;
            case 106:
                MagicResistance(15);
                return;
            case 107:
                // 90 in 100 cancels a pending effect 53 or 11; handler 124 does the same at 30 in
                // 100, and 108 and 125 do it every time.
                if (Dice(1, 100) <= 90)
                {
                    Nullify(53);
                    Nullify(11);
                }
                return;
            case 108:
                Nullify(11);
                Nullify(53);
                return;
            case 109:
                Nullify(52);
                return;
            case 110:
                if ((F.DamageFlags & 2) != 0) Nullify(0);
                return;
            case 111:
                Nullify(55);
                Nullify(52);
                // For type-0 saves the roll is set to 100, which meets any save value a byte can
                // hold.
                if (Cells.SaveType == 0) Cells.SaveRoll = 100;
                return;
            case 112:
                if ((F.DamageFlags & 1) != 0) Nullify(0);
                return;
            case 113:
                if ((F.DamageFlags & 1) != 0)
                {
                    byte dice = F.DamageDice;
                    // 1 comes off per damage die, but never below the dice count. Example: 2 dice
                    // and 9 damage leave 7.
                    for (int n = 1; n <= dice; n++)
                    {
                        F.PendingDamage--;
                        if (F.PendingDamage < F.DamageDice) F.PendingDamage = F.DamageDice;
                    }
                }
                return;
            case 114:
                if ((F.DamageFlags & 4) != 0) F.PendingDamage >>= 1;
                return;
            case 115:
            {
                var attacker = Current;
                if (attacker is not null && MissileOf(attacker) is { } missile && Items is { } items)
                {
                    // An item type of 0, or an odd one, halves the damage.
                    byte type = items[missile[46], 7];
                    if (type == 0 || (type & 1) != 0) F.PendingDamage >>= 1;
                }
                return;
            }
            case 116:
            {
                var attacker = Current;
                // Byte 50 is read as signed, so only values 1 to 127 halve the damage.
                if (attacker is not null && MissileOf(attacker) is { } missile && (sbyte)missile[50] > 0)
                    F.PendingDamage >>= 1;
                return;
            }
            case 117:
            {
                var attacker = Current;
                if (attacker is not null && WeaponOf(attacker) is { } weapon && weapon[46] == 85)
                    F.PendingDamage = (byte)(DamageDiceRoll(1, 6) + 1);
                return;
            }
            case 118:
                if ((F.DamageFlags & 2) != 0) F.PendingDamage >>= 1;
                return;
            case 119:
            {
                var attacker = Current;
                if (attacker is null) return;
                var missile = MissileOf(attacker);
                // Damage is cancelled unless a missile with nonzero byte 50 is used, or the
                // attacker has race 0 or below and level 4 or above.
                if ((missile is null || missile[50] == 0)
                    && ((sbyte)attacker[Race] > 0 || (sbyte)attacker[CreatureField.LevelHighest] < 4))
                    F.PendingDamage = 0;
                return;
            }
            case 120:
            {
                var attacker = Current;
                if (attacker is not null && WeaponOf(attacker) is { } weapon && weapon[46] is 87 or 88)
                    DodgeMissile(c, 50);
                return;
            }
            case 122:
            {
                var attacker = Current;
                // Weapon 86 replaces the damage with 3d8. After that, flag bits 0 or 3 add the
                // current dice count.
                if (attacker is not null && WeaponOf(attacker) is { } weapon && weapon[46] == 86)
                    F.PendingDamage = DamageDiceRoll(3, 8);
                if ((F.DamageFlags & 9) != 0) F.PendingDamage = (byte)(F.PendingDamage + F.DamageDice);
                return;
            }
            case 123:
            {
                var attacker = Current;
                var missile = attacker is not null ? MissileOf(attacker) : null;
                // Without a missile no damage gets through. A missile with byte 50 at 0 is halved
                // if its byte 49 is 177 and stopped otherwise; any other missile keeps its damage.
                if (missile is null)
                {
                    F.PendingDamage = 0;
                    return;
                }
                if (missile[50] == 0 && missile[49] == 177)
                {
                    F.PendingDamage >>= 1;
                    return;
                }
                if (missile[50] == 0) F.PendingDamage = 0;
                return;
            }
            case 124:
                if (Dice(1, 100) <= 30)
                {
                    Nullify(11);
                    Nullify(53);
                }
                return;
            case 125:
                Nullify(11);
                Nullify(53);
                Nullify(52);
                Nullify(55);
                if (Cells.SaveType == 0) Cells.SaveRoll = 100;
                return;
            case 126:
            {
                Cells.Other = rec.Other;
                var other = Cells.Other;
                if (other is null) return;
                // Only readied items (byte 52 nonzero) count. Any of bytes 47 to 49 at 118, or at
                // 152 together with byte 49 at 252, blocks the target.
                foreach (var item in other.Items)
                {
                    if (F.TargetBlocked != 0) break;
                    if (item[52] == 0) continue;
                    for (int i = 1; i <= 3; i++)
                        if (item[46 + i] == 152 && item[49] == 252 || item[46 + i] == 118)
                            F.TargetBlocked = 1;
                }
                return;
            }
            case 128:
            case 129:
            case 130:
            case 133:
            case 134:
            case 136:
            case 138:
            case 139:
                // These ids bridge an item to an effect: byte 61 of the record holds the effect
                // id, so the record here must be an item, at least 62 bytes long, like the 63-byte
                // hammer SpiritualHammer builds.
                if (removed)
                {
                    RemoveEffect(c, node![61]);
                    return;
                }
                // The effect is added permanent with parameter 12 and its handler runs at once,
                // except for 89, whose handler keeps state on its record.
                AddEffect(c, node![61], 0, 12, false);
                if (node[61] != 89) CallHandler(node[61], c, null, false);
                return;
            case 131:
                Gauntlets(c, removed);
                return;
            case 132:
                // The low nibble of byte 61 is an alignment. A mismatch unreadies the item, deals
                // the high nibble as damage and sets ItemFlag.
                if (!removed && (node![61] & 15) != c[Alignment])
                {
                    node[52] = 0;
                    F.DamageFlags = 8;
                    NonWeaponDamage(c, (byte)(node[61] >> 4), 0, false);
                    ItemFlag = 1;
                }
                return;
            case 135:
                // A wearer below strength 19 has the item unreadied and is told so.
                if (!removed && c[Str] < 19)
                {
                    node![52] = 0;
                    Emit(c, EffectEvent.NeedsGiantStrength);
                }
                return;
            case 137:
                // On removal this takes away effect 23, whose own removal call takes the hammer
                // item off again.
                if (removed) RemoveEffect(c, 23);
                return;
            default:
                handled = false;
                // handled is reset first, so an id the hold handlers do not know reaches
                // CallHandler's diagnostic.
                CallHoldHandlers(id, c, node, removed, ref handled);
                return;
        }
    }

    /// <summary>True when the creature's name is entry <paramref name="i"/> of the table (a length-prefixed string).</summary>
    private static bool NameIs(EclCharacter c, IReadOnlyList<byte[]> table, int i)
    {
        // An index past the table's end counts as no match, so tables shorter than the loop counts
        // in 18, 26 and 47 are allowed.
        if (i >= table.Count) return false;
        var name = table[i];
        int length = name.Length == 0 ? 0 : name[0];
        // The creature's byte 0 is its name length and bytes 1 onward its letters; a different
        // length fails at once. The n bounds stop reading past the table entry or past 285.
        if (c[0] != length) return false;
        for (int n = 1; n <= length; n++)
            if (n >= name.Length || n >= 285 || c[n] != name[n]) return false;
        return true;
    }

    /// <summary>11: the charm - bit 7 of the parameter is the charmer's side, bit 6 the victim's own.</summary>
    private void Charm(EclCharacter c, byte[] node, bool removed, CombatRecord rec)
    {
        // On removal the side comes back from bit 6, and a creature marked with AnimatedMember is
        // cleared to 0.
        if (removed)
        {
            c[Hostile] = (byte)((node[3] & 64) >> 6);
            if (c[Npc] == AnimatedMember) c[Npc] = 0;
            return;
        }
        // Bit 5 marks the charm as applied, so only the first run switches sides. Example: charmer
        // side 1 gives param 140; a victim on side 0 becomes 172, side 172>>7 = 1, and removal
        // restores (172&64)>>6 = 0.
        if ((node[3] & 32) == 0)
        {
            node[3] = (byte)(node[3] + 32 + ((sbyte)c[Hostile] << 6));
            c[Hostile] = (byte)(node[3] >> 7);
            c[Auto] = 1;
            // Only Npc values up to 127 are overwritten with AnimatedMember; a higher value is
            // left as it is.
            if (c[Npc] <= 127) c[Npc] = AnimatedMember;
            // The victim drops its current target, and the teams are counted again since it has
            // changed sides.
            rec.Other = null;
            FightRules.CountTeams(List(), F);
        }
        // Morale is set to 100 on every run, not only the first.
        F.Morale = 100;
    }

    /// <summary>23: the spiritual hammer, an item that comes and goes with the effect.</summary>
    private void SpiritualHammer(EclCharacter c, bool removed)
    {
        // The hammer is recognised by bytes 46 = 20 and 49 = 243. Only the first match is removed.
        var hammer = c.Items.FirstOrDefault(i => i[46] == 20 && i[49] == 243);
        if (removed && hammer is not null) c.Items.Remove(hammer);
        // No hammer is made when the creature already has one or carries 16 items.
        if (!removed && hammer is null && c[CreatureField.ItemCount] < 16)
        {
            var item = new byte[63];
            item[46] = 20;
            item[48] = 20;
            item[49] = 243;
            item[50] = 1;
            item[61] = 23;
            // Byte 61 = 23 ties the item to effect 23, and byte 62 = 137 names handler 137, which
            // removes 23 when the item's effect goes.
            item[62] = 137;
            c.Items.Add(item);
            Emit(c, EffectEvent.GainsItem);
        }
        // The baseline is dropped and recalculated on every call, so the next trigger-11
        // recalculation takes the current statistics as its base.
        ResetBaseline(c);
        RecalculateStats(c);
    }

    private byte[]? MissileOf(EclCharacter a)
    {
        if (Items is null) return null;
        var equipment = FightRules.Equipment(a, Items);
        // Without an equipped item in slot 0 the attacker has no missile. With one, the ranged
        // ammunition is returned if FightRules finds any, and the item in slot 0 otherwise.
        if (equipment[0] is null) return null;
        return FightRules.FindRangedAmmo(a, Items, out var thrown) && thrown is not null
            ? thrown : equipment[0];
    }

    /// <summary>
    /// A hit a missile-dodger turns aside - needs an armed attacker more than
    /// one square off and the chance roll; the attack is then wasted
    /// (AttackRoll -1, the hit counter down a notch).
    /// </summary>
    private void DodgeMissile(EclCharacter c, byte chance)
    {
        var a = Current;
        // An attacker with nothing in slot 0 cannot be dodged.
        if (a is null || Items is null || FightRules.Equipment(a, Items)[0] is null) return;
        if (Geometry is null) { Diag("[?] missile dodge needs the distance (IFightGeometry)"); return; }
        // Attacks from one square or less are never dodged. Beyond that, a d100 at or under chance
        // turns the hit aside.
        if (Geometry.Distance(a, c) <= 1) return;
        if (Dice(1, 100) > chance) return;

        Emit(c, EffectEvent.MissileDodged);
        F.PendingDamage = 0;
        F.AttackRoll = -1;
        // The hit already counted in HitsMade[1] is taken back along with the damage and the
        // attack roll.
        F.HitsMade[1]--;
    }

    /// <summary>64, 65, 66 and 70: the poison saves.</summary>
    private void PoisonAttack(EclCharacter c, sbyte modifier)
    {
        var t = F.Record(c).Other;
        Cells.Other = t;
        // Only the creature in the bearer's combat record is tested. A failed save adds effect 55
        // (which handler 22 looks for) and kills it with status 6.
        if (t is null || SavingThrow(t, 0, modifier)) return;       // a save holds off
        Emit(t, EffectEvent.Poisoned);
        AddEffect(t, 55, 0, 0xFF, false);
        InflictStatus(t, 6, EffectEvent.PoisonKilled);
    }

    /// <summary>67, 68 and 69: the paralysing hit.</summary>
    private void ParalysingHit(EclCharacter c, ushort minutes)
    {
        var t = F.Record(c).Other;
        Cells.Other = t;
        if (t is null || SavingThrow(t, 0, 0)) return;        // a save holds off
        Emit(t, EffectEvent.ParalysisFailed);
        // Effect 52 with parameter 12 holds the target for the given minutes. A missing target or
        // a successful save ends the call without a message.
        AddEffect(t, 52, minutes, 12, false);
    }

    /// <summary>The experience the classes need for each level, 14 levels a class.</summary>
    public int[]? ExperienceTable { get; set; }

    /// <summary>Re-applies the level statistics after a level has changed; the engine supplies it.</summary>
    public Action<EclCharacter>? LevelStats { get; set; }

    /// <summary>The races' level limits, answering for one character and class; the engine's set.</summary>
    public Func<EclCharacter, int, bool>? RaceLevelLimit { get; set; }

    /// <summary>The experience of a class at a level; a miss is reported, not faked.</summary>
    public int Experience(int cls, int level)
    {
        // Each class takes 14 entries. Example: class 2 at level 5 reads index 33.
        var at = cls * 0xE + level;        // 14 a class
        // A missing table or an index out of range gives 0 and a diagnostic instead of an
        // exception.
        if (ExperienceTable is { } table && at >= 0 && at < table.Length) return table[at];
        Diag("[?] the experience table (DS:409B) is not loaded");
        return 0;
    }

    private void CallLevelStats(EclCharacter c)
    {
        if (LevelStats is { } stats) stats(c);
        else Diag("[?] level stats 0x2AA87 not modelled");
    }

    // -- slots on the combat map --------------------------------------------

    private CombatMap? Map => Geometry as CombatMap;

    /// <summary>
    /// A missing creature or a missing combat map both give slot 0. SlotCreature treats 0 as no
    /// creature, so Hold and BloodDrain then end.
    /// </summary>
    private int SlotOf(EclCharacter? c)
    {
        if (c is null) return 0;
        if (Map is {} m ) return m.Slot(c);
        Diag("[?] combat slots need the combat map");
        return 0;
    }

    private EclCharacter? SlotCreature(int slot)
    {
        if (slot <= 0 || Map is not { } m) return null;
        return m.SlotCreature(slot);
    }

    // -- the monster handlers -------------------------------------------------

    private void MakeAttack(EclCharacter attacker, EclCharacter defender, bool noTurn)
    {
        // The attack goes to the attached fight; without one nothing is attacked.
        if (_attached is { } fight) fight.MakeAttack(attacker, defender, noTurn);
        else Diag("[?] handler attacks (0x1407F) need the fight");
    }

    private void CloudGone(EclCharacter c, byte param)
    {
        // The high nibble of the parameter is the cloud's index among the caster's clouds. No
        // matching cloud makes the call do nothing.
        int index = param >> 4;
        var cloud = Clouds.FirstOrDefault(k => ReferenceEquals(k.Caster, c) && k.Index == index);
        if (cloud is null) return;
        Emit(c, EffectEvent.AirClears);
        var map = Map;                                                  // each cell is dropped
        if (map is null) Diag("[?] stinking cloud cells need the combat map");
        for (int i = 1; i <= 4 && map is not null; i++)
            if (cloud.Used[i])
            {
                var (x, y) = cloud.Cell(i);
                bool someone = map.Bodies.Any(b => b is not null && b.X == x && b.Y == y);
                // Each used cell gets its old tile back, or 31 where a body stands on it.
                map.Arena[x, y] = someone ? (byte)31 : cloud.Under[i];
            }
        Clouds.Remove(cloud);
        // the remaining clouds are laid again
        foreach (var other in Clouds)
        for (int i = 1; i <= 4 && map is not null; i++)
            if (other.Used[i])
            {
                var (x, y) = other.Cell(i);
                map.Arena[x, y] = 30;
            }
    }

    private void Hold(EclCharacter c, byte[] node, bool removed, CombatRecord rec)
    {
        // Byte 3 holds the slot of the held creature, written by handler 77 through SlotOf.
        var target = SlotCreature(node[3]);
        Cells.Other = target;
        if (removed || c[InPlay] == 0 || target is null || target[InPlay] == 0)
        {
            if (target is not null) RemoveEffect(target, 58);
            // Clearing the flag before removing 74 stops this removal from running Hold again.
            if (!removed) { node[4] = 0; RemoveEffect(c, 74, node); }
            return;
        }
        // The holder's attack is set to one attack of 3d4 before MakeAttack, with noTurn passed as
        // true.
        c[CreatureField.Attacks] = 1;                              // one attack
        c[CreatureField.Attacks + 1] = 0;
        c[CreatureField.Dice] = 3;
        c[CreatureField.Sides] = 4;
        MakeAttack(c, target, true);
        FightRules.EndActions(rec);
        // If the target went down, 74 is removed with its flag still set, so Hold runs again with
        // removed = true and frees the target from 58.
        if (target[InPlay] == 0) RemoveEffect(c, 74, node);
    }
    private void BloodDrain(EclCharacter c, byte[] node, bool removed, CombatRecord rec)
    {
        var target = SlotCreature(node[3]);
        Cells.Other = target;
        if (removed || c[InPlay] == 0 || target is null || target[InPlay] == 0)
        {
            if (target is not null) RemoveEffect(target, 58);
            if (!removed) { node[4] = 0; RemoveEffect(c, 75, node); }
            // Reached only on the removal call while both creatures are still in play; that case
            // sets record byte 16 to 1.
            if (c[InPlay] != 0 && target is not null && target[InPlay] != 0)
                rec[16] = 1;
            return;
        }
        Emit(c, EffectEvent.SucksBlood);
        byte hit = DamageDiceRoll(1, 4);
        F.DamageFlags = 0;
        NonWeaponDamage(target, hit, 0, false);
        FightRules.EndActions(rec);
        // The minutes field serves as a store of blood, 16 units per point. Example: handler 76
        // starts it at 207; a hit of 3 leaves 159.
        ushort minutes = (ushort)(node[1] | (node[2] << 8));
        // The effect goes once the target is down or the store, shifted right by 4, is no longer
        // larger than the hit.
        if (target[InPlay] != 0 && (minutes >> 4) > hit)
        { minutes = (ushort)(minutes - (hit << 4)); node[1] = (byte)minutes; node[2] = (byte)(minutes >> 8); }
        else RemoveEffect(c, 75, node);
    }

    /// <summary>The other side.</summary>
    private static byte OtherSide(EclCharacter c) => c[Hostile] == 0 ? (byte)1 : (byte)0;

    /// <summary>81: a fear test of every creature of the other side.</summary>
    private void FearAura(EclCharacter c)
    {
        var side = OtherSide(c);
        // The loop walks a copy of the list, so changes to the live list during the loop do not
        // disturb it.
        foreach (var other in List().ToList())
        {
            if (other[InPlay] == 0 || other[Hostile] != side) continue;
            var saved = SavingThrow(other, 4, 0);
            // Levels 0 to 3 risk effect 52 and levels 4 to 5 effect 2. A save cancels either, and
            // higher levels are untouched even though they still roll.
            var level = (sbyte)other[CreatureField.LevelHighest];
            if (level >= 0 && level <= 3)
                AddEffectWithMessage(other, 52, 0, 0xC, false, 1, saved,
                    EffectEvent.EffectGained, "EffectMsg.FearParalysis");
            else if (level == 4 || level == 5)
                AddEffectWithMessage(other, 2, 0, 0xC, false, 1, saved,
                    EffectEvent.EffectGained, "EffectMsg.FearWeakened");
        }
    }

    /// <summary>82: the paralysing aura against the other side.</summary>
    private void ParalysingAura(EclCharacter c)
    {
        var side = OtherSide(c);
        foreach (var other in List().ToList())
        {
            // Every creature in the list, the bearer included, loses effect 82 before the side
            // test.
            RemoveEffect(other, 82);
            if (other[InPlay] == 0 || other[Hostile] != side) continue;
            var modifier = 0;
            // The save gets +1 when that side counts 6 or more, and +2 more for race 7.
            if (other[Hostile] < 2 && F.TeamCount[other[Hostile]] >= 6) modifier++;
            if (other[Race] == 7) modifier += 2;
            var saved = SavingThrow(other, 0, modifier);
            var rounds = Dice(1, 4);                 // 1 to 4 rounds
            AddEffectWithMessage(other, 52, rounds, 0xC, false, 1, saved,
                EffectEvent.EffectGained, "EffectMsg.AuraParalysis");
        }
    }

    /// <summary>Shows a flight between two creatures on the map, when the fight shows them.</summary>
    private void Fly(EclCharacter from, EclCharacter? to, Func<int, int, int, int, FlightAnimation> flight)
    {
        // Shows nothing unless the fight gives a flight callback, there is a target, and both
        // creatures are on the combat map.
        if (F.Flight is not { } share || to is null) return;
        if (Map is not { } map || !map.OnMap(from) || !map.OnMap(to)) return;
        var (fx, fy) = map.Position(from);
        var (tx, ty) = map.Position(to);
        share(flight(fx, fy, tx, ty));
    }

    private void Gaze(EclCharacter c, CombatRecord rec)
    {
        var target = rec.Other;
        Cells.Other = target;
        Emit(c, EffectEvent.Gazes);
        Fly(c, target, FlightAnimation.Gaze);
        // The gaze message and flight show even without a target; only the stoning needs one.
        if (target is null) return;
        // with 127 on the gazer, a target carrying item 118 readied sends the
        // gaze back at the gazer
        if (FindEffect(c, 127) is not null)
            foreach (var item in target.Items)
            {
                if (item.Length <= 52 || item[52] == 0) continue;
                // A readied item with 118 in any of bytes 47 to 49 turns the gaze back at the
                // gazer, who then makes the save.
                if (item[47] != 118 && item[48] != 118 && item[49] != 118) continue;
                Emit(target, EffectEvent.GazeReflected);
                Fly(target, c, FlightAnimation.Gaze);
                target = c;
                Cells.Other = c;
                break;
            }
        // A failed type-1 save gives status 7.
        if (!SavingThrow(target, 1, 0))
            InflictStatus(target, 7, EffectEvent.Stoned);
    }

    private void CharmGaze(EclCharacter c, CombatRecord rec)
    {
        var target = rec.Other;
        Cells.Other = target;
        if (_attached is not { } fight) { Diag("[?] handler 84 needs the fight (target check 0x13880)"); return; }
        // FightMoves decides first whether the target may be chosen at all.
        if (!FightMoves.CanTarget(fight, c, target)) return;
        if (Map is { } map)
        {
            // the line of sight to the target
            var (sx, sy) = map.Position(c);
            var (tx, ty) = map.Position(target);
            // The range is copied because WalkLine takes it by reference, which keeps
            // CharmGazeRange itself unchanged. A blocked line ends the gaze.
            int range = CharmGazeRange;
            if (map.WalkLine(sx, sy, ref tx, ref ty, ref range) is false) return;
        }
        else Diag("[?] handler 84's line of sight (0x2FF74) needs the combat map");
        Emit(c, EffectEvent.CharmGazes);
        Fly(c, target, FlightAnimation.Gaze);
        // Spell 10 is set before the save, so save handlers that check the spell see it.
        Cells.Spell = 10;                                       // a charm
        bool saved = SavingThrow(target, 4, -2);                // at -2
        // the charmer's side in bit 7
        AddEffectWithMessage(target, 11, 0, (byte)(((sbyte)c[Hostile] << 7) + 12),
            true, 1, saved, EffectEvent.Charmed, "EffectMsg.CharmGaze");
        var charm = FindEffect(target, 11);
        // The handler runs at once, so the side change happens now. A charm already in place from
        // before also passes through here, and then only morale is set.
        if (charm is not null) CallHandler(11, target, charm, false);
    }

    // 88: the lightning breath
    private void LightningBreath(EclCharacter c, byte[] node, CombatRecord rec)
    {
        // Round 0 always breathes; later rounds skip half the time.
        if (F.RoundCounter != 0 && Dice(1, 100) <= 50) return;        // not every round
        Emit(c, EffectEvent.Breathes);
        if (_attached is { } fight && fight.Spells is FightSpells s) s.LightningBreath(fight, c);
        else Diag("[?] handler 88's breath needs the fight's spells (FightSpells)");
        // A parameter of 255 gives three breaths: 255 to 254, 254 to 253, then 253 removes the
        // effect. Any lower value gives one.
        if (node[3] > 0xFD) node[3]--;                        // a 253+ count
        else RemoveEffect(c, 88, node);
        FightRules.EndActions(rec);
    }

    // 121: the acid breath
    private void AcidBreath(EclCharacter c, byte[] node, CombatRecord rec)
    {
        var target = rec.Other;
        Cells.Other = target;
        // A d100 above 25 or no target stops the breath before the distance is checked.
        if (Dice(1, 100) > 25 || target is null) return;
        if (Geometry is null) { Diag("[?] handler 121's distance needs the combat map"); return; }
        // Only targets within 3 squares are hit. The 8d4 is rolled and the type-3 save then halves
        // it.
        if (Geometry.Distance(c, target) >= 4) return;
        FightRules.EndActions(rec);
        Emit(c, EffectEvent.SpitsAcid);
        Fly(c, target, FlightAnimation.AcidBreath);
        byte hit = DamageDiceRoll(8, 4);
        bool saved = SavingThrow(target, 3, 0);
        NonWeaponDamage(target, hit, 2, saved);                     // saved halves it
        // The breath is used up: 121 is removed, and so is effect 80.
        RemoveEffect(c, 121, node);
        RemoveEffect(c, 80);
    }
    /// <summary>
    /// The level drain: each loss of <paramref name="count"/> cuts a level's
    /// share of hit points, takes the creature away for good when its last
    /// level runs out and re-stats the others.
    /// </summary>
    public void LevelDrain(EclCharacter t, int count)
    {
        // DrainCount is set before the Drained message, so listeners can read how many levels are
        // going.
        DrainCount = count;
        Emit(t, EffectEvent.Drained);
        // A creature of status 1 goes at once with status 8 and no maximum hit points; the level
        // loop does not run.
        if (t[Status] == 1)
        {
            InflictStatus(t, 8, EffectEvent.DeadForever);
            t[HpMax] = 0;
            return;
        }
        for (int lost = 1; lost <= count; lost++)
        {
        if (t[Status] == 8) break;   // already gone
        t[CreatureField.DrainLevels]++;
        byte totalLevels = 0;
        // The levels of all 8 classes are summed as a byte. Each level drained costs HpMax divided
        // by that sum: 40 hit points over 5 levels costs 8.
        for (int i = 0; i < 8; i++) totalLevels += t[ClassLevels + i];
        int hpPerLevel = 0;
        if (totalLevels == 0) Diag("[?] level drain with no class levels divides by 0");
        else hpPerLevel = (byte)(t[HpMax] / totalLevels);
        for (int n = 1; n <= hpPerLevel; n++)                            // hit points lost
        {
            // Each point lowers maximum, rolled and current hit points without going below 0, and
            // counts up DrainHp.
            if (t[HpMax] > 0) t[HpMax]--;
            if (t[HpRolled] > 0) t[HpRolled]--;
            if (t[Hp] > 0) t[Hp]--;
            t[CreatureField.DrainHp]++;
        }
        // A highest level below 2 means this was the last one: status 8 and maximum hit points 0.
        if ((sbyte)t[CreatureField.LevelHighest] < 2)                        // the last level
        {
            InflictStatus(t, 8, EffectEvent.DeadForever);
            t[HpMax] = 0;
            int last = TopClass(t, out _);
            // When 2 levels are drained at once, the top class's level is also set to 0.
            if ((sbyte)t[ClassLevels + last] > 0 && count == 2)
                t[ClassLevels + last] = 0;
        }
        else
        {
            int drop = TopClass(t, out _);
            // Otherwise the top class loses a level, a creature left on 0 hit points dies unless
            // already status 6, and the level statistics are applied again.
            t[ClassLevels + drop]--;
            if (t[Hp] == 0 && t[Status] != 6)
                InflictStatus(t, 6, EffectEvent.DrainKilled);
            CallLevelStats(t);
        }
        // the new top level and its own experience
        int top = TopClass(t, out int expected);
        // The highest level and the experience are set from whichever class now leads, using that
        // class's table value.
        t[CreatureField.LevelHighest] = t[ClassLevels + top];
        t.SetDWord(CreatureField.Experience, (uint)expected);
        RecalculateStats(t);
        }
    }

    /// <summary>
    /// The class with the highest level, ties going to the later class whose
    /// experience is not below the best so far; <paramref name="threshold"/> is
    /// that class's experience.
    /// </summary>
    private int TopClass(EclCharacter t, out int threshold)
    {
        // Ties go to the later class: a later class at the same or higher level replaces the
        // current pick if its experience is not lower. Levels 0 and 1 count 0 experience.
        threshold = 0;
        int top = 0, found = 0;
        for (int cls = 0; cls < 8; cls++)
        {
            int level = (sbyte)t[ClassLevels + cls];
            int exp = level > 1 ? Experience(cls, level) : 0;
            // Classes below the best level so far are skipped, so the level decides first and the
            // experience only among equals or higher.
            if (level < top) continue;
            if (exp < threshold && exp != -1) continue;
            threshold = exp;
            found = cls; top = level;
        }
        return found;
    }

    // -- the items' handlers ----------------------------------------------------

    /// <summary>Set when an item handler has changed what the item does.</summary>
    public byte ItemFlag { get; set; }

    /// <summary>The level a spell is cast at, for the magic resistance.</summary>
    public Func<byte, byte>? CasterLevel { get; set; }

    /// <summary>Whether a creature may come back into play; the engine may answer it.</summary>
    public Func<EclCharacter, bool>? CanRevive { get; set; }

    /// <summary>A creature stepping back onto its own square, if it is free.</summary>
    public bool PutBackOnSquare(EclCharacter c)
    {
        // An engine answer takes priority. Outside a fight the square is taken as free.
        if (CanRevive is { } canRevive) return canRevive(c);
        if (!InCombat) return true;
        if (Map is { } map)
        {
            // The creature is placed back on the position of its own slot; TryPlace's answer
            // decides the revival.
            var (x, y) = map.SlotPosition(map.Slot(c));
            return map.TryPlace(c, x, y, true, F);
        }
        Diag("[?] 0x317E1 needs the combat map; taken as free");
        return true;
    }

    private void CallHoldHandlers(byte id, EclCharacter c, byte[]? node, bool removed, ref bool handled)
    {
        // Set at the start and reset in default, so CallMoreHandlers sees false only for ids none
        // of the three stages know.
        handled = true;
        var rec = F.Record(c);
        byte param = node is not null && node.Length > 3 ? node[3] : (byte)0;

        switch (id)
        {
            case 40:
                CloudGone(c, param);
                return;
            case 73:
            {
                // The rake only follows when HitsMade[1] is 2 and the current target is still in
                // play. It is one extra attack of 2d4 in the second slot, with the first slot
                // emptied.
                if (F.HitsMade[1] != 2 || rec.Other is not { } other || other[InPlay] == 0) return;
                rec[4] = 2;
                c[CreatureField.Attacks + 1] = 2;
                c[CreatureField.Dice + 1] = 2;
                c[CreatureField.Sides + 1] = 4;
                c[CreatureField.Attacks] = 0;
                Emit(c, EffectEvent.Rakes);
                MakeAttack(c, other, false);
                FightRules.EndActions(rec);
                return;
            }
            case 74:
                Hold(c, node!, removed, rec);
                return;
            case 75:
                BloodDrain(c, node!, removed, rec);
                return;
            case 76:
            {
                var other = rec.Other;
                Cells.Other = other;
                if (other is null) return;
                // Effect 75 starts with 207 in its minutes field, the blood store BloodDrain
                // counts down, and byte 3 holds the victim's slot.
                AddEffect(c, 75, 207, (byte)SlotOf(other), true);
                // The victim gets effect 58, and its handler runs at once to clear its movement.
                AddEffect(other, 58, 0, 255, false);
                CallHandler(58, other, null, false);
                return;
            }
            case 77:
            {
                var other = rec.Other;
                Cells.Other = other;
                // Targets with strength 19 or more cannot be held.
                if (other is null || other[Str] >= 19) return;
                AddEffect(c, 74, 0, (byte)SlotOf(other), true);
                AddEffect(other, 58, 0, 255, false);
                CallHandler(58, other, null, false);
                Emit(other, EffectEvent.HeldFast);
                return;
            }
            case 81:
                FearAura(c);
                return;
            case 82:
                ParalysingAura(c);
                return;
            case 83:
                Gaze(c, rec);
                return;
            case 84:
                CharmGaze(c, rec);
                return;
            case 85:
                // Handler 85 drains one level from the current target, and handler 86 drains two.
                if (rec.Other is { } drained) LevelDrain(drained, 1);
                return;
            case 86:
                if (rec.Other is { } drainedTwice) LevelDrain(drainedTwice, 2);
                return;
            case 88:
                LightningBreath(c, node!, rec);
                return;
            case 121:
                AcidBreath(c, node!, rec);
                return;
            default:
                handled = false;
                return;
        }
    }

    private byte DamageDiceRoll(int count, int sides)
    {
        // Records the dice count for this roll. Handlers 61, 113 and 122 read it as a floor or as
        // a bonus.
        F.DamageDice = (byte)count;
        return Dice(count, sides);
    }

    private byte[]? WeaponOf(EclCharacter a) =>
        Items is not null ? FightRules.Equipment(a, Items)[0] : null;

    /// <summary>The constitution's bonus to the saves against poison and the like.</summary>
    private int ConSaveBonus(EclCharacter c) => c[Con] switch
    {
        <= 3 => 0,
        <= 6 => 1,
        <= 10 => 2,
        <= 13 => 3,
        <= 17 => 4,
        _ => 5,
    };

    /// <summary>105 and 106: the magic resistance, 5 percent less per caster level below 11.</summary>
    private void MagicResistance(byte pct)
    {
        byte level;
        if (CasterLevel is { } caster) level = caster(Cells.Spell);
        else
        {
            Diag("[?] magic resistance needs the casting level (START 0x3262)");
            level = 0;
        }
        // Example: 50 percent against a level-9 caster is 50 - 10 = 40. A level above 11 raises
        // it. Without CasterLevel the level is 0, so both callers end up negative and never
        // resist.
        int chance = pct - 5 * (11 - level);
        // Resistance is rolled only when an effect is pending or the damage carries flag bit 3.
        if (Cells.PendingEffect == 0 && (F.DamageFlags & 8) == 0) return;
        if (Dice(1, 100) <= chance) Nullify(0);
    }

    /// <summary>Brings a creature back into play with <paramref name="hp"/> hit points.</summary>
    public bool Revive(EclCharacter c, byte hp)
    {
        // A taken square leaves the creature as it was and returns false; callers 78 and 102 then
        // try again a minute later.
        if (!PutBackOnSquare(c)) return false;
        c[Status] = 0;
        c[InPlay] = 1;
        c[Hp] = hp;
        Emit(c, EffectEvent.Revived);
        // The teams are counted again, since the creature has rejoined its side.
        FightRules.CountTeams(List(), F);
        return true;
    }

    private void PutOutOfPlay(EclCharacter c, byte status, EffectEvent message)
    {
        // A creature already out of play is left untouched and gets no message.
        if (c[InPlay] == 0) return;
        Emit(c, message);
        c[InPlay] = 0;
        c[Status] = status;
        // Only status 3 keeps the creature's hit points.
        if (c[Status] != 3) c[Hp] = 0;
        if (InCombat) Map?.TakeOff(c);
        FightRules.EndActions(F.Record(c));
        RemoveEffectsHp0(c);
    }

    /// <summary>A strength code: 101 and below is 18 with the exceptional strength plus one, above it the strength plus 100.</summary>
    public static (byte Strength, byte Exceptional) StrengthFromCode(byte code)
    {
        // Bit 7 is ignored here; callers use it to mark a stored strength that is not in force.
        // Example: 116 gives 16/0, 51 gives 18/50, and 101 gives 18/100.
        byte value = (byte)(code & 127);
        if (value > 101) return ((byte)(value - 100), 0);
        return (18, (byte)(value - 1));
    }

    public static byte StrengthCode(byte strength, byte exc)
    {
        // The inverse of StrengthFromCode: 16 gives 116 and 18/50 gives 51.
        if (strength != 18) return (byte)(strength + 100);
        return (byte)(exc + 1);
    }

    /// <summary>12 and 38: a strength effect sets its strength and keeps the strongest of the others stored.</summary>
    private void StrengthEffect(EclCharacter c, byte[] node)
    {
        // A record marked with bit 7 does not set the strength.
        if (node[3] > 127) return;
        (c[Str], c[StrExc]) = StrengthFromCode(node[3]);

        byte[]? best = null;
        byte bestStrength = 0, bestExc = 0;
        foreach (var effect in c.Effects)
        {
            // The other 12 and 38 records are searched for the strongest stored strength, this
            // record excepted.
            if (effect[0] is not (12 or 38) || effect == node) continue;
            var (strength, exc) = StrengthFromCode(effect[3]);
            if (strength > bestStrength || bestStrength == 18 && exc > bestExc)
            {
                bestStrength = strength;
                bestExc = exc;
                best = effect;
            }
        }
        // The strongest other record takes the value just set and the creature takes its value
        // instead, so the best strength is in force and the rest stay stored.
        if (best is not null)
        {
            best[3] = StrengthCode(c[Str], c[StrExc]);
            c[Str] = bestStrength;
            c[StrExc] = bestExc;
        }
    }

    /// <summary>
    /// Raises the strength to <paramref name="strength"/>/<paramref name="exc"/>;
    /// <paramref name="code"/> is the strength to go back to (plus 128 when it
    /// was not raised).
    /// </summary>
    public bool RaiseStrength(EclCharacter c, byte strength, byte exc, out byte code)
    {
        byte oldStrength = c[Str];
        byte oldExc = c[StrExc];
        // A lower target strength changes nothing, and the returned code carries bit 7 to say it
        // was not raised.
        if (strength < oldStrength || strength == 18 && exc < oldExc)
        {
            code = (byte)(StrengthCode(strength, exc) + 128);
            return false;
        }
        // The first unmarked strength record gets the current value with bit 7, and its own value
        // becomes the one to return to.
        var held = c.Effects.FirstOrDefault(x => x[0] is 12 or 38 && x[3] < 128);
        if (held is not null)
        {
            byte current = StrengthCode(oldStrength, oldExc);
            (oldStrength, oldExc) = StrengthFromCode(held[3]);
            held[3] = (byte)(current + 128);
        }
        c[Str] = strength;
        c[StrExc] = exc;
        ResetBaseline(c);
        // Example: strength 16 with no strength record returns 116. When the gauntlets' effect 38
        // holding 116 is removed, StrengthEffect sets 16 again.
        code = StrengthCode(oldStrength, oldExc);
        return true;
    }

    /// <summary>131: the gauntlets of 18/00 strength.</summary>
    private void Gauntlets(EclCharacter c, bool removed)
    {
        if (removed)
        {
            // Wearing 18/100 removes the first unmarked 38. Otherwise the 38 holding 18/100 goes.
            // Only one record is removed per call.
            bool wearing = c[Str] == 18 && c[StrExc] == 100;
            foreach (var effect in c.Effects.ToList())
            {
                if (effect[0] != 38) continue;
                var (strength, exc) = StrengthFromCode(effect[3]);
                if (wearing && effect[3] < 128 || strength == 18 && exc == 100 && !wearing)
                {
                    RemoveEffect(c, 38, effect);
                    return;
                }
            }
            return;
        }
        // ItemFlag is set and the 38 record is added whether or not the raise happened; the code
        // then holds the strength to return to, or the refused one marked with bit 7.
        if (RaiseStrength(c, 18, 100, out var code)) Emit(c, EffectEvent.Stronger);
        ItemFlag = 1;
        AddEffect(c, 38, 0, code, true);
    }

    /// <summary>7: the manual that raises the constitution, with the hit points it brings.</summary>
    private void TrainingManual(EclCharacter c)
    {
        Emit(c, EffectEvent.Hardier);
        c[Con]++;
        // At constitution 20 or more, effect 62 is added for 60 minutes and the hit points are not
        // changed.
        if (c[Con] >= 20)
        {
            AddEffect(c, 62, 60, 255, true);
            return;
        }
        // The bonus starts as the hit points above the rolled ones. Below constitution 15 nothing
        // more is done.
        byte bonus = (byte)(c[HpMax] - c[HpRolled]);
        byte divisor = 0;
        if (c[Con] < 15) return;
        for (int cls = 0; cls <= 7; cls++)
        {
            sbyte level = (sbyte)c[ClassLevels + cls];
            if (level <= 0) continue;
            // Class 2 weighs its level by constitution minus 15; the others count their level
            // twice above 15, once at 15. Example: constitution 16, one class at level 4 (not
            // class 2): 8, so a bonus of 16 becomes 2.
            if (cls == 2) divisor = (byte)(divisor + level * (c[Con] - 15));
            else if (c[Con] > 15) divisor = (byte)(divisor + level * 2);
            else divisor = (byte)(divisor + level);
        }
        if (divisor == 0) divisor = 1;
        bonus /= divisor;
        // The bonus goes to both maximum and current hit points below constitution 17, or at any
        // constitution for a creature with a fighter level.
        if (c[Con] < 17 || (sbyte)c[FighterLevel] > 0)
        {
            c[HpMax] = (byte)(c[HpMax] + bonus);
            c[Hp] = (byte)(c[Hp] + bonus);
        }
    }

    // -- the tables -------------------------------------------------------------

    /// <summary>
    /// The class table: per trigger class the handlers it calls, in the order
    /// the dispatch walks them.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, byte[]> Classes = new Dictionary<int, byte[]>
    {
        [0] = new byte[] { 126 },
        [1] = new byte[] { 63, 37, 25, 71 },
        [2] = new byte[] { 85, 86, 87, 68, 79, 80, 76, 73, 77 },
        [3] = new byte[] { 64, 65, 66, 67, 68, 69, 70, 79, 85, 86, 87 },
        [4] = new byte[] { 29, 3, 6 },
        [5] = new byte[] { 28, 41, 104, 120, 101, 115, 116, 119, 123, 96, 94, 60, 122, 117 },
        [6] = new byte[] { 113, 61, 122, 60, 91, 10, 20, 105, 106, 112, 114, 118, 17, 93, 101, 28 },  // damage taken
        [7] = new byte[] { 51, 52, 53, 31 },
        [8] = new byte[] { 99, 81, 82, 89, 72, 56 },
        [9] = new byte[] { 105, 106, 107, 108, 109, 110, 111, 112, 124, 125 },        // an effect being added
        [10] = new byte[] { 1, 2, 33, 36, 49, 3, 6, 18, 26 },
        [11] = new byte[] { 33, 17, 8, 9, 45, 46, 30 },                               // recalculate
        [12] = new byte[] { 8, 9, 10, 17, 20, 33, 36, 45, 46, 49, 61, 111, 125, 90, 97 },  // saving throws
        [13] = new byte[] { 99, 100, 103, 75, 74 },                                   // going down
        [14] = new byte[] { 83, 84, 88, 121 },
        [15] = new byte[] { 21, 30, 74, 75, 11 },
        [16] = new byte[] { 25, 71, 37, 47, 48, 89 },
        [17] = new byte[] { 1, 2, 11 },
        [18] = new byte[] { 39, 42, 58 },
        [19] = new byte[] { 98, 23, 72, 56, 11 },
    };

    /// <summary>The effects an aura searches every creature for.</summary>
    public static readonly byte[] AuraEffects = { 21, 45, 46, 49 };

    /// <summary>The statuses whose hit points can be restored.</summary>
    public static readonly byte[] HealableStatus = { 0, 1, 4, 5 };

    /// <summary>
    /// Indexers into a creature's bytes. Con and Cha sit 4 and 5 past the first ability.
    /// </summary>
    public static readonly CreatureRef Str = CreatureField.Abilities;
    public static readonly CreatureRef Con = CreatureField.Abilities + 4;
    public static readonly CreatureRef Cha = CreatureField.Abilities + 5;
    public static readonly CreatureRef StrExc = CreatureField.StrengthExceptional;
    public static readonly CreatureRef Race = CreatureField.Race;
    public static readonly CreatureRef Age = CreatureField.Age;
    public static readonly CreatureRef HpMax = CreatureField.HpMax;
    public static readonly CreatureRef AttackLevel = CreatureField.SweepLevel;
    public static readonly CreatureRef Size = CreatureField.Size;
    public static readonly CreatureRef Saves = CreatureField.Saves;
    public static readonly CreatureRef MoveBase = CreatureField.MovementBase;
    public static readonly CreatureRef UndeadLevel = CreatureField.UndeadTurnIndex;
    public static readonly CreatureRef Npc = CreatureField.Npc;
    public static readonly CreatureRef ClassLevels = CreatureField.Levels;
    public static readonly CreatureRef FighterLevel = CreatureField.Levels + 2;
    public static readonly CreatureRef CreatureType = CreatureField.CreatureType;
    public static readonly CreatureRef Alignment = CreatureField.Alignment;
    public static readonly CreatureRef HpRolled = CreatureField.HpRolled;

    /// <summary>
    /// The status and position fields most handlers read or set.
    /// </summary>
    public static readonly CreatureRef SaveBonus = CreatureField.SaveBonus;
    public static readonly CreatureRef Status = CreatureField.Status;
    public static readonly CreatureRef InPlay = CreatureField.InPlay;
    public static readonly CreatureRef Hostile = CreatureField.Hostile;
    public static readonly CreatureRef Auto = CreatureField.AutoCombat;
    public static readonly CreatureRef Hp = CreatureField.Hp;

    /// <summary>The handlers that do nothing.</summary>
    public static readonly byte[] EmptyHandlers = { 5, 13, 16, 19, 24, 27, 54, 55, 60, 63, 92, 127 };

    /// <summary>The handlers left unmodelled, reported one by one.</summary>
    public static readonly byte[] UnmodelledHandlers = { };
}
