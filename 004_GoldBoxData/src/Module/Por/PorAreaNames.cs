namespace GoldBox.Data.Module.Por;

/// <summary>Display titles. Engine-side lookup tables.</summary>
public static class PorAreaNames
{
    /// <summary>Indexed by <c>MAPGEN.DAX</c> block — the dungeon part of a location file name.</summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<int, string> Maps =
        new System.Collections.Generic.Dictionary<int, string>
        {
            [0]  = "NEW PHLAN",
            [1]  = "BUCCANEER BASE",
            [2]  = "TEXTILE HOUSE",
            [3]  = "VALJEVO CASTLE",
            [4]  = "VALJEVO CASTLE",
            [5]  = "VALJEVO CASTLE",
            [6]  = "VALJEVO CASTLE",
            [7]  = "VALJEVO TOWER",
            [9]  = "STOJANOW GATE",
            [10] = "VALHINGEN GRAVEYARD",
            [13] = "KOBOLD CAVES",
            [14] = "KOVEL MANSION",
            [15] = "MENDOR'S LIBRARY",
            [16] = "LIZARDMAN KEEP",
            [17] = "NOMAD CAMP",
            [18] = "PODAL PLAZA",
            [20] = "SLUMS",
            [21] = "SOKAL KEEP",
            [22] = "YARASH'S PYRAMID",
            [23] = "YARASH'S PYRAMID",
            [24] = "TEMPLE OF BANE",
            [25] = "WILDERNESS LAIR",
            [26] = "WILDERNESS LAIR",
            [27] = "WILDERNESS LAIR",
            [28] = "ZHENTIL OUTPOST",
            [29] = "KUTO'S WELL",
            [30] = "LIZARDMAN CATACOMB",
            [31] = "WEALTHY AREA",
            [32] = "KUTO'S CATACOMBS",
        };

    /// <summary>Section titles for the wilderness blocks.</summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<int, string> Wilderness =
        new System.Collections.Generic.Dictionary<int, string>
        {
            [25] = "WEST WILDERNESS",
            [26] = "CENTRAL WILDERNESS",
            [27] = "EAST WILDERNESS",
        };

    /// <summary>
    ///   Indexed by <c>SCRIPTS.EXE</c> overlay number — the script part of a location file name. The overlay is
    ///   a main script's own indirect area segment, so its location keys lead with this title instead of
    ///   <c>MAPGEN.DAX</c>'s.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, string> Scripts =
        new System.Collections.Generic.Dictionary<int, string>
        {
            [19] = "SILVER DRAGON LAIR",
        };

    /// <summary>
    ///   Whole-area title of a location file: by overlay number for a main script's own area segment, then by the
    ///   script number as a dungeon block, then by the first of the given dungeon blocks that has a title.
    /// </summary>
    public static string? Area(int script, System.Collections.Generic.IReadOnlyList<int> maps)
        => Scripts.TryGetValue(script, out var name) ? name
         : Maps.TryGetValue(script, out var own)     ? own
         : maps.Select(m => Maps.GetValueOrDefault(m)).FirstOrDefault(n => n is not null);

    /// <summary>
    ///   The area's own dungeon blocks: the given ones that have a title, minus any that already carry the area's
    ///   title, ordered by block. <c>null</c> when nothing is left.
    /// </summary>
    public static System.Collections.Generic.Dictionary<int, string>? MapsOf(
        string area, System.Collections.Generic.IEnumerable<int> maps)
    {
        // Sorting first makes the dictionary's insertion order follow block number. Blocks with no
        // title drop out, and so do those whose title equals the area's, compared ordinally. For
        // area "VALJEVO CASTLE" and blocks 7, 3, 5, only {7: "VALJEVO TOWER"} is left. A block
        // given twice makes ToDictionary throw on the duplicate key.
        var own = maps.Order().Where(Maps.ContainsKey)
                      .Where(i => Maps[i] != area)
                      .ToDictionary(i => i, i => Maps[i]);
        // An empty result is returned as null rather than as an empty dictionary. That covers an
        // empty input, untitled blocks, and blocks that all share the area's title, such as 25 to
        // 27 under "WILDERNESS LAIR".
        return own.Count > 0 ? own : null;
    }
}
