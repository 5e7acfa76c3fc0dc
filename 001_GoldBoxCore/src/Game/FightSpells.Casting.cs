using GoldBox.Core.Ecl;
using GoldBox.Core.Sound;

namespace GoldBox.Core.Game;

public sealed partial class FightSpells
{
    /// <summary>
    /// Who a cure spell is cast on: among the caster's square and its eight
    /// neighbours, the most wounded creature of the caster's side below its
    /// maximum (the caster also when below half), else a body lying beside
    /// the caster when the most wounded one is not badly hurt.
    /// </summary>
    public EclCharacter? CureTarget(Fight fight, EclCharacter caster)
    {
        // Without the combat map there is no cure target.
        if (fight.Geometry is not CombatMap map) { Diag("[?] the cure test 0x143F3 needs the combat map"); return null; }
        var (sx, sy) = map.Position(caster);
        EclCharacter? woundest = null;
        byte woundestHp = 0xFF;
        EclCharacter? body = null;
        // d runs 0 to 8: the caster's own square and its eight neighbours.
        for (int d = 0; d <= 8; d++) {
            // Going through byte and then sbyte wraps the coordinates into -128 to 127.
            int x = (sbyte)(byte)(sx + CombatTables.DirDx[d]), y = (sbyte)(byte)(sy + CombatTables.DirDy[d]);
            var (slot, terrain) = map.Contents(x, y);
            if (slot > 0) {
                var c = map.SlotCreature(slot);
                // Skip another side and anybody at full health; a creature
                // must be more wounded than the best so far, unless it is the
                // caster below half its maximum.
                if (c is null || c[FightRules.Hostile] != caster[FightRules.Hostile] || c[FightRules.Hp] >= c[MaxHp]) { continue; }
                // The strict comparison keeps the first of equally wounded creatures. The caster
                // below half its maximum takes the place even when it is not the most wounded.
                if (c[FightRules.Hp] >= woundestHp && !(ReferenceEquals(c, caster) && c[FightRules.Hp] < c[MaxHp] >> 1)) { continue; }
                woundest = c; woundestHp = c[FightRules.Hp];
            } else if (terrain == 31) {
                foreach (var b in map.Bodies) {
                    if (b is null) { continue; }
                    var s = b.Creature[FightRules.Status];
                    if (s is not (6 or 7 or 8) && b.X == x && b.Y == y) { body = b.Creature; }
                }
            }
        }
        // woundestHp stays 0xFF when nobody is wounded, so a body is taken then. A wounded
        // creature at 8 hp or more also gives way to a body; below 8 it is healed.
        return woundestHp >= 8 && body is not null ? body : woundest;
    }

    public bool FindCureTarget(Fight fight, EclCharacter caster) => CureTarget(fight, caster) is not null;

    /// <summary>
    /// Aim a spell for a computer-controlled caster. A non-offensive spell
    /// goes on the cure target (spell 3) or the caster. An offensive one
    /// tries up to twenty picks and takes the first whose area strikes no
    /// creature of another side than the enemy and that does not put a
    /// helpless-making effect on an already helpless creature. Returns the
    /// target and leaves AimedSquare on it.
    /// </summary>
    public bool AimAuto(Fight fight, EclCharacter caster, int spell, out EclCharacter? target)
    {
        Bind(fight);
        target = null;
        var info = Table[spell];
        if (info.Offensive == 0) {
            // Only spell 3 looks for a wounded ally. Every other non-offensive spell goes on the
            // caster, and a failed cure search ends the aim.
            var cured = spell == 3 ? CureTarget(fight, caster) : caster;
            if (cured is null) { return false; }
            target = cured; AimedSquare = SquareOf(fight, cured);
            return true;
        }
        var record = fight.Record(caster);
        byte enemySide = FightSearch.EnemySide(caster);
        // Up to twenty picks.
        for (int tries = 20; tries > 0; tries--) {
            bool ok = true;
            // This Range overload sets the caster as current, so the range uses this caster's
            // level.
            if (MonsterAi.AcquireTarget(fight, caster, Range(fight, caster, spell), relaxed: false, forceNew: true)) {
                // A successful acquire is expected to leave the pick in record.Other.
                var found = record.Other!;
                if (info.AiRadius > 0) {
                    var (hx, hy) = SquareOf(fight, found);
                    foreach (var d in Around(fight, (hx, hy), info.AiRadius)) {
                        // Any creature in the radius, the target included, that is not of the
                        // enemy side rejects the pick.
                        if (d[FightRules.Hostile] != enemySide) { ok = false; }
                    }
                }
                // A helpless-making effect is not put on a creature that is already helpless.
                if (FightRules.IsHelpless(found) && FightRules.HelplessEffects.Contains(info.Effect)) { ok = false; }
                if (ok) { target = found; AimedSquare = SquareOf(fight, found); return true; }
            }
        }
        return false;
    }

    /// <summary>
    /// A creature off the map gives (0, 0).
    /// </summary>
    private static (int X, int Y) SquareOf(Fight fight, EclCharacter c) => fight.Map?.Position(c) ?? (0, 0);

    /// <summary>
    /// Choose who a computer-controlled caster casts a spell on, by the
    /// spell's area rule. True when somebody viable was found; the cast is
    /// then made on these Targets.
    /// </summary>
    public bool PickAuto(Fight fight, EclCharacter caster, int spell)
    {
        Bind(fight);
        Targets.Clear();
        // MultiTarget and the aim are reset on every pick. The aim starts on the caster, so a
        // spell on itself aims at its own square.
        Effects.Cells.MultiTarget = 0;
        AimedSquare = SquareOf(fight, caster);   // the caster's own position
        var info = Table[spell];
        int area = info.Area;
        // The low four bits select the rule: 0 is the caster, 15 is one creature or a square, 8 to
        // 14 is an area, and anything else is one to four picks.
        int targetType = area & 0xF;
        if (targetType == 0) { Targets.Add(caster); return true; }               // the caster itself
        if (targetType == 15) {                                                   // one creature, else the square
            if (!AimAuto(fight, caster, spell, out var pick)) { return false; }
            var target = pick;
            if (target is not null) { Targets.Add(target); } else {
                Targets.AddRange(Around(fight, AimedSquare, targetType >> 4));
                Effects.Cells.MultiTarget = 1;
            }
            return true;
        }
        if (targetType >= 8) {                                                    // an area around the pick
            if (!AimAuto(fight, caster, spell, out var pick)) { return false; }
            // The low three bits give the radius: area 0x0A gives 2, and 0x08 only the aimed
            // square.
            Targets.AddRange(Around(fight, AimedSquare, area & 7));
            Effects.Cells.MultiTarget = 1;
            return true;
        }
        // Example: area 0x03 gives four picks, 0x01 two.
        int count = (area & 3) + 1;                                               // one to four targets
        for (int n = count; n > 0; n--) {
            // A pick that repeats is dropped, so fewer targets than the count can result.
            if (AimAuto(fight, caster, spell, out var pick) && !Targets.Contains(pick!)) { Targets.Add(pick!); }
        }
        return Targets.Count > 0;
    }

    /// <summary>A computer-controlled caster starts one of its memorised spells.</summary>
    public bool CastAuto(Fight fight, EclCharacter caster, int spell)
        => Begin(fight, caster, spell, () => PickAuto(fight, caster, spell));

    /// <summary>
    /// A computer-controlled caster finishes the spell it began earlier: the
    /// targets are picked afresh, the spell recorded in the combat record is
    /// cast, and the actions are always spent. Returns false only when there
    /// was no spell to resume.
    /// </summary>
    public bool ContinueCastingAuto(Fight fight, EclCharacter caster)
    {
        Bind(fight);
        var record = fight.Record(caster);
        // CombatCastStep stored the begun spell in record[0].
        int spell = record[0];
        if (spell == 0) { return false; }
        // The actions are spent even when no target is found.
        CastNow(fight, caster, spell, () => PickAuto(fight, caster, spell));
        FightRules.EndActions(record);
        return true;
    }

    /// <summary>The range of a spell cast by <paramref name="caster"/>.</summary>
    public int Range(Fight fight, EclCharacter caster, int spell)
    {
        Bind(fight);
        // The caster is current only for the range, and the previous one comes back even if Range
        // throws.
        var previous = fight.State.Current;
        fight.State.Current = caster;
        try { return Range(spell); }
        finally { fight.State.Current = previous; }
    }

    /// <summary>The player casts a spell at a creature or a square.</summary>
    public bool Cast(Fight fight, EclCharacter caster, int spell, EclCharacter? target, (int X, int Y)? square)
        => Begin(fight, caster, spell, () => {
            IReadOnlyList<EclCharacter> aimed = target is not null ? [target] : Array.Empty<EclCharacter>();
            return Pick(fight, caster, spell, aimed, square);
        });

    /// <summary>The player casts a spell on the listed creatures.</summary>
    public bool CastOn(Fight fight, EclCharacter caster, int spell, IReadOnlyList<EclCharacter> targets)
        => Begin(fight, caster, spell, () => Pick(fight, caster, spell, targets, null));

    /// <summary>The player finishes a spell begun earlier; the actions are always spent.</summary>
    public bool ContinueCasting(Fight fight, EclCharacter caster, int spell, IReadOnlyList<EclCharacter> targets, (int X, int Y)? square)
    {
        Bind(fight);
        var record = fight.Record(caster);
        // A zero spell returns without spending the actions.
        if (spell == 0) { return false; }
        CastNow(fight, caster, spell, () => Pick(fight, caster, spell, targets, square));
        FightRules.EndActions(record);
        return true;
    }

    /// <summary>Casts at once, or postpones the caster when the spell takes time.</summary>
    private bool Begin(Fight fight, EclCharacter caster, int spell, Func<bool> pick)
    {
        Bind(fight);
        var record = fight.Record(caster);
        switch (CombatCastStep(this, record, spell, out sbyte initiative)) {
            case CombatCastOutcome.CastNow:
                CastNow(fight, caster, spell, pick);
                FightRules.EndActions(record);
                return true;
            case CombatCastOutcome.Begun:
                Event?.Invoke(caster, spell, EffectEvent.BeginsCasting);
                // The caster acts later at the lowered initiative and finishes through
                // ContinueCasting or ContinueCastingAuto.
                fight.Postpone(caster, initiative);
                return true;
            // None and CampOnly spend nothing.
            default:
                return false;
        }
    }

    /// <summary>
    /// Decides how a cast in a fight goes: nothing, not usable in a fight,
    /// at once, or begun with the spell recorded and the initiative lowered
    /// by its casting time.
    /// </summary>
    public static CombatCastOutcome CombatCastStep(IFightSpells spells, CombatRecord rec, int spell, out sbyte initiative)
    {
        initiative = rec.InitiativeValue;
        if (spell <= 0) { return CombatCastOutcome.None; }
        if (!spells.UsableInCombat(spell)) { return CombatCastOutcome.CampOnly; }
        int time = spells.CastingTime(spell);
        if (time == 0) { return CombatCastOutcome.CastNow; }
        // The spell is kept in byte 0 of the record for the resumed cast.
        rec[0] = (byte)spell;
        // Example: initiative 8 and time 3 give 5; initiative 3 and time 3 give the floor of 1.
        initiative = rec.InitiativeValue > time ? (sbyte)(rec.InitiativeValue - time) : (sbyte)1;
        return CombatCastOutcome.Begun;
    }

    /// <summary>
    /// Casts a spell now: announces it, picks its targets, turns the caster
    /// toward the aim and plays the flight, takes it out of memory (not for
    /// an item) and runs its routine. Returns false when no target was found.
    /// </summary>
    public bool CastNow(Fight fight, EclCharacter caster, int spell, Func<bool> pick)
    {
        Bind(fight);
        // CasterLevel, Range and the effect handlers read the current creature, so the caster is
        // made current. The previous one is restored in finally.
        var previous = fight.State.Current;
        fight.State.Current = caster;
        try {
            // A wand or scroll is not announced.
            if (!UsingItem) { Announce?.Invoke(caster, spell); }
            if (!pick()) {
                Event?.Invoke(caster, spell, EffectEvent.SpellAborted);
                // A spell that found no target is still taken out of memory.
                if (!UsingItem) { RemoveSpell(caster, spell); }
                CastDone?.Invoke(caster);
                return false;
            }
            // Turning and the flight happen only in a fight with the caster on the map.
            if (InCombat && fight.Map is { } map && map.OnMap(caster)) {
                var (cx, cy) = map.Position(caster);
                var (ax, ay) = Aim;
                // Record byte 9 receives the caster's facing toward the aim.
                fight.Record(caster)[9] = (byte)map.DirectionToward(cx, cy, ax, ay);
                fight.State.Posed?.Invoke(caster);
                SoundCue cue;
                switch (spell) {
                    case 47: cue = SoundCue.Fireball; break;
                    case 51: cue = SoundCue.LightningBolt; break;
                    default: cue = SoundCue.Cast; break;
                }
                var flight = FlightAnimation.Spell(cx, cy, ax, ay);
                // Even when the flight draws nothing, the cue is still played.
                if (flight.DrawsNothing) {
                    fight.State.Sound.EmptyResident(cue);
                } else {
                    fight.State.Sound.BeginResident();
                    fight.State.Sound.Cue(cue);
                    fight.State.Flight?.Invoke(flight);
                    fight.State.Sound.EndResident();
                }
            }
            // Casting ends invisibility before any effect is applied.
            Effects.RemoveInvisibility(caster);
            if (!UsingItem) { RemoveSpell(caster, spell); }
            Event?.Invoke(caster, spell, EffectEvent.SpellCast);
            // Resolve and the one-side routines read the spell from Cells.Spell. It and
            // MultiTarget are cleared after the routine.
            Effects.Cells.Spell = (byte)spell;
            Routine(spell, caster);
            Effects.Cells.Spell = 0;
            Effects.Cells.MultiTarget = 0;
            CastDone?.Invoke(caster);
            return true;
        } finally {
            fight.State.Current = previous;
        }
    }

    /// <summary>
    /// Fills Targets from the player's choice: the aimed creatures or
    /// square, by the spell's area rule.
    /// </summary>
    public bool Pick(Fight fight, EclCharacter caster, int spell, IReadOnlyList<EclCharacter> aimed, (int X, int Y)? square)
    {
        Targets.Clear();
        Effects.Cells.MultiTarget = 0;
        // The aim is the caster's square unless a square is given, else the last aimed creature's
        // square.
        if (fight.Map is { } map && map.OnMap(caster)) { Aim = map.Position(caster); }
        if (square is { } chosen) {
            Aim = chosen;
        } else if (aimed.Count > 0 && fight.Map is { } lastMap && lastMap.OnMap(aimed[aimed.Count - 1])) {
            Aim = lastMap.Position(aimed[aimed.Count - 1]);
        }
        int targetType = Table[spell].Area & 0xF;
        if (targetType == 0) { Targets.Add(caster); return true; }
        if (targetType == 15) {
            if (aimed.Count > 0) {
                // record.Other is set so later reads of the target find the player's choice.
                fight.Record(caster).Other = aimed[0];
                Targets.Add(aimed[0]);
                return true;
            }
            // With no creature and no square there is nothing to cast on.
            if (square is not { } at) { return false; }
            // Radius 0: the creatures on the chosen square only.
            Targets.AddRange(Around(fight, at, 0));
            Effects.Cells.MultiTarget = 1;
            return true;
        }
        if (targetType >= 8 && targetType <= 14) {
            var centre = square;
            // Without a square, the area centres on the first aimed creature.
            if (centre is null && aimed.Count > 0 && fight.Map is { } centreMap) { centre = centreMap.Position(aimed[0]); }
            if (centre is not { } middle) { return false; }
            Targets.AddRange(Around(fight, middle, targetType & 7));
            Effects.Cells.MultiTarget = 1;
            return true;
        }
        // Aimed creatures past the limit are ignored, and a repeated creature still uses up a
        // place.
        int left = (Table[spell].Area & 3) + 1;
        foreach (var t in aimed) {
            if (left == 0) { break; }
            if (!Targets.Contains(t)) { Targets.Add(t); }
            left--;
        }
        return Targets.Count > 0;
    }

    /// <summary>The creatures within <paramref name="radius"/> of a square.</summary>
    private IReadOnlyList<EclCharacter> Around(Fight fight, (int X, int Y) sq, int radius)
    {
        // The map's own target list is used first. Without it, plain map distance is used, and
        // without a map there are no targets.
        if (fight.Geometry is IFightTargetList list) { return list.Around(sq.X, sq.Y, radius); }
        if (fight.Map is { } map) {
            Diag("[?] area target list (0x3045B) not available: creatures within the map distance taken instead");
            return fight.List.Where(c => {
                if (!map.OnMap(c)) { return false; }
                var (cx, cy) = map.Position(c);
                return map.Distance(sq.X, sq.Y, cx, cy) <= radius;
            }).ToList();
        }
        Diag("[?] area spells need the combat map");
        return Array.Empty<EclCharacter>();
    }

    /// <summary>
    /// Applies a spell to every target: the saving throw, a touch spell's
    /// attack roll, the damage, and the spell's effect row.
    /// </summary>
    public void Resolve(int spell, byte strength, bool onRemove, byte damage, byte element, EclCharacter caster)
    {
        var info = Table[spell];
        // The element counts only when there is damage.
        F.DamageFlags = damage == 0 ? (byte)0 : element;
        if (Targets.Count == 0) { return; }
        // A nonzero strength replaces the caster level as the effect's level; routines use it to
        // pack other values.
        byte level = strength == 0 ? CasterLevel(spell) : strength;
        // The loop runs over a copy, so handlers that change Targets do not disturb it. Null
        // entries are dropped targets.
        foreach (var t in Targets.ToList()) {
            if (t is null) { continue; }
            // A save is rolled only for a spell that allows one.
            bool saved = info.Save != 0 && Effects.SavingThrow(t, info.SaveType, 0);
            // A RangeFixed of 255 needs an attack roll. A miss removes the damage and counts as
            // saved.
            if (Table[Effects.Cells.Spell].RangeFixed == 255) {
                Effects.Trigger(11, t, F);
                if (!FightRules.AttackRoll(caster, t, t[FightRules.Ac], F, _fight?.Memory ?? new EclMemory(null, null), _random, Effects)) {
                    damage = 0;
                    saved = true;
                }
            }
            if (damage > 0) { Effects.NonWeaponDamage(t, damage, info.Save, saved); }
            if (info.Effect > 0) {
                Effects.AddEffectWithMessage(t, info.Effect, Duration(spell), level, onRemove, info.Save, saved, EffectEvent.EffectGained, EffectTexts.ForSpell(spell));
            }
        }
        F.DamageFlags = 0;
    }

    /// <summary>
    /// Keeps only the targets of one side; spell 1 in a fight also drops a
    /// target with an enemy beside it.
    /// </summary>
    private void CastOneSide(int side, EclCharacter caster)
    {
        Effects.Cells.MultiTarget = 1;
        for (int i = 0; i < Targets.Count; i++) {
            // Dropped targets are set to null rather than removed, so indices stay valid; Resolve
            // skips them. The enemy-beside test applies only to spell 1 in a fight.
            if (Targets[i] is { } t && (t[FightRules.Hostile] != (byte)side || Effects.Cells.Spell == 1 && InCombat && EnemiesBeside(t) > 0)) {
                Targets[i] = null!;
            }
        }
        Resolve(Effects.Cells.Spell, 0, false, 0, 0, caster);
    }

    private int EnemiesBeside(EclCharacter c)
    {
        // Side 0 is opposed by 1, and any other side by 0.
        byte other = (byte)(c[FightRules.Hostile] == 0 ? 1 : 0);
        if (_fight?.Geometry is IFightTargetList list) {
            return list.AroundCreature(c, 1).Count(x => x[FightRules.Hostile] == other);
        }
        // Without the target list no enemy is counted, so spell 1 keeps every target of its side.
        Diag("[?] Bless's enemy-beside test (START 0x2FD3) needs the combat map's target list");
        return 0;
    }

    private EclCharacter? First => Targets.Count > 0 ? Targets[0] : null;
}
