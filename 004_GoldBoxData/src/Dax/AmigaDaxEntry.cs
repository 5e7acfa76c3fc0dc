namespace GoldBox.Data.Dax;

/// <summary>
/// One entry of an Amiga DAX archive's index: the id, the offset, and the
/// compressed and decoded lengths.
/// </summary>
public readonly record struct AmigaDaxEntry(ushort Id, uint Offset, ushort CompSize, ushort RawSize);
