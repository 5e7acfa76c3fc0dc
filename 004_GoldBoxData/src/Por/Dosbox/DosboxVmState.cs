using System.Buffers.Binary;
using GoldBox.Core.Ecl;

namespace GoldBox.Data.Por.Dosbox;

/// <summary>
/// The ECL interpreter state saved from a DOSBox breakpoint dump folder: the three
/// variable areas, the script window, the scalar vars from vars.json and, when present,
/// geo_planes.bin.
/// <see cref="ApplyTo"/> loads it into an <see cref="EclVm"/> so the program's own
/// code runs on from where the dump was taken.
/// </summary>
public sealed class DosboxVmState
{
    public string Folder { get; }

    /// <summary>The variable area at DS:4900, 1024 words.</summary>
    public ushort[] Area4900 { get; } = new ushort[1024];

    /// <summary>The variable area at DS:6B00, 1024 words.</summary>
    public ushort[] Area6B00 { get; } = new ushort[1024];

    /// <summary>The variable area at DS:9700, 512 words.</summary>
    public ushort[] Area9700 { get; } = new ushort[512];

    /// <summary>The script window at DS:9900.</summary>
    public byte[] Script { get; } = new byte[7680];

    public IReadOnlyDictionary<string, long> Vars { get; }

    /// <summary>
    /// The contents of geo_planes.bin; null for a dump without one.
    /// </summary>
    public byte[]? GeoPlanes { get; }

    public DosboxVmState(string folder)
    {
        Folder = folder;
        // A short file leaves the area's remaining words at zero; bytes past the area's size are
        // ignored.
        ReadWords(Path.Combine(folder, "area_4900.bin"), Area4900);
        ReadWords(Path.Combine(folder, "area_6B00.bin"), Area6B00);
        ReadWords(Path.Combine(folder, "area_9700.bin"), Area9700);
        var script = File.ReadAllBytes(Path.Combine(folder, "script_9900.bin"));
        // At most 7680 bytes are kept. A shorter file leaves the rest of Script zero.
        script.AsSpan(0, Math.Min(script.Length, Script.Length)).CopyTo(Script);
        var planes = Path.Combine(folder, "geo_planes.bin");
        GeoPlanes = File.Exists(planes) ? File.ReadAllBytes(planes) : null;

        using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "vars.json")));
        var vars = new Dictionary<string, long>();
        foreach (var v in doc.RootElement.GetProperty("vars").EnumerateObject())
        {
            // Non-numeric values are skipped, so Var on such a name throws.
            if (v.Value.ValueKind == System.Text.Json.JsonValueKind.Number)
            {
                // GetInt64 throws for a number that isn't an integer within long's range.
                vars[v.Name] = v.Value.GetInt64();
            }
        }

        Vars = vars;
    }

    /// <summary>A dump's vars.json exists: the four .bin files are part of the same dump.</summary>
    public static bool Exists(string folder) => File.Exists(Path.Combine(folder, "vars.json"));

    /// <summary>
    /// A missing var throws with the folder in the message, so every property below throws for a
    /// dump without its var.
    /// </summary>
    public long Var(string name) =>
        Vars.TryGetValue(name, out var v) ? v : throw new KeyNotFoundException(Folder + ": no var " + name);

    /// <summary>
    /// The casts keep only the low bits: a pc of 0x12345 becomes 0x2345.
    /// </summary>
    public ushort Pc => (ushort)Var("pc");
    public byte Opcode => (byte)Var("opcode");
    public byte PreviousOpcode => (byte)Var("prev_opcode");
    public uint RandSeed => (uint)Var("randseed");
    public byte Disk => (byte)Var("ecl_disk");
    public int Script_ => (int)Var("current_ecl_block");

    /// <summary>Whether the GOSUB stack was empty in the dump.</summary>
    public bool GosubStackEmpty => Var("gosub_stack_head") == 0;

    /// <summary>The 6 conditional flags, in the dump's order.</summary>
    public bool[] Flags => new[] { "flag_eq", "flag_ne", "flag_lt", "flag_gt", "flag_le", "flag_ge" }
        .Select(n => Var(n) != 0).ToArray();

    /// <summary>The 5 vector registers, in the dump's order.</summary>
    public ushort[] Vectors =>
        new[] { "vector0_move", "vector1_search", "vector2_precamp", "vector3_camp_interrupted", "vector4_init" }
            .Select(n => (ushort)Var(n)).ToArray();

    /// <summary>The party's x, y, facing, wall and event byte.</summary>
    public (byte X, byte Y, byte Facing, byte WallAhead, byte EventByte) Position => (
        (byte)Var("party_x"), (byte)Var("party_y"), (byte)Var("party_facing"),
        (byte)Var("party_wall"), (byte)Var("party_event"));

    /// <summary>
    /// The value at a 16-bit ECL address inside this state's four areas; null outside them.
    /// </summary>
    public ushort? Cell(ushort a) => a switch
    {
        >= 0x4900 and < 0x4D00 => Area4900[a - 0x4900],
        >= 0x6B00 and < 0x6F00 => Area6B00[a - 0x6B00],
        >= 0x9700 and < 0x9900 => Area9700[a - 0x9700],
        >= 0x9900 and < 0xB700 => Script[a - 0x9900],
        _ => null,
    };

    /// <summary>The span <see cref="Cell"/> addresses, for a per-cell comparison.</summary>
    public static IEnumerable<ushort> Addresses()
    {
        // These are the same four ranges as Cell, in the same order: 1024 + 1024 + 512 + 7680 =
        // 10240 addresses.
        for (var a = 0x4900; a < 0x4D00; a++) { yield return (ushort)a; }

        for (var a = 0x6B00; a < 0x6F00; a++) { yield return (ushort)a; }

        for (var a = 0x9700; a < 0x9900; a++) { yield return (ushort)a; }

        for (var a = 0x9900; a < 0xB700; a++) { yield return (ushort)a; }
    }

    /// <summary>
    /// Loads this state into an interpreter ready to be stepped: the four areas, the
    /// script block, disk and party position, the five vector registers, the flag
    /// registers, the program counter, the previous opcode, the current script and the
    /// loading-save gate. Returns notes on what differs or isn't reproduced.
    /// </summary>
    public List<string> ApplyTo(EclVm vm)
    {
        var notes = new List<string>();
        var m = vm.Memory;
        Area4900.CopyTo(m.Cells4900);
        Area6B00.CopyTo(m.Cells6B00);
        Area9700.CopyTo(m.Cells9700);
        Script.CopyTo(m.ScriptArea);
        m.Disk = Disk;
        var (px, py, facing, wall, evt) = Position;
        m.Position.X = px;
        m.Position.Y = py;
        m.Position.Facing = facing;
        m.Position.WallAhead = wall;
        m.Position.EventByte = evt;

        // The vectors are read from the script area first, so a difference from the dump can be
        // noted before the dump's values overwrite them.
        vm.ReadVectors();
        var vec = Vectors;
        for (var i = 0; i < vec.Length; i++)
        {
            if (vm.Vectors[i] != vec[i])
            {
                notes.Add($"vector {i}: script area gives {vm.Vectors[i]:X4}, DS holds {vec[i]:X4}; DS value used");
            }
        }

        vec.CopyTo(vm.Vectors, 0);
        // Flags always has six entries, in the dump's order.
        Array.Copy(Flags, vm.Flags, 6);
        vm.Pc = Pc;
        vm.Opcode = Opcode;
        vm.PreviousOpcode = PreviousOpcode;
        // Disk comes from the same dump as the memory disk set above.
        vm.SetCurrentScript(Script_, Disk);

        // Throws if the dump lacks ds_49f8.
        vm.LoadingSave = Var("ds_49f8") != 0;
        // The GOSUB stack is never restored; a non-empty one only adds a note.
        if (!GosubStackEmpty)
        {
            notes.Add("GOSUB stack not empty in the dump: not reproduced");
        }

        return notes;
    }

    private static void ReadWords(string path, ushort[] dst)
    {
        var bytes = File.ReadAllBytes(path);
        // Stops at the array's end or the last whole word, so an odd trailing byte is dropped.
        for (var i = 0; i < dst.Length && 2 * i + 1 < bytes.Length; i++)
        {
            dst[i] = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(2 * i));
        }
    }
}
