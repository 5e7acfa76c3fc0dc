namespace GoldBox.Core.Explore;

/// <summary>
/// The tile world's symbol table: 8x8 tiles in five blocks, each starting at its own base
/// symbol. Block 0 holds the common tiles; the blocks after it hold the passage tiles,
/// each filled separately.
/// </summary>
public sealed class SymbolSet
{
    public const int Blocks = 5;
    public const int TilePixels = 64;
    /// <summary>
    /// Each tile is 64 bytes, one palette byte per pixel, and a null block holds no tiles.
    /// </summary>
    readonly byte[]?[] _tiles = new byte[Blocks][];
    readonly int[] _counts = new int[Blocks];
    readonly int[] _bases;

    public IReadOnlyList<int> Bases => _bases;
    public int RebaseThreshold { get; }

    public SymbolSet(IReadOnlyList<int> bases, int rebaseThreshold)
    {
        if (bases.Count != Blocks) throw new ArgumentException($"{Blocks} block bases expected", nameof(bases));
        for (int b = 1; b < Blocks; b++)
            if (bases[b] <= bases[b - 1])
                throw new System.FormatException("symbol block bases must ascend");
        // Bases must strictly ascend and start at 1 or above, because symbol 0 never names a tile.
        if (bases[0] < 1) throw new System.FormatException("symbol 0 is never a tile");
        _bases = [.. bases];
        RebaseThreshold = rebaseThreshold;
    }

    // Block 0 holds symbols 1..commonTiles; the four blocks after it hold slotTiles
    // symbols each (§5).
    public static SymbolSet FromCounts(int commonTiles, int slotTiles)
    {
        // For example, 100 common tiles and 20 slot tiles give bases 1, 101, 121, 141 and 161,
        // with a rebase threshold of 100.
        int b1 = 1 + commonTiles;
        return new SymbolSet([1, b1, b1 + slotTiles, b1 + 2 * slotTiles, b1 + 3 * slotTiles],
            commonTiles);
    }

    public int Capacity(int block)
        => block >= Blocks - 1 ? 255 : _bases[block + 1] - _bases[block];
    public void SetBlock(int block, byte[]? pixels)
    {
        if (pixels is not null && pixels.Length % TilePixels != 0)
            throw new ArgumentException("tile data must be whole 8×8 tiles", nameof(pixels));
        int count = pixels is null ? 0 : pixels.Length / TilePixels;
        if (count > Capacity(block))
            throw new ArgumentException($"block {block} holds at most {Capacity(block)} tiles, got {count}", nameof(pixels));
        // The array is kept, not copied, so later writes to it show through in Tile.
        _tiles[block] = pixels;
        _counts[block] = count;
    }

    // How far a block's base lies past block 1's (§6).
    public int SlotDelta(int slot) => _bases[slot] - _bases[1];

    // The block a symbol's tile comes from, or -1 when no block holds it (§5).
    public int BlockOf(int symbol)
    {
        if (symbol <= 0) return -1;
        // Searching from the top block means the highest base at or below the symbol wins. Only
        // the last block needs its own capacity check; with a base of 161, symbol 416 gives -1.
        for (int b = Blocks - 1; b >= 0; b--)
            if (symbol >= _bases[b])
                return b != Blocks - 1 || symbol - _bases[b] < Capacity(b) ? b : -1;
        return -1;
    }

    public ReadOnlySpan<byte> Tile(int symbol)
    {
        int b = BlockOf(symbol);
        if (b < 0 || _tiles[b] is not { } pixels) return default;
        int i = symbol - _bases[b];
        // A block may be filled below its capacity, so a symbol past the loaded count reads as an
        // empty span.
        return i >= _counts[b] ? default : pixels.AsSpan(i * TilePixels, TilePixels);
    }
}
