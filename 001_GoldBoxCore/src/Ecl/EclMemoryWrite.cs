namespace GoldBox.Core.Ecl;

/// <summary>
/// A detected memory write to a named region, for the memory map.
/// </summary>
public readonly record struct EclMemoryWrite(ushort Address, string Region, ushort Old, ushort New);
