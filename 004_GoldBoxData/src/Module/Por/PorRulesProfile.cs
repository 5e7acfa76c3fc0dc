using System;
using System.Collections.Generic;
using System.Linq;

namespace GoldBox.Data.Module.Por;

/// <summary>
/// Thrown when a ruleset name is unrecognised.
/// </summary>
public sealed class UnknownRulesProfileException : Exception
{
    /// <summary>
    /// Gets the unrecognised ruleset name.
    /// </summary>
    /// <value>The unrecognised ruleset name.</value>
    public string Name { get; }

    public UnknownRulesProfileException(string name) : base($"unknown rules profile '{name}'") => Name = name;
}

/// <summary>
/// Thrown when a rules table is malformed.
/// </summary>
public sealed class RulesTablesException : FormatException
{
    /// <summary>
    /// Initializes a new instance with the given message.
    /// </summary>
    /// <param name="message">The error description.</param>
    public RulesTablesException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// One ruleset profile — which documents it ships and how many rows each
/// carries. The engine reads the profile by name, rather than a <c>cotab</c>
/// flag, so a profile is a whole payload.
/// </summary>
/// <param name="Name">The profile identity.</param>
/// <param name="RequiredFiles">The rules files a ruleset directory must contain.</param>
/// <param name="SpellCount">The spell-pool size on load.</param>
public sealed record PorRulesProfile(
    string Name,
    IReadOnlyList<string> RequiredFiles,
    int SpellCount = 67)
{
    /// <summary>
    /// Gets the stride between level rows in
    /// <c>experience.json</c>'s <c>levels</c> payload.
    /// </summary>
    /// <value>The stride between level rows in <c>experience.json</c>.</value>
    public int ExperienceStride { get; init; } = 56;

    /// <summary>
    /// Gets the final level in
    /// <c>experience.json</c>'s <c>levels</c> payload.
    /// </summary>
    /// <value>The final level in <c>experience.json</c>.</value>
    public int ExperienceLastLevel { get; init; } = 9;

    /// <summary>
    /// Gets the number of levels in the THAC0 table.
    /// </summary>
    /// <value>The number of levels in the THAC0 table.</value>
    public int Thac0Levels { get; init; } = 11;

    /// <summary>
    /// Gets the stride between level rows in
    /// <c>levelStats.json</c>'s <c>saves</c> payload.
    /// </summary>
    /// <value>The stride between level rows in <c>levelStats.json</c>.</value>
    public int SaveStride { get; init; } = 45;

    /// <summary>
    /// Gets the final level in
    /// <c>levelStats.json</c>'s <c>saves</c> payload.
    /// </summary>
    /// <value>The final level in <c>levelStats.json</c>.</value>
    public int SaveLastLevel { get; init; } = 9;

    /// <summary>
    /// Gets the final level on the thief experience curve.
    /// </summary>
    /// <value>The final level on the thief experience curve.</value>
    public int ThiefLastLevel { get; init; } = 9;
}

/// <summary>
/// The ruleset profiles the engine recognises.
/// </summary>
public static class PorRulesProfiles
{
    /// <summary>
    /// Gets the profile for <c>name</c>.
    /// </summary>
    /// <param name="name">The requested ruleset name.</param>
    /// <value>The resolved ruleset profile.</value>
    /// <exception cref="UnknownRulesProfileException">
    /// <c>name</c> is unrecognised.
    /// </exception>
    public static PorRulesProfile ForRules(string name)
    {
        // A null name is not an error: it selects the por-1.3 profile, so a caller that omits a
        // ruleset gets the default rather than an exception.
        if (name is null)
        {
            return Por13;
        }

        // Matching is exact and case-sensitive, so "POR-1.3" or a name with a trailing space
        // throws instead of resolving. All must stay declared after Por13 and Cotab13, because
        // static initializers run in textual order. Moving it above them would fill it with nulls,
        // and this lambda would then throw on p.Name.
        return All.FirstOrDefault(p => p.Name == name)
            ?? throw new UnknownRulesProfileException(name);
    }

    /// <summary>
    /// Gets the <c>por-1.3</c> profile.
    /// </summary>
    public static PorRulesProfile Por13 { get; } = new PorRulesProfile(
        "por-1.3",
        new[]
        {
            "rules/spells.json",
            "rules/experience.json",
            "rules/levelStats.json",
            "rules/turnUndead.json",
            "rules/aiSteps.json",
            "rules/randomItems.json",
            "rules/temple.json",
            "rules/combatMap.json",
        });

    /// <summary>
    /// Gets the <c>cotab-1.3</c> profile.
    /// </summary>
    public static PorRulesProfile Cotab13 { get; } = new PorRulesProfile(
        "cotab-1.3",
        new[]
        {
            "rules/spells.json",
            "rules/experience.json",
            "rules/levelStats.json",
            "rules/turnUndead.json",
            "rules/aiSteps.json",
            "rules/randomItems.json",
        },
        100)
    {
        // Only cotab-1.3 overrides the sizes. por-1.3 takes every record default: 67 spells,
        // experience stride 56, last level 9, 11 THAC0 levels and save stride 45. Any property
        // left out of this list keeps the por-1.3 default, so changing a default also changes this
        // profile.
        ExperienceStride = 99,
        ExperienceLastLevel = 12,
        Thac0Levels = 13,
        SaveStride = 60,
        SaveLastLevel = 12,
        ThiefLastLevel = 12,
    };

    /// <summary>
    /// Gets every ruleset profile the engine recognises.
    /// </summary>
    public static IReadOnlyList<PorRulesProfile> All { get; } = new[]
    {
        Por13,
        Cotab13,
    };
}
