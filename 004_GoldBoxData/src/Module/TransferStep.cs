namespace GoldBox.Data.Module;

/// <summary>
/// One elementary step of a <see cref="TransferModule"/>.
/// </summary>
public sealed record TransferStep
{
    /// <summary>The operation this step performs.</summary>
    public required string Op { get; init; }

    /// <summary>
    /// Scalar settings stay null when a step leaves them out, and the lists and map default to
    /// empty, so an omitted collection reads as empty, never null.
    /// </summary>
    public string? Class { get; init; }

    public int? Max { get; init; }

    public int? Value { get; init; }

    public List<string> Kinds { get; init; } = [];

    public List<int> Types { get; init; } = [];

    public string? Status { get; init; }

    /// <summary>Which table to edit.</summary>
    public string? Table { get; init; }

    /// <summary>The new contents, by name.</summary>
    public Dictionary<string, int> Map { get; init; } = [];

    public string? Codec { get; init; }

    public List<string> Fixes { get; init; } = [];

    /// <summary>What the step changes and why.</summary>
    public string? Note { get; init; }
}
