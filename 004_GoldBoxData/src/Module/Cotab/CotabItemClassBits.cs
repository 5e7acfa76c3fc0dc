using GoldBox.Data.Por;
using GoldBox.Data.Module.Por;

namespace GoldBox.Data.Module.Cotab;

/// <summary>
/// The eight per-class identification bit cells of Curse v1.3's START.EXE data segment: each class's
/// bit, its name, and the bits no class owns.
/// </summary>
public static class CotabItemClassBits
{
    /// <summary>The first of the eight cells: class 0's bit, then class 1's, and so on.</summary>
    public const int BitsOffset = 16034;

    /// <summary>Each class's name, a Pascal string, 27 bytes apart.</summary>
    public const int NamesOffset = 3256;

    private const int RaceLimits = 16264;

    public static ItemClassBitsDocument? Read(byte[] startExe)
    {
        byte[] program; int load, entry;
        // A FormatException from loading means this is not the expected program, and gives null.
        // Other exceptions pass through.
        try { (program, load, entry) = PorProgram.LoadImage(startExe); }
        catch (FormatException) { return null; }
        if (PorProgram.FindDataSegment(program, load, entry) is not int dsBase) return null;
        var ds = program.AsSpan(dsBase);
        int o = 16376;
        // The length checks come before any indexing, so a short segment gives null. The four
        // bytes at 16376 must read 3, 3, 18, 18.
        if (ds.Length < BitsOffset + 8 || ds.Length < o + 4 || ds[o] != 3 || ds[o + 1] != 3 || ds[o + 2] != 18 || ds[o + 3] != 18) return null;
        var classes = new List<ItemClassBitDocument>();
        int owned = 0;
        for (int c = 0; c < 8; c++)
        {
            int bit = ds[BitsOffset + c];
            owned |= bit;
            // Class c's name starts at 3256 + 27c, for example class 2 at 3310, and is read as at
            // most 26 characters.
            classes.Add(new() { Class = c, Bit = bit, Name = PorDsTables.PascalString(ds, NamesOffset + 27 * c, 26) });
        }
        // Unowned lists the single bits, 1 through 128, that no class sets. For example, owned
        // 0x3F gives [64, 128].
        return new ItemClassBitsDocument { Classes = classes, Unowned = Enumerable.Range(0, 8).Select(b => 1 << b).Where(b => (owned & b) == 0).ToList(),
            Source = new() { Container = "START.EXE", Bits = BitsOffset, Names = NamesOffset } };
    }
}
