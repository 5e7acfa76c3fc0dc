using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GoldBox.Data.Module;

/// <summary>
/// module.json — the single descriptor a BYOC module root carries. What process.json
/// is to an installation.
/// </summary>
public sealed record ModuleManifest
{
    public const string FileName = "module.json";

    /// <summary>The one exception to "unknown fields are fine": an engine that does
    /// not understand the layout cannot honestly open the module
    /// (docs/byoc-engine.md §5.1).</summary>
    public const string CurrentFormatVersion = "0.1";

    /// <summary>
    /// Required on read. Only the part before the first dot is checked against
    /// CurrentFormatVersion, so a minor change never blocks loading.
    /// </summary>
    public required string FormatVersion { get; init; }
    public required string Id { get; init; }
    public string? Title { get; init; }
    public string? Version { get; init; }
    /// <summary>"game" | "pack" | "shared". Informational — draw and merge orders
    /// are <c>dependsOn</c>, nothing else decides them.</summary>
    public string Kind { get; init; } = "game";

    /// <summary>Record id the module implements. Empty for a shared module.</summary>
    public string Game { get; init; } = "";
    /// <summary>Record id of the rule set; empty means the module's games fix their
    /// own.</summary>
    public string? Rules { get; init; }
    public string? Vm { get; init; }

    /// <summary>What <c>--module</c> starts when nothing is named (owned here).</summary>
    public ModuleStart? Start { get; init; }
    /// <summary>Exactly one resolution algorithm, for typefaces and base records
    /// alike (docs/byoc-engine.md §6.4). Pack modules in precedence bands.</summary>
    public List<ModuleDependency> DependsOn { get; init; } = [];
    public ModuleArt? Art { get; init; }
    public ModuleSource? Source { get; init; }
    public string? Credits { get; init; }
    public string? License { get; init; }

    /// <summary>
    /// Load <c>module.json</c> under a module root. Missing file is an error — a
    /// handed-in root is a module (docs/byoc-engine.md §6.2); the fallback
    /// synthesis lives in <see cref="ModuleHost"/>.
    /// </summary>
    public static ModuleManifest Load(string moduleRoot)
    {
        var path = Path.Combine(moduleRoot, FileName);
        if (!File.Exists(path))
            throw new FileNotFoundException($"{moduleRoot} is not a module (no {FileName})", path);
        var manifest = ModuleJson.Read<ModuleManifest>(path);

        // An old engine keeps reading N-1; a new engine reads N and N+1. A
        // file from the FUTURE is the one thing that must be refused, not guessed at.
        if (MajorOf(manifest.FormatVersion) > MajorOf(CurrentFormatVersion))
            throw new FormatException(
                $"{path}: format {manifest.FormatVersion} is newer than this engine reads ({CurrentFormatVersion})");
        // Only majors are compared. Against 0.1, a file saying 0.9 loads, while 1.0 is refused as
        // newer.
        return manifest;
    }

    private static int MajorOf(string v)
    {
        // Only the text before the first dot counts, and NumberStyles.None admits digits alone. So
        // "2.7" gives 2, while "v1" or " 1" throws instead of being read as 0.
        if (!int.TryParse(v.Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major))
            throw new FormatException($"bad formatVersion '{v}'");
        return major;
    }

    /// <summary>
    /// Uses the same file name Load reads, so a saved manifest reopens through Load.
    /// </summary>
    public void Save(string moduleRoot) => ModuleJson.Write(Path.Combine(moduleRoot, FileName), this);
}

/// <summary>Where a module's imported material came from (docs/byoc-engine.md §8.3).
/// Provenance, not part of the art contract.</summary>
public sealed record ModuleSource
{
    public string? Importer { get; init; }
    public string? Game { get; init; }
    public string? Platform { get; init; }
    public string? Release { get; init; }
    public List<ModuleInput> Inputs { get; init; } = [];
}

public sealed record ModuleInput
{
    public required string File { get; init; }
    public required string Sha256 { get; init; }
}
