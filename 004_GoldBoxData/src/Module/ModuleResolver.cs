using System.Globalization;

namespace GoldBox.Data.Module;

/// <summary>
/// The catalog of what can be played: the given root's modules plus the standard
/// folders beside it, dependencies and rule sets resolved in precedence order
/// (docs/byoc-engine.md §6.3–§6.5, §7.2). Earlier module wins per resource.
/// </summary>
public sealed class ModuleResolver
{
    public IReadOnlyList<ModuleDirectory> Chain { get; }

    /// <summary>The module that was handed in — never one it depends on
    /// (docs/byoc-engine.md §10.2).</summary>
    public ModuleDirectory Main => Chain[0];

    /// <summary>The VM the play resolves to: the first entry, dependencies included,
    /// that names one, else null — never a module's <c>game</c> record
    /// (docs/byoc-engine.md §10.5).</summary>
    public string? Vm => Chain.Select(m => m.Manifest.Vm).FirstOrDefault(v => v is not null);

    private ModuleResolver(IReadOnlyList<ModuleDirectory> chain) => Chain = chain;

    /// <param name="searchFolders">The standard folders; default is the game root's
    /// parent, which is where the starter set, <c>dist/module-store</c> and the
    /// processes folder all live (docs/byoc-engine.md §6.6). The caller chooses;
    /// the convention is not frozen — see docregister.</param>
    public static ModuleResolver Open(string moduleRoot,
        IEnumerable<string>? searchFolders = null)
    {
        var main = new ModuleDirectory(moduleRoot);
        // By default, the folder holding the main root is searched, so its sibling modules are
        // found.
        var folders = (searchFolders ?? [Path.GetDirectoryName(main.Root)!]).ToList();
        var chain = new List<ModuleDirectory>();
        // seen spans the whole walk and keeps one entry per id. path holds only the current
        // ancestry.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        Add(main, folders, chain, seen, new HashSet<string>());
        return new ModuleResolver(chain);
    }

    private static void Add(ModuleDirectory m, List<string> folders,
        List<ModuleDirectory> chain, HashSet<string> seen, HashSet<string> path)
    {
        // The chain is depth-first in DependsOn order. A needing [B, C], with B needing C, gives
        // A, B, C.
        if (!seen.Add(m.Manifest.Id))
            return;                                 // diamond: first occurrence wins
        chain.Add(m);
        path.Add(m.Manifest.Id);
        foreach (var dep in m.Manifest.DependsOn)
        {
            // This runs before the recursive call's seen test, so a back edge to an ancestor
            // throws instead of being skipped as already seen.
            if (path.Contains(dep.Id))
                throw new FormatException($"module {m.Manifest.Id}: dependency cycle through {dep.Id}");
            // Searched on disk even when the id is already chained, so each dependent's version
            // must exist there. The first copy is still the one kept.
            var found = FindModule(dep, folders)
                ?? throw new FileNotFoundException(
                    $"module {m.Manifest.Id} depends on {dep.Id} {dep.Version}, which is not in {string.Join(", ", folders)}");
            Add(found, folders, chain, seen, path);
        }
        // Leaving the ancestry lets a module reached by two branches count as a diamond, not a
        // cycle.
        path.Remove(m.Manifest.Id);
    }

    /// <summary>First folder in order containing a module with this id and a
    /// satisfying version. Folder order is the caller's; within a folder, name
    /// order — deterministic, not registration order (docs/byoc-engine.md §6.9).</summary>
    private static ModuleDirectory? FindModule(ModuleDependency dep, List<string> folders)
    {
        foreach (var folder in folders.Where(Directory.Exists))
        foreach (var dir in Directory.EnumerateDirectories(folder).Order(StringComparer.Ordinal))
        {
            if (!System.IO.File.Exists(Path.Combine(dir, ModuleManifest.FileName)))
                continue;
            ModuleDirectory m;
            try { m = new ModuleDirectory(dir); }
            // One unreadable or older module on the way is skipped; what matters is
            // the one the dependency wants.
            catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException or IOException)
            { continue; }
            // The right id with the wrong version keeps the search going.
            if (m.Manifest.Id == dep.Id && VersionMatches(m.Manifest.Version, dep.Version))
                return m;
        }
        return null;
    }

    /// <summary>Dependency-string form, uniform in manifests, process files and
    /// <c>REQUIRES</c> (docs/byoc-engine.md §6.5).</summary>
    public static bool VersionMatches(string? have, string want)
    {
        // Empty, whitespace or "*" accepts anything, even a module with no version.
        if (string.IsNullOrWhiteSpace(want) || want == "*")
            return true;
        if (have is null)
            return false;
        if (want.StartsWith(">=", StringComparison.Ordinal))
            return Compare(have, want[2..].Trim()) >= 0;
        return Compare(have, want.Trim()) == 0;
    }

    private static int Compare(string a, string b)
    {
        // Segments compare numerically, so "1.10" beats "1.9". A non-digit segment counts as 0.
        static int[] Parts(string v) => v.Split('.')
            .Select(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0).ToArray();
        var (pa, pb) = (Parts(a), Parts(b));
        // Missing trailing segments count as 0, so "1.2" equals "1.2.0".
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var da = i < pa.Length ? pa[i] : 0;
            var db = i < pb.Length ? pb[i] : 0;
            if (da != db)
                return da.CompareTo(db);
        }
        return 0;
    }

    /// <summary>First module in precedence order holding the standard folder for
    /// <paramref name="key"/> with this extension. Which <em>type</em> of resource
    /// is a call-site decision; resolution does not guess (docs/byoc-engine.md
    /// §6.6). Returns the file and the module it was found under so the
    /// caller can stat it.</summary>
    public (ModuleDirectory Module, string Path)? Find(ResourceKey key, string ext)
    {
        // The main module comes first, so it overrides every dependency.
        foreach (var m in Chain)
            if (m.Find(key, ext) is { } f)
                return (m, f);
        return null;
    }

    /// <summary>First module in precedence order holding this module-relative path
    /// (docs/byoc-engine.md §6.4).</summary>
    public string? File(string relativePath)
    {
        foreach (var m in Chain)
            if (m.File(relativePath) is { } f)
                return f;
        return null;
    }
}
