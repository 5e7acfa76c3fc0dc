namespace GoldBox.Data.Por;

/// <summary>Where the overland map's tiles, sites and columns lie in the program's data.</summary>
public sealed record PorOverlandOffsets(int Tiles, int Sites, int Columns);
