using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The parameter cells the effect handlers read in place. None has a read path through the affected function's own bytes: each is a function prologue's constant, never stored and never read back (p4 summon 17BA3, entanglement 17D30, charm-monster 17BEE, power-word 17C3B).
/// </summary>
public sealed class EffectCells
{
    /// <summary>SummonCreature's saving-throw roll (summon 17DB4).</summary>
    public byte SaveRoll { get; set; }
    /// <summary>ApplyFriendlyEffect's pending-effect code (summon 17C5D).</summary>
    public byte PendingEffect { get; set; }
    /// <summary>AffectCreatureAI's cage-or-charm spell code (summon 17CAD); a charm and a wall of iron both pass the one parameter.</summary>
    public byte Spell { get; set; }
    /// <summary>FindTarget's multi-target flag, left at one by the duration strike and every charm site (summon 17AB1, 17D34, charm-monster 17C0E, power-word 17C80).</summary>
    public byte MultiTarget { get; set; }
    /// <summary>ResolveEntanglement's contest seed, named for the power-word strike's own forty-eight hit point threshold the same cell carries (power-word 17D2A, entanglement 17D7F).</summary>
    public byte Lock { get; set; }
    /// <summary>ApplyEntanglementDamage's consequence code (entanglement 17DE7).</summary>
    public byte SaveType { get; set; }
    /// <summary>The charm-monster foe, fed to every encounter population the charm walks (charm-monster 17BEE, 17C0E, 17C1E; NearestMonster's caller 169DD; FleeingFriend's caller and ApplyDamage's -10fb gate 169A5, 168F5, entanglement 17DE7; QueryCharacter again in the hostile piship pass 128B9).</summary>
    public EclCharacter? Other { get; set; }
}
