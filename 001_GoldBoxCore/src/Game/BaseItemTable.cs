namespace GoldBox.Core.Game;

/// <summary>
/// The base item table: 128 records of 16 bytes, one per item type.
/// </summary>
public sealed class BaseItemTable
{
    public const int EntrySize = 16;
    public const int Count = 128;

    public const int Slot = 0;
    public const int LargeDice = 2;
    public const int LargeSides = 3;
    public const int LargeBonus = 4;
    public const int RateOfFire = 5;
    public const int SmallBonus = 11;
    public const int Range = 12;
    public const int Flags = 14;

    private readonly byte[] _table;

    public BaseItemTable(byte[] table)
    {
        _table = new byte[Count * EntrySize];
        // The table always holds 2048 bytes. A shorter source leaves the trailing entries zero,
        // and a longer one is cut.
        table.AsSpan(0, Math.Min(table.Length, _table.Length)).CopyTo(_table);
    }

    /// <summary>The same table out of a loaded items file, whose first two bytes are skipped.</summary>
    public static BaseItemTable FromItemsFile(byte[] file) => new(file.AsSpan(2).ToArray());

    /// <summary>
    /// The type is masked to 0..127, so type 130 reads entry 2.
    /// </summary>
    public byte this[int type, int field] => _table[(type & 0x7F) * EntrySize + field];

    public void Set(int type, int field, byte value)
    {
        _table[(type & 0x7F) * EntrySize + field] = value;
    }
}
