/*
 * Builds a fresh 63-byte item record for an item type, counting draws from 1 by wrapping the
 * caller's zero-based random. Types 1-59, 73, 77 and 93 roll a plus and fill their words, weight,
 * count and value through the switches below, and 61 and 62 go to Scroll. The remaining types may
 * pick a magic entry. Any non-zero magic entry, including the one-in-five shield draw, then
 * overwrites words, weight, value, properties, plus and save bonus from the random item array,
 * which stays read-only across calls while Diagnostics accumulates notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GoldBox.Core.Game;

/// <summary>
/// The treasure generator. It makes the 63-byte item record for an item type. Magic
/// items copy their words, weight, value and properties from the random item array.
/// Each draw is counted up from 1.
/// </summary>
public sealed class TreasureMaker
{
    /// <summary>
    /// With 153 words, the largest entry used, 145, can read its eight words up to index 152.
    /// </summary>
    public const int TableWords = 153;
    readonly ushort[] _table;

    /// <summary>
    /// Byte offsets in the record. Word3, Word2 and Word1 lie in rising order from 47, so
    /// CopyFromTable can fill them in one loop. Weight and value are little-endian 16-bit pairs,
    /// with the one-byte count between them.
    /// </summary>
    const int Type = 46;
    const int Word3 = 47;
    const int Word2 = 48;
    const int Word1 = 49;
    const int Plus = 50;
    const int SaveBonus = 51;
    const int Hidden = 53;
    const int Weight = 55;
    const int Count = 57;
    const int Value = 58;
    const int Props = 60;

    public List<string> Diagnostics { get; } = new();

    /// <param name="table">the random item array, 153 words; may be null</param>
    public TreasureMaker(IReadOnlyList<ushort>? table)
    {
        // A short array is refused here rather than failing on a later copy. A null array is
        // accepted and only noted when a magic entry is copied. Words beyond 153 are dropped.
        if (table != null && table.Count < TableWords)
        {
            throw new ArgumentException($"random item array: {table.Count} words, need {TableWords}", nameof(table));
        }
        _table = table != null ? table.Take(TableWords).ToArray() : null!;
    }

    /// <param name="random">the draw below a bound</param>
    public byte[] Make(byte type, Func<int, int> random)
    {
        // If random returns 0 to sides-1, then Draw(20) yields 1 to 20.
        int Draw(int sides) => random(sides) + 1;
        byte[] record = new byte[63];
        // Every record starts with 6 here, and ArmourWords lowers it to 4.
        record[Hidden] = 6;
        record[Type] = type;

        byte magic = 0;
        if (type is >= 1 and <= 59 or 73 or 77 or 93)
        {
            // For example, a draw of 17 gives +2, so suffixWord is 163.
            record[Plus] = PlusRoll(Draw(20));
            sbyte plus = (sbyte)record[Plus];
            byte suffixWord = (byte)(plus + 161);

            switch (type)
            {
                case 21:             /* shields */
                    if (Draw(5) == 5)
                    {
                        // A 5 on five sides, one time in five, sends the shield to the magic copy
                        // below, which replaces its words, plus and value.
                        magic = 144;
                    }
                    record[Word1] = 21;
                    record[Word2] = suffixWord;
                    break;
                case 50: case 51:
                    // ArmourWords puts its second argument in Word2 and its third in Word3, so
                    // these three cases differ only in what lands in Word2.
                    ArmourWords(record, Word1, suffixWord);
                    break;
                case 52:
                    ArmourWords(record, Plus, suffixWord);
                    break;
                case 53: case 54: case 55: case 56: case 57: case 58:
                    ArmourWords(record, Word2, suffixWord);
                    break;
                case 73:             /* helmets */
                    record[Word1] = 61;
                    record[Word2] = suffixWord;
                    break;
                case 77:             /* gauntlets */
                    record[Word1] = 79;
                    record[Word2] = 167;
                    // Gauntlets double the rolled plus and add two, so +1, +2 and +3 become 4, 6
                    // and 8, each with its own Word3.
                    record[Plus] = (byte)(plus * 2 + 2);
                    record[Word3] = (byte)((record[Plus]) switch
                    {
                        4 => 221,
                        6 => 222,
                        8 => 220,
                        _ => 0
                    });
                    break;
                case 93:             /* boots */
                    record[Word1] = 66;
                    record[Word2] = 224;
                    record[Word3] = suffixWord;
                    break;
                default:
                    record[Word1] = type;
                    record[Word2] = suffixWord;
                    break;
            }

            record[SaveBonus] = 0;
            record[Count] = 0;
            // Only a non-zero per-size count overwrites the zeroed count. For example, type 9 gets
            // 5 and any type not listed gets 10.
            var (weight, countBySize) = WeaponWeight(type);
            Put16(record, Weight, weight);
            if (countBySize > 0)
            {
                record[Count] = countBySize;
            }
            // Value is the stored plus times the type's multiplier. For example, gauntlets at +2
            // store 6 and are worth 6 × 3000 = 18000.
            Put16(record, Value, (ushort)((sbyte)record[Plus] * ValueMultiplier(type)));
        }
        else if (type is 61 or 62)
        {
            Scroll(record, type, Draw);
        }
        else
        {
            // Each of these types names a table entry directly or through a draw, and 0 means no
            // copy. Type 69 draws 1-10: 1 picks 41, 2-6 pick 121 and 7-10 pick 129. Type 78 adds
            // one to a 1-3 draw, so its 4 yields 0, and type 71's draw of 11 also yields 0.
            magic = type switch
            {
                63 => 73,
                67 => 145,
                69 => Draw(10) switch { 1 => 41, <= 6 => 121, _ => 129 },
                78 => (Draw(3) + 1) switch { 2 => 65, 3 => 113, _ => 0 },
                79 => 57,
                84 => 9,
                92 => 97,
                71 => Draw(11) switch
                {
                    <= 5 => 17,
                    <= 8 => 1,
                    9 => 25,
                    10 => 81,
                    _ => 0
                },
                70 => (byte)(Draw(10) <= 7 ? 89 : 137),
                _ => 0
            };
        }

        // This runs after both branches, so the shield's magic copy overrides the plus and value
        // set above.
        if (magic != 0)
        {
            CopyFromTable(record, magic);
        }

        return record;
    }

    /// <summary>The plus bands: 1-14 gives +1, 15-19 gives +2, otherwise +3.</summary>
    public static byte PlusRoll(int d20) => d20 switch
    {
        >= 1 and <= 14 => 1,
        >= 15 and <= 19 => 2,
        _ => 3
    };

    /// <summary>
    /// Copies the type into Word1 and lowers the hidden byte from 6 to 4.
    /// </summary>
    static void ArmourWords(byte[] r, byte suffix, byte plusWord)
    {
        r[Word1] = r[Type];
        r[Word2] = suffix;
        r[Word3] = plusWord;
        r[Hidden] = 4;
    }

    /// <summary>Weight and per-size count by item type.</summary>
    public static (ushort Weight, byte CountBySize) WeaponWeight(byte type) => type switch
    {
        1 or 13 or 14 or 35 => (75, 0),
        2 or 20 or 29 or 31 or 32 or 33 or 39 or 42 or 44 or 46 or 59 => (50, 0),
        3 or 24 or 40 => (125, 0),
        4 or 15 or 23 or 34 or 43 or 45 or 51 => (100, 0),
        5 or 12 or 17 or 19 or 50 => (150, 0),
        6 => (15, 0),
        7 => (30, 0),
        8 or 77 => (10, 0),
        9 => (25, 5),
        10 or 26 or 36 => (60, 0),
        11 or 16 or 25 or 27 or 41 or 47 => (80, 0),
        18 => (175, 0),
        21 => (20, 0),
        22 or 30 => (40, 0),
        37 => (35, 0),
        38 or 53 => (250, 0),
        52 => (200, 0),
        54 or 56 => (400, 0),
        55 => (300, 0),
        57 => (350, 0),
        58 => (450, 0),
        93 => (1, 0),
        _ => (40, 10)
    };

    /// <summary>The multiplier applied to the record's plus to get its value; the
    /// default is 2000.</summary>
    public static int ValueMultiplier(byte type) => type switch
    {
        59 => 2500,
        28 or 73 => 150,
        53 or 54 => 3000,
        55 or 56 => 3500,
        57 => 4000,
        58 => 5000,
        77 => 3000,
        _ => 2000
    };

    /// <summary>Scrolls draw one to three properties. Each property's band is a draw
    /// of three, and each adds 300 times that band to the value.</summary>
    static void Scroll(byte[] r, byte type, Func<int, int> d)
    {
        // rest, 1 to 3, sets both the number of properties and Word2, so two properties give 211.
        int rest = d(3);
        r[Word1] = (byte)(type == 61 ? 209 : 208);
        r[Word2] = (byte)(209 + rest);
        r[Word3] = 0;
        r[Plus] = 1;
        Put16(r, Weight, 25);
        r[Count] = 0;
        Put16(r, Value, 0);
        for (int i = 1; i <= rest; i++)
        {
            int prefix = d(3);
            // The band picks a separate range. For type 61 the ranges are 9-21, 29-35 or 45-55,
            // and for type 62 they are 1-8, 22-28 or 36-44.
            int raw = type == 61
                ? prefix switch { 1 => d(13) + 8, 2 => d(7) + 28, _ => d(11) + 44 }
                : prefix switch { 1 => d(8), 2 => d(7) + 21, _ => d(9) + 35 };
            r[Props + i - 1] = (byte)raw;
            // Value grows by 300 per band, so bands 1 and 3 give 1200.
            Put16(r, Value, (ushort)(Get16(r, Value) + prefix * 300));
        }
    }

    /// <summary>The magic item branch. It copies the words, weight, value and
    /// properties from the table. The plus and save bonus are 1, or 2 for entry 97,
    /// and the count is zeroed.</summary>
    void CopyFromTable(byte[] r, byte magic)
    {
        r[Plus] = 1;
        r[SaveBonus] = 1;
        if (magic == 97)
        {
            r[Plus] = 2;
            r[SaveBonus] = 2;
        }
        r[Count] = 0;
        // Plus, save bonus and count are already set when the array is missing, so the record
        // keeps those alongside the words written earlier.
        if (_table == null)
        {
            Diagnostics.Add($"random item array missing: entry {magic} not copied");
            return;
        }
        for (int i = 0; i < 3; i++)
        {
            // Each entry is eight words from magic: three for Word3 to Word1, then weight, value
            // and three property bytes.
            r[Word3 + i] = (byte)_table[magic + i];
        }
        Put16(r, Weight, _table[magic + 3]);
        Put16(r, Value, _table[magic + 4]);
        for (int i = 0; i < 3; i++)
        {
            r[Props + i] = (byte)_table[magic + 5 + i];
        }
    }

    static void Put16(byte[] r, int o, ushort v)
    {
        r[o] = (byte)v;
        r[o + 1] = (byte)(v >> 8);
    }

    static ushort Get16(byte[] r, int o) => (ushort)(r[o] | (r[o + 1] << 8));
}
