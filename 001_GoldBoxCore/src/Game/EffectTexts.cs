/*
 * Holds string keys for effect-status popups and resolves a spell id to one of them through a
 * private dictionary. Callers can reference a key constant directly, enumerate every key through
 * All, or call ForSpell, which does a single TryGetValue on BySpell and returns null for any id
 * not listed. Several spell ids share one key, and some keys are never produced by ForSpell.
 */
namespace GoldBox.Core.Game;

/// <summary>
/// Catalogue of message keys for effect-status popups, plus the
/// mapping from spell ids to those keys.
/// </summary>
public static class EffectTexts
{
    /// <summary>
    /// Each value is the constant's own name prefixed with EffectMsg., so every key is distinct; as
    /// compile-time constants their text is copied into referencing code at build time, so changing
    /// a value needs those callers rebuilt.
    /// </summary>
    public const string Blessed        = "EffectMsg.Blessed";
    public const string Cursed         = "EffectMsg.Cursed";
    /// <summary>
    /// Affected and Protected are each the target of several spell ids in BySpell, so the key alone
    /// does not identify which spell was cast.
    /// </summary>
    public const string Affected       = "EffectMsg.Affected";
    public const string Protected      = "EffectMsg.Protected";
    public const string ColdResistant  = "EffectMsg.ColdResistant";
    public const string Charmed        = "EffectMsg.Charmed";
    public const string Friendly       = "EffectMsg.Friendly";
    public const string Shielded       = "EffectMsg.Shielded";
    public const string Asleep         = "EffectMsg.Asleep";
    public const string Held           = "EffectMsg.Held";
    public const string FireResistant  = "EffectMsg.FireResistant";
    public const string Silenced       = "EffectMsg.Silenced";
    public const string SlowPoison     = "EffectMsg.SlowPoison";
    public const string SnakeCharm     = "EffectMsg.SnakeCharm";
    public const string Invisible      = "EffectMsg.Invisible";
    public const string Knock          = "EffectMsg.Knock";
    public const string Duplicated     = "EffectMsg.Duplicated";
    public const string Weakened       = "EffectMsg.Weakened";
    public const string Animated       = "EffectMsg.Animated";
    public const string Blind          = "EffectMsg.Blind";
    public const string Diseased       = "EffectMsg.Diseased";
    public const string Praying        = "EffectMsg.Praying";
    public const string BestowCurse    = "EffectMsg.BestowCurse";
    public const string Blinking       = "EffectMsg.Blinking";
    public const string Hasted         = "EffectMsg.Hasted";
    public const string Slowed         = "EffectMsg.Slowed";
    public const string Speedy         = "EffectMsg.Speedy";
    public const string Paralyzed      = "EffectMsg.Paralyzed";
    public const string InvisibleItem  = "EffectMsg.InvisibleItem";
    public const string Reading        = "EffectMsg.Reading";
    /// <summary>
    /// This key and the five after it appear in All but not in BySpell, so ForSpell never returns
    /// them and they are reachable only by direct reference.
    /// </summary>
    public const string FearParalysis  = "EffectMsg.FearParalysis";
    public const string FearWeakened   = "EffectMsg.FearWeakened";
    public const string AuraParalysis  = "EffectMsg.AuraParalysis";
    public const string CharmGaze      = "EffectMsg.CharmGaze";
    public const string Coughs         = "EffectMsg.Coughs";
    public const string Nausea         = "EffectMsg.Nausea";

    /// <summary>Maps a spell id to the matching <c>EffectMsg.*</c> key,
    /// or null when the spell has no status popup.</summary>
    public static string? ForSpell(int spell) =>
        BySpell.TryGetValue(spell, out string? keyword) ? keyword : null;

    /// <summary>
    /// Lists all 36 keys once each, in declaration order; a new constant has to be added here as
    /// well or enumerations over All will miss it.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Blessed, Cursed, Affected, Protected, ColdResistant, Charmed,
        Friendly, Shielded, Asleep, Held, FireResistant, Silenced,
        SlowPoison, SnakeCharm, Invisible, Knock, Duplicated, Weakened,
        Animated, Blind, Diseased, Praying, BestowCurse, Blinking,
        Hasted, Slowed, Speedy, Paralyzed, InvisibleItem, Reading,
        FearParalysis, FearWeakened, AuraParalysis, CharmGaze, Coughs,
        Nausea,
    };

    /// <summary>
    /// Keyed by spell id, with ids not in numeric order and gaps such as 3, 4 and 9, so ForSpell(3)
    /// yields null while ForSpell(11) yields Affected. The index initializer uses the dictionary
    /// setter, so a repeated id would silently replace the earlier entry rather than throw; each id
    /// here appears once.
    /// </summary>
    private static readonly Dictionary<int, string> BySpell = new()
    {
        [ 1] = Blessed,                     // Bless
        [ 2] = Cursed,                      // Curse
        [ 5] = Affected,
        [11] = Affected,
        [18] = Affected,
        [22] = Affected,
        [29] = Affected,
        [ 6] = Protected,
        [ 7] = Protected,
        [16] = Protected,
        [17] = Protected,
        [52] = Protected,
        [53] = Protected,
        [54] = Protected,
        [ 8] = ColdResistant,               // Resist Cold
        [10] = Charmed,                     // Charm Monster
        [14] = Friendly,                    // Friendship
        [19] = Shielded,                    // Shield
        [21] = Asleep,                      // Sleep
        [23] = Held,                        // Hold Person
        [49] = Held,                        // Web
        [24] = FireResistant,               // Resist Fire
        [25] = Silenced,                    // Silence
        [26] = SlowPoison,                  // Slow Poison
        [27] = SnakeCharm,                  // Snake Charm
        [30] = Invisible,                   // Invisibility
        [50] = Invisible,                   // Improved Invisibility
        [31] = Knock,                       // Knock
        [32] = Duplicated,                  // Mirror Image
        [33] = Weakened,                    // Weakness
        [36] = Animated,                    // Animate Dead
        [38] = Blind,                       // Blindness
        [40] = Diseased,                    // Ray of Enfeeblement
        [42] = Praying,                     // Prayer Of Aid
        [44] = BestowCurse,                 // Bestow Curse
        [45] = Blinking,                    // Improved Phantasmal Killer
        [48] = Hasted,                      // Haste
        [55] = Slowed,                      // Slow
        [57] = Speedy,                      // Time Stop
        [61] = Paralyzed,                   // Forget
        [63] = InvisibleItem,               // Magic Mouth
        [67] = Reading,                     // Otiluke's Silent Call
    };
}
