using System.Text.Json.Nodes;

namespace GoldBox.Data.Module;

/// <summary>The registry of the QoL features' save sections: each feature registers its persistence under one key.</summary>
public sealed class QolSaveSections
{
    /// <summary>The per-feature persistence delegates, keyed by section key.</summary>
    private readonly SortedDictionary<string, (Func<JsonNode?> Write, Action<JsonNode?> Read, Action? Reset)> _sections
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Registering a key again replaces its earlier delegates. Ordinal sorting fixes the order that
    /// Attach, Reset and Restore run in.
    /// </summary>
    public void Register(string key, Func<JsonNode?> write, Action<JsonNode?> read, Action? reset = null) =>
        _sections[key] = (write, read, reset);

    /// <summary>Registered keys.</summary>
    public IEnumerable<string> Keys => _sections.Keys;

    /// <summary>Writes every registered section into the save; sections with null data are omitted, and no sections at all leaves Qol null.</summary>
    public EngineSaveDocument Attach(EngineSaveDocument save)
    {
        // Deep-cloned copy of the existing sections, so entries under unregistered keys survive
        // and the returned save shares no nodes with the input.
        var sections = save.Qol is null
            ? new SortedDictionary<string, JsonNode?>(StringComparer.Ordinal)
            : new SortedDictionary<string, JsonNode?>(save.Qol.ToDictionary(p => p.Key, p => p.Value?.DeepClone()), StringComparer.Ordinal);
        foreach (var (key, entry) in _sections)
        {
            var data = entry.Write();
            if (data is null)
            {
                // Null removes any stale entry carried over from the input save.
                sections.Remove(key);
            }
            else
            {
                sections[key] = data;
            }
        }

        // A save with no sections keeps Qol null instead of an empty map.
        return save with { Qol = sections.Count == 0 ? null : sections };
    }

    /// <summary>New-game baseline for every QoL section.</summary>
    public void Reset()
    {
        foreach (var (_, entry) in _sections)
        {
            if (entry.Reset is { } reset)
            {
                reset();
            }
            else
            {
                // A section without a reset delegate falls back to reading null, the same as a
                // save that lacks it.
                entry.Read(null);
            }
        }
    }

    /// <summary>Routes each section its own payload (or null when the save holds none).</summary>
    public void Restore(EngineSaveDocument save)
    {
        foreach (var (key, entry) in _sections)
        {
            // Each reader gets its own clone, so it can keep or change the node without touching
            // the save.
            entry.Read(save.Qol is not null && save.Qol.TryGetValue(key, out var data) ? data?.DeepClone() : null);
        }
    }
}
