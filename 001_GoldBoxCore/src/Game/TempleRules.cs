using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The temple's cures (GAME.EXE seg015 `do_temple`). Each carries its own
/// price; the healings roll d8s and apply them at once.
/// </summary>
public static class TempleRules
{
    /// <summary>One of the nine cures on the temple menu.</summary>
    public enum Cure
    {
        /// <summary>Remove blindness: 1000 gp.</summary>
        Blindness,
        /// <summary>Remove disease: 1000 gp.</summary>
        Disease,
        /// <summary>Cure light wounds: 100 gp, 1d8 hp.</summary>
        CureLight,
        /// <summary>Cure serious wounds: 350 gp, 2d8+1 hp.</summary>
        CureSerious,
        /// <summary>Cure critical wounds: 600 gp, 3d8+3 hp.</summary>
        CureCritical,
        /// <summary>Remove poison: 1000 gp.</summary>
        Poison,
        /// <summary>Raise dead: 5500 gp.</summary>
        RaiseDead,
        /// <summary>Remove curse: 3500 gp.</summary>
        RemoveCurse,
        /// <summary>Stone to flesh: 2000 gp.</summary>
        StoneToFlesh,
        Raise = RaiseDead,
        Remove = RemoveCurse,
        Stone = StoneToFlesh,
    }

    /// <summary>A cure's price in gold pieces.</summary>
    public static ushort Price(Cure cure) => cure switch
    {
        Cure.Blindness or Cure.Disease or Cure.Poison => 1000,
        Cure.CureLight => 100,
        Cure.CureSerious => 350,
        Cure.CureCritical => 600,
        Cure.RemoveCurse => 3500,
        Cure.RaiseDead => 5500,
        Cure.StoneToFlesh => 2000,
        _ => throw new ArgumentOutOfRangeException(nameof(cure)),
    };

    /// <summary>Whether a cure has something to do on the character - 7992.</summary>
    public static bool Applies(Cure cure, EclCharacter c) => cure switch
    {
        Cure.Blindness => c.HasEffect(33),
        Cure.Disease => DiseaseEffects.Any(c.HasEffect),
        Cure.Poison => c.HasEffect(55),
        Cure.RaiseDead => c[Status] is 1 or 6,
        Cure.RemoveCurse => c.Items.Any(i => i[54] != 0) || c.HasEffect(36),
        Cure.StoneToFlesh => c[Status] == 7,
        _ => true,
    };

    /// <summary>
    /// Applies whatever the cure does to a character whose payment has
    /// already been deducted: healing rolls `random`, the removals take the
    /// given routines' path where they are given - so the refreshes, notices
    /// and StatChanged fire like any other effect removal - and a curse is
    /// lifted from the curse effect or the first cursed item.
    /// </summary>
    public static void Apply(Cure cure, EclCharacter c, Func<int, int> random,
        EffectHandlers? effects = null, Action<EclCharacter, EffectEvent>? said = null,
        TrainingTables? tables = null)
    {
        switch (cure)
        {
            case Cure.Blindness:
                if (effects != null) effects.RemoveEffect(c, 33);
                else RemoveEffects(c, 33);
                break;
            case Cure.Disease:
                if (effects != null) CureDisease(c, effects);
                else RemoveEffects(c, DiseaseEffects);
                break;
            case Cure.CureLight:
            case Cure.CureSerious:
            case Cure.CureCritical:
            {
                // This depends on the enum order: light gives 1 roll, serious 2 and critical 3.
                // Serious is 2d8+1, so 3 to 17.
                int rolls = (int)cure - (int)Cure.CureLight + 1;
                int total = 0;
                for (int i = 0; i < rolls; i++)
                    total += random(8) + 1;
                int bonus = rolls switch { 2 => 1, 3 => 3, _ => 0 };
                // The most is 3*8+3 = 27, which fits a byte.
                byte amount = (byte)(total + bonus);
                if (effects != null) effects.RestoreHitPoints(c, amount);
                else Heal(c, amount);
                break;
            }
            case Cure.Poison:
                if (effects != null) CurePoison(c, effects);
                else
                    foreach (byte id in PoisonEffects)
                        c.Effects.RemoveAll(e => e.Length != 0 && e[0] == id);
                break;
            case Cure.RaiseDead:
                // Only raise dead and stone to flesh check their condition here; the other cures
                // run unconditionally.
                if (Applies(cure, c))
                    RaiseDead(c, effects, tables);
                break;
            case Cure.RemoveCurse:
                RemoveCurse(c, effects, said);
                break;
            case Cure.StoneToFlesh:
                if (c[Status] == 7)
                {
                    c[Status] = 0;
                    c[InPlay] = 1;
                    c[Hp] = 1;
                }
                break;
        }
    }

    /// <summary>
    /// Restores hit points to a character of status 0, 1, 4 or 5, capped at
    /// the maximum; a body out of play at status 5 goes to status 4.
    /// </summary>
    public static bool Heal(EclCharacter c, byte amount)
    {
        byte status = c[Status];
        // Status 4 and 5 bodies can still be healed. Effect 50 also appears in the disease list,
        // so curing disease lifts this block.
        if (status is not (0 or 1 or 4 or 5))
            return false;

        // heal block (effect 50)
        if (c.HasEffect(50))
            return false;

        c[Hp] = (byte)(c[Hp] + amount);
        if (c[Hp] > c[MaxHp])
            c[Hp] = c[MaxHp];
        // A status 5 body that is out of play moves to status 4 once healed.
        if (c[InPlay] == 0 && c[Status] == 5)
            c[Status] = 4;
        return true;
    }

    /// <summary>
    /// The raise-dead body: effects 32 and 55 off, one hit point back, status
    /// active and in play, and the constitution down one point; with the
    /// tables to weigh it, the hit points the lower constitution costs come
    /// off the maximum, never below 1.
    /// </summary>
    public static void RaiseDead(EclCharacter c, EffectHandlers? effects = null, TrainingTables? tables = null)
    {
        if (effects is { } through)
        {
            // a lock across both removals
            through.Cells.Lock = 1;
            through.RemoveEffect(c, 32);
            through.RemoveEffect(c, 55);
            through.Cells.Lock = 0;
        }
        else
        {
            RemoveEffects(c, 32, 55);
        }
        c[Hp] = 1;
        c[Status] = 0;
        c[InPlay] = 1;

        // The constitution is read before the decrement so the loss can compare old and new. A
        // constitution of 0 stays 0.
        byte old = c[(CreatureRef)CreatureField.Abilities + 4];
        if (c[(CreatureRef)CreatureField.Abilities + 4] > 0)
            c[(CreatureRef)CreatureField.Abilities + 4]--;

        if (tables == null)
            return;
        int lost = RaiseDeadLoss(c, old, c[(CreatureRef)CreatureField.Abilities + 4], tables);
        if (lost > 0)
            c[MaxHp] = (byte)Math.Max(1, c[MaxHp] - lost);
    }

    /// <summary>
    /// The hit points a constitution falling from <paramref name="oldCon"/>
    /// to <paramref name="newCon"/> costs: the change in the constitution
    /// bonus (class 2 gaining one more above 16 and one more above 17) times
    /// each positive level byte, summed and divided by the number of such
    /// levels. Zero when no level byte is positive.
    /// </summary>
    public static int RaiseDeadLoss(EclCharacter c, byte oldCon, byte newCon, TrainingTables tables)
    {
        int Bonus(byte con)
        {
            // The bonus table is read as signed. Offsets past the data read 0.
            int b = (sbyte)tables.At(tables.ConBonus + con);
            if (c[(CreatureRef)CreatureField.Class] == 2 && con > 16) b += 1;
            if (c[(CreatureRef)CreatureField.Class] == 2 && con > 17) b += 1;
            return b;
        }
        // For example, an adjust of 2 with level bytes 3 and 5 gives a sum of 16 over 2 levels, 8
        // hit points. The division truncates.
        int adjust = Bonus(oldCon) - Bonus(newCon);
        int sum = 0, levels = 0;
        for (int lvl = 0; lvl < 8; lvl++)
        {
            // Level bytes are tested as signed, so 128 and above are skipped.
            sbyte rolled = (sbyte)c[(CreatureRef)CreatureField.Levels + lvl];
            if (rolled > 0)
            {
                levels++;
                sum += rolled * adjust;
            }
        }
        return levels == 0 ? 0 : sum / levels;
    }

    /// <summary>Remove disease: the six disease effects.</summary>
    public static readonly byte[] DiseaseEffects = [31, 34, 43, 44, 50, 57];

    /// <summary>
    /// Lifts one curse: the curse effect (36) first, else the first cursed
    /// item's curse byte.
    /// </summary>
    public static void RemoveCurse(EclCharacter c, EffectHandlers? effects = null,
        Action<EclCharacter, EffectEvent>? said = null)
    {
        if (c.HasEffect(36))
        {
            // Callers hear about the removal first and the lifting second.
            said?.Invoke(c, EffectEvent.SpellEffectRemoved);
            if (effects != null) effects.RemoveEffect(c, 36);
            else RemoveEffects(c, 36);
            said?.Invoke(c, EffectEvent.SpellCurseLifted);
            return;
        }
        // Only the first cursed item is freed; each further curse needs another call.
        byte[]? cursed = c.Items.FirstOrDefault(i => i[54] != 0);
        if (cursed == null)
            return;
        cursed[54] = 0;
        said?.Invoke(c, EffectEvent.SpellItemUncursed);
    }

    /// <summary>
    /// Removes every disease effect under Lock 1.
    /// </summary>
    public static void CureDisease(EclCharacter c, EffectHandlers effects)
    {
        // The lock is held across all six removals.
        effects.Cells.Lock = 1;
        foreach (byte id in DiseaseEffects)
            effects.RemoveEffect(c, id);
        effects.Cells.Lock = 0;
    }

    /// <summary>
    /// The three poison effects the cure removes, every instance of each.
    /// </summary>
    public static readonly byte[] PoisonEffects = [55, 22, 15];

    public static void CurePoison(EclCharacter c, EffectHandlers effects)
    {
        foreach (byte id in PoisonEffects)
            while (EffectHandlers.FindEffect(c, id) is { } found)
            {
                effects.Cells.Lock = 1;
                effects.RemoveEffect(c, id, found);
            }
        effects.Cells.Lock = 0;
    }

    private static void RemoveEffects(EclCharacter c, params byte[] ids)
    {
        foreach (byte id in ids)
        {
            // Only the first entry per id is removed here, whereas the poison fallback removes
            // every instance. Empty entries are skipped.
            int i = c.Effects.FindIndex(e => e.Length != 0 && e[0] == id);
            if (i >= 0) c.Effects.RemoveAt(i);
        }
    }

    private static readonly CreatureRef Status = CreatureField.Status;
    private static readonly CreatureRef InPlay = CreatureField.InPlay;
    private static readonly CreatureRef Hp = CreatureField.Hp;
    private static readonly CreatureRef MaxHp = CreatureField.HpMax;
    private static readonly CreatureRef Con = CreatureField.Abilities + 4;
    private static readonly CreatureRef RolledHp = CreatureField.HpRolled;
    private static readonly CreatureRef Levels = CreatureField.Levels;
    private static readonly CreatureRef ClassByte = CreatureField.Class;
}
