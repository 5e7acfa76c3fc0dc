namespace GoldBox.Core.Explore;

/// <summary>
/// The Amiga overland's recovery tables: the tiles repainted, one colour map
/// for both lists, the pan frames' view positions, and the two nibble tables
/// of the mask generator.
/// </summary>
/// <param name="Map">Colour <c>c</c> of a listed tile becomes <c>Map[c]</c>.</param>
/// <param name="High">The generator's table for the high nibble.</param>
/// <param name="Low">The generator's table for the low nibble.</param>
public sealed record AmigaOverlandRecoveryTables(
    IReadOnlyList<byte> ListA,
    IReadOnlyList<byte> ListB,
    IReadOnlyList<byte> Map,
    (int X, int Y) First,
    (int X, int Y) Last,
    IReadOnlyList<(int X, int Y)> Pan,
    IReadOnlyList<byte> High,
    IReadOnlyList<byte> Low)
{
    /// <summary>Cheap sanity check of the table sizes.</summary>
    public string? Problem() =>
        Map.Count != AmigaOverlandRecovery.Colours || High.Count != 16 || Low.Count != 16
            ? "the colour map and the generator tables need 16 entries each"
        : Pan.Count == 0 ? "no pan frame"
        : null;
}

/// <summary>
/// The Amiga half of the overland recovery: the same passes as
/// <see cref="OverlandRecovery"/>, over the Amiga sheet's tiles, whose pixels
/// are colours laid on the sheet's palette block (the tile's key).
/// </summary>
public static class AmigaOverlandRecovery
{
    public const int Colours = 16;

    /// <summary>
    /// The random passes' mask source: a byte of state that takes in the
    /// beam position and runs through the high and low nibble tables, so
    /// <c>state = High[x &gt;&gt; 4] ^ Low[x &amp; 15]</c> with
    /// <c>x = state ^ beam</c>. Kept across passes and recoveries.
    /// </summary>
    public sealed class Generator(AmigaOverlandRecoveryTables tables)
    {
        private readonly byte[] _high = [.. tables.High];
        private readonly byte[] _low = [.. tables.Low];
        private byte _state;

        /// <summary>The next byte, stirred by <paramref name="beam"/>.</summary>
        public byte Next(byte beam)
        {
            int x = _state ^ beam;
            _state = (byte)(_high[x >> 4] ^ _low[x & 0x0F]);
            return _state;
        }
    }

    /// <summary>
    /// One pass over both lists. A random pass changes a pixel only where
    /// its bit in the group's mask is set: two generator bytes ANDed, one
    /// mask per eight pixels, bit 0x80 the leftmost.
    /// </summary>
    public static void Pass(AmigaOverlandRecoveryTables tables, Func<int, (byte[] Pixels, int Key)?> tile,
        bool randomMode, Generator generator, Func<byte> beam)
    {
        Func<int>? mask = randomMode ? () => generator.Next(beam()) & generator.Next(beam()) : null;
        foreach (byte item in tables.ListA) Recolour(tile(item), tables.Map, mask);
        foreach (byte item in tables.ListB) Recolour(tile(item), tables.Map, mask);
    }

    /// <summary>The full pass alone: every listed tile wholly recoloured.</summary>
    public static void ApplyFinal(AmigaOverlandRecoveryTables tables, Func<int, (byte[] Pixels, int Key)?> tile)
    {
        foreach (byte item in tables.ListA) Recolour(tile(item), tables.Map, null);
        foreach (byte item in tables.ListB) Recolour(tile(item), tables.Map, null);
    }

    /// <summary>
    /// Each pixel is read once, so a colour the map writes is not mapped
    /// again in the same pass. Pixels off the key's 16 colours stay.
    /// </summary>
    private static void Recolour((byte[] Pixels, int Key)? tile, IReadOnlyList<byte> map, Func<int>? mask)
    {
        if (tile is not var (px, key)) return;
        for (int group = 0; group * 8 < px.Length; group++)
        {
            int bits = mask?.Invoke() ?? 0xFF;
            for (int k = 0; k < 8 && group * 8 + k < px.Length; k++)
            {
                int i = group * 8 + k, colour = px[i] - key;
                if ((bits & (0x80 >> k)) == 0 || colour < 0 || colour >= Colours) continue;
                px[i] = (byte)(key + map[colour]);
            }
        }
    }
}
