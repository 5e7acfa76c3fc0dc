using System;
using System.Collections.Generic;
using System.Linq;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

/// <summary>
/// The camp's Fix: the clerics cast their Cure Light Wounds on the most wounded, and a rest brings
/// the cast spells back. With pools they also cure blindness and lift curses, and a second round of
/// cures follows the first rest.
/// </summary>
public sealed class CampFix
{
    /// <summary>The spells Fix casts: cure light wounds (1d8), cure blindness and remove curse.</summary>
    public const int CureLightWounds = 3, CureBlindness = 37, RemoveCurse = 43;

    /// <summary>The effects of blindness and of a curse.</summary>
    private const byte BlindEffect = 33, CurseEffect = 36;

    private readonly CampRest _rest;
    private readonly Func<ushort, ushort> _random;
    private readonly Action<EclCharacter, byte> _restore;

    public CampFix(CampRest rest, Func<ushort, ushort> random, Action<EclCharacter, byte> restore)
    {
        _rest = rest;
        _random = random;
        _restore = restore;
    }

    /// <summary>The pools rules: blindness and curses too, and a second round of cures.</summary>
    public Func<bool> Pools { get; init; } = () => false;

    /// <summary>The effect routines the removals go through; without them the effect records are dropped directly.</summary>
    public EffectHandlers? Effects { get; init; }

    /// <summary>Told of each cure that has a message (the blindness cured, the curse lifted).</summary>
    public Action<EclCharacter, EffectEvent>? Said { get; set; }

    private IReadOnlyList<EclCharacter> Members =>
        _rest.Memory.Party?.Members ?? (IReadOnlyList<EclCharacter>)Array.Empty<EclCharacter>();

    /// <summary>What there is to fix: the hit points missing, and with pools each blind or cursed member.</summary>
    public int Missing()
    {
        int missing = Members.Where(CampRest.Wounded).Sum(c => c[FightRules.HpMax] - c[FightRules.Hp]);
        if (Pools()) missing += Members.Count(c => c.HasEffect(BlindEffect) || Cursed(c));
        return missing;
    }

    /// <summary>
    /// Casts and rests, one round (two with pools). True when something woke the party during a rest,
    /// which ends the camp; otherwise the party hears it is healed.
    /// </summary>
    public bool Run(ICampRestUi ui, Action redraw)
    {
        bool anyone = false;
        int rounds = Pools() ? 2 : 1;
        for (int round = 0; round < rounds; round++)
        {
            bool cast = Pools() && CureConditions();
            if (CastCures()) cast = anyone = true;
            if (!cast) break;
            redraw();
            if (_rest.RestForSpells(ui)) return true;
        }
        ui.PartyHealed(anyone, false);
        return false;
    }

    /// <summary>Each able cleric casts every Cure Light Wounds held on the most wounded member.</summary>
    private bool CastCures()
    {
        bool any = false;
        foreach (var caster in Casters())
            while (FightSpells.MemorisedList(caster).Contains(CureLightWounds)
                && Members.Where(CampRest.Wounded).OrderByDescending(c => c[FightRules.HpMax] - c[FightRules.Hp])
                    .FirstOrDefault() is { } target)
            {
                // Kept: the cast copy waits to be learned again over the rest.
                FightSpells.RemoveSpell(caster, CureLightWounds, true);
                _restore(target, (byte)(_random(8) + 1));
                any = true;
            }
        return any;
    }

    /// <summary>Pools: cure blindness and remove curse on the members who need them.</summary>
    private bool CureConditions()
    {
        bool any = false;
        foreach (var caster in Casters())
        {
            while (FightSpells.MemorisedList(caster).Contains(CureBlindness)
                && Members.FirstOrDefault(c => c.HasEffect(BlindEffect)) is { } blind)
            {
                FightSpells.RemoveSpell(caster, CureBlindness, true);
                if (Effects != null) Effects.RemoveEffect(blind, BlindEffect);
                else blind.Effects.RemoveAll(e => e.Length > 0 && e[0] == BlindEffect);
                Said?.Invoke(blind, EffectEvent.SpellBlindnessCured);
                any = true;
            }
            while (FightSpells.MemorisedList(caster).Contains(RemoveCurse)
                && Members.FirstOrDefault(Cursed) is { } cursed)
            {
                FightSpells.RemoveSpell(caster, RemoveCurse, true);
                TempleRules.RemoveCurse(cursed, Effects, Said);
                any = true;
            }
        }
        return any;
    }

    /// <summary>The members who may cast in camp now.</summary>
    private IEnumerable<EclCharacter> Casters() =>
        Members.Where(c => CampSpells.Check(CampActivity.Cast, c, _rest.Memory) == CampRefusal.None).ToList();

    /// <summary>A curse effect, or a cursed item.</summary>
    private static bool Cursed(EclCharacter c) => c.HasEffect(CurseEffect) || c.Items.Any(i => i.Length > 54 && i[54] != 0);
}
