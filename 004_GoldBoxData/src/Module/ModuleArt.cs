namespace GoldBox.Data.Module;

/// <summary>The art contract: how a module's files are named and what ships for
/// values it does not name (docs/byoc-engine.md §8.1, §8.2).
/// Resolution of a named <c>art</c> string is <see cref="ModuleDirectory.File"/>;
/// resolution of an absent one is a set name below. Every set name carries the
/// pack's id as its third segment — two active sets never claim one name, the
/// shared-module uniqueness rule.</summary>
public sealed record ModuleArt
{
    /// <summary>Set names in adaptive-app fallback order, each naming its adaptation
    /// level. A value absent from a set resolves through the next entry that has a
    /// file for it; the first whose file is missing ends the walk.</summary>
    public List<string> Variants { get; init; } = [];

    /// <summary>Set name per art kind — the chosen set, else the first variant. A
    /// kind absent here falls through the variant list to the standard folder
    /// and then to the shipped default.</summary>
    public Dictionary<string, string> Defaults { get; init; } = [];
}
