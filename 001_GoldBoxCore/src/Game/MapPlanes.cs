namespace GoldBox.Core.Game;

/// <summary>
/// The area map's planes: the wall types for the four facings in the first 512 bytes
/// (two facings per square and byte, one nibble each), the event bytes in the third
/// 256-byte plane.
/// </summary>
/// <param name="planes">At least the two wall planes (512 bytes); 1024 bytes for the whole map.</param>
public sealed class MapPlanes(byte[] planes) : IWallMap
{
    /// <summary>
    /// Four 256-byte planes of a 16x16 map.
    /// </summary>
    public const int Size = 1024;

    /// <summary>
    /// Shorter arrays throw. Event lookups also need the third plane, 768 bytes.
    /// </summary>
    public byte[] Planes { get; } = planes.Length >= 512
        ? planes
        : throw new ArgumentException("need the two wall planes (512 bytes)", nameof(planes));

    /// <summary>
    /// x and y are not range-checked. For example, (3, 2) facing south reads the high nibble of
    /// byte 291. Other facings give 0.
    /// </summary>
    public int WallType(int x, int y, int face)
    {
        var offset = y * 16 + x;
        // each square's byte holds two facings' wall types, one per nibble
        return face switch
        {
            0 => Planes[offset] >> 4,           // north: high nibble of byte 0..255
            2 => Planes[offset] & 0xF,          // east: low nibble of byte 0..255
            4 => Planes[256 + offset] >> 4,     // south: high nibble of byte 256..511
            6 => Planes[256 + offset] & 0xF,    // west: low nibble of byte 256..511
            _ => 0,
        };
    }
}
