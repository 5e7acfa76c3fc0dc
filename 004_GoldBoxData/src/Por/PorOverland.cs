using System.Buffers.Binary;
using GoldBox.Core.Explore;

namespace GoldBox.Data.Por;

/// <summary>POR's overland map: where it is, how it is read and written back, and its columns.</summary>
public static class PorOverland
{
    /// <summary>
    /// Tiles take 44 * 36 = 1584 bytes, one per cell; sites take 9 * 6 = 54 bytes.
    /// </summary>
    public const int Width = 44, Height = 36, SiteCount = 9, SiteSize = 6;

    public const int FirstScript = 25, LastScript = 27;

    /// <summary>Scripts 25-27 show the overland map; the column for each is picked from the row starting at 2.</summary>
    public static int? ViewMode(int script) => script is >= FirstScript and <= LastScript ? script - FirstScript + 2 : null;

    // The code around the three addresses; each address is the 16 bit word that follows its pattern.
    static readonly byte[] TilesPattern = [0xBA, 0x2C, 0x00, 0xF7, 0xE2, 0x8B, 0xF8, 0x03, 0xF9, 0x8A, 0x85];
    static readonly byte[] SitesPattern = [0xD1, 0xE7, 0x8B, 0xF7, 0xD1, 0xE7, 0x01, 0xF7, 0x8B, 0x85];
    static readonly byte[] ColumnsPattern = [0xA0, 0xFA, 0x49, 0x30, 0xE4, 0x8B, 0xF8, 0x8A, 0x85];

    /// <summary>Finds the tiles, sites and columns in the program's code; null if any is missing or ambiguous.</summary>
    public static PorOverlandOffsets? Locate(byte[]? overlay)
    {
        if (overlay is null) return null;
        // The same address found at several places counts once; two different addresses make the
        // result null.
        var tiles = Immediates(overlay, TilesPattern).Distinct().ToList();
        var columns = Immediates(overlay, ColumnsPattern).Distinct().ToList();
        // Sites are not made distinct and must be followed by the bytes 0x31 0xD2; hits at 0x1000
        // and 0x1002 put the table at 0x1006.
        var sites = Immediates(overlay, SitesPattern, [0x31, 0xD2]).ToList();
        return tiles.Count == 1 && columns.Count == 1 && sites.Count >= 2 && sites[1] == sites[0] + 2
            ? new PorOverlandOffsets(tiles[0], sites[0] + SiteSize, columns[0])
            : null;
    }

    static List<int> Immediates(byte[] code, byte[] pattern, byte[]? then = null)
    {
        var found = new List<int>();
        for (int i = 0; i < code.Length;)
        {
            var at = code.AsSpan(i).IndexOf(pattern);
            if (at < 0) break;
            // o is just past the pattern, where the 16 bit word begins.
            var o = i + at + pattern.Length;
            // The bounds check covers both the word and any bytes that must follow it.
            if (o + 2 + (then?.Length ?? 0) <= code.Length && (then is null || code.AsSpan(o + 2, then.Length).SequenceEqual(then)))
                found.Add(BinaryPrimitives.ReadUInt16LittleEndian(code.AsSpan(o)));
            // Stepping one past the match start lets overlapping matches be found.
            i += at + 1;
        }
        return found;
    }

    public static OverlandMap? Read(ReadOnlySpan<byte> ds, PorOverlandOffsets o)
    {
        // Null if either table would run past the end of the data.
        if (o.Tiles + Width * Height > ds.Length || o.Sites + SiteCount * SiteSize > ds.Length) return null;
        var sites = new OverlandSite[SiteCount];
        for (int i = 0; i < SiteCount; i++)
        {
            var r = ds.Slice(o.Sites + i * SiteSize, SiteSize);
            sites[i] = new(BinaryPrimitives.ReadUInt16LittleEndian(r), BinaryPrimitives.ReadUInt16LittleEndian(r[2..]), BinaryPrimitives.ReadUInt16LittleEndian(r[4..]));
        }
        return new(Width, Height, ds.Slice(o.Tiles, Width * Height).ToArray(), sites);
    }

    /// <summary>The sites as the game stores them, ready to be written back over the same run.</summary>
    public static byte[] SiteBytes(IReadOnlyList<OverlandSite> sites)
    {
        // Six bytes per site, X, Y and Tile little-endian, the layout Read expects; the length
        // follows the list, not SiteCount.
        var bytes = new byte[sites.Count * SiteSize];
        for (int i = 0; i < sites.Count; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i * SiteSize), sites[i].X);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i * SiteSize + 2), sites[i].Y);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(i * SiteSize + 4), sites[i].Tile);
        }
        return bytes;
    }

    /// <summary>
    /// Null outside scripts 25-27 or past the data; script 26 reads the byte at Columns + 3.
    /// </summary>
    public static int? Column(ReadOnlySpan<byte> ds, PorOverlandOffsets o, int script) =>
        ViewMode(script) is { } vm && o.Columns + vm < ds.Length ? ds[o.Columns + vm] : null;
}
