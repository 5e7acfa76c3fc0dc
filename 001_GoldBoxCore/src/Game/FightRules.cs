/*
 * Applies the combat rules for an ECL-driven fight. These cover equipment lookup from item
 * records, attack and movement rates, initiative, attack and damage rolls, status changes from
 * damage, and tallies taken between rounds. FightState is shared scratch space: methods store a
 * value such as RateX2, PendingDamage or AttackRoll, call IFightEffects.Trigger so script handlers
 * can change it, and then read it back, so that order must be kept. BeginRound prepares each
 * combatant at turn start. RollAttacks runs one attack action through AttackRoll, WeaponDamage,
 * ApplyAttackDamage and DropDefender. EndOfRoundCreature, CountTeams and UpdateHostileHpPercent
 * keep per-round and per-side state current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GoldBox.Core.Sound;
using GoldBox.Core.Ecl;
using static GoldBox.Core.Ecl.CreatureField;

namespace GoldBox.Core.Game;

public static class FightRules
{
    // Item slots (ITEM_SLOT_*).
    public const int SlotWeapon = 0, SlotOffHand = 1, SlotBodyArmour = 2, SlotArrows = 11, SlotBolts = 12;
    // Fight script triggers (FIGHT_TRIGGER_*).
    public const int TriggerDamageAttacker = 4, TriggerDamageDefender = 5, TriggerTurnStart = 7,
        TriggerAttackRollAttacker = 10, TriggerDefenderAc = 11, TriggerHpZero = 13,
        TriggerActionStart = 15, TriggerAttackRollDefender = 0x10, TriggerRate = 18,
        TriggerRoundEnd = 19;
    // The invisibility effect RemoveInvisibility clears.
    public const byte InvisibilityEffect = 25;
    // EFFECT_*.
    public static readonly byte[] HelplessEffects = [51, 52, 53, 31];
    /// <summary>
    /// DropDefender removes the first record of each of these effects from a defender that has left
    /// play.
    /// </summary>
    public static readonly byte[] DroppedEffects =
        [7, 11, 30, 31, 32, 51, 52, 53, 54, 58, 59, 95, 98, 137, 74, 75];

    public static readonly CreatureRef Dex = CreatureField.Abilities + 3;
    public static readonly CreatureRef HpMax = (CreatureRef)CreatureField.HpMax;
    public static readonly CreatureRef SweepLevel = (CreatureRef)CreatureField.SweepLevel;
    public static readonly CreatureRef Size = (CreatureRef)CreatureField.Size;
    public static readonly CreatureRef ThiefLevel = CreatureField.Levels + 6;
    public static readonly CreatureRef BaseAttacksPrimary = (CreatureRef)BaseAttacks;
    public static readonly CreatureRef BaseAttacksSecondary = BaseAttacks + 1;

    public static readonly CreatureRef Status = (CreatureRef)CreatureField.Status;
    public static readonly CreatureRef InPlay = (CreatureRef)CreatureField.InPlay;
    public static readonly CreatureRef Hostile = (CreatureRef)CreatureField.Hostile;
    public static readonly CreatureRef Thac0 = (CreatureRef)CreatureField.Thac0;
    public static readonly CreatureRef Ac = (CreatureRef)CreatureField.Ac;
    public static readonly CreatureRef AcRear = (CreatureRef)CreatureField.AcRear;
    // Per-phase fields, indexed from 1.
    public static readonly CreatureRef AttacksLeft = Attacks - 1;
    /// <summary>
    /// The minus one makes DamageDice + 1 land on CreatureField.Dice itself, so phase 2 reads the
    /// byte after it; the same holds for sides and bonus.
    /// </summary>
    public static readonly CreatureRef DamageDice = CreatureField.Dice - 1;
    public static readonly CreatureRef DamageSides = CreatureField.Sides - 1;
    public static readonly CreatureRef DamageBonus = CreatureField.DamageBonus - 1;
    public static readonly CreatureRef Hp = (CreatureRef)CreatureField.Hp;

    public static readonly CreatureRef Movement = (CreatureRef)CreatureField.Movement;

    public static readonly CreatureRef NpcShare = (CreatureRef)TreasureShare;

    /// <summary>
    /// Addresses read through EclMemory.Read: a surprise mask in BeginRound, a signed to-hit bonus
    /// per side in AttackRoll, and the party movement modifier in CreatureMovement.
    /// </summary>
    public const ushort SurpriseCell = 28107;
    public const ushort MonsterThac0Cell = 28272;
    public const ushort PartyThac0Cell = 28273;
    public const ushort PartyMoveCell = 28274;

    /// <summary>
    /// Only equipped records (byte 52 non-zero) count, placed by the category in column 0 of their
    /// base item. Categories 0 to 8 map straight to a slot, and a later record overwrites an
    /// earlier one. Category 9 fills slot 9 and then slot 10, and ignores any more. The arrow and
    /// bolt base types are placed whatever their category. Empty slots stay null, and callers
    /// rebuild this array on each call.
    /// </summary>
    public static byte[][] Equipment(EclCharacter c, BaseItemTable items)
    {
        var slots = new byte[13][];
        foreach (byte[] r in c.Items) if (r[52] != 0)
        {
            byte cat = items[r[46], 0];
            if (cat <= 8) slots[cat] = r;
            else if (cat == 9)
            {
                if (slots[9] == null) slots[9] = r;
                else if (slots[10] == null) slots[10] = r;
            }
            if (r[46] == 73) slots[SlotArrows] = r;
            if (r[46] == 28) slots[SlotBolts] = r;
        }

        return slots;
    }

    public static bool HasRangedWeapon(EclCharacter c, BaseItemTable items)
    {
        byte[] w = Equipment(c, items)[SlotWeapon];
        // Column 12 is the weapon's range; a value of 0 or 1 counts as melee.
        return w != null && items[w[46], 12] > 1;
    }

    public static bool HasThrowableWeapon(EclCharacter c, BaseItemTable items)
    {
        // Both bits 4 and 16 of the flag byte in column 14 must be set.
        return HasRangedWeapon(c, items) && (items[Equipment(c, items)[SlotWeapon][46], 14] & 20) == 20;
    }

    // Direct weapon, arrows for a bow or bolts for a crossbow.
    public static bool FindRangedAmmo(EclCharacter c, BaseItemTable items, out byte[] ammo)
    {
        // Flag bit 16 makes the weapon its own ammunition. Bit 8 together with bit 1 selects the
        // arrow slot, and together with bit 128 the bolt slot; bolts win when both are set. With
        // no weapon the flags stay 0, so the result is false.
        byte[][] eq = Equipment(c, items);
        ammo = null;
        byte flags = 0;
        byte[] w = eq[SlotWeapon];
        if (w != null)
        {
            flags = items[w[46], 14];
            if ((flags & 16) != 0) ammo = w;
            if ((flags & 8) != 0)
            {
                if ((flags & 1) != 0) ammo = eq[SlotArrows];
                if ((flags & 128) != 0) ammo = eq[SlotBolts];
            }
        }

        // A flag byte of exactly 10 reports true with ammo still null, so callers must test ammo
        // for null.
        return ammo != null || flags == 10;
    }

    /// <summary>
    /// Returns the dexterity modifier used for initiative. For example, 4 gives -2, 17 gives +2, 19
    /// gives 3, and anything above 25 gives 0.
    /// </summary>
    public static sbyte DexAdjust(byte dex)
    {
        return dex switch
        {
            <= 2 => -4,
            <= 5 => (sbyte)(dex - 6),
            <= 15 => 0,
            <= 18 => (sbyte)(dex - 15),
            <= 20 => 3,
            <= 23 => 4,
            <= 25 => 5,
            _ => 0,
        };
    }

    /// <summary>
    /// Halves a doubled rate and rounds up on odd rounds, so fractional rates alternate. With
    /// rateX2 3, round 0 gives 1 attack and round 1 gives 2.
    /// </summary>
    public static byte AttacksFromRate(byte rateX2, byte roundCounter)
    {
        return (byte)(((byte)(rateX2 + (roundCounter & 1))) >> 1);
    }

    /// <summary>
    /// Returns the doubled movement rate. Party members (Hostile 0) add the modifier first, and any
    /// result outside 1 to 96, including a byte wrap, becomes 1. CalculatingMovement stays set
    /// during the TriggerRate call so handlers can tell a movement rate from an attack rate. For
    /// example, move 12 gives 24 unless a handler changes it.
    /// </summary>
    public static byte CreatureMovement(EclCharacter c, ushort partyMoveModifier, FightState fight,
        IFightEffects effects)
    {
        byte move = c[Movement];
        if (c[Hostile] == 0) move = (byte)(move + partyMoveModifier);
        fight.CalculatingMovement = true;
        if (move < 1 || move > 96) move = 1;
        fight.RateX2 = (byte)(move * 2);
        effects.Trigger(TriggerRate, c, fight);
        fight.CalculatingMovement = false;
        return fight.RateX2;
    }

    /// <summary>
    /// Rebuilds the primary attack count. It keeps the old count and resets the field to its base
    /// value. A ranged weapon that finds ammunition takes its doubled rate from column 5 (at least
    /// 2); otherwise the base count itself is used as the doubled rate. After TriggerRate it halves
    /// the rate and caps it by the ammunition count at byte 57 (at least 1).
    /// </summary>
    public static void RecalcAttacksLeft(EclCharacter c, CombatRecord rec,
        BaseItemTable items, FightState fight, IFightEffects effects)
    {
        bool hasRanged = false;
        byte primary = c[(CreatureRef)Attacks];
        c[(CreatureRef)Attacks] = c[BaseAttacksPrimary];
        byte[] w = null;
        if (HasRangedWeapon(c, items) && FindRangedAmmo(c, items, out w))
        {
            hasRanged = true;
            // Slot 0 cannot be null here because HasRangedWeapon just found a weapon there.
            byte sp = items[Equipment(c, items)[0][46], 5];
            fight.RateX2 = sp < 2 ? (byte)2 : sp;
        }
        else
        {
            fight.RateX2 = c[(CreatureRef)Attacks];
        }

        fight.CalculatingMovement = false;
        effects.Trigger(TriggerRate, c, fight);
        byte n = AttacksFromRate(fight.RateX2, fight.RoundCounter);
        if (hasRanged && w != null)
        {
            byte maxAmmo = Math.Max((byte)1, w[57]);
            if (maxAmmo < n) n = maxAmmo;
        }

        // BeginRound clears rec[8] and RollAttacks sets it. Once the creature has attacked this
        // round, a new calculation cannot raise the count above what remained.
        bool dualWielding = rec[8] != 0;
        c[(CreatureRef)Attacks] = dualWielding ? Math.Min(n, primary) : n;
    }

    // Per combatant, run as the turn begins.
    public static void BeginRound(EclCharacter c, CombatRecord rec, FightState fight,
        BaseItemTable items, EclMemory memory, Func<ushort, ushort> random, IFightEffects effects)
    {
        // Per-round reset. rec[4] = 2 is the highest attack phase RollAttacks starts from.
        // ApplyAttackDamage clears rec[1] when the creature takes damage. rec[0] holds a spell
        // value that damage cancels.
        rec[0] = 0;
        rec[1] = 1;
        rec[2] = 1;
        rec[8] = 0;
        rec[4] = 2;
        RecalcAttacksLeft(c, rec, items, fight, effects);
        // The secondary phase goes through the same trigger and halving as the primary, but with
        // no ammunition cap.
        fight.RateX2 = c[BaseAttacksSecondary];
        fight.CalculatingMovement = false;
        effects.Trigger(TriggerRate, c, fight);
        c[Attacks + 1] = AttacksFromRate(fight.RateX2, fight.RoundCounter);
        // RollAttacks clears rec[5] after the creature attacks.
        rec[5] = PartyTools.SweepBudget(c);

        if (c[InPlay] != 0)
        {
            // Initiative is 1d6 plus the dexterity modifier, with a floor of 1. If the
            // SurpriseCell mask shares a bit with Hostile + 1 (1 for the party, 2 for hostiles), 6
            // is subtracted. Results below 0 or above 20 become 0. For example, a roll of 3 with
            // dexterity 17 gives 5, and surprise brings it to -1 and then 0.
            int adjust = DexAdjust(c[Dex]);
            sbyte n = (sbyte)(Dice(random, 1, 6) + adjust);
            if (n < 1) n = 1;
            if ((byte)(((sbyte)c[Hostile] + 1) & memory.Read(SurpriseCell)) != 0) n = (sbyte)(n - 6);
            if (n < 0 || n > 20) n = 0;
            rec.InitiativeValue = n;
        }
        else
        {
            rec.InitiativeValue = 0;
        }

        // rec[6] stores the doubled movement rate, and EndActions clears it.
        rec[6] = CreatureMovement(c,
            memory.Read(PartyMoveCell), fight, effects);
    }

    // Sum of count rolls of 1..sides.
    public static byte Dice(Func<ushort, ushort> random, byte count, byte sides)
    {
        // Adds 1 to each random(sides) result. A count of 0 returns 0, and sums wrap at byte size.
        byte r = 0;
        for (int i = 0; i < count; i++)
        {
            r = (byte)(r + random(sides) + 1);
        }
        return r;
    }

    public static bool IsHelpless(EclCharacter c)
    {
        return HelplessEffects.Any(c.HasEffect);
    }

    /// <summary>
    /// Invisibility is removed before the roll, so a miss still reveals the attacker. A natural 1
    /// (or 0) misses before any trigger fires. A natural 20 becomes 100 so it clears any defense.
    /// If a trigger leaves the roll negative, the attack misses. For example, a roll of 12 plus a
    /// Thac0 field of 5 plus a bonus of 0 gives 17, which hits defense 15.
    /// </summary>
    public static bool AttackRoll(EclCharacter attacker, EclCharacter defender, byte defense,
        FightState fight, EclMemory memory, Func<ushort, ushort> random, IFightEffects effects)
    {
        RemoveInvisibility(attacker, effects);
        fight.AttackRoll = (sbyte)Dice(random, 1, 20);
        if (fight.AttackRoll <= 1) return false;
        if (fight.AttackRoll == 20) fight.AttackRoll = 100;
        effects.Trigger(TriggerAttackRollAttacker, attacker, fight);
        effects.Trigger(TriggerAttackRollDefender, defender, fight);
        int bonus = (sbyte)(byte)memory.Read(attacker[Hostile] == 0 ? PartyThac0Cell : MonsterThac0Cell);
        return fight.AttackRoll >= 0
               && fight.AttackRoll + attacker[Thac0] + bonus >= defense;
    }

    /// <summary>
    /// All five tests must pass. The attacker has a positive signed thief level, an empty off-hand
    /// or base type 50, no weapon or one of the listed base types, and defRec[15] above 1. Its
    /// direction toward the defender must also equal defRec[9].
    /// </summary>
    public static bool IsBackstab(EclCharacter attacker, EclCharacter defender,
        CombatRecord defRec, BaseItemTable items, IFightGeometry geometry)
    {
        byte[][] eq = Equipment(attacker, items);
        return (sbyte)attacker[ThiefLevel] > 0
               && (eq[SlotOffHand] == null || eq[SlotOffHand][46] == 50)
               && (eq[SlotWeapon] is not { } w1 || w1[46] is 7 or 8 or 35 or 36 or 37)
               && defRec[15] > 1
               && geometry.DirectionToward(attacker, defender) == defRec[9];
    }

    /// <summary>
    /// In melee the base equals the distance, so defense is unchanged. With a ranged weapon the
    /// base is (range - 1) / 3. Beyond the base, defense rises by 2, and beyond twice the base by a
    /// further 3. For example, range 13 gives a base of 4, so distance 8 adds 2 and distance 9 adds
    /// 5.
    /// </summary>
    public static byte RangePenalty(EclCharacter attacker, EclCharacter defender, byte defense,
        BaseItemTable items, IFightGeometry geometry)
    {
        int dist = geometry.Distance(attacker, defender);
        int basePhase = HasRangedWeapon(attacker, items)
            ? (items[Equipment(attacker, items)[0][46], 12] - 1) / 3
            : dist;
        sbyte over = (sbyte)(dist - basePhase);
        if (over > 0)
        {
            over -= (sbyte)basePhase;
            defense += 2;
        }

        if (over > 0) defense += 3;
        return defense;
    }

    /// <summary>
    /// phase picks the damage fields, starting at 1. PendingDamage is the dice sum plus the signed
    /// bonus, stored as a byte. A backstab multiplies it by thief level / 4 + 2, so level 9 gives
    /// x4. Both triggers may then change PendingDamage, and the value after them is returned.
    /// </summary>
    public static byte WeaponDamage(EclCharacter attacker, EclCharacter defender, int phase,
        bool backstab, FightState fight, Func<ushort, ushort> random, IFightEffects effects)
    {
        fight.DamageDice = attacker[DamageDice + phase];
        byte d = Dice(random, attacker[DamageDice + phase], attacker[DamageSides + phase]);
        fight.PendingDamage =
            (byte)(d + (sbyte)attacker[DamageBonus + phase]);
        if (backstab) fight.PendingDamage *= (byte)((attacker[ThiefLevel] / 4) + 2);
        fight.DamageFlags = 0;
        effects.Trigger(TriggerDamageAttacker, attacker, fight);
        effects.Trigger(TriggerDamageDefender, defender, fight);
        return fight.PendingDamage;
    }

    /// <summary>
    /// fight may be null; then only the creature's own fields change. For example, with 5 hp, 5
    /// damage gives Unconscious, 12 damage gives overkill 7 and Dying, and 16 damage gives overkill
    /// 11 and Dead.
    /// </summary>
    public static void InflictDamage(EclCharacter c, byte damage, FightState fight)
    {
        byte overkill = 0;
        byte hp = 0;
        if (c[Hp] >= damage) hp = (byte)(c[Hp] - damage);
        else overkill = (byte)(damage - c[Hp]);
        // Overkill over 9 means dead. So does reaching exactly 0 hp while the status is 1.
        if (overkill > 9 || (hp == 0 && c[Status] == 1))
        {
            c[Status] = (byte)CreatureStatus.Dead;
        }
        else if (overkill > 0)
        {
            c[Status] = (byte)CreatureStatus.Dying;
            // EndOfRoundCreature advances this counter for status-5 creatures until it passes 9.
            if (fight != null) fight.Record(c)[14] = overkill;
        }
        else if (hp == 0)
        {
            c[Status] = (byte)CreatureStatus.Unconscious;
        }

        byte s = c[Status];
        // Any status other than 0 or 1 takes the creature out of play. That includes a status it
        // already had before this call.
        if (s != 0 && s != 1)
        {
            c[Hp] = 0;
            c[InPlay] = 0;
            if (fight != null)
            {
                int team = (sbyte)c[Hostile];
                if (team == 0 || team == 1) fight.TeamCount[team]--;
                fight.Record(c).InitiativeValue = 0;
            }
        }
        else
        {
            c[Hp] = hp;
        }
    }

    /// <summary>
    /// Clears initiative, the spell value, rec[7] and the movement rate, so the creature gets no
    /// more actions this round.
    /// </summary>
    public static void EndActions(CombatRecord rec)
    {
        rec.InitiativeValue = 0;
        rec[0] = 0;
        rec[7] = 0;
        rec[6] = 0;
    }

    /// <summary>
    /// Applies the same damage and drop steps as ShowAttack, but without the message callbacks
    /// between them.
    /// </summary>
    public static void ApplyAttackResult(EclCharacter defender, byte damage, bool hit,
        FightState fight, IFightEffects effects)
    {
        ApplyAttackDamage(defender, damage, hit, fight);
        DropDefender(defender, fight, effects);
    }

    // The damage accounting, separated from the drop-down response.
    public static void ApplyAttackDamage(EclCharacter defender, byte damage, bool hit,
        FightState fight)
    {
        // Hit points fall only on a hit. Any positive damage still clears tr[1] and cancels the
        // spell value in tr[0], which is passed to RemoveSpell on fight.Current.
        if (hit) InflictDamage(defender, damage, fight);
        CombatRecord tr = fight.Record(defender);
        if (damage > 0)
        {
            tr[1] = 0;
            if (tr[0] > 0)
            {
                EclCharacter cur = fight.Current;
                if (cur != null) FightSpells.RemoveSpell(cur, tr[0]);
                tr[0] = 0;
            }
        }
    }

    /// <summary>
    /// Does nothing for a creature still in play. Otherwise it returns true even if the creature
    /// was already down before this attack.
    /// </summary>
    public static bool DropDefender(EclCharacter defender, FightState fight, IFightEffects effects)
    {
        if (defender[InPlay] != 0) return false;
        foreach (byte id in DroppedEffects) RemoveFirstEffect(defender, id, effects);
        effects.Trigger(TriggerHpZero, defender, fight);
        return true;
    }

    /// <summary>
    /// wasIn and wasHeld are captured before damage so the message can show the change. manner is 0
    /// for front, 1 for rear, 2 for backstab and 3 for a helpless defender. shown can differ from
    /// the damage applied; the helpless path shows 1.
    /// </summary>
    private static void ShowAttack(EclCharacter att, EclCharacter def, int manner, byte damage, byte shown, bool hit,
        FightState fight, IFightEffects effects)
    {
        bool wasIn = def[InPlay] != 0;
        bool wasHeld = damage > 0 && fight.Record(def)[0] > 0;
        ApplyAttackDamage(def, damage, hit, fight);
        var msg = new AttackMessage(att, def, manner, shown, hit, wasIn, wasHeld);
        fight.AttackMessage?.Invoke(msg);
        bool down = DropDefender(def, fight, effects);
        fight.AttackEnd?.Invoke(msg, down);
    }

    public static void RemoveInvisibility(EclCharacter c, IFightEffects effects)
    {
        // Loops until no invisibility record is left, with a Removed callback for each one. Empty
        // records are skipped.
        while (c.Effects.Any(e => e.Length != 0 && e[0] == InvisibilityEffect))
        {
            RemoveFirstEffect(c, InvisibilityEffect, effects);
        }

    }

    // First matching record, removal, then the removal callback.
    public static void RemoveFirstEffect(EclCharacter c, byte id, IFightEffects effects)
    {
        // Byte 0 of an effect record is its id.
        int i = c.Effects.FindIndex(e => e.Length != 0 && e[0] == id);
        if (i < 0) return;
        byte[] e = c.Effects[i];
        c.Effects.RemoveAt(i);
        effects.Removed(c, e);
    }

    /// <summary>
    /// Runs one attack action and reports hits and attacks made. Per-phase counters are zeroed
    /// first, and attRec[8] is set so RecalcAttacksLeft cannot raise the count later this round.
    /// </summary>
    public static AttackOutcome RollAttacks(EclCharacter att, EclCharacter def,
        bool fromBehind, FightState fight, BaseItemTable items, EclMemory memory,
        Func<ushort, ushort> random, IFightEffects effects, IFightGeometry geometry)
    {
        CombatRecord attRec = fight.Record(att);
        CombatRecord defRec = fight.Record(def);
        fight.HitsMade[1] = fight.HitsMade[2] = 0;
        fight.AttacksMade[1] = fight.AttacksMade[2] = 0;
        bool any = false;
        bool downed = false;
        bool actionsDone;
        fight.PendingDamage = 0;
        attRec[8] = 1;
        int hits = 0;
        int made = 0;
        if (IsHelpless(def))
        {
            fight.Sound.Cue(SoundCue.Impact);
            while (attRec[4] > 0 && att[AttacksLeft + attRec[4]] == 0) attRec[4]--;
            fight.AttacksMade[Math.Clamp((int)attRec[4], 0, 2)]++;
            made++;
            hits++;
            ShowAttack(att, def, 3, (byte)(def[Hp] + 5), 1, true, fight, effects);
            RemoveInvisibility(att, effects);
            att[(CreatureRef)Attacks] = 0;
            att[Attacks + 1] = 0;
            any = true;
            actionsDone = true;
        }
        else
        {
            byte[][] eq = Equipment(att, items);
            byte[] w0 = eq[SlotWeapon];
            if (w0 != null)
            {
                // For defenders that pass this size test, phase-1 dice and sides come from weapon
                // columns 2 and 3, and the column 11 bonus is swapped for column 4.
                if (def[Size] > 128 || (def[Size] & 7) > 1)
                {
                    byte suit = w0[46];
                    att[(CreatureRef)CreatureField.Dice] = items[suit, 2];
                    att[(CreatureRef)CreatureField.Sides] = items[suit, 3];
                    att[(CreatureRef)CreatureField.DamageBonus] = (byte)((att[(CreatureRef)CreatureField.DamageBonus]
                        - (sbyte)items[suit, 11]) + (sbyte)items[suit, 4]);
                }
            }

            effects.Trigger(TriggerDefenderAc, def, fight);
            bool rear = fromBehind;
            bool backstab = IsBackstab(att, def, defRec, items, geometry);
            byte defense;
            // A backstab uses rear AC minus 2. Otherwise the rear AC applies if fromBehind is set,
            // or if the facing test matches and defRec[18] is above 4.
            if (backstab) defense = (byte)(def[AcRear] - 2);
            else
            {
                if (defRec[15] > 1
                    && geometry.DirectionToward(att, def) == defRec[9] && defRec[18] > 4)
                    rear = true;
                defense = def[rear ? AcRear : Ac];
            }

            defense = RangePenalty(att, def, defense, items, geometry);
            backstab = IsBackstab(att, def, defRec, items, geometry);
            // Phases run from attRec[4] down to 1, and each spends attacks until none are left or
            // the defender is down. A hit can come from the roll or from a defender that has
            // become helpless. After a hit that leaves the defender in play, trigger a + 1 fires
            // for the attacker.
            for (int a = attRec[4]; a >= 1; a--)
            {
                while (att[AttacksLeft + a] > 0 && !downed)
                {
                    att[AttacksLeft + a]--;
                    attRec[4] = (byte)a;
                    fight.AttacksMade[a]++;
                    made++;
                    if (AttackRoll(att, def, defense, fight, memory, random, effects)
                        || IsHelpless(def))
                    {
                        fight.HitsMade[a]++;
                        fight.Sound.Cue(SoundCue.Impact);
                        hits++;
                        any = true;
                        byte damage = WeaponDamage(att, def, a, backstab, fight, random, effects);
                        ShowAttack(att, def, backstab ? 2 : (rear ? 1 : 0), damage, damage, true, fight, effects);
                        if (def[InPlay] != 0)
                            effects.Trigger(a + 1, att, fight);
                        if (def[InPlay] == 0) downed = true;
                    }
                }
            }

            // An action with no hit produces one miss message.
            if (!any)
            {
                fight.Sound.Cue(SoundCue.Miss);
                ShowAttack(att, def, backstab ? 2 : (rear ? 1 : 0), 0, 0, false, fight, effects);
            }
            // EndActions runs only when both phase counts are zero, so a creature with attacks
            // left keeps its initiative and records.
            actionsDone = att[(CreatureRef)Attacks] == 0 && att[Attacks + 1] == 0;
            attRec[5] = 0;
        }

        if (actionsDone) EndActions(attRec);
        return new AttackOutcome(any, def[InPlay] == 0, actionsDone, hits, made);
    }

    public readonly record struct AttackOutcome(bool AnyHit, bool DefenderDown,
                                                bool ActionsDone, int Hits = 0, int Attacks = 0);

    /// <summary>
    /// Byte 57 drops by the phase-1 attacks made this action. At zero the weapon leaves the
    /// inventory. A throwable weapon whose byte 62 is not 137 is copied unequipped to the front of
    /// TreasureItems and remembered as LastThrownItem. A weapon whose byte 57 was already 0 is
    /// removed without any reduction.
    /// </summary>
    public static void DropSpentWeapon(EclCharacter attacker, byte[] weapon, FightState fight,
        EncounterState state, BaseItemTable items)
    {
        if (weapon[57] > 0)
        {
            weapon[57] = (byte)(weapon[57] - fight.AttacksMade[FightRules.SlotOffHand]);
        }

        if (weapon[57] != 0) return;
        if (FightRules.HasThrowableWeapon(attacker, items) && weapon[62] != 137)
        {
            byte[] loose = (byte[])weapon.Clone();
            loose[52] = 0;
            state.TreasureItems.Insert(0, loose);
            attacker.Items.Remove(weapon);
            state.LastThrownItem = loose;
        }
        else
        {
            attacker.Items.Remove(weapon);
        }

    }

    /// <summary>
    /// Counts only creatures in play on sides 0 and 1; InflictDamage decrements these counts as
    /// creatures fall.
    /// </summary>
    public static void CountTeams(IEnumerable<EclCharacter> list, FightState fight)
    {
        fight.TeamCount[0] = fight.TeamCount[1] = 0;
        foreach (var c in list)
        {
            if (c[InPlay] == 0) continue;
            int side = (sbyte)c[Hostile];
            if (side == 0 || side == 1) fight.TeamCount[c[Hostile]]++;
        }

    }

    /// <summary>
    /// Only side 1 counts. Current hp includes creatures in play, while the maximum includes all of
    /// them. The result rounds down to a multiple of 5; for example, 37 of 80 gives 740 / 80 = 9,
    /// then 45. With no hostiles the old value stays.
    /// </summary>
    public static void UpdateHostileHpPercent(IEnumerable<EclCharacter> list, FightState fight)
    {
        ushort cur = 0, max = 0;
        foreach (var c in list)
        {
            if (c[Hostile] != 1) continue;
            if (c[InPlay] != 0) cur += c[Hp];
            max += c[HpMax];
        }

        if (max > 0) fight.HostileHpPercent = (byte)((ushort)(20 * cur) / max * 5);
    }

    /// <summary>
    /// The round-end trigger and the terrain step run for every creature, before the dying counter
    /// advances.
    /// </summary>
    public static void EndOfRoundCreature(EclCharacter c, FightState fight, IFightEffects effects)
    {
        effects.Trigger(TriggerRoundEnd, c, fight);
        effects.Terrain(c, fight);
        if (c[Status] == 5)
        {
            CombatRecord rec = fight.Record(c);
            byte dmg = rec[14];
            rec[14] = (byte)(dmg + 1);
            // A status-5 creature dies after its counter passes 9. For example, it starts at 3 and
            // dies 7 rounds later.
            if (rec[14] > 9) c[Status] = (byte)CreatureStatus.Dead;
        }

    }

    /// <summary>
    /// An NPC (Npc field above 127, status 0) adds the low 3 bits of its share to both counts, and
    /// everyone else adds one head. Each of the 7 pool entries then loses (coins / heads, as a
    /// byte) × slots. For example, two party members and an NPC with share 2 give 4 heads and 2
    /// slots, so 100 coins lose 50. NPCs with a share are returned only if some coins were taken.
    /// </summary>
    public static List<EclCharacter> NpcTreasureShare(IReadOnlyList<EclCharacter> list, uint[] pool)
    {
        byte slotCount = 0, headCount = 0;
        foreach (var c in list)
        {
            if (c[CombatRules.Npc] > 127 && c[Status] == 0)
            {
                slotCount += (byte)(c[NpcShare] & 7);
                headCount += (byte)(c[NpcShare] & 7);
            }
            else
            {
                headCount++;
            }
        }

        bool any = false;
        if (slotCount > 0)
        {
            for (int i = 0; i < 7; i++)
            {
                int coins = (int)pool[i];
                if (coins <= 0) continue;
                int share = (short)(ushort)((byte)(coins / headCount) * slotCount);
                pool[i] -= (uint)share;
                any = true;
            }
        }

        if (!any) return [];
        return [.. list.Where(c => c[CombatRules.Npc] > 127 && c[Status] == 0 && c[NpcShare] > 0)];
    }
}
