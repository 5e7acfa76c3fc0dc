using System.Buffers.Binary;
using GoldBox.Core.Explore;

namespace GoldBox.Data.Por;

/// <summary>
/// POR keeps its maps in GEOn.DAX, one 1024-byte grid per DAX block.
///
/// Each block starts with a 16 bit field equal to 1024, the number of bytes that follow.
/// </summary>
public static class PorGeo
{
    /// <summary>
    /// A 2-byte length header followed by the 1024 grid bytes.
    /// </summary>
    public const int BlockSize = 1026;

    public static AreaMap Parse(ReadOnlySpan<byte> block, int id = -1)
    {
        if (block.Length != BlockSize) throw new FormatException($"GEO block {id} is {block.Length} bytes, expected {BlockSize}");
        var length = BinaryPrimitives.ReadUInt16LittleEndian(block);
        if (length != 1024) throw new FormatException($"GEO block {id} header is 0x{length:X4}, expected 0x0400");
        // The grid is everything after the 2-byte header.
        return new AreaMap(block[2..], id);
    }

    public static AreaMap Load(DaxGameDirectory dir, int disk, int id)
    {
        var file = dir.Dax($"GEO{disk}.DAX") ?? throw new FileNotFoundException($"GEO{disk}.DAX not in {dir.Root}");
        // Unlike LoadMap, which returns null, a missing file or block throws here.
        return Parse(file.Block(id) ?? throw new FormatException($"GEO{disk}.DAX has no block {id}"), id);
    }

    /// <summary>Which GEO file holds a map.</summary>
    public static int? DiskOf(DaxGameDirectory dir, int id)
    {
        // Disks are tried in ascending order; the first GEO file containing the map wins.
        for (int disk = 1; disk <= dir.Game.Disks; disk++)
            if (dir.Dax($"GEO{disk}.DAX")?.Contains(id) == true) return disk;
        return null;
    }
}
