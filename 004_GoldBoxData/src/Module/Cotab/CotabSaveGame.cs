using System.Buffers.Binary;
using GoldBox.Data.Cotab;

namespace GoldBox.Data.Module.Cotab;

/// <summary>
/// One of Curse's SAVGAMx.DAT files: 13,149 bytes, regions at fixed offsets: a disk-label byte at 0,
/// the saved word cells of 0x4B00, 0x7C00 and 0x7A00, the script area at 5121, the party position,
/// the previous and current mode, three wall sets, the party size and the slot names at its end.
/// </summary>
public sealed class CotabSaveGame
{
    /// <summary>The file's length.</summary>
    public const int Size = 13_149;
    /// <summary>The disk-label byte at 0.</summary>
    public const int OffDisk = 0;
    /// <summary>0x4B00's start (cells 19200-20223).</summary>
    public const int Off4B00 = 1;
    /// <summary>0x7C00's start.</summary>
    public const int Off7C00 = Off4B00 + 2048;
    /// <summary>0x7A00's start.</summary>
    public const int Off7A00 = Off7C00 + 2048;
    /// <summary>The script area.</summary>
    public const int OffScript = Off7A00 + 1024;
    /// <summary>The script area's length.</summary>
    public const int ScriptSize = 7680;
    /// <summary>Mapped position, 5 bytes.</summary>
    public const int OffPosition = 12801;
    /// <summary>The mode before the last one, and the current mode.</summary>
    public const int OffPreviousMode = 12806, OffMode = 12807;
    /// <summary>Three stored wall sets, 4 bytes each: two words.</summary>
    public const int OffWallSets = 12808, WallSetsSize = 12;
    /// <summary>The party roster's length.</summary>
    public const int OffPartySize = 12820;
    /// <summary>The slot names, 41 bytes each (length plus 40) from 12821 to the file's end.</summary>
    public const int OffNames = 12821;

    /// <summary>
    /// The array is kept as passed, not copied.
    /// </summary>
    private readonly byte[] _data;

    /// <summary>The file offset of a named region: <c>4B00</c>, <c>7C00</c>, <c>7A00</c>, <c>script</c>.</summary>
    public static int RegionOffset(string name) => name switch { "4B00" => Off4B00, "7C00" => Off7C00, "7A00" => Off7A00, "script" => OffScript, _ => throw new FormatException($"region {name} is not in Curse's save") };

    /// <summary>
    /// The regions lie end to end from offset 1: 2048 + 2048 + 1024 + 7680 = 10800, ending at
    /// 12801, where the position starts.
    /// </summary>
    public static int RegionSize(string name) => name switch { "4B00" or "7C00" => 2048, "7A00" => 1024, "script" => ScriptSize, _ => throw new FormatException($"region {name} is not in Curse's save") };

    public CotabSaveGame(byte[] data)
    {
        // Any length other than exactly 13,149 is rejected.
        if (data.Length != Size) throw new FormatException($"Curse save game is {data.Length} bytes, expected {Size}");
        _data = data;
    }

    public static CotabSaveGame Open(string path) => new(File.ReadAllBytes(path));

    /// <summary>The disk-label byte.</summary>
    public byte Disk => _data[OffDisk];

    /// <summary>A saved word cell by Curse's own address numbering: 0x4B00-0x4EFF, 0x7A00-0x7BFF and 0x7C00-0x7FFF.</summary>
    public ushort Cell(int address)
    {
        // Each cell is a word, so its offset is twice its index into the region. For example, cell
        // 19442 is at 1 + 2 × 242 = 485.
        if (address is >= 19200 and <= 20223) return BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(Off4B00 + 2 * (address - 19200)));
        if (address is >= 31232 and <= 31743) return BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(Off7A00 + 2 * (address - 31232)));
        // Cell 0x7F12 (32530) is at 2049 + 2 × 786 = 3621.
        if (address is >= 31744 and <= 32767) return BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(Off7C00 + 2 * (address - 31744)));
        throw new ArgumentOutOfRangeException(nameof(address), $"${address:X4} is not a saved word cell");
    }

    /// <summary>One of the four regions by name (its length the region's own).</summary>
    public byte[] Region(string name) => _data[RegionOffset(name)..(RegionOffset(name) + RegionSize(name))];

    /// <summary>The script area.</summary>
    public ReadOnlySpan<byte> ScriptArea => _data.AsSpan(OffScript, ScriptSize);

    /// <summary>The saved script id, the low byte of cell 19442.</summary>
    public int ScriptId => Cell(19442) & 0xFF;

    /// <summary>The saved map id, the low byte of cell 19397.</summary>
    public int MapId => Cell(19397) & 0xFF;

    /// <summary>The disk-status cell's low byte.</summary>
    public int DiskCell => Cell(0x7F12) & 0xFF;

    /// <summary>
    /// The position takes 12801 to 12805, right after the script area.
    /// </summary>
    public ReadOnlySpan<byte> Position => _data.AsSpan(OffPosition, 5);
    public byte PreviousMode => _data[OffPreviousMode];
    public byte Mode => _data[OffMode];

    /// <summary>The three stored wall sets: each's two words.</summary>
    public IReadOnlyList<(short Id, short Slot)> WallSets => new List<(short, short)>(Enumerable.Range(0, 3).Select(k => (BinaryPrimitives.ReadInt16LittleEndian(_data.AsSpan(OffWallSets + 4 * k)), BinaryPrimitives.ReadInt16LittleEndian(_data.AsSpan(OffWallSets + 4 * k + 2)))));

    /// <summary>
    /// The names region holds 13149 - 12821 = 328 bytes, exactly eight slots of 41. That is why
    /// PartyFileStems reads at most eight.
    /// </summary>
    public byte PartySize => _data[OffPartySize];

    /// <summary>The slot names' region, 12821 to the end of the file (41 bytes each: length byte plus 40).</summary>
    public byte[] NameSlots => _data[OffNames..];

    /// <summary>Each rostered name, up to eight, as its slot's length byte gives it (at most 40 characters).</summary>
    public IReadOnlyList<string> PartyFileStems => new List<string>(Enumerable.Range(0, Math.Min((int)PartySize, 8)).Select(i => OffNames + 41 * i).Select(p => System.Text.Encoding.ASCII.GetString(_data, p + 1, Math.Min((int)_data[p], 40))));

    /// <summary>How many bytes of the script area differ from a script block past its two-byte header (missing bytes counted as zero).</summary>
    public int ScriptAreaMismatches(ReadOnlySpan<byte> block)
    {
        // The block's two-byte header is skipped. A block shorter than 2 bytes compares the whole
        // area against zeros, and bytes past 7680 are ignored.
        var area = ScriptArea; var image = block.Length < 2 ? default : block[2..];
        int mismatches = 0;
        for (int i = 0; i < area.Length; i++) if (area[i] != (i < image.Length ? image[i] : 0)) mismatches++;
        return mismatches;
    }

    /// <summary>A save slot's file name and a saved character's file stem by slot letter.</summary>
    public static string FileName(char letter) => $"SAVGAM{char.ToUpperInvariant(letter)}.DAT";
    /// <summary>
    /// For example, Stem('a', 3) gives "CHRDATA3".
    /// </summary>
    public static string Stem(char letter, int n) => $"CHRDAT{char.ToUpperInvariant(letter)}{n}";
}
