using GoldBox.Data.Por;

namespace GoldBox.Characters;

/// <summary>Tables in the data segment of Curse of the Azure Bonds's START.EXE, as offsets from the start of that segment.</summary>
public sealed class CotabProgram
{
    /// <summary>Race limits (DS:3F88).</summary>
    public const int RaceLimits = 16264;

    /// <summary>The classes each race may take.</summary>
    public const int ClassesByRace = 16378;

    /// <summary>Minimum ability scores per class.</summary>
    public const int ClassMinimums = 16756;

    /// <summary>Alignments a class may take.</summary>
    public const int AlignmentsByClass = 16858;

    /// <summary>Experience table.</summary>
    public const int Experience = 17043;

    /// <summary>THAC0 table.</summary>
    public const int Thac0 = 15930;

    /// <summary>Class masks of the items.</summary>
    public const int ClassItemMask = 16034;

    /// <summary>Base thief skills.</summary>
    public const int ThiefBase = 16064;

    /// <summary>Thief skill adjustments by race.</summary>
    public const int ThiefRace = 16160;

    /// <summary>Thief skill adjustments by dexterity.</summary>
    public const int ThiefDex = 16179;

    /// <summary>Spell tables.</summary>
    public const int Spells = 14300;

    /// <summary>Spell slots gained per level.</summary>
    public const int SlotGain = 17084;

    /// <summary>Saving throw tables.</summary>
    public const int Saves = 17854;

    /// <summary>The ITEMS file's item table: up to 2064 bytes after its two-byte header, or null without an ITEMS file.</summary>
    public byte[] BaseItems { get; }

    private readonly byte[] _ds;

    public CotabProgram(byte[] startExe, byte[]? itemsFile = null)
    {
        // A file of two bytes or fewer holds no table, so BaseItems stays null and Item reads 0.
        if (itemsFile != null && itemsFile.Length > 2)
        {
            BaseItems = new byte[2064];
            // At most 2064 bytes are copied after the header; a shorter file leaves the rest of
            // BaseItems zero.
            itemsFile.AsSpan(2, Math.Min(2064, itemsFile.Length - 2)).CopyTo(BaseItems);
        }
        var (image, ds, code) = PorProgram.LoadImage(startExe);
        var data = PorProgram.FindDataSegment(image, ds, code);
        if (data == null) throw new FormatException("START.EXE: no data segment found");
        // _ds starts at the data segment, so every constant above indexes it directly.
        _ds = image[data.Value..];
        // The four bytes around ClassesByRace must read 3, 3, 18, 18; anything else rejects the
        // file before any table is read.
        if (At(ClassesByRace - 2) != 3 || At(ClassesByRace - 1) != 3 || At(ClassesByRace) != 18 || At(ClassesByRace + 1) != 18)
            throw new FormatException("START.EXE is not Curse of the Azure Bonds DOS v1.3 (no race limits at DS:3F88)");
    }

    public static CotabProgram Open(string dir)
    {
        var path = PorCharacterFiles.Find(dir, "START.EXE") ?? throw new FileNotFoundException(dir + ": no START.EXE");
        var items = PorCharacterFiles.Find(dir, "ITEMS");
        return new CotabProgram(File.ReadAllBytes(path), items != null ? File.ReadAllBytes(items) : null);
    }

    /// <summary>Byte k of the 16-byte record of an item type in <see cref="BaseItems"/>, or 0 without an ITEMS file.</summary>
    public byte Item(int type, int k) => BaseItems == null ? (byte)0 : BaseItems[(type & 0xFF) * 16 + k];
    /// <summary>
    /// An offset outside the segment reads 0 instead of throwing.
    /// </summary>
    public byte At(int offset) => offset >= 0 && offset < _ds.Length ? _ds[offset] : (byte)0;
    /// <summary>
    /// The same byte read as signed, so 0xFF gives -1.
    /// </summary>
    public sbyte S8(int offset) => (sbyte)At(offset);
}
