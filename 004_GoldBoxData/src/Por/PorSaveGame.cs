using System.Buffers.Binary;
using System.Text;
using GoldBox.Core.Ecl;
using GoldBox.Data.Games;
using GoldBox.Data.Module;
using GoldBox.Data.Module.Por;

namespace GoldBox.Data.Por;

/// <summary>
/// A saved game of POOL OF RADIANCE (<c>SAVGAM[A-F].DAT</c>, 13137 bytes).
///
/// Layout:
///
///   0x0000  disk byte
///   0x0001  cells 0x4900..0x4CFF  2048 bytes
///   0x0801  cells 0x6B00..0x6EFF  2048 bytes
///   0x1001  cells 0x9700..0x98FF  1024 bytes
///   0x1401  script-loader area    7680 bytes
///   0x3201  position: X, Y, facing, wall ahead, event byte
///   0x3206  location type
///   0x3207  interface state
///   0x3208  party size
///   0x3209  party roster: 8 x (len:u8 + 40 ASCII)
/// </summary>
public sealed class PorSaveGame
{
    /// <summary>
    /// 13137 = 1 disk byte + 5120 bytes of cell words + 7680 loader bytes + 8 state bytes + 8
    /// roster entries of 41 bytes each.
    /// </summary>
    public const int Size = 13137;
    public const int OffDisk = 0;
    public const int Off4900 = 1;
    public const int Off6B00 = 1 + 2048;
    public const int Off9700 = Off6B00 + 2048;
    public const int OffScript = Off9700 + 1024;             // 5121
    public const int OffPosition = OffScript + 7680;         // 12801
    public const int OffLocationType = OffPosition + 5;      // 12806
    public const int OffInterface = OffPosition + 6;         // 12807
    public const int OffPartySize = OffPosition + 7;         // 12808
    public const int OffNames = OffPosition + 8;             // 12809

    public byte Disk { get; }
    /// <summary>
    /// Each cell is one little-endian word in the file, so 1024 cells take 2048 bytes.
    /// </summary>
    public ushort[] Area4900 { get; } = new ushort[1024];   // cell i = address 0x4900+i
    public ushort[] Area6B00 { get; } = new ushort[1024];
    public ushort[] Area9700 { get; } = new ushort[512];
    public byte[] ScriptArea { get; } = new byte[7680];

    public byte X { get; }
    public byte Y { get; }
    public byte Facing { get; }
    public byte WallAhead { get; }
    public byte EventByte { get; }
    public byte LocationType { get; }
    public byte InterfaceState { get; }
    public byte PartySize { get; }

    /// <summary>Executing ECL script (cell 0x49C5).</summary>
    public int ScriptId => this.Area4900[197] & 0xFF;

    /// <summary>The executing script's current block index.</summary>
    public int CurrentBlock => this.Area4900[242] & 0xFF;

    public IReadOnlyList<string> PartyFileStems { get; }

    public PorSaveGame(byte[] data)
    {
        if (data.Length != Size) throw new FormatException($"save game is {data.Length} bytes, expected {Size}");
        this.Disk = data[OffDisk];
        ReadWords(data, Off4900, this.Area4900);
        ReadWords(data, Off6B00, this.Area6B00);
        ReadWords(data, Off9700, this.Area9700);
        data.AsSpan(OffScript, 7680).CopyTo(this.ScriptArea);
        this.X = data[OffPosition];
        this.Y = data[OffPosition + 1];
        this.Facing = data[OffPosition + 2];
        this.WallAhead = data[OffPosition + 3];
        this.EventByte = data[OffPosition + 4];
        this.LocationType = data[OffLocationType];
        this.InterfaceState = data[OffInterface];
        this.PartySize = data[OffPartySize];
        var names = new List<string>();
        // The stored party size is kept as read, but at most eight roster entries exist, so only
        // that many names are decoded.
        for (var i = 0; i < Math.Min((int)this.PartySize, 8); i++)
        {
            var pos = OffNames + 41 * i;
            // The length is capped at 40 so a bad length byte never reads into the next 41-byte
            // entry.
            var len = Math.Min(data[pos], (byte)40);
            names.Add(Encoding.ASCII.GetString(data, pos + 1, len));
        }
        this.PartyFileStems = names;
    }

    public static PorSaveGame Open(string path) => new(File.ReadAllBytes(path));

    /// <summary>
    /// Serialise a live POR machine into a SAVGAM.DAT (13137 bytes), the
    /// inverse of <see cref="PorSaveGame(byte[])"/>.
    /// </summary>
    /// <param name="locationType">Where the party is, stored as given.</param>
    public static byte[] Build(EclMemory memory, int partySize, char letter,
                               byte locationType, byte interfaceState)
        => Build(memory, partySize, letter, locationType, interfaceState, null);

    /// <summary>
    /// As the five-argument form, with the location type taken from the memory's
    /// view mode and the game-speed cell refreshed from
    /// <see cref="EclMemory.GameSpeed"/>.
    /// </summary>
    public static byte[] Build(EclMemory memory, int partySize, char letter,
                               byte interfaceState)
        => Build(memory, partySize, letter, memory.ViewMode, interfaceState, memory.GameSpeed);

    private static byte[] Build(EclMemory memory, int partySize, char letter,
                               byte locationType, byte interfaceState, byte? gameSpeed)
    {
        // Lower-case letters are accepted. The slot is upper-cased before the range check and
        // again in Stem.
        letter = char.ToUpperInvariant(letter);
        if (letter is < 'A' or > 'J') throw new ArgumentOutOfRangeException(nameof(letter), "save slots are A..J");

        // Only the four-argument form passes a speed. It is written into cell 0x49FC before the
        // cells are copied, so the file carries it and ApplyTo reads it back from there.
        if (gameSpeed is { } rate)
        {
            memory.Write(0x49FC, rate);
        }

        // This changes the live machine as well as the file, so cell 0x6E12 in the saved 6B00 area
        // always matches the disk byte. PlaceInArea writes the same cell.
        memory.Write(0x6E12, memory.Disk);

        var data = new byte[Size];
        data[OffDisk] = memory.Disk;
        WriteWords(data, Off4900, memory.Cells4900);
        WriteWords(data, Off6B00, memory.Cells6B00);
        WriteWords(data, Off9700, memory.Cells9700);
        memory.ScriptArea.CopyTo(data.AsSpan(OffScript, 7680));

        var p = memory.Position;
        data[OffPosition] = p.X;
        data[OffPosition + 1] = p.Y;
        data[OffPosition + 2] = p.Facing;
        data[OffPosition + 3] = p.WallAhead;
        data[OffPosition + 4] = p.EventByte;
        data[OffLocationType] = locationType;
        data[OffInterface] = interfaceState;

        // Out-of-range sizes are clamped: 10 writes eight entries and -1 writes none.
        var party = Math.Clamp(partySize, 0, 8);
        data[OffPartySize] = (byte)party;
        for (var i = 0; i < party; i++)
        {
            // Names are generated stems, not read from memory. For example, slot 'b', member 1
            // gives "CHRDATB1", length byte 8. The rest of the 41-byte entry stays zero.
            var file = Stem(letter, i + 1);
            data[OffNames + 41 * i] = (byte)file.Length;
            Encoding.ASCII.GetBytes(file).CopyTo(data, OffNames + 41 * i + 1);
        }
        return data;
    }

    /// <summary>The shipped character-file stem for member <paramref name="n"/> (1..8) of save <paramref name="letter"/>.</summary>
    public static string Stem(char letter, int n) => $"CHRDAT{char.ToUpperInvariant(letter)}{n}";

    /// <summary>The shipped file name for save <paramref name="letter"/>.</summary>
    public static string FileName(char letter) => $"SAVGAM{char.ToUpperInvariant(letter)}.DAT";

    private static void WriteWords(byte[] data, int off, ReadOnlySpan<ushort> src)
    {
        for (var i = 0; i < src.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(off + 2 * i), src[i]);
    }

    private static void ReadWords(byte[] data, int off, ushort[] dst)
    {
        for (var i = 0; i < dst.Length; i++) dst[i] = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(off + 2 * i));
    }

    /// <summary>
    /// Overlay this save onto a virtual machine's memory: memory regions,
    /// position, view mode and game speed.
    /// </summary>
    public void ApplyTo(EclMemory memory)
    {
        memory.Disk = this.Disk;
        this.Area4900.CopyTo(memory.Cells4900);
        this.Area6B00.CopyTo(memory.Cells6B00);
        this.Area9700.CopyTo(memory.Cells9700);
        this.ScriptArea.CopyTo(memory.ScriptArea);
        memory.Position.X = this.X;
        memory.Position.Y = this.Y;
        memory.Position.Facing = this.Facing;
        memory.Position.WallAhead = this.WallAhead;
        memory.Position.EventByte = this.EventByte;
        memory.ViewMode = this.LocationType;
        // This must follow the copy of Area4900, because 0x49FC lies inside that area (cell 252).
        memory.GameSpeed = (byte)memory.Read(0x49FC);
    }

    /// <summary>
    /// Restore a saved game onto the virtual machine: overlay the memory,
    /// re-read the machine's vectors and reload the current script block
    /// from the save's disk.
    /// </summary>
    public void ApplyTo(EclVm vm)
    {
        this.ApplyTo(vm.Memory);
        // The vectors are re-read only after the overlay, so they come from the restored memory.
        vm.ReadVectors();
        vm.SetCurrentScript(this.CurrentBlock, this.Disk);
    }

    /// <summary>
    /// Run a restored game: apply the save, reload the current script block
    /// and run the loaded game. Returns the run result.
    /// </summary>
    public EclRunResult LoadGame(EclVm vm, int maxSteps = 100_000)
    {
        this.ApplyTo(vm.Memory);
        vm.SetCurrentScript(this.CurrentBlock, this.Disk);
        return vm.RunLoadedGame(maxSteps);
    }

    /// <summary>
    /// Loader-area bytes whose value differs from the block's bytes after the
    /// 2-byte size prefix (missing block bytes count as 0).
    /// </summary>
    public int ScriptAreaMismatches(ReadOnlySpan<byte> block)
    {
        // A block shorter than two bytes makes Slice throw. Body bytes past 7680 are never
        // compared.
        var body = block.Slice(2);
        var mismatches = 0;
        for (var i = 0; i < this.ScriptArea.Length; i++)
        {
            var expected = i < body.Length ? body[i] : (byte)0;
            if (this.ScriptArea[i] != expected) mismatches++;
        }
        return mismatches;
    }

    /// <summary>
    /// Re-place a save at a given square/facing inside script
    /// <paramref name="script"/>, whose block is read from the game directory.
    /// Returns a modified copy of <paramref name="save"/>.
    /// </summary>
    public static byte[] PlaceInArea(byte[] save, PorGameDirectory dir, int script,
                                     int x, int y, int facing, int flag0 = 0, int[]? walls = null)
    {
        var s = (byte[])save.Clone();
        // c is 0x4900, the base of the first cell area. scriptIndex is 0x49C5, the cell ScriptId
        // reads.
        const int c = 18688, scriptIndex = 18885;

        void Word(int off, int v)
        {
            s[off] = (byte)v;
            s[off + 1] = (byte)(v >> 8);
        }

        // Valid only for addresses in the 4900 area. For example, 0x49C5 maps to file offset 1 + 2
        // * 197 = 395.
        void Cell(int addr, int v) => Word(1 + 2 * (addr - c), v);

        if (dir.DiskOf(script) is not { } diskNum) throw new ArgumentException($"no ECL block {script}");
        var block = dir.LoadBlock(diskNum, script);

        s[0] = (byte)diskNum;
        var area = s.AsSpan(OffScript, 7680);
        // Clearing first means a shorter block leaves zeros behind, the same rule
        // ScriptAreaMismatches applies. A body longer than 7680 bytes makes CopyTo throw.
        area.Clear();
        block.AsSpan(2).CopyTo(area);
        Cell(scriptIndex, script);
        // Cell 0x6E12 sits in the 6B00 area at file offset 2049 + 2 * 0x312 = 3621.
        Word(Off6B00 + 2 * (0x6E12 - 0x6B00), diskNum);

        // All 32 cells 0x4A00..0x4A1F are zeroed, then only the first takes flag0.
        for (var a = 18944; a <= 18975; a++) Cell(a, 0);
        Cell(18944, flag0);
        if (walls is not null)
        {
            // Cells 0x4AFA..0x4AFC take the walls, with 0xFFFF where the array is short. Cells
            // 0x4AFD..0x4AFF take 1, 2, 3. With null walls the save's own values stay.
            for (var i = 0; i < 3; i++)
            {
                Cell(19194 + i, i < walls.Length ? walls[i] & 0xFFFF : 0xFFFF);
                Cell(19197 + i, i + 1);
            }
        }

        // Only X, Y and facing change. Wall-ahead and the event byte keep the save's values, and
        // larger ints are truncated to a byte.
        s[OffPosition] = (byte)x;
        s[OffPosition + 1] = (byte)y;
        s[OffPosition + 2] = (byte)facing;
        return s;
    }

    /// <summary>
    /// Re-place a save on the overland map of wilderness script
    /// <paramref name="script"/> at <paramref name="x"/>, <paramref name="y"/>,
    /// with the location type set to the script's view mode.
    /// </summary>
    public static byte[] PlaceOnOverland(byte[] save, PorGameDirectory dir, int script,
                                         int x, int y, int facing)
    {
        if (PorOverland.ViewMode(script) is not { } mode)
            throw new ArgumentException($"script {script} is not a wilderness script");
        // Position bytes are zeroed here. The overland coordinates go into cells 0x49C3 and 0x49C4
        // instead.
        var s = PlaceInArea(save, dir, script, 0, 0, facing);
        void Cell(int addr, int v)
        {
            var at = 1 + 2 * (addr - 0x4900);
            s[at] = (byte)v;
            s[at + 1] = (byte)(v >> 8);
        }
        Cell(0x49E6, 0);
        Cell(0x49C3, x);    // x
        Cell(0x49C4, y);    // y
        s[OffLocationType] = (byte)mode;
        return s;
    }
}
