using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// Casting spells outside combat, from the party's current character or from an item.
/// </summary>
public sealed class CampCast
{
    public enum Outcome
    {
        /// <summary>A combat-only spell.</summary>
        CombatOnly,

        /// <summary>No caster or no target.</summary>
        NoTarget,

        /// <summary>The spell was cast.</summary>
        Cast,

        /// <summary>The spell's routine is not modelled; the caller reports it.</summary>
        NotModelled,
    }

    /// <summary>The caster state the cast works over.</summary>
    public FightSpells Spells { get; }

    /// <summary>The remembered target.</summary>
    public EclCharacter? Remembered
    {
        get => Spells.Globals.Ds6DB5;
        set => Spells.Globals.Ds6DB5 = value;
    }

    /// <summary>Casting outside combat for the given party.</summary>
    public CampCast(FightSpells spells, EclParty party)
    {
        Spells = spells;
        _party = party;
        spells.Effects.InCombat = false;
        // The lambdas read the party on each call, so later changes to its members or current
        // character are seen.
        spells.Effects.List = () => _party.Members;
        spells.Effects.CurrentCharacter = () => _party.Current;
        spells.UsingItem = false;
    }

    private readonly EclParty _party;

    /// <summary>The target mode of a spell that is cast only in combat.</summary>
    public const int Combat = 0;

    /// <summary>The spell's target mode; 0 is combat only.</summary>
    public int TargetMode(int spell) => Spells.Table[spell].Target;

    /// <summary>Casts the spell for the party's current character, outside
    /// combat, with the given picker for a chosen target.</summary>
    /// <returns>The outcome, so the host acts on the others</returns>
    public Outcome Cast(int spell, Func<EclCharacter, EclCharacter>? pick)
    {
        if (TargetMode(spell) == 0)
        {
            // A combat-only spell is turned away here without any hook running.
            return _party.Current is not null ? Outcome.CombatOnly : Outcome.NoTarget;
        }
        bool done = false;
        Hooks hooks = new() { PickMember = pick };
        return Run(spell, announce: false, hooks, ref done);
    }

    /// <summary>The whole casting body: the combat-only branch, the
    /// announcement, the target pick, and the spell's routine; the hooks'
    /// end runs whatever the outcome.</summary>
    public Outcome Run(int spell, bool announce, Hooks hooks, ref bool done)
    {
        EclCharacter? caster = _party.Current;
        // Returning before the try means End does not run when there is no current character.
        if (caster is null) return Outcome.NoTarget;
        // Read once, so the whole cast follows the item flag as it stood at the start.
        bool asItem = Spells.UsingItem;
        try
        {
            if (TargetMode(spell) == 0)
            {
                // When the combat-only branch accepts, an item cast is marked done so that the
                // item is spent, and a memorised cast loses the spell.
                if (hooks.CombatOnly?.Invoke(spell, asItem) == true)
                {
                    if (asItem)
                    {
                        done = true;
                    }
                    else
                    {
                        FightSpells.RemoveSpell(caster, spell);
                    }
                }
                return Outcome.CombatOnly;
            }
            if (announce && !asItem)
            {
                hooks.Announce?.Invoke(caster, spell);
            }
            // Checked before the pick, so an unmodelled spell asks for no target and keeps the
            // spell.
            if (hooks.Routine is null && !Array.Exists(FightSpells.Modelled, s => s == spell))
            {
                return Outcome.NotModelled;
            }
            done = hooks.Pick?.Invoke(spell) ?? Pick(spell, caster, hooks.PickMember);
            // A failed pick ends the cast with the spell still memorised and the item unspent.
            if (!done) return Outcome.NoTarget;
            Spells.Effects.RemoveInvisibility(caster);
            if (!asItem) FightSpells.RemoveSpell(caster, spell);
            // The spell number is set only while its routine runs. It is cleared afterwards,
            // together with MultiTarget.
            Spells.Effects.Cells.Spell = (byte)spell;
            if (hooks.Routine is { } routine) routine(spell);
            else Spells.Routine(spell, caster);
            Spells.Effects.Cells.Spell = 0;
            Spells.Effects.Cells.MultiTarget = 0;
            return Outcome.Cast;
        }
        finally
        {
            hooks.End?.Invoke();
        }
    }

    /// <summary>Sets the targets by the spell's target mode: the caster alone
    /// (1), a picked member, remembered for the next cast (2), or the whole
    /// party (4); other modes fail.</summary>
    internal bool Pick(int spell, EclCharacter caster, Func<EclCharacter, EclCharacter>? pick)
    {
        // The first pick offers the caster.
        Remembered ??= caster;
        List<EclCharacter> targets = Spells.Targets;
        targets.Clear();
        // Mode 1 keeps this single target. Other modes replace it, and an unknown mode fails with
        // the caster still listed.
        targets.Add(caster);
        switch (TargetMode(spell))
        {
            case 1:
                return true;
            case 2:
                // With no picker, or a picker that returns null, the remembered target is cleared,
                // so the next pick starts again from the caster.
                Remembered = pick?.Invoke(Remembered!);
                targets.Clear();
                if (Remembered is null) return false;
                targets.Add(Remembered);
                return true;
            case 4:
                targets.Clear();
                targets.AddRange(_party.Members);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Takes the spell from the party's current character.</summary>
    public void Lose(int spell)
    {
        EclCharacter? caster = _party.Current;
        if (caster is not null) FightSpells.RemoveSpell(caster, spell);
    }

    /// <summary>Casts from an item of the party's current character: a scroll
    /// casts the spell the caller supplies, another item its own spell; a cast
    /// that is done spends the item.</summary>
    /// <param name="item">An item from the character's own sheet</param>
    /// <param name="scrollSpell">The scroll's chosen spell number, 0 for none.</param>
    /// <param name="itemMessage">Shows the item's casting message.</param>
    /// <param name="hooks">The host's hooks for the cast.</param>
    /// <returns>False when the item cannot be cast or the cast was not done</returns>
    public bool UseItem(BaseItemTable items, byte[] item, Func<int> scrollSpell, Action<EclCharacter, byte[]>? itemMessage, CampCast.Hooks hooks)
    {
        EclCharacter? caster = _party.Current;
        if (caster is null) return false;
        Spells.UsingItem = false;
        bool scroll = FightSpells.IsScroll(items, item);
        int spell = 0;
        if (scroll)
        {
            spell = scrollSpell();
        }
        else if (item[61] > 0 && item[62] < 128)
        {
            // Only a non-scroll item with a nonzero byte 61 and byte 62 below 128 casts its own
            // spell.
            Spells.UsingItem = true;
            spell = item[61];
        }
        if (spell == 0)
        {
            Spells.UsingItem = false;
            return false;
        }
        // True here only for non-scroll items, so neither the shift nor the message applies to
        // scrolls. Spell numbers above 56 drop by 23, so 60 becomes 37.
        if (Spells.UsingItem)
        {
            if (spell > 56) spell -= 23;
            itemMessage?.Invoke(caster, item);
        }
        // From here scrolls cast as items too: no announcement, no memorised spell removed, and
        // the combat-only hook is told an item casts it.
        Spells.UsingItem = true;
        bool done = false;
        try
        {
            Run(spell, announce: false, hooks, ref done);
        }
        finally
        {
            // Reset even if the cast throws.
            Spells.UsingItem = false;
        }
        // Run's outcome is not used. Only done decides whether the item is spent, and the spending
        // uses the shifted spell number.
        if (done)
        {
            FightSpells.SpendItem(caster, item, scroll, spell);
        }
        return done;
    }

    public sealed class Hooks
    {
        /// <summary>The combat-only spell branch, given the spell and whether an item casts it.</summary>
        public Func<int, bool, bool>? CombatOnly { get; init; }

        /// <summary>Announces the caster's spell.</summary>
        public Action<EclCharacter, int>? Announce { get; init; }

        /// <summary>Picks a member for a chosen-target spell.</summary>
        public Func<EclCharacter, EclCharacter>? PickMember { get; init; }

        /// <summary>Runs when the cast ends.</summary>
        public Action? End { get; init; }

        /// <summary>Replaces the target pick; true when the cast goes ahead.</summary>
        public Func<int, bool>? Pick { get; init; }

        /// <summary>Replaces the spell's routine.</summary>
        public Action<int>? Routine { get; init; }
    }
}
