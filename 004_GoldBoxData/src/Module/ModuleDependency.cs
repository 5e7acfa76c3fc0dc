namespace GoldBox.Data.Module;

/// <summary>Dependency on another module by id.</summary>
public sealed record ModuleDependency
{
    public required string Id      { get; init; }
    /// <summary>
    /// Only Id is required; Version may be absent from the JSON.
    /// </summary>
    public          string Version { get; init; }
}
