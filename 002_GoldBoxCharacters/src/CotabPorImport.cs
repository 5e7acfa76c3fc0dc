/*
 * Converts a fixed-size PoR character record into the Curse record layout and then rebuilds the
 * record's derived stats from lookup tables held by CotabProgram. Convert is the entry point:
 * ConvertRecord clamps ability scores and moves fields by offset, then RecalcStats and
 * RecalcClassStats fill in the derived bytes. RecalcLoad runs the same two passes over a loaded
 * character with its inventory. Everything works on one shared byte array, so the order of the
 * passes matters. The stats pass reads bytes that the class pass rewrites later, and the class
 * pass can unready items that the stats pass counted.
 */
using System.Buffers.Binary;

namespace GoldBox.Characters;

/// <summary>
/// Imports a PoR character record into the Curse record layout and recomputes its derived stats.
/// </summary>
public static partial class CotabPorImport
{
    /// <summary>
    /// Settings for Convert; a null options argument there means a default instance, which has the
    /// strength fix on and residue 7.
    /// </summary>
    public sealed record Options
    {
        /// <summary>
        /// On by default. See ConvertRecord for how it changes the strength floor and the
        /// exceptional-strength cap.
        /// </summary>
        public bool FixStrength { get; init; } = true;

        /// <summary>The residue added to every thief skill.</summary>
        public int ThiefResidue { get; init; } = 7;

        /// <summary>When set, written to the converted record's icon byte.</summary>
        public int? IconOrder { get; init; }

        /// <summary>No strength fix, thief residue 7.</summary>
        public static Options Faithful { get; } = new() { FixStrength = false, ThiefResidue = 7 };
    }

    /// <summary>
    /// Settings for RecalcLoad: the residue passed to the thief skills, whether the residue is
    /// restored after the special-item skills, and whether a second pass runs when items were
    /// unreadied.
    /// </summary>
    public sealed record LoadFixes(int ThiefResidue, bool SkillBonus, bool StatsAfterUnready)
    {
        /// <summary>
        /// Residue 7, with the skill-bonus restore and the second pass both off.
        /// </summary>
        public static LoadFixes Faithful { get; } = new(7, false, false);

        /// <summary>
        /// Residue 0, with the skill-bonus restore and the second pass both on.
        /// </summary>
        public static LoadFixes Fixed { get; } = new(0, true, true);
    }

    /// <summary>The effect ids kept when a record is converted.</summary>
    public static readonly IReadOnlySet<int> KeptEffects =
        new HashSet<int> { 18, 26, 47, 48, 97, 107, 124 };

    /// <summary>
    /// Byte lengths of a PoR record (the required input to ConvertRecord) and a converted record
    /// (the output array).
    /// </summary>
    public const int PorSize = 285, Size = 422;

    /// <summary>Identifier of the strength fix.</summary>
    public const string StrengthFix = "cotab-import-strength";

    /// <summary>Identifier of the thief residue fix.</summary>
    public const string ThiefResidueFix = "cotab-thief-residue";

    /// <summary>
    /// A PoR character -> the native layout: the record converted, the kept effects copied
    /// (with bytes 5-8 cleared), the stats and class stats recomputed without items, and the
    /// icon order written when one is given.
    /// </summary>
    public static NativeCharacter Convert(NativeCharacter por, CotabProgram prog, Options? options = null)
    {
        // A null options argument falls back to the defaults, so FixStrength is true here, unlike
        // Options.Faithful.
        var o = options ?? new Options();
        var r = ConvertRecord(por.Record, prog, o.FixStrength);
        // Only effects whose first byte is in KeptEffects survive. Each kept one is copied, so the
        // source effects are left unchanged.
        var effects = por.Effects.Where(e => KeptEffects.Contains(e[0]))
            .Select(e =>
            {
                var copy = e.ToArray();
                // Clears the four bytes at indices 5 through 8 of the copy.
                copy.AsSpan(5, 4).Clear();
                return copy;
            })
            .ToList();
        // Runs with no items, so only base values, dexterity and strength contribute. The to-hit
        // base copied here is the converted value at 0x73, because the class pass that recomputes
        // it runs next.
        RecalcStatsNoItems(r);
        RecalcClassStats(r, prog, o.ThiefResidue);
        // The icon is written last, so neither recalculation pass can overwrite it; only the low 8
        // bits of the value are kept.
        if (o.IconOrder is { } icon)
        {
            r[0x143] = (byte)icon;
        }

        // The converted character carries no inventory; only the filtered effects go with it.
        return new NativeCharacter(r, [], effects);
    }

    /// <summary>
    /// Reads a record byte as a signed value, so 0xFF becomes -1.
    /// </summary>
    private static sbyte S8(byte b) => unchecked((sbyte)b);

    /// <summary>
    /// Builds a fresh 422-byte record from a 285-byte PoR record. Destination bytes with no source
    /// are left at zero.
    /// </summary>
    public static byte[] ConvertRecord(byte[] p, CotabProgram prog, bool fixStrength)
    {
        if (p.Length != PorSize)
        {
            throw new FormatException($"a PoR record is {PorSize} bytes, this one {p.Length}");
        }

        // Any byte not assigned below stays zero.
        var r = new byte[422];
        r[0x74] = p[0x2E]; r[0x119] = p[0x9E];
        // The first byte is a length capped at 15, and that many following bytes are copied. A
        // stated length of 20, for example, stores 15 and copies bytes 1 to 15.
        int n = Math.Min((int)p[0x00], 15); r[0x00] = (byte)n; Array.Copy(p, 1, r, 1, n);

        // Race and class are read signed from the converted record. They choose the 16-byte row of
        // race limits, starting at baseRow.
        int race = S8(r[0x74]), cls = S8(r[0x119]);
        int baseRow = CotabProgram.RaceLimits + race * 16;
        byte ps;
        for (int i = 0; i < 6; i++)
        {
            int v = p[0x10 + i];
            // Strength (i = 0) takes its minimum and maximum from class-indexed entries of the
            // row. Each other score i takes them from a pair: for example, i = 1 reads the minimum
            // at baseRow + 6 and the maximum at baseRow + 7.
            int msMin = i == 0 ? prog.At(baseRow + cls) : prog.At(baseRow + 4 + 2 * i);
            int mx = i == 0 ? prog.At(baseRow + 2 + cls) : prog.At(baseRow + 5 + 2 * i);
            // The minimum is applied before the maximum, so if a table minimum exceeds the
            // maximum, the maximum wins.
            if (v < msMin) { v = msMin; }

            if (v > mx) { v = mx; }

            // The clamped value is written to both bytes of the score's pair.
            r[0x10 + 2 * i] = r[0x11 + 2 * i] = (byte)v;
        }

        // Exceptional strength, and the strength floor when the fix is off.
        r[0x1C] = p[0x16];
        // A class-indexed race limit, used both as a floor for current strength and as a cap for
        // exceptional strength.
        ps = prog.At(baseRow + 4 + cls);
        // With the fix off, only the current strength byte at 0x10 is raised to the limit; 0x11
        // keeps its clamped value, and exceptional strength is copied unchecked.
        if (r[0x10] < ps && !fixStrength) { r[0x10] = ps; }

        r[0x1D] = p[0x16];
        // With the fix on, exceptional strength above the limit is lowered to it in both bytes,
        // and strength itself gets no floor.
        if (fixStrength && r[0x1C] > ps) { r[0x1C] = r[0x1D] = ps; }
        r[0x73] = p[0x2D]; r[0x75] = p[0x2F]; r[0x76] = p[0x30]; r[0x77] = p[0x31]; r[0x78] = p[0x32];
        Array.Copy(p, 0x33, r, 0x79, 56);
        r[0x9C] = 0;
        r[0xDD] = p[0x6B]; r[0xDE] = p[0x6C];
        Array.Copy(p, 0x6D, r, 0xDF, 5);
        // The byte at 0xE6 is seeded with the same value as 0xE5; EarlierClassActive later
        // compares against it.
        r[0xE4] = p[0x72]; r[0xE5] = p[0x73]; r[0xE6] = r[0xE5];
        r[0xE7] = p[0x74]; r[0xE8] = p[0x75]; r[0xE9] = p[0x76];
        Array.Copy(p, 0x77, r, 0xEA, 8);
        Array.Copy(p, 0x83, r, 0xF6, 5);
        // Writes the 16-bit value 300 (0x12C), little-endian, at 0x103.
        BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(0x103), 0x12C);
        Array.Copy(p, 0x96, r, 0x109, 8);
        r[0x11A] = p[0x9F]; r[0x11B] = p[0xA0];
        Array.Copy(p, 0xA1, r, 0x11C, 8);
        r[0x124] = p[0xA9]; r[0x125] = p[0xAA]; r[0x126] = p[0xAB];
        Array.Copy(p, 0xAC, r, 0x127, 4);
        r[0x12B] = p[0xB0]; r[0x12C] = p[0xB1];
        // Copies the PoR bytes 0xB2–0xB4 to 0x12D–0x12F and 0xB5–0xB7 to 0x137–0x139.
        for (int i = 1; i <= 3; i++)
        {
            r[0x12C + i] = p[0xB1 + i];
            r[0x136 + i] = p[0xB4 + i];
        }

        Array.Copy(p, 0xB8, r, 0x13C, 3);
        Array.Copy(p, 0xBB, r, 0x13F, 4);
        r[0x144] = p[0xC0];
        Array.Copy(p, 0xC1, r, 0x145, 6);
        r[0x14C] = p[0xC7];
        Array.Copy(p, 0xCC, r, 0x151, 52);
        r[0x185] = p[0x100]; r[0x186] = p[0x101]; r[0x187] = p[0x102]; r[0x188] = p[0x103];
        Array.Copy(p, 0x10C, r, 0x195, 3);
        Array.Copy(p, 0x110, r, 0x199, 11);
        r[0x1A4] = p[0x11B]; r[0x1A5] = p[0x11C];
        return r;
    }

    /// <summary>
    /// The strength code from strength and exceptional strength; null when out of range.
    /// </summary>
    public static int? StrengthCode(byte[] r)
    {
        // Reads the second strength byte together with exceptional strength.
        int sv = r[0x11], pct = r[0x1C];
        // Scores below 18 map to themselves. 18 is banded by percentage, for example 18/76 gives
        // 21 and 18/100 gives 23, and a percentage above 100 gives null. Scores 19 to 25 map to 24
        // to 30, and anything from 26 up gives null.
        return sv switch
        {
            < 18 => sv,
            18 => pct switch { 0 => 18, <= 50 => 19, <= 75 => 20, <= 90 => 21, <= 99 => 22, 100 => 23, _ => null },
            >= 26 => null,
            _ => sv + 5,
        };
    }

    /// <summary>
    /// Dexterity to armour term: 3 gives -4, 5 gives -2, 7–14 give 0, 16 gives 2, 25 gives 6, and 0
    /// or values above 25 give 0.
    /// </summary>
    private static int DexAc(int dex) => dex switch { < 1 => 0, <= 3 => -4, <= 6 => dex - 7, <= 14 => 0,
        <= 18 => dex - 14, <= 20 => 4, <= 23 => 5, <= 25 => 6, _ => 0 };

    /// <summary>
    /// A null or out-of-range code gives 0. As examples, code 21 gives +2 and code 29 gives +6.
    /// </summary>
    private static int StrToHit(int? code) => code switch { >= 1 and <= 3 => -3,
        4 or 5 => -2, 6 or 7 => -1, >= 8 and <= 16 => 0, >= 17 and <= 19 => 1,
        >= 20 and <= 22 => 2, >= 23 and <= 25 => 3, 26 or 27 => 4, >= 28 and <= 30 => code.Value - 23, _ => 0 };

    /// <summary>
    /// Only code 16 and up raise damage: 18 gives +2, 20 gives +3, 29 gives +12, 30 gives +14.
    /// </summary>
    private static int StrDamage(int? code) => code switch { 1 or 2 => -2,
        >= 3 and <= 5 => -1, 16 => 1, >= 17 and <= 19 => code.Value - 16,
        >= 20 and <= 29 => code.Value - 17, 30 => 14, _ => 0 };

    /// <summary>
    /// The carry allowance of a strength code.
    /// </summary>
    internal static int CarryAllowance(int? code) => code switch
    {
        null or 0 => 0, 1 or 2 or 3 => -350, 4 or 5 => -250, 6 or 7 => -150,
        >= 8 and <= 11 => 0, 12 or 13 => 100, 14 or 15 => 200, 16 => 350,
        >= 17 and <= 21 => 500 + 250 * (code.Value - 17),
        >= 22 and <= 26 => 2000 + 1000 * (code.Value - 22), 27 => 7500,
        >= 28 and <= 30 => 9000 + 3000 * (code.Value - 28), _ => 0,
    };

    /// <summary>
    /// Dexterity to missile to-hit: 4 gives -2, 17 gives +2, 22 gives +4, and values above 25 give
    /// 0.
    /// </summary>
    private static int DexMissile(int dex) => dex switch { < 3 => -4, <= 5 => dex - 6, <= 15 => 0,
        <= 18 => dex - 15, <= 20 => 3, <= 23 => 4, <= 25 => 5, _ => 0 };

    /// <summary>1 when the earlier class group is the active one.</summary>
    public static int EarlierClassActive(byte[] r)
    {
        // Stays 0 for any race other than 7. In that case the result is 1 only when the byte at
        // 0xE6 is negative as a signed value.
        int ml = 0;
        if (S8(r[0x74]) == 7)
        {
            int k = 0;
            // Finds the first nonzero level among the seven bytes from 0x109. If all seven are
            // zero, k stops at 7 and the byte at 0x110 is read instead.
            while (k < 7 && r[0x109 + k] == 0) { k++; }

            ml = S8(r[0x109 + k]);
        }

        // Signed comparison against the byte at 0xE6.
        return ml > S8(r[0xE6]) ? 1 : 0;
    }

    /// <summary>
    /// Returns the low 7 bits of the first readied item whose byte 0x3E has the high bit set, is
    /// above 128, and has low bits in want. Returns null when no such item exists.
    /// </summary>
    private static int? Special(IReadOnlyList<byte[]> items, params int[] want)
    {
        foreach (var it in items)
        {
            // A value of exactly 128 never matches, because the byte must be greater than 128.
            if (it[0x3E] > 128 && it[0x34] != 0 && Array.IndexOf(want, it[0x3E] & 127) >= 0)
            {
                return it[0x3E] & 127;
            }
        }

        return null;
    }

    /// <summary>The wield/armor/shield indices of a readied inventory.</summary>
    public static int?[] Equipment(IReadOnlyList<byte[]> items, CotabProgram ds)
    {
        // Thirteen slots: kinds 0–8 by item kind, 9 and 10 for the first two kind-9 items, 11 for
        // item id 73 and 12 for item id 28.
        var e = new int?[13];
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            if (it[0x34] == 0)
            {
                continue;
            }

            int it0 = it[0x2E];
            int g = ds.Item(it0, 0);
            // For kinds below 9, a later readied item of the same kind replaces an earlier one in
            // the slot.
            if (g < 9)
            {
                e[g] = i;
            }
            else if (g == 9)
            {
                // Only the first two readied kind-9 items are recorded; any further ones are
                // ignored.
                if (e[9] == null)
                {
                    e[9] = i;
                }
                else if (e[10] == null)
                {
                    e[10] = i;
                }
            }

            // Slots 11 and 12 go by item id, not kind, so the same item can also fill its kind
            // slot.
            if (it0 == 73)
            {
                e[11] = i;
            }

            if (it0 == 28)
            {
                e[12] = i;
            }
        }

        return e;
    }

    /// <summary>The stats pass with an empty inventory.</summary>
    public static void RecalcStatsNoItems(byte[] r) => RecalcStats(r, [], null);

    /// <summary>The full stats pass over the inventory. Returns the readied equipment
    /// indices.</summary>
    public static int?[] RecalcStats(byte[] r, IReadOnlyList<byte[]> items, CotabProgram? ds)
    {
        // Item data is needed only when there are items; the no-items pass works without a
        // program.
        if (items.Count > 0 && ds?.BaseItems == null)
        {
            throw new InvalidOperationException("the item recalculation needs Curse's ITEMS file (CotabProgram.BaseItems)");
        }

        // The 52 bytes at 0x151, the item count and the byte at 0x185 are reset, so repeated
        // passes do not accumulate.
        var tac = r.AsSpan(0x151, 52);
        tac.Clear();
        r[0x14C] = 0;                                  // item count
        r[0x185] = 0;
        int w = 0;
        foreach (var it in items)
        {
            r[0x14C]++;
            // 16-bit little-endian weight, multiplied by the quantity byte when that byte is
            // nonzero. For example, weight 10 with quantity 3 gives 30. Both steps wrap at 65536.
            int wt = it[0x37] | it[0x38] << 8;
            if (it[0x39] != 0)
            {
                wt = (it[0x39] * wt) & 65535;
            }

            w = (w + wt) & 65535;
            if (it[0x34] != 0)
            {
                // Byte arithmetic, so the total at 0x185 wraps past 255.
                r[0x185] += ds!.Item(it[0x2E], 1);
            }
        }

        // With no items, every slot is empty and the weapon branch below is skipped.
        var eq = items.Count > 0 ? Equipment(items, ds!) : new int?[13];

        for (int i = 0; i < 7; i++)
        {
            // Adds seven little-endian words starting at 0x0FB to the carried weight.
            w = (w + BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(0x0FB + 2 * i))) & 65535;
        }

        // Copies the six base bytes from 0x11E–0x123 into 0x19E–0x1A3; the weapon branch
        // overwrites only the first byte of each pair.
        for (int i = 0; i < 2; i++)
        {
            r[0x19E + i] = r[0x11E + i];
            r[0x1A0 + i] = r[0x120 + i];
            r[0x1A2 + i] = r[0x122 + i];
        }

        // Armour terms: [0] dexterity, [1] a kind-1 item, [2] the sum of band-0 bonuses, [3] the
        // best kind-9 band-0 bonus, [4] the best banded item or the base value.
        var acTerms = new sbyte[5];
        bool dropKind9Term = false;
        r[0x186] = 0;
        r[0x19A] = r[0x124];
        r[0x1A5] = r[0xE4];
        r[0x199] = r[0x73];
        acTerms[0] = (sbyte)DexAc(r[0x17]);
        var code = StrengthCode(r);
        // Strength affects to-hit and damage only when the byte at 0x125 is nonzero.
        int strToHit = r[0x125] != 0 ? StrToHit(code) : 0, strDamage = r[0x125] != 0 ? StrDamage(code) : 0;
        // Slot 0 holds the readied weapon, if any. Its flags come from item field 14, and its base
        // damage comes from field 11.
        if (eq[0] is { } wi)
        {
            var wep = items[wi];
            int wp = wep[0x2E], fl = ds!.Item(wp, 14);
            r[0x199] = r[0x73];
            // Flag bit 2 adds the dexterity missile bonus to to-hit.
            if ((fl & 2) != 0)
            {
                r[0x199] = (byte)(r[0x199] + DexMissile(r[0x17]));
            }

            r[0x1A2] = ds.Item(wp, 11);
            // Flag bit 4 adds the strength to-hit and damage terms.
            if ((fl & 4) != 0)
            {
                r[0x199] = (byte)(r[0x199] + strToHit);
                r[0x1A2] = (byte)(r[0x1A2] + strDamage);
            }

            var sb = S8(wep[0x32]);
            // A flag value above 127 adds the bonus of the item in slot 12, and flag bit 1 adds
            // the bonus of the item in slot 11.
            if (fl > 127 && eq[12] is { } er)
            {
                sb += S8(items[er][0x32]);
            }

            if ((fl & 1) != 0 && eq[11] is { } em)
            {
                sb += S8(items[em][0x32]);
            }

            // Damage gets the combined bonus before the race-2 adjustment, so that extra +1
            // reaches only to-hit.
            r[0x1A2] = (byte)(r[0x1A2] + sb);
            // Race 2 gets +1 to-hit with weapon ids 36, 37 and 41–44.
            if (S8(r[0x74]) == 2 && ((wp is > 40 and < 45) || wp is 37 or 36))
            {
                sb += 1;
            }

            r[0x199] = (byte)(r[0x199] + sb);
            // Only the first byte of each base pair is replaced by the weapon's fields 9 and 10.
            r[0x19E] = ds.Item(wp, 9);
            r[0x1A0] = ds.Item(wp, 10);
        }
        else
        {
            r[0x199] = (byte)(r[0x199] + strToHit);
            r[0x1A2] = (byte)(r[0x1A2] + strDamage);
        }

        foreach (var it in items)
        {
            if (it[0x34] == 0)
            {
                continue;
            }

            int it0 = it[0x2E], kind = ds!.Item(it0, 0);
            sbyte sh = S8(it[0x32]);
            // Kind-2 items set movement from their own weight, and the last readied one wins.
            // Weight 300 with a nonzero bonus gives 9 + 3 = 12.
            if (kind == 2)
            {
                int armourWeight = it[0x37] | it[0x38] << 8;
                // Below 151 the base movement at 0xE4 is kept. From 151 to 399 it becomes 9, and
                // from 400 up it becomes 6.
                r[0x1A5] = armourWeight < 151 ? r[0xE4] : (armourWeight <= 399 ? (byte)9 : (byte)6);
                if (sh != 0 && r[0x1A5] < 10)
                {
                    r[0x1A5] = (byte)(r[0x1A5] + 3);
                }
            }

            int band = ds.Item(it0, 6);
            // Item field 6 counts only with its high bit set; the low 7 bits are the band.
            if (band > 127)
            {
                band &= 127;
                if (kind == 1)
                {
                    acTerms[1] = (sbyte)(band + sh);
                }
                else if (band == 0)
                {
                    // Band-0 kind-9 items keep only the largest bonus, while other band-0 items
                    // add their bonuses, and each adds byte 0x33 into 0x186.
                    if (kind == 9)
                    {
                        if (acTerms[3] < sh) { acTerms[3] = sh; }
                    }
                    else
                    {
                        acTerms[2] = (sbyte)(acTerms[2] + sh);
                    }

                    r[0x186] = (byte)(r[0x186] + it[0x33]);
                }
                else if (acTerms[4] < band + sh)
                {
                    // Only the best band-plus-bonus counts, and a kind-2 item with a positive
                    // bonus that reaches it marks the kind-9 term for removal.
                    acTerms[4] = (sbyte)(band + sh);
                    if (sh > 0 && kind == 2)
                    {
                        dropKind9Term = true;
                    }
                }
            }
        }

        // Applied after every item is seen, so it holds no matter which item came first.
        if (dropKind9Term)
        {
            acTerms[3] = 0;
        }

        BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(0x187), (ushort)w);
        // Overload is the weight beyond the carry allowance, taken as a signed 16-bit value and
        // floored at 0. For example, weight 2000 with code 17 (allowance 500) gives 1500.
        int overload = (short)(w - CarryAllowance(code)); if (overload < 0) { overload = 0; }
        // Up to 0x200 over, movement is kept. Up to 0x300 it is capped at 9, up to 0x400 at 6, and
        // beyond that at 3. The 1500 example gives 3. Load can only lower movement.
        int loadMovement = overload <= 0x200 ? r[0x1A5] : (overload <= 0x300 ? 9 : (overload <= 0x400 ? 6 : 3));
        if (loadMovement < r[0x1A5])
        {
            r[0x1A5] = (byte)loadMovement;
        }

        // The base value copied from 0x124 acts as a floor for the best banded term.
        if (acTerms[4] < r[0x19A])
        {
            acTerms[4] = (sbyte)r[0x19A];
        }

        // The stored total sums all five terms. The byte at 0x19B leaves out the dexterity and
        // kind-1 terms and subtracts 2.
        r[0x19A] = (byte)(acTerms[0] + acTerms[1] + acTerms[2] + acTerms[3] + acTerms[4]);
        r[0x19B] = (byte)(acTerms[4] + acTerms[2] + acTerms[3] - 2);
        int cm = S8(r[0x10B]), ct = S8(r[0x113]), earlierActive = EarlierClassActive(r);
        // Gives 1 for race below 1, or when the current level at 0x10B is below 1 and the earlier
        // level does not apply. Otherwise it adds the current level to the earlier level when the
        // earlier class is active.
        r[0xDD] = (cm < 1 && (ct < 1 || earlierActive == 0)) || S8(r[0x74]) < 1 ? (byte)1 : (byte)(cm + ct * earlierActive);
        return eq;
    }

    /// <summary>
    /// The class-derived stats: spell slots, saves, thief skills and the class usage mask
    /// that decides which readied items stay readied.
    /// </summary>
    public static void RecalcClassStats(byte[] r, CotabProgram ds, int thiefResidue)
        => RecalcClassStats(r, ds, thiefResidue, [], new int?[13]);

    /// <param name="fixSkillBonus">keep the residue in the thief skills after the first two
    /// when a special item is readied</param>
    public static void RecalcClassStats(byte[] r, CotabProgram ds, int thiefResidue,
        IReadOnlyList<byte[]> items, int?[] eq, bool fixSkillBonus = false)
    {
        // Takes the highest table value over all eight class levels, each reading row i*13 plus
        // that level. Level bytes are read signed.
        r[0x73] = 0;
        for (int i = 0; i < 8; i++)
        {
            int cl = S8(r[0x109 + i]);
            byte sc = ds.At(CotabProgram.Thac0 + i * 13 + cl);
            if (sc > r[0x73]) { r[0x73] = sc; }

            if (S8(r[0xE5]) < cl) { r[0xE5] = (byte)cl; }

            // Levels above 6 for classes 2 and 3, or above 7 for class 4, set the byte at 0x11C to
            // 3.
            if ((i == 2 && cl > 6) || (i == 4 && cl > 7) || (i == 3 && cl > 6)) { r[0x11C] = 3; }
        }

        RecalcSpellSlots(r, ds, items);
        RecalcSaves(r, ds, items);
        // Thief skills are rebuilt only when the class-6 level is positive.
        if (S8(r[0x10F]) > 0)
        {
            RecalcThiefSkills(r, ds, thiefResidue, items, fixSkillBonus);
        }

        // The usage mask adds each class's table value when the class has a current level, or when
        // it has an earlier level between 1 and the highest level at 0xE5.
        r[0x12B] = 0;
        for (int i = 0; i < 8; i++)
        {
            int t = S8(r[0x111 + i]);
            if (S8(r[0x109 + i]) > 0 || (t > 0 && t < S8(r[0xE5])))
            {
                r[0x12B] = (byte)(r[0x12B] + ds.At(CotabProgram.ClassItemMask + i));
            }
        }

        // Unreadies any equipped item whose field 13 shares no bit with the mask and whose byte
        // 0x36 is zero. This changes the caller's items in place.
        foreach (int? ei in eq)
        {
            if (ei is { } e && (ds.Item(items[e][0x2E], 13) & r[0x12B]) == 0 && items[e][0x36] == 0)
            {
                items[e][0x34] = 0;
            }
        }

        // With the earlier class active, the to-hit maximum and the 0x11C rule are applied again
        // to the earlier levels, and the thief skills are redone if the earlier thief level is
        // positive.
        if (EarlierClassActive(r) != 0)
        {
            for (int i = 0; i < 8; i++)
            {
                int lv = S8(r[0x111 + i]);
                if (((i == 2 || i == 3) && lv > 6) || (i == 4 && lv > 7)) { r[0x11C] = 3; }

                byte sc = ds.At(CotabProgram.Thac0 + i * 13 + lv);
                if (sc > r[0x73]) { r[0x73] = sc; }
            }

            if (S8(r[0x113]) > 6 || S8(r[0x115]) > 7 || S8(r[0x114]) > 6) { r[0x11C] = 3; }

            if (S8(r[0x117]) > 0)
            {
                RecalcThiefSkills(r, ds, thiefResidue, items, fixSkillBonus);
            }
        }
    }

    /// <summary>
    /// Recomputes a loaded character's stats and class stats over its inventory; with
    /// StatsAfterUnready the pass runs once more when items were unreadied by the first one.
    /// </summary>
    public static NativeCharacter RecalcLoad(NativeCharacter c, CotabProgram ds, int thiefResidue)
        => RecalcLoad(c, ds, LoadFixes.Faithful with { ThiefResidue = thiefResidue });

    /// <summary>
    /// Works on copies of the record and items, so the character passed in is left unchanged; the
    /// effects list is passed through as is.
    /// </summary>
    public static NativeCharacter RecalcLoad(NativeCharacter c, CotabProgram ds, LoadFixes fixes)
    {
        var r = c.Record.ToArray();
        var items = c.Items.Select(i => i.ToArray()).ToList();
        // Readied flags are saved before the passes, so unreadying by the class pass can be
        // detected.
        var readied = items.Select(i => i[0x34]).ToArray();
        var eq = RecalcStats(r, items, ds);
        RecalcClassStats(r, ds, fixes.ThiefResidue, items, eq, fixes.SkillBonus);
        // With StatsAfterUnready, an unready triggers one more pair of passes, so carried bonuses
        // drop the items the class pass removed. Only one extra round runs.
        if (fixes.StatsAfterUnready && items.Where((it, i) => it[0x34] != readied[i]).Any())
        {
            eq = RecalcStats(r, items, ds);
            RecalcClassStats(r, ds, fixes.ThiefResidue, items, eq, fixes.SkillBonus);
        }

        return new NativeCharacter(r, items, c.Effects);
    }

    /// <summary>
    /// Adds the gains for each level from `from` through `to` and each slot from k0 through k1. The
    /// table is indexed by class*99 + level*5 + slot. If `to` is below `from`, nothing is added.
    /// </summary>
    private static void AddGains(byte[] r, CotabProgram ds, int dst, int cls, int from, int to, int k0, int k1)
    {
        for (int li = from; li <= to; li++)
        {
            for (int k = k0; k <= k1; k++)
            {
                r[dst + k] = (byte)(r[dst + k] + ds.At(CotabProgram.SlotGain + cls * 99 + li * 5 + k));
            }
        }
    }

    private static void RecalcClericBonus(byte[] r, CotabProgram ds, bool rebuild)
    {
        // Cleric level is the current level plus the earlier level when the earlier class is
        // active.
        int lv = S8(r[0x109]) + S8(r[0x111]) * EarlierClassActive(r);
        if (lv <= 0) { return; }

        // Rebuild starts slot 1 at 1, clears slots 2–5, and adds the gains from level 2 up.
        if (rebuild)
        {
            for (int k = 2; k <= 5; k++) { r[0x12C + k] = 0; }

            r[0x12D] = 1;
            AddGains(r, ds, 0x12C, 0, 2, lv, 1, 5);
        }

        int wis = r[0x15];
        // Each pair whose minimum the wisdom exceeds adds one slot. Wisdom 15 gives slot 1 +2 and
        // slot 2 +1, and wisdom 18 gives +2, +2, +1, +1 to slots 1–4. Slots that are zero stay
        // zero.
        foreach ((int min, int k) in new (int, int)[] {(12, 1), (13, 1), (14, 2), (15, 2), (16, 3), (17, 4)})
        {
            if (wis > min && r[0x12C + k] != 0) { r[0x12C + k]++; }
        }
    }

    private static void RecalcSpellSlots(byte[] r, CotabProgram ds, IReadOnlyList<byte[]> items)
    {
        // Byte 0 of a 16-byte spell entry is tested for 0; the spell's slot index is at byte 1.
        bool IsClassZeroSpell(int t) => ds.At(CotabProgram.Spells + t * 16) == 0;
        // Clears the 15 slot bytes from 0x12D before rebuilding them.
        r.AsSpan(0x12D, 15).Clear();
        int earlierActive = EarlierClassActive(r);
        for (int i = 0; i < 8; i++)
        {
            // Uses the earlier level when the earlier class is active and that level is nonzero;
            // otherwise it uses the current level.
            int earlierLevel = S8(r[0x111 + i]), lv = earlierActive != 0 && earlierLevel != 0 ? earlierLevel : S8(r[0x109 + i]);
            if (lv <= 0)
            {
                continue;
            }

            // Class 0 starts with one slot 1, adds gains from level 2 and the wisdom bonus, then
            // marks each spell with byte 0 equal to 0 whose slot is nonzero, leaving out spell 36.
            if (i == 0)
            {
                r[0x12D]++;
                AddGains(r, ds, 0x12C, 0, 2, lv, 1, 5);
                RecalcClericBonus(r, ds, false);
                for (int k = 1; k <= 100; k++)
                {
                    if (IsClassZeroSpell(k) && r[0x12C + ds.S8(CotabProgram.Spells + k * 16 + 1)] != 0 && k != 36) { r[0x78 + k] = 1; }
                }
            }
            else if (i == 3 && lv > 8)
            {
                // Class 3 above level 8 adds class-3 gains from level 9 into the same slots used
                // by class 0.
                AddGains(r, ds, 0x12C, 3, 9, lv, 1, 5);
                for (int k = 1; k <= 100; k++)
                {
                    if (IsClassZeroSpell(k) && r[0x12C + ds.S8(CotabProgram.Spells + k * 16 + 1)] != 0) { r[0x78 + k] = 1; }
                }
            }
            else if (i == 4 && lv > 7)
            {
                // Class 4 above level 7 reads a separate gain table from level 8. Slots 1–3 go to
                // 0x132–0x134, and slots 4–5 go to 0x137–0x138.
                for (int li = 8; li <= lv; li++)
                {
                    for (int m = 1; m <= 3; m++) { r[0x131 + m] = (byte)(r[0x131 + m] + ds.At(0x4448 + li * 5 + m)); }

                    for (int k = 4; k <= 5; k++) { r[0x136 + k - 3] = (byte)(r[0x136 + k - 3] + ds.At(0x4448 + li * 5 + k)); }
                }

                for (int k = 1; k <= 100; k++)
                {
                    if (ds.At(CotabProgram.Spells + k * 16) == 1) { r[0x78 + k] = 1; }
                }
            }
            else if (i == 5)
            {
                // Class 5 starts slot 1 of its own group at one and adds gains from level 2.
                r[0x137]++;
                AddGains(r, ds, 0x136, 5, 2, lv, 1, 5);
            }
        }

        // Each readied item with byte 0x3E equal to 129 doubles the first three class-5 slots. Two
        // such items quadruple them, and the bytes wrap past 255.
        foreach (var p in items)
        {
            if (p[0x3E] == 129 && p[0x34] != 0)
            {
                for (int k = 1; k <= 3; k++) { r[0x136 + k] = (byte)(r[0x136 + k] * 2); }
            }
        }
    }

    private static void RecalcThiefSkills(byte[] r, CotabProgram ds, int residue, IReadOnlyList<byte[]> items, bool fixSkillBonus = false)
    {
        // Code 11 enables the minimum-level rows for the first two skills, and code 2 adds 10 to
        // every skill.
        var sp = Special(items, 11, 2);
        bool pg = sp == 11, hd = sp == 2;
        // Thief level plus the earlier thief level when that class is active, truncated to a
        // signed byte.
        int spl = (sbyte)(S8(r[0x10F]) + S8(r[0x117]) * EarlierClassActive(r));
        // Below level 4, the code-2 item raises the row to level 4 instead of adding 10.
        if (spl < 4 && hd)
        {
            spl = 4;
            hd = false;
        }

        int ad = S8(r[0x74]);
        int tr = residue;
        for (int k = 1; k <= 8; k++)
        {
            int row = spl;
            // Skills 1 and 2 read at least rows 5 and 7, with residue 0 when raised and 5
            // otherwise. Without the fix, that residue carries over to skills 3–8.
            if (pg && k is 1 or 2)
            {
                int minL = k == 1 ? 5 : 7;
                if (spl < minL)
                {
                    int p = minL;
                    tr = 0;
                    row = p;
                }
                else
                {
                    tr = 5;
                }
            }
            else if (pg && fixSkillBonus)
            {
                // With the fix, skills 3–8 go back to the caller's residue.
                tr = residue;
            }

            int d = ds.At(CotabProgram.ThiefBase + row * 8 + k);
            int a = ds.S8(CotabProgram.ThiefRace + ad * 8 + k);
            // A negative race adjustment zeroes the skill when the table value is below its size
            // plus the residue. Residue 7, table 15 and adjustment -5 pass, giving 17 before
            // dexterity.
            if (a < 0 && d < Math.Abs(a) + tr)
            {
                r[0xE9 + k] = 0;
            }
            else
            {
                // Dexterity adjusts only skills 1–5.
                int v = tr + d + a;
                if (k < 6)
                {
                    v += ds.S8(CotabProgram.ThiefDex + r[0x17] * 5 + k);
                }

                r[0xE9 + k] = (byte)v;
            }

            // Added after the zero rule, so a zeroed skill still gets 10.
            if (hd)
            {
                r[0xE9 + k] = (byte)(r[0xE9 + k] + 10);
            }
        }
    }
}
