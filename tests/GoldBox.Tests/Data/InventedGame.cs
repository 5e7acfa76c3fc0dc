using System.Buffers.Binary;
using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Core.Game;
using GoldBox.Data.Dax;
using GoldBox.Data.Por;

namespace GoldBox.Tests.Data;

/// <summary>
/// Writes small invented game folders with the project's own encoders: DAX containers of one script
/// (LOADFILES map 0, then EXIT), one map with one wall, the 8X8D1 view tiles and a blank 64-glyph font,
/// an ITEMS file, a save of one member, and a START.EXE / GAME.OVR pair carrying the code anchors,
/// wall-piece table and data segment the program readers search for.
/// </summary>
internal static class InventedGame
{
    /// <summary>DS offsets of the invented tables, and the square of the map's one wall.</summary>
    public const int Spells = 0x31FA, AiSteps = 0x560, Temples = 0x600, Prompt = 0x900, TurnUndead = 0xA00, RandomItems = 0xB00,
        Experience = 0xD00, WallX = 3, WallY = 4, WallType = 7;

    /// <summary>The image offset of the data segment (paragraph 0x40) and the data segment's size.</summary>
    private const int DsAt = 0x400, DsSize = 0x4300;

    /// <summary>Where an invented script's first command sits in the script area of <paramref name="p"/> (default the game's).</summary>
    public static ushort Code(EclProfile? p = null) => (ushort)((p ?? EclProfiles.Por13).ScriptBase + 4 * 5);

    /// <summary>
    /// A DAX container: a u16 index length, 9-byte entries {id, i32 offset, u16 raw size, u16 packed
    /// size}, then the packed blocks, each as literal runs of at most 127 bytes.
    /// </summary>
    public static byte[] Dax(params (int Id, byte[] Block)[] blocks)
    {
        List<byte> index = [], data = [];
        foreach (var (id, block) in blocks)
        {
            var at = data.Count;
            foreach (var run in block.Chunk(127)) data.AddRange([(byte)(run.Length - 1), .. run]);
            var entry = new byte[9];
            entry[0] = (byte)id;
            BinaryPrimitives.WriteInt32LittleEndian(entry.AsSpan(1), at);
            BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(5), (ushort)block.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(7), (ushort)(data.Count - at));
            index.AddRange(entry);
        }
        return [(byte)index.Count, (byte)(index.Count >> 8), .. index, .. data];
    }

    /// <summary>A script block: the prefix, five vectors at the first command, LOADFILES 0,0,0 and EXIT.</summary>
    public static byte[] Script(EclProfile? p = null)
    {
        List<byte> block = [0, 0];
        var code = Code(p);
        for (var v = 0; v < 5; v++) block.AddRange([0, 2, (byte)code, (byte)(code >> 8)]);
        block.AddRange([EclOpcodes.LoadFiles, 0, 0, 0, 0, 0, 0, EclOpcodes.Exit]);
        return [.. block];
    }

    /// <summary>A DOS folder of the game (Por); returns its path.</summary>
    public static string Write(string root)
    {
        Directory.CreateDirectory(root);
        void Put(string name, byte[] bytes) => File.WriteAllBytes(Path.Combine(root, name), bytes);
        Put("ECL1.DAX", Dax((0, Script())));
        var geo = new byte[1026];
        geo[1] = 4;
        geo[2 + WallY * 16 + WallX] = WallType << 4;
        Put("GEO1.DAX", Dax((0, geo)));
        var items = new byte[2 + 32];
        items[2] = 11; items[18] = 3;
        Put("ITEMS", items);
        byte[] Tiles(int n) => [.. Enumerable.Range(1, n).SelectMany(t => Enumerable.Repeat((byte)t, 64))];
        byte[] Sheet(int n) => DaxPicture.Create(8, 8, 0, 0, Tiles(n).Chunk(64)).Encode();
        Put("8X8D1.DAX", Dax((1, Sheet(2)), (201, new byte[8 * 64]), (202, Sheet(1)), (203, Sheet(2))));
        Put("START.EXE", StartExe());
        Put("GAME.OVR", Overlay());
        // Save A: one member, ANNA, at the party menu's start.
        var record = new byte[EclCharacter.RecordSize];
        record[0] = 4;
        "ANNA"u8.CopyTo(record.AsSpan(1));
        Put("SAVGAMA.DAT", PorSaveGame.Build(new EclMemory(null, EclProfiles.Por13), 1, 'a', 0));
        Put("CHRDATA1.SAV", record);
        return root;
    }

    /// <summary>A folder of the second game: a script volume with its first script (1) and its tile marker.</summary>
    public static string WriteCotab(string root)
    {
        Directory.CreateDirectory(root);
        File.WriteAllBytes(Path.Combine(root, "ECL1.DAX"), Dax((1, Script(EclProfiles.Cotab13))));
        File.WriteAllBytes(Path.Combine(root, "TILES.DAX"), Dax((1, new byte[8])));
        return root;
    }

    /// <summary>
    /// An Amiga folder: <c>program</c>, a hunk file whose DATA hunk 23 holds the five palette tables,
    /// and <c>pic.dax</c> (big-endian index of {u16 id, u32 offset, u16 packed, u16 raw}) with one 16×8 picture.
    /// </summary>
    public static string WriteAmiga(string root)
    {
        Directory.CreateDirectory(root);
        // The header (no names, hunks 0..23), 23 empty BSS hunks, then the palettes (0x0RGB words).
        List<uint> program = [0x3F3, 0, 24, 0, 23, .. new uint[24]];
        for (var h = 0; h < 23; h++) program.AddRange([0x3EB, 0]);
        program.AddRange([0x3EA, 40]);
        for (var c = 0; c < 80; c += 2) program.Add((uint)((c % 16) * 0x0111 << 16 | (c + 1) % 16 * 0x0111));
        File.WriteAllBytes(Path.Combine(root, "program"), Big(program));
        var picture = AmigaPicture.Encode(DaxPicture.Create(16, 8, 0, 0, [[.. Enumerable.Range(0, 128).Select(i => (byte)(i % 16))]]));
        var packed = ByteKiller(picture);
        File.WriteAllBytes(Path.Combine(root, "pic.dax"),
            [0, 10, 0, 1, 0, 0, 0, 0, (byte)(packed.Length >> 8), (byte)packed.Length, (byte)(picture.Length >> 8), (byte)picture.Length, .. packed]);
        return root;
    }

    /// <summary>
    /// The Amiga packing as literal runs only: the bits are read from the last long backwards (size,
    /// checksum, a first long holding no bits but its end marker, then 32 bits a long, lowest first),
    /// and the bytes come out from the end: <c>00</c> + 3 bits for 1..8 bytes, <c>111</c> + 8 bits for 9..264.
    /// </summary>
    private static byte[] ByteKiller(byte[] raw)
    {
        List<int> bits = [];
        void Put(int v, int k) { for (var i = k - 1; i >= 0; i--) bits.Add(v >> i & 1); }
        for (var end = raw.Length; end > 0; end -= Math.Min(end, 264))
        {
            var k = Math.Min(end, 264);
            if (k >= 9) { Put(0b111, 3); Put(k - 9, 8); }
            else { Put(0, 2); Put(k - 1, 3); }
            for (var i = 1; i <= k; i++) Put(raw[end - i], 8);
        }
        List<uint> longs = [.. bits.Chunk(32).Select(c => c.Select((b, j) => (uint)b << j).Aggregate(0u, (a, b) => a | b))];
        var check = longs.Aggregate(1u, (a, b) => a ^ b);
        longs.Reverse();
        return Big([.. longs, 1, check, (uint)raw.Length]);
    }

    private static byte[] Big(List<uint> longs)
    {
        var bytes = new byte[4 * longs.Count];
        for (var i = 0; i < longs.Count; i++) BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4 * i), longs[i]);
        return bytes;
    }

    /// <summary>
    /// START.EXE: an MZ header, then code that loads DS and indexes the spell, AI-step, temple,
    /// Turn Undead and random-item tables, the config name, the explore words, the sky colours and
    /// wall-piece table, and the data segment with those tables, a key prompt and the compass table.
    /// </summary>
    private static byte[] StartExe()
    {
        var image = new byte[DsAt + DsSize];
        void At(int at, params byte[] bytes) => bytes.CopyTo(image, at);
        byte[] W(int v) => [(byte)v, (byte)(v >> 8)];
        byte[] P(string s) => [(byte)s.Length, .. System.Text.Encoding.ASCII.GetBytes(s)];
        At(0, [0xB8, .. W(DsAt / 16), 0x8E, 0xD8]);
        At(0x10, [0xB1, 0x04, 0xD3, 0xE7, 0x8A, 0x85, .. W(Spells), 0x3C, 0x00, 0x75]);
        At(0x20, [0xBA, 0x05, 0x00, 0xF7, 0xE2, 0x8B, 0xF8, 0x03, 0xF9, 0x8A, 0x85, .. W(AiSteps)]);
        At(0x30, [0xBA, 41, 0x00, 0xF7, 0xE2, 0x8B, 0xF8, 0x81, 0xC7, .. W(Temples)]);
        At(0x40, [0xBA, 10, 0x00, 0xF7, 0xE2, 0x8B, 0xF8, 0x03, 0xF9, 0x8A, 0x85, .. W(TurnUndead)]);
        At(0x60, [0xB1, 0x04, 0xD3, 0xE7, 0x8B, 0x85, .. W(RandomItems + 2)]);
        At(0x70, "POOL.CFG"u8.ToArray());
        At(0x80, [.. P("Area Cast View"), .. P("Cast View")]);
        // The sky colours lie 102 bytes before the wall-piece table: ten rows of three cells at
        // distance 5 or 6 (156 cells), their start cells, and zero X and Y words.
        At(0x100, [.. Enumerable.Range(0, 16).Select(c => (byte)c)]);
        At(0x166, [0, 15, 30, 45, 60, 75, 90, 105, 120, 138, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 5, 5, 5, 5, 5, 5, 5, 5, 6, 6]);
        for (var i = 0; i < 40; i++) image[DsAt + AiSteps + i] = (byte)(i % 5 + 1);
        for (var k = 1; k <= 10; k++) At(DsAt + Temples + 41 * k, P("TOWN" + k));
        At(DsAt + Prompt, P("PRESS ANY KEY"));
        At(DsAt + 0x2736, [.. CombatTables.DirDx.Select(d => (byte)d), .. CombatTables.DirDy.Select(d => (byte)d)]);

        var exe = new byte[32 + image.Length];
        "MZ"u8.CopyTo(exe);
        W(exe.Length % 512).CopyTo(exe, 2);
        W((exe.Length + 511) / 512).CopyTo(exe, 4);
        W(2).CopyTo(exe, 8);
        image.CopyTo(exe, 32);
        return exe;
    }

    /// <summary>
    /// GAME.OVR: the level-stats routine, its table operands at their distances from its start, and
    /// the code indexing the experience table.
    /// </summary>
    private static byte[] Overlay()
    {
        var ov = new byte[0x440];
        byte[] start = [0x55, 0x89, 0xE5, 0x83, 0xEC, 8, 0xC4, 0x7E, 6, 0x26, 0xC6, 0x45, 0x2D, 0, 0xC6, 0x46, 0xFF, 0];
        start.CopyTo(ov, 0);
        new byte[] { 0xBA, 0x38, 0x00, 0xF7, 0xE2, 0x8B, 0xF8, 0x03, 0xF9, 0x83, 0xBD, (Experience + 2) & 0xFF, (Experience + 2) >> 8, 0 }.CopyTo(ov, 0x200);
        foreach (var (at, op1, op2, table) in new[]
        {
            (0x3B, 0x8A, 0x85, 0x3C7C), (0xCD, 0x8A, 0x95, 0x1000), (0x103, 0x81, 0xC7, Spells), (0x169, 0x8A, 0x95, 0x1200),
            (0x2BD, 0x8A, 0x95, 0x1400), (0x377, 0x8A, 0x85, 0x1600), (0x396, 0x8A, 0x85, 0x1800), (0x426, 0x8A, 0x85, 0x1A00),
        })
            new byte[] { (byte)op1, (byte)op2, (byte)table, (byte)(table >> 8) }.CopyTo(ov, at);
        return ov;
    }
}
