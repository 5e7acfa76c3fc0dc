/*
 * Record shapes for recovered overland data and site placements as stored in JSON; their property
 * names come out in camelCase when used with the shared module options.
 */
namespace GoldBox.Data.Module;

/// <summary>JSON document shape for recovered overland data.</summary>
public sealed record OverlandRecoveryDocument
{
    /// <summary>
    /// Each required member must appear in the JSON, or deserialization throws.
    /// </summary>
    public required int[] ListA       { get; init; }
    public required int[] ListB       { get; init; }
    public required int[] From        { get; init; }
    public required int[] ToA         { get; init; }
    public required int[] ToB         { get; init; }
    public required OverlandSquareDocument First { get; init; }
    public required OverlandSquareDocument Last  { get; init; }
    public required List<OverlandSquareDocument> Pan { get; init; }
    /// <summary>
    /// Source is optional: it stays null when absent, and a null value is left out when written
    /// with the shared options.
    /// </summary>
    public OverlandRecoverySource Source { get; init; } = default!;
}

public sealed record OverlandSquareDocument
{
    public int X { get; init; }
    public int Y { get; init; }
}

public sealed record OverlandRecoverySource
{
    public required string Container { get; init; }
    public int ListA  { get; init; }
    public int ListB  { get; init; }
    public int From   { get; init; }
    public int ToA    { get; init; }
    public int ToB    { get; init; }
    public int PanX   { get; init; }
    public int PanY   { get; init; }
}

/// <summary>Site placement document.</summary>
public sealed record OverlandSiteDocument
{
    public int X    { get; init; }
    public int Y    { get; init; }
    public int Tile { get; init; }
}
