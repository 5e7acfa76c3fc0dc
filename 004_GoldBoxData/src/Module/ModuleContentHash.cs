using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace GoldBox.Data.Module;

/// <summary>
/// A content hash of a module's dataset, for the validation cache to key on.
/// Relative path plus bytes, over the folders the validator reads; files are
/// small textual sources and the pass is one listing and one sequential read
/// per file, cheap next to the validation it guards.
/// </summary>
public static class ModuleContentHash
{
    /// <summary>The module folders whose files go into the hash.</summary>
    public static readonly string[] Folders = { "scripts", "maps", "areas", "events", "records", "rules" };
    /// <summary>
    /// Entries are never removed, so a folder edited after its first hash keeps the old value for
    /// the life of the process. Keys are ordinal, so paths differing only in case are separate
    /// entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// The multi-module aggregate hash, over each module's own hash in the
    /// resolver's chain order. A single module's hash is exactly Of on its own
    /// root, so a module with no dependencies keeps the cache key it had
    /// before dependencies existed.
    /// </summary>
    public static string Of(ModuleResolver modules)
    {
        if (modules.Chain.Count == 1)
        {
            return Of(modules.Main.Root);
        }

        using IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Chain order feeds the hash, so the same modules in another order give a different
        // aggregate key.
        foreach (ModuleDirectory d in modules.Chain)
        {
            // A newline after each module's hash keeps the entries apart.
            h.AppendData(Encoding.UTF8.GetBytes(Of(d.Root) + "\n"));
        }

        return Convert.ToHexStringLower(h.GetHashAndReset());
    }

    /// <summary>The hash of a module folder, memoized per full path.</summary>
    public static string Of(string moduleRoot)
        => Cache.GetOrAdd(Path.GetFullPath(moduleRoot), Compute);

    /// <summary>
    /// GetOrAdd may run this more than once for one root under contention. Only one result is kept,
    /// and the results match if nothing changed in between.
    /// </summary>
    private static string Compute(string root)
    {
        List<(string Rel, string Full)> files = new();
        foreach (string folder in Folders)
        {
            string dir = Path.Combine(root, folder);
            // A missing folder contributes nothing, so it hashes the same as an empty one.
            if (!Directory.Exists(dir))
            {
                continue;
            }

            foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // Relative paths are lowercased and use '/' so one tree gives one hash on Windows
                // and Linux alike.
                files.Add((Path.GetRelativePath(root, f).Replace(Path.DirectorySeparatorChar, '/').ToLowerInvariant(), f));
            }
        }

        // Directory enumeration order is filesystem-dependent; the hash must not be.
        files.Sort((a, b) => string.CompareOrdinal(a.Rel, b.Rel));

        using IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach ((string rel, string full) in files)
        {
            // The path goes in before the bytes, so renaming or moving a file changes the hash
            // even when its content does not.
            h.AppendData(Encoding.UTF8.GetBytes(rel + "\n"));
            h.AppendData(File.ReadAllBytes(full));
        }

        return Convert.ToHexStringLower(h.GetHashAndReset());
    }
}
