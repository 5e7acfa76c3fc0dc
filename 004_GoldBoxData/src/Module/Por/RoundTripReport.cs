/*
 * Counts round-trip checks per kind, in ordinal key order, and collects mismatch text; Add merges
 * another report by summing counts kind by kind.
 */
namespace GoldBox.Data.Module.Por;

/// <summary>Round-trip check counts per kind, plus a list of mismatch descriptions.</summary>
public sealed class RoundTripReport
{
    public SortedDictionary<string, int> Checked { get; } = new(StringComparer.Ordinal);
    public List<string> Mismatches { get; } = [];
    /// <summary>
    /// A kind not seen yet starts from GetValueOrDefault's zero, so its first call stores 1.
    /// </summary>
    internal void Count(string kind) => Checked[kind] = Checked.GetValueOrDefault(kind) + 1;

    public void Add(RoundTripReport other)
    {
        foreach (var (kind, n) in other.Checked) Checked[kind] = Checked.GetValueOrDefault(kind) + n;
        Mismatches.AddRange(other.Mismatches);
    }

    public int Total => Checked.Values.Sum();
}
