using System.Security.Cryptography;

namespace GoldBox.Data.Module;

/// <summary>
/// One module root opened: its manifest, and file lookup under it. Existing and
/// missing are both normal states (docs/byoc-engine.md §6.3) — a query uses the
/// standard name or loses with a reason; nothing throws on a missing file.
/// </summary>
public sealed class ModuleDirectory
{
    public string Root { get; }
    public ModuleManifest Manifest { get; }

    public ModuleDirectory(string root)
    {
        // Normalized once, so File's containment test compares two full paths.
        Root = Path.GetFullPath(root);
        Manifest = ModuleManifest.Load(Root);
    }

    /// <summary>The <c>/</c>-separated module-relative path, as the manifest and
    /// record <c>art</c> strings spell it, mapped under this root. Null when it is
    /// not here (not an error).</summary>
    public string? File(string relativePath)
    {
        var p = Path.GetFullPath(Path.Combine(Root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        var rel = Path.GetRelativePath(Root, p);
        // A path that climbs out, such as "../x", or that resolves onto another drive is reported
        // missing rather than read from outside the root.
        if (rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || Path.IsPathRooted(rel))
            return null;
        return System.IO.File.Exists(p) ? p : null;
    }

    /// <summary>A standard folder (§7.2) by id, any extension.</summary>
    public string? Find(ResourceKey key, string ext) => File(key.RelativePath(ext));

    public override string ToString() => $"{Manifest.Id} ({Root})";
}
