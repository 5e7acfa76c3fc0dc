using GoldBox.Core.Ecl;
using GoldBox.Core.Sound;

namespace GoldBox.Core.Game;

public sealed partial class FightSpells
{
    /// <summary>The memory cell Fireball reads before building its own target list.</summary>
    public const ushort FireballRangeCell = 18918;
    /// <summary>The class-level slot raised when Restoration finds no class.</summary>
    public const int RestorationResidueIndex = 8;

    /// <summary>
    /// These values live in Globals, so they carry over between casts; Enlarge falls back on the
    /// last one.
    /// </summary>
    public byte Ds4845 { get => Globals.Ds4845; set => Globals.Ds4845 = value; }

    /// <summary>Runs a spell's routine on the picked targets.</summary>
    public void Routine(int spell, EclCharacter caster)
    {
        switch (spell) {
            // Spell 1 works on the caster's side, spell 2 on the other side (0 against 1).
            case 1: CastOneSide(caster[FightRules.Hostile], caster); return;
            case 2: CastOneSide(caster[FightRules.Hostile] == 0 ? 1 : 0, caster); return;
            case 3: {
                // A dropped first target gets no healing.
                if (First is { } healed && Effects.RestoreHitPoints(healed, Dice(1, 8), false)) { Event?.Invoke(healed, spell, EffectEvent.Healed); }
                return;
            }
            case 4:
                F.DamageDice = 1;
                Resolve(spell, 0, false, Dice(1, 8), 8, caster);
                return;
            case 5: case 6: case 7: case 8: case 11: case 16: case 17: case 18: case 19: case 22:
            case 24: case 25: case 29: case 30: case 31: case 33: case 50: case 52: case 53: case 54:
                Resolve(spell, 0, false, 0, 0, caster);
                return;
            // The damage equals the caster level.
            case 9: Resolve(spell, 0, false, CasterLevel(spell), 9, caster); return;
            case 10: CharmPerson(spell, caster); return;
            case 12: Enlarge(spell); return;
            case 13: {
                if (First is { } reduced && !Effects.SavingThrow(reduced, 4, 0) && RemoveWithMessage(reduced, 12)) { Event?.Invoke(reduced, spell, EffectEvent.SpellReduced); }
                return;
            }
            case 14: {
                byte gain = Dice(2, 4);
                if (First is not { } t) { return; }
                byte before = t[EffectHandlers.Cha];
                // Example: Cha 14 plus 7 gives 21, and the cap is 25. The old charisma goes to
                // Resolve as the effect's level, with onRemove set.
                t[EffectHandlers.Cha] = (byte)(t[EffectHandlers.Cha] + gain);
                if (t[EffectHandlers.Cha] > 25) { t[EffectHandlers.Cha] = 25; }
                Resolve(spell, before, true, 0, 0, caster);
                return;
            }
            case 15: {
                byte level = CasterLevel(spell);
                // Example: level 7 gives 3d4 + 3 with 3 dice. Level 1 gives no dice and 0 damage.
                F.DamageDice = (byte)(level >> 1);
                byte damage = (byte)(Dice(level >> 1, 4) + (level >> 1));
                Resolve(spell, 0, false, damage, 8, caster);
                return;
            }
            case 20: {
                byte level = CasterLevel(spell);
                F.DamageDice = 1;
                byte damage = (byte)(level + Dice(1, 8));
                Resolve(spell, 0, false, damage, 12, caster);
                return;
            }
            case 21: Sleep(spell, caster); return;
            case 23: case 49: HoldPerson(spell); return;
            case 26: SlowPoison(spell, caster); return;
            case 27: SnakeCharm(spell, caster); return;
            case 28: {
                Resolve(spell, 0, true, 0, 0, caster);
                if (First is { } t) { Effects.CallHandler(23, t, null, false); }
                return;
            }
            // The effect's level is a d4 roll instead of the caster level.
            case 32: Resolve(spell, Dice(1, 4), false, 0, 0, caster); return;
            default:
                if (MoreRoutine(spell, caster)) { return; }
                Diag($"[?] spell routine {spell} not modelled");
                return;
        }
    }

    /// <summary>Removes an effect with its message; false when the creature did not have it.</summary>
    private bool RemoveWithMessage(EclCharacter c, byte id)
    {
        var effect = EffectHandlers.FindEffect(c, id);
        if (effect is null) { return false; }
        Event?.Invoke(c, 0, EffectEvent.SpellEffectRemoved);
        Effects.RemoveEffect(c, id, effect);
        return true;
    }

    private void CharmPerson(int spell, EclCharacter caster)
    {
        if (First is not { } t) { return; }
        if (t[EffectHandlers.CreatureType] > 1 || t[EffectHandlers.Size] > 1) {
            Event?.Invoke(t, spell, EffectEvent.Unaffected);
            return;
        }
        // The caster's side goes in bit 7: level 5 on side 1 gives 133, on side 0 it gives 5.
        byte strength = (byte)(CasterLevel(spell) + ((sbyte)caster[FightRules.Hostile] << 7));
        Resolve(spell, strength, true, 0, 0, caster);
        if (EffectHandlers.FindEffect(t, 11) is { } charm) { Effects.CallHandler(11, t, charm, false); }
    }

    /// <summary>Raises strength to 18 with an exceptional part by the caster's level.</summary>
    private void Enlarge(int spell)
    {
        Globals.Ds4844 = 18;
        byte level = CasterLevel(spell);
        // Example: level 4 gives 18/76. A level of 0 or above 6 keeps the previous Ds4845.
        Ds4845 = (byte)(level switch { 1 => 0, 2 => 1, 3 => 51, 4 => 76, 5 => 91, 6 => 100, _ => Ds4845 });
        if (First is not { } t) { return; }
        if (Effects.RaiseStrength(t, 18, Ds4845, out byte saved)) { Event?.Invoke(t, spell, EffectEvent.SpellStrengthened); }
        // The strength RaiseStrength returns is stored as the effect's level.
        EffectHandlers.AddEffect(t, 12, Duration(spell), saved, true);
    }

    /// <summary>
    /// Puts to sleep as many targets as 4d4 pays for, each costing by its
    /// hit dice; awake creatures not already protected only.
    /// </summary>
    private void Sleep(int spell, EclCharacter caster)
    {
        Effects.Cells.MultiTarget = 1;
        // The 4d4 pool is 4 to 16.
        Globals.Ds4844 = Dice(4, 4);
        for (int i = 0; i < Targets.Count; i++) {
            if (Targets[i] is not { } t) { continue; }
            sbyte hd = (sbyte)t[HitDice];
            // A cost of 20 is above the largest pool, so negative hit dice, 6 or more, or 5 with a
            // nonzero race never sleep. Example: a pool of 9 pays for two 3-HD targets at 4 each;
            // a third is dropped.
            Ds4845 = (byte)(hd switch {
                < 0 => 20,
                <= 1 => 1,
                2 => 2,
                3 => 4,
                4 => 6,
                5 => t[EffectHandlers.Race] == 0 ? 10 : 20,
                _ => 20,
            });
            // A target is dropped when its status is 1, when it has effect 53, or when the pool
            // cannot pay for it.
            if (t[EffectHandlers.Status] != 1 && EffectHandlers.FindEffect(t, 53) == null && Globals.Ds4844 >= Ds4845) {
                Globals.Ds4844 -= Ds4845;
            } else {
                Targets[i] = null!;
            }
        }
        Resolve(spell, 0, false, 0, 0, caster);
    }

    /// <summary>
    /// Holds each target, the save harder the fewer there are; a large or
    /// unusual creature is never held. Every target but the last listed gets
    /// its own flight.
    /// </summary>
    private void HoldPerson(int spell)
    {
        int count = Targets.Count;
        // One target saves at -2 for spell 23 and -3 for spell 49, two at -1, more at 0.
        sbyte modifier = (sbyte)(count switch { 1 => spell == 23 ? -2 : -3, 2 => -1, _ => 0 });
        var info = Table[spell];
        // Targets are walked from the last; the last listed is the only one without its own flight
        // here.
        for (int i = count - 1; i >= 0; i--) {
            if (Targets[i] is not { } t) { continue; }
            if (i < count - 1) {
                F.Sound.BeginResident();
                F.Sound.Cue(SoundCue.Cast);
                if (F.Flight is { } flight && _fight?.Geometry is CombatMap map && Current is { } cur && map.OnMap(cur) && map.OnMap(t)) {
                    var (cx, cy) = map.Position(cur);
                    var (tx, ty) = map.Position(t);
                    flight(FlightAnimation.Spell(cx, cy, tx, ty));
                }
                F.Sound.EndResident();
            }
            bool saved = Effects.SavingThrow(t, info.SaveType, modifier);
            // The save is rolled first, so a random draw is used even for a creature that cannot
            // be held.
            if (t[EffectHandlers.CreatureType] > 1 || t[EffectHandlers.Size] > 1) { saved = true; }
            Effects.AddEffectWithMessage(t, info.Effect, Duration(spell), CasterLevel(spell), false, info.Save, saved, EffectEvent.EffectGained, EffectTexts.ForSpell(spell));
        }
    }

    private void SlowPoison(int spell, EclCharacter caster)
    {
        if (First is not { } t) { return; }
        // A target with status 1 is dropped and nothing else happens.
        if (t[EffectHandlers.Status] == 1) { Targets[0] = null!; return; }
        if (EffectHandlers.FindEffect(t, 55) == null) { return; }
        // 0 hit points are raised to 1 before the effect goes on.
        if (t[FightRules.Hp] == 0) { t[FightRules.Hp] = 1; }
        Resolve(spell, 255, true, 0, 0, caster);
        Effects.CallHandler(78, t, null, true);
        EffectHandlers.AddEffect(t, 15, 10, 255, true);
    }

    /// <summary>Charms snakes whose hit points add up to no more than the caster's.</summary>
    private void SnakeCharm(int spell, EclCharacter caster)
    {
        // The pool is the current creature's hit points. Picked targets are replaced by a scan of
        // all creatures, in list order; a snake too costly is skipped, but later smaller ones can
        // still fit.
        Globals.Ds4844 = (Current ?? caster)[FightRules.Hp];
        Targets.Clear();
        foreach (var c in Effects.List()) {
            if (c[EffectHandlers.CreatureType] == 14 && Globals.Ds4844 >= c[FightRules.Hp]) {
                Globals.Ds4844 = (byte)(Globals.Ds4844 - c[FightRules.Hp]);
                Targets.Add(c);
            }
        }
        Resolve(spell, 0, false, 0, 0, caster);
    }

    /// <summary>The routines of spells 34 and up.</summary>
    private bool MoreRoutine(int spell, EclCharacter caster)
    {
        switch (spell) {
            case 34: StinkingCloud(spell, caster); return true;
            case 35: Strength(spell); return true;
            case 36: AnimateDead(spell, caster); return true;
            case 37: if (First is { } eyeTarget && RemoveWithMessage(eyeTarget, 33)) { Event?.Invoke(eyeTarget, spell, EffectEvent.SpellBlindnessCured); } return true;
            case 38: case 44: case 45: case 61: case 63: Resolve(spell, 0, false, 0, 0, caster); return true;
            case 39: CureDisease(); return true;
            case 40: Resolve(spell, 0, true, 0, 0, caster); return true;
            case 41: case 46: DispelMagic(spell); return true;
            // The side sits above bit 4: level 6 on side 1 gives 22.
            case 42: Resolve(spell, (byte)(CasterLevel(spell) + ((sbyte)(Current?[FightRules.Hostile] ?? 0) << 4)), false, 0, 0, caster); return true;
            case 43: RemoveCurse(spell); return true;
            case 47: case 64: Fireball(spell, caster); return true;
            case 48: OneSideRate(spell, 42, caster[FightRules.Hostile], caster); return true;
            case 51:
                // Lightning Bolt: the aimed square is hit, then the bolt runs on.
                byte boltDamage = Dice(CasterLevel(spell), 6);
                BoltHit(Aim.X, Aim.Y, boltDamage, 4);
                Bolt(8, boltDamage, 4, reboundBonus: true);
                return true;
            case 55: OneSideRate(spell, 39, (byte)(caster[FightRules.Hostile] == 0 ? 1 : 0), caster); return true;
            case 56: Restoration(spell); return true;
            case 57: if (First is { } rd && RemoveWithMessage(rd, 42)) { } else { Resolve(spell, 0, false, 0, 0, caster); } return true;
            case 58: Spell58(); return true;
            case 59:
                // Strength raised to 21; the duration is drawn even without a target.
                if (First is { } pw) {
                    // MemorisedSlots is 21, the strength raised to.
                    if (Effects.RaiseStrength(pw, MemorisedSlots, 0, out byte pwStr)) { Event?.Invoke(pw, spell, EffectEvent.SpellStrengthened); }
                    EffectHandlers.AddEffect(pw, 38, Duration(spell), pwStr, true);
                } else {
                    // The draw keeps the random sequence the same whether or not there is a
                    // target.
                    Duration(spell);
                }
                return true;
            case 60:
                // A bolt of d6+20 at the aimed square, then running on for 20.
                BoltHit(Aim.X, Aim.Y, (byte)(Dice(1, 6) + 20), 4);
                Bolt(3, 20, 4, reboundBonus: false);
                return true;
            case 62: {
                byte healing = (byte)(Dice(2, 4) + 2);
                if (First is { } heal && Effects.RestoreHitPoints(heal, healing, false)) { Event?.Invoke(heal, spell, EffectEvent.Healed); }
                return true;
            }
            case 65: F.DamageDice = 2; Resolve(spell, 0, false, (byte)(Dice(2, 4) + 2), 8, caster); return true;
            // Spell 66 does nothing.
            case 66: return true;
            case 67: Resolve(spell, 255, true, 0, 0, caster); return true;
            default: return false;
        }
    }

    private void StinkingCloud(int spell, EclCharacter caster)
    {
        Effects.Cells.MultiTarget = 1;
        byte level = CasterLevel(spell);
        var cur = Current ?? caster;
        // The number of clouds of this caster already up, the newest one left out.
        int index = Effects.Clouds.Take(Math.Max(0, Effects.Clouds.Count - 1)).Count(k => ReferenceEquals(k.Caster, cur));
        // The index and level are packed: a second cloud (index 1) at level 5 gives 21. The level
        // is also the duration.
        EffectHandlers.AddEffect(cur, 40, level, (byte)(index * 16 + level), true);
        var cloud = new StinkingCloud { Caster = cur, Index = index, X = (sbyte)(byte)Aim.X, Y = (sbyte)(byte)Aim.Y };
        Effects.Clouds.Add(cloud);
        if (_fight?.Geometry is not CombatMap map) { Diag("[?] Stinking Cloud needs the combat map"); return; }
        // Each of the four cells remembers the terrain under it and shows the cloud.
        var slots = new int[5];
        for (int p = 1; p <= 4; p++) {
            var (x, y) = cloud.Cell(p);
            var (slot, terrain) = map.Contents(x, y);
            slots[p] = slot;
            // Only cells with terrain of cost below 255 hold the cloud.
            cloud.Used[p] = terrain > 0 && map.Tables.Cost(terrain) < 255;
            if (terrain == 30) {
                // Already a cloud: the terrain under an earlier cloud on this cell.
                foreach (var k in Effects.Clouds) {
                    if (ReferenceEquals(k, cloud)) { break; }
                    // Only earlier clouds are searched, the last match wins, and terrain 30 is not
                    // taken as the ground.
                    for (int q = 1; q <= 4; q++) { if (k.Used[q] && k.Cell(q) == (x, y) && k.Under[q] != 30) { terrain = k.Under[q]; } }
                }
            } else if (terrain == 31) {
                foreach (var b in map.Bodies) { if (b is not null && b.X == x && b.Y == y) { terrain = b.Terrain; } }
            }
            cloud.Under[p] = (byte)terrain;
            // Shown keeps the arena value the cloud covers.
            if (cloud.Used[p]) { cloud.Shown[p] = map.Arena[x, y]; map.Arena[x, y] = 30; }
        }
        Event?.Invoke(cur, spell, EffectEvent.SpellCloudFormed);
        // Creatures on the cells are checked only after all four cells show the cloud.
        for (int p = 1; p <= 4; p++) { if (slots[p] > 0 && map.SlotCreature(slots[p]) is { } cc) { Effects.TerrainCheck(cc); } }
    }

    private void Strength(int spell)
    {
        EclCharacter? t = First;
        if (t is null) { return; }
        byte gain = 0;
        bool known = false;
        // Later checks overwrite earlier ones: a fighter level gives d8 over a cleric's or thief's
        // d6 over a mage's d4.
        if ((sbyte)t[MageLevel] > 0) { gain = Dice(1, 4); known = true; }
        if ((sbyte)t[ClericLevel] > 0 || (sbyte)t[FightRules.ThiefLevel] > 0) { gain = Dice(1, 6); known = true; }
        if ((sbyte)t[EffectHandlers.FighterLevel] > 0) { gain = Dice(1, 8); known = true; }
        if (!known) { Diag("[?] Strength on a creature with no class level adds an uninitialised byte; 0 taken"); }
        byte total = (byte)(t[EffectHandlers.Str] + gain);
        byte pct = 0;
        if (total > 18) {
            // Example: Str 17 + 4 = 21 for a fighter with exceptional 30 gives 18/60, capped at
            // 100. Anyone else stops at 18 with 0.
            if ((sbyte)t[EffectHandlers.FighterLevel] > 0) { pct = (byte)((total - 18) * 10 + t[EffectHandlers.StrExc]); if (pct > 100) { pct = 100; } }
            total = 18;
        }
        if (Effects.RaiseStrength(t, total, pct, out byte saved)) { Event?.Invoke(t, spell, EffectEvent.SpellStrengthened); }
        EffectHandlers.AddEffect(t, 38, Duration(spell), saved, true);
    }

    private void AnimateDead(int spell, EclCharacter caster)
    {
        Effects.Cells.MultiTarget = 1;
        int left = CasterLevel(spell);               // the level bounds how many bodies rise
        Targets.Clear();
        var cur = Current ?? caster;
        foreach (var c in Effects.List().ToArray()) {
            if (left <= 0) { return; }
            if (c[EffectHandlers.Status] != 6 || c[EffectHandlers.CreatureType] != 0) { continue; }
            if (!Effects.PutBackOnSquare(c)) { continue; }
            // This reads the body's old side before it is overwritten below.
            byte saveLevel = (byte)(CasterLevel(spell) + ((sbyte)c[FightRules.Hostile] << 4));
            c[FightRules.Hostile] = cur[FightRules.Hostile];
            c[EffectHandlers.Auto] = 1;
            c[EffectHandlers.UndeadLevel] = 2;
            c[EffectHandlers.AttackLevel] = 0;
            c[EffectHandlers.MoveBase] = 6;
            for (int m = 0; m < MemorisedSlots; m++) { c[Memorised + m] = 0; }
            c[EffectHandlers.Npc] = c[EffectHandlers.Npc] > 127 ? (byte)178 : (byte)179;
            c[EffectHandlers.CreatureType] = 4;
            if (InCombat) { F.Record(c).Other = null; }
            // A body uses up one of the level's places even when Revive fails.
            left--;
            if (Effects.Revive(c, c[EffectHandlers.HpMax])) {
                Effects.AddEffectWithMessage(c, 32, 0, saveLevel, true, 0, false, EffectEvent.EffectGained, "EffectMsg.Animated");
                c[EffectHandlers.Status] = 1;
            }
        }
    }

    /// <summary>Cure Disease: removes the disease effects; true when one was cured.</summary>
    private bool CureDisease()
    {
        if (First is not { } target) { return false; }
        bool cured = false;
        // Lock stays set while the linked effects are removed, and is cleared after.
        Effects.Cells.Lock = 1;
        if (RemoveWithMessage(target, 34)) { cured = true; }
        if (RemoveWithMessage(target, 43)) { cured = true; Effects.RemoveEffect(target, 44, null); Effects.RemoveEffect(target, 31, null); }
        if (RemoveWithMessage(target, 50)) { cured = true; Effects.RemoveEffect(target, 57, null); }
        Effects.Cells.Lock = 0;
        return cured;
    }

    /// <summary>
    /// Dispel Magic: every timed effect (duration below 255) of the first
    /// target, once per target, may go: 50% at the caster's own level, five
    /// points more per level above, two less per level below.
    /// </summary>
    private void DispelMagic(int spell)
    {
        Effects.Cells.MultiTarget = 1;
        byte level = CasterLevel(spell);
        int count = Targets.Count;
        // Each pass works on the first target; the number of passes is the target count.
        for (int i = 1; i <= count; i++) {
            var m = First;
            if (m is null) { Diag("[?] Dispel Magic with a dropped first target reads a nil pointer"); return; }
            bool hit = false;
            foreach (var e in m.Effects.ToArray()) {
                // An effect already gone from an earlier removal in this pass is skipped. A
                // duration of 255 is never dispelled.
                if (!m.Effects.Contains(e) || e[3] >= 255) { continue; }
                Ds4845 = (byte)(e[3] & 15);
                // Example: level 9 against 6 gives 65, level 4 against 7 gives 44.
                byte chance = level > Ds4845 ? (byte)((level - Ds4845) * 5 + 50) : level < Ds4845 ? (byte)(50 - (Ds4845 - level) * 2) : (byte)50;
                Globals.Ds4844 = chance;
                if (Dice(1, 100) <= chance) { Effects.RemoveEffect(m, e[0], e); hit = true; }
            }
            if (hit) { Event?.Invoke(m, spell, EffectEvent.SpellMagicDispelled); }
        }
    }

    /// <summary>Remove Curse: the curse effect, else the curse of the first cursed item.</summary>
    private void RemoveCurse(int spell)
    {
        EclCharacter? target = First;
        if (target is null) { return; }
        if (RemoveWithMessage(target, 36)) { Event?.Invoke(target, spell, EffectEvent.SpellCurseLifted); return; }
        foreach (var it in target.Items) {
            // Only the first cursed item is uncursed, and only when the effect was not lifted.
            if (it.Length > 54 && it[54] != 0) { it[54] = 0; Event?.Invoke(target, spell, EffectEvent.SpellItemUncursed); return; }
        }
    }

    private void Fireball(int spell, EclCharacter caster)
    {
        Effects.Cells.MultiTarget = 1;
        // Spell 64 rolls 3, 5 or 7 dice.
        byte dice = spell == 64 ? (byte)(Dice(1, 3) * 2 + 1) : CasterLevel(spell);
        F.DamageDice = dice;
        // When the cell is clear, the targets are everything within two
        // squares of the aim; otherwise the list already picked stands.
        if (_fight is { } fs && fs.Memory.Read(FireballRangeCell) == 0) {
            if (fs.Geometry is CombatMap map) {
                map.BuildTargetList(Aim.X, Aim.Y, 2, 0xFF, 1);
                Targets.Clear();
                foreach (var t in map.Targets) { Targets.Add(map.SlotCreature(t.Slot)!); }
            } else { Diag("[?] Fireball's range-2 target list (0x3045B) needs the combat map"); }
        }
        // One roll serves every target.
        byte damage = Dice(dice, 6);
        Resolve(spell, 0, false, damage, 9, caster);
    }

    /// <summary>
    /// Works on up to the caster's level of targets of one side; a target
    /// that loses the cancelling effect is spared the spell.
    /// </summary>
    private void OneSideRate(int spell, byte cancels, byte side, EclCharacter caster)
    {
        Effects.Cells.MultiTarget = 1;
        int left = CasterLevel(spell);
        for (int i = 0; i < Targets.Count; i++) {
            if (Targets[i] is not { } c) { continue; }
            // Only as many targets of the side as the caster level count. A counted target that
            // loses the cancelling effect is dropped.
            if (c[FightRules.Hostile] == side && left > 0) { left--; if (RemoveWithMessage(c, cancels)) { Targets[i] = null!; } }
            else { Targets[i] = null!; }
        }
        Resolve(spell, 0, false, 0, 0, caster);
        // Trigger 18 fires only for the targets still listed after Resolve.
        foreach (var c in Targets.ToArray()) { if (c is not null) { Effects.Trigger(18, c, F); } }
    }

    /// <summary>
    /// One square of a bolt: a creature there takes the damage, saving by
    /// <paramref name="saveType"/>. Returns whether the square's terrain
    /// blocks, which makes the bolt rebound.
    /// </summary>
    private bool BoltHit(int x, int y, byte damage, int saveType)
    {
        if (_fight?.Geometry is not CombatMap map) { Diag("[?] Lightning Bolt needs the combat map"); return false; }
        var (slot, terrain) = map.Contents(x, y);
        // True when the terrain costs 255; that value makes the bolt rebound.
        bool open = terrain > 0 && map.Tables.Cost(terrain) == 255;
        if (slot > 0 && map.SlotCreature(slot) is { } c) {
            F.DamageFlags = 12;
            bool saved = Effects.SavingThrow(c, saveType, 0);
            Effects.NonWeaponDamage(c, damage, 2, saved);
            F.DamageFlags = 0;
        }
        return open;
    }

    /// <summary>
    /// A bolt running on from <see cref="Aim"/> away from the caster for
    /// twice <paramref name="length"/> squares, striking each creature in its
    /// way. On blocking terrain it rebounds back toward the caster; with
    /// <paramref name="reboundBonus"/> a first rebound near the caster costs
    /// eight squares more.
    /// </summary>
    private void Bolt(int length, byte damage, int saveType, bool reboundBonus)
    {
        if (_fight?.Geometry is not CombatMap map || Current is not { } caster || !map.OnMap(caster)) { Diag("[?] Lightning Bolt needs the combat map"); return; }
        var (cx, cy) = map.Position(caster);
        int trackedSlot = map.Contents(Aim.X, Aim.Y).Slot;
        int direction = 1;
        bool rebound = reboundBonus;
        // With the caster on the aimed square the bolt has no direction and does not run on.
        if (cx == Aim.X && cy == Aim.Y) { return; }
        // Example: length 8 runs 16 squares.
        byte left = (byte)(length * 2);
        Effects.Cells.MultiTarget = 1;
        while (left > 0) {
            int sx = Aim.X, sy = Aim.Y;
            // The end point lies left steps along the caster-to-aim line. direction turns it back
            // after a rebound.
            var walk = CombatMap.LineWalk.Start(sx, sy, (short)(sx + (sx - cx) * direction * left), (short)(sy + (sy - cy) * direction * left));
            int lastX, lastY, slot, terrain;
            bool struck;
            do {
                lastX = walk.Cx; lastY = walk.Cy;
                (slot, terrain) = (0, 0);
                do {
                    // The walk passes terrain costing 1 or less and stops at the line's end or at
                    // a creature not hit yet.
                    bool onLine = walk.Next();
                    (slot, terrain) = map.Contents(walk.Cx, walk.Cy);
                    // Stop at the end of the line or at a creature not hit yet.
                    if (!onLine || slot > 0 && slot != trackedSlot) { break; }
                } while (terrain != 0 && map.Tables.Cost(terrain) <= 1 && walk.Dist < left);
                // The creature just hit is remembered, so the next leg does not stop on it again.
                trackedSlot = slot;
                // Terrain 0 ends the bolt after this square.
                if (terrain == 0) { left = 0; }
                F.Flight?.Invoke(FlightAnimation.Bolt(lastX, lastY, walk.Cx, walk.Cy));
                struck = BoltHit(walk.Cx, walk.Cy, damage, saveType);
                if (struck) {
                    // Rebound: aim back toward the caster from the blocking square.
                    Aim = (walk.Cx, walk.Cy);
                    var back = CombatMap.LineWalk.Start(Aim.X, Aim.Y, cx, cy);
                    while (back.Next()) { }
                    // Example: 10 squares left and a rebound 3 squares in, within 8 of the caster,
                    // count as 11, so the bolt ends.
                    if (rebound && back.Dist <= 8) { walk.Dist += 8; }
                    direction = -direction;
                    rebound = false;
                    trackedSlot = 0;
                }
                left = walk.Dist >= left ? (byte)0 : (byte)(left - walk.Dist);
            } while (!struck && left != 0);
        }
        Effects.Cells.MultiTarget = 0;
    }

    /// <summary>
    /// A creature's lightning breath: aimed like Lightning Bolt, starting
    /// from the square beside the creature toward the target, striking for
    /// the creature's maximum hit points.
    /// </summary>
    internal void LightningBreath(Fight fight, EclCharacter c)
    {
        Bind(fight);
        if (fight.Geometry is not CombatMap map || !map.OnMap(c)) { Diag("[?] handler 88's breath needs the combat map"); return; }
        var (cx, cy) = map.Position(c);
        (TargetPick ?? PickAuto)(fight, c, 51);
        // One step toward the aim; a positive step is then doubled. Example: caster (5,5) aimed at
        // (9,3) starts at (7,4).
        int tx = (sbyte)(byte)(cx + Math.Sign(Aim.X - cx));
        int ty = (sbyte)(byte)(cy + Math.Sign(Aim.Y - cy));
        if (tx == cx + 1) { tx += 1; }
        if (ty == cy + 1) { ty += 1; }
        Aim = (tx, ty);
        Effects.RemoveInvisibility(c);
        F.Flight?.Invoke(FlightAnimation.Bolt(cx, cy, tx, ty));
        // The breath's damage is the byte of maximum hit points.
        byte strength = c[MaxHp];
        BoltHit(tx, ty, strength, 3);
        Bolt(10, strength, 3, reboundBonus: false);
    }

    private void Restoration(int spell)
    {
        if (First is { } target) { RestoreLevel(target, spell); }
    }

    /// <summary>
    /// The class Restoration gives a level back to: of the classes with a
    /// level from 1 to 13, the one needing the least experience for its next
    /// level and not held back by the race limit. Null when there is none.
    /// </summary>
    public int? RestorationClass(EclCharacter t)
    {
        // Each pick lowers the limit to its level and the need must strictly fall, so a later
        // class must be no higher and cheaper.
        int levelLimit = 13;
        int pick = -1;
        int best = 10_000_000;
        for (int c = 0; c < 8; c++) {
            int lvl = (sbyte)t[EffectHandlers.ClassLevels + c];
            if (lvl <= 0 || lvl > levelLimit) { continue; }
            int need = Effects.Experience(c, lvl + 1);
            if (need <= 0 || need >= best) { continue; }
            if (Effects.RaceLevelLimit is { } lim && lim(t, c)) { continue; }
            levelLimit = lvl;
            pick = c;
            best = need;
        }
        return pick < 0 ? null : pick;
    }

    /// <summary>
    /// Restoration: one drained level's hit points come back, a class level
    /// is raised, and the experience is brought up to that level's need.
    /// </summary>
    public void RestoreLevel(EclCharacter t, int spell = 56)
    {
        // With no drained levels nothing happens, and the division below never divides by zero.
        if (t[(CreatureRef)CreatureField.DrainLevels] == 0) { return; }
        // Example: 15 drained hit points over 3 levels give back 5.
        byte given = (byte)(t[(CreatureRef)CreatureField.DrainHp] / t[(CreatureRef)CreatureField.DrainLevels]);
        t[EffectHandlers.HpMax] += given;
        t[FightRules.Hp] += given;
        t[EffectHandlers.HpRolled] += given;
        t[(CreatureRef)CreatureField.DrainHp] -= given;
        t[(CreatureRef)CreatureField.DrainLevels]--;
        int levelLimit = 13;
        int pick = -1;
        int best = 10_000_000;
        for (int c = 0; c < 8; c++) {
            int lvl = (sbyte)t[EffectHandlers.ClassLevels + c];
            if (lvl <= 0 || lvl > levelLimit) { continue; }
            int need = Effects.Experience(c, lvl + 1);
            if (need <= 0 || need >= best) { continue; }
            if (Effects.RaceLevelLimit is { } lim ? lim(t, c) : NoRaceLimit()) { continue; }
            levelLimit = lvl;
            pick = c;
            best = need;
        }
        // With no class found, slot 8 is raised.
        t[t.OffsetOf(EffectHandlers.ClassLevels) + (pick < 0 ? RestorationResidueIndex : pick)]++;
        // Experience is raised to the chosen class's need, or to 10,000,000 when none was found.
        if ((int)t.DWord((CreatureRef)CreatureField.Experience) < best) { t.SetDWord((CreatureRef)CreatureField.Experience, (uint)best); }
        if (Effects.LevelStats is { } level) { level(t); } else { Diag("[?] level stats 0x2AA87 not modelled"); }
        Event?.Invoke(t, spell, EffectEvent.SpellLevelRestored);
    }

    private bool NoRaceLimit()
    {
        Diag("[?] the race level limit (START 0x3AF7) not modelled; no class stopped");
        return false;
    }

    /// <summary>
    /// Spell 58: removes effect 55 and every remaining copy of effects 55
    /// and 22; else cures a disease; else heals d4+8.
    /// </summary>
    private void Spell58()
    {
        // With no target the die is still drawn.
        if (First is not { } t) { Dice(1, 4); return; }   // no target: the die is still drawn
        if (RemoveWithMessage(t, 55)) {
            foreach (byte kill in new byte[] { 55, 22 }) {
                byte[]? hit;
                // Every copy is removed until none is left, and Lock is cleared once after both
                // effects.
                while ((hit = EffectHandlers.FindEffect(t, kill)) != null) { Effects.Cells.Lock = 1; Effects.RemoveEffect(t, kill, hit); }
            }
            Effects.Cells.Lock = 0;
            return;
        }
        if (CureDisease()) { return; }
        if (Effects.RestoreHitPoints(t, (byte)(Dice(1, 4) + 8), false)) { Event?.Invoke(t, 58, EffectEvent.Healed); }
    }

}
