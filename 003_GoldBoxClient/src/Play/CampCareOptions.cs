/*
 * Holds camp-care options as delegates whose defaults return false or null or do nothing, plus a
 * store of named spell lists that round-trips through a JSON save section. Write emits the sets as
 * members sorted by name, and Read rebuilds the whole store from that shape. Register hooks both
 * into the QOL save sections under the spellSets key.
 */
using GoldBox.Core.Game;
using GoldBox.Data.Module;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GoldBox.Client.Play;

public sealed class CampCareOptions
{
    public Func<bool> Fix { get; init; } = () => false;

    public Func<bool> FixPools { get; init; } = () => false;

    public Func<bool> SpellSets { get; init; } = () => false;

    public Func<bool> RestRememorise { get; init; } = () => false;

    public Func<DifficultyLevel?> Level { get; init; } = () => null;

    public Action<DifficultyLevel> SetLevel { get; init; } = _ => { };

    public SpellSetStore Sets { get; init; } = new SpellSetStore();
}

public sealed class SpellSetStore
{
    public const string SectionKey = "spellSets";

    private readonly Dictionary<string, List<int>> _sets = new(StringComparer.Ordinal);

    /// <summary>The spell sets, by name.</summary>
    public IReadOnlyDictionary<string, List<int>> Sets => _sets;

    public void Clear() => _sets.Clear();

    /// <summary>
    /// Copies the spells into a new list, replacing any set of the same name.
    /// </summary>
    public void Set(string name, IEnumerable<int> spells) => _sets[name] = spells.ToList();

    /// <summary>
    /// Returns the stored list itself, not a copy, or null for an unknown name.
    /// </summary>
    public List<int> For(string name) => _sets.TryGetValue(name, out List<int> spells) ? spells : null;

    public JsonNode Write()
    {
        // An empty store writes null rather than an empty object.
        if (_sets.Count == 0)
            return null;
        var members = new JsonArray();
        // Ordinal ordering keeps the output stable whatever order the sets were added in.
        foreach ((string name, List<int> spells) in _sets.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            members.Add(new JsonObject
            {
                ["name"] = name,
                ["spells"] = new JsonArray(spells.Select(s => (JsonNode)JsonValue.Create(s)).ToArray()),
            });
        }
        return new JsonObject { ["members"] = members };
    }

    public void Read(JsonNode node)
    {
        _sets.Clear();
        // Clearing first means a missing or malformed node leaves no sets.
        if (node?["members"] is not JsonArray members)
            return;
        foreach (JsonNode member in members)
        {
            string name = member?["name"]?.GetValue<string>();
            // Entries without a name or a spells array are skipped. Null spell entries become 0
            // and are dropped along with anything outside 1..127, so [5, null, 200] reads as [5].
            // A repeated name keeps its last entry.
            if (name != null && member["spells"] is JsonArray spells)
                _sets[name] = spells.Select(v => v != null ? v.GetValue<int>() : 0).Where(v => v > 0 && v < 128).ToList();
        }
    }

    public void Register(QolSaveSections qol) => qol.Register(SectionKey, Write, Read, null);
}
