namespace GoldBox.Core.Ecl;

/// <summary>
/// The script area: addresses 0x9900-0xB6FF map to offset
/// (addr - 0x9900 + 2) in the loaded block; offsets 0-1 are the
/// prefix.
/// </summary>
public static class EclLayout
{
    public const ushort Base = 0x9900;
    public const int Prefix = 2;
    public const int AreaSize = 0x1E00;
    /// <summary>
    /// 0x9900 + 0x1E00 - 1 = 0xB6FF, the last address inside the area.
    /// </summary>
    public const ushort End = Base + AreaSize - 1;
    /// <summary>
    /// Vector slots in file order.
    /// </summary>
    public static readonly string[] VectorNames = ["move", "search", "precamp", "campint", "init"];

    public const int VectorCount = 5;
    public const int VectorInit = 4;

    /// <summary>
    /// For example, 0x9900 maps to 2 and 0xB6FF maps to 0x1E01.
    /// </summary>
    public static int AddressToOffset(int addr) => addr - Base + Prefix;

    /// <summary>
    /// The ushort cast wraps for offsets outside the area.
    /// </summary>
    public static ushort OffsetToAddress(int off) => (ushort)(Base + off - Prefix);
}
