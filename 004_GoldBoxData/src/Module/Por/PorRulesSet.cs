using System.Collections.Generic;
using System.Linq;

namespace GoldBox.Data.Module.Por;

/// <summary>
/// The arithmetic payload <c>./por</c> passes to the engine's formula
/// evaluator — a ruleset directory's documents, whichever of them it ships.
/// A raw dump ships all eight; a <c>--derive</c> bundle ships seven
/// (<c>combatMap.json</c> needs the game archive), and a hand-made ruleset
/// only the two the engine reads directly.
/// </summary>
/// <remarks>
/// Which of these is present at all is the engine's <c>IRuleSource</c>
/// catalogue, not this type's concern — a document is <c>null</c> here only
/// when this ruleset genuinely has no such table.
/// </remarks>
public sealed record PorRulesSet
{
    /// <summary>
    /// Gets the spell pool, or <c>null</c> when absent.
    /// </summary>
    public SpellsDocument? Spells { get; init; }

    /// <summary>
    /// Gets the experience curves, or <c>null</c> when absent.
    /// </summary>
    public ExperienceDocument? Experience { get; init; }

    /// <summary>
    /// Gets the per-level THAC0 and save tables, or <c>null</c> when absent.
    /// </summary>
    public LevelStatsDocument? LevelStats { get; init; }

    /// <summary>
    /// Gets the turn-undead tables, or <c>null</c> when absent.
    /// </summary>
    public TurnUndeadDocument? TurnUndead { get; init; }

    /// <summary>
    /// Gets the AI step templates, or <c>null</c> when absent.
    /// </summary>
    public AiStepsDocument? AiSteps { get; init; }

    /// <summary>
    /// Gets the level-treasure sources, or <c>null</c> when absent.
    /// </summary>
    public RandomItemsDocument? RandomItems { get; init; }

    /// <summary>
    /// Gets the temple healing tables, or <c>null</c> when absent.
    /// </summary>
    public TempleDocument? Temple { get; init; }

    /// <summary>
    /// Gets the combat map document; <c>null</c> from a profile with no
    /// <c>combat_maps</c> archive to read.
    /// </summary>
    public CombatMapDocument? CombatMap { get; init; }

    /// <summary>
    /// Gets the documents this set actually carries, each under its
    /// <c>rules/</c> path.
    /// </summary>
    /// <value>Each carried document, keyed by its <c>rules/</c> path.</value>
    public IEnumerable<(string File, IRulesDocument Document)> Present()
    {
        (string path, IRulesDocument? document)[] all =
        {
            ("rules/spells.json", Spells),
            ("rules/experience.json", Experience),
            ("rules/levelStats.json", LevelStats),
            ("rules/turnUndead.json", TurnUndead),
            ("rules/aiSteps.json", AiSteps),
            ("rules/randomItems.json", RandomItems),
            ("rules/temple.json", Temple),
            ("rules/combatMap.json", CombatMap),
        };

        // The array fixes both the yield order and the rules/ paths, which repeat the strings in
        // Por13's required files. Renaming a path on only one side leaves a present document under
        // a path its profile does not list. The iterator is lazy, and each enumeration re-reads
        // the properties.
        foreach ((string path, IRulesDocument? document) in all)
        {
            // Absent documents are skipped, so a set with all eight null yields nothing and
            // IsEmpty is true. IsEmpty stops at the first non-null document.
            if (document is not null)
            {
                yield return (path, document);
            }
        }
    }

    /// <summary>
    /// Gets a value indicating whether this set carries no document at all —
    /// the phase-1 degrade path, where the engine's own compiled arithmetic
    /// is its only source of values.
    /// </summary>
    public bool IsEmpty => !Present().Any();
}
