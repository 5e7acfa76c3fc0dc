namespace GoldBox.Characters;

public static partial class CotabPorImport
{
    /// <summary>Bytes of one class's rows in the saving throw table: five saves for each of
    /// levels 0 to 12, as the THAC0 table's thirteen levels.</summary>
    private const int SaveClassRow = 13 * 5;

    /// <summary>
    /// The five saving throws at 0xDF-0xE3: for each, the lowest table value over the classes
    /// with a level above 0 (20 without any), then over the earlier class's levels when the
    /// earlier class is active, as the THAC0 pass takes the best of both. The saves' item
    /// bonuses are not here: the stats pass sums them into 0x186, so the items are not read.
    /// </summary>
    public static void RecalcSaves(byte[] r, CotabProgram ds, IReadOnlyList<byte[]> items)
    {
        bool earlier = EarlierClassActive(r) != 0;
        for (int v = 0; v < 5; v++)
        {
            r[0xDF + v] = 20;
            for (int i = 0; i < 8; i++)
            {
                // Class 1, level 3, save 2 reads Saves + 65 + 15 + 2.
                foreach (int lv in earlier ? new[] { S8(r[0x109 + i]), S8(r[0x111 + i]) } : [S8(r[0x109 + i])])
                {
                    if (lv <= 0) continue;
                    byte save = ds.At(CotabProgram.Saves + SaveClassRow * i + 5 * lv + v);
                    if (save < r[0xDF + v]) r[0xDF + v] = save;
                }
            }
        }
    }
}
