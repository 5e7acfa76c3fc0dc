/*
 * Record for the rules spells document, holding a profile, an offset and the spell list, which
 * must all be present, plus an optional source reference.
 */
namespace GoldBox.Data.Module;

/// <summary>The rules/spells.json document.</summary>
public sealed record SpellsDocument : IRulesDocument
{
    /// <summary>Module-relative path of the document.</summary>
    public const string RelativePath = "rules/spells.json";

    public required string Profile { get; init; }

    public required int DsOffset { get; init; }

    public required List<SpellEntry> Spells { get; init; }

    public SourceRef? Source { get; init; }
}
