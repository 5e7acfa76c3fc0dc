using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Data.Dax;
using GoldBox.Data.Module;
using GoldBox.Data.Module.Por;

namespace GoldBox.Tests.Data;

/// <summary>
/// Writes a small invented module with the project's own writers: a manifest, script 0 on disk 1
/// (LOADFILES map 0, then EXIT), map 0 with one wall, two item types, a 1 KB data segment with AI
/// steps and ten temple names, and the 8X8D1 tiles and font the view art needs.
/// </summary>
internal static class TinyModule
{
    public const int AiSteps = 0x100, Temples = 0x200, WallX = 3, WallY = 4, WallType = 7;

    public static string Write()
    {
        var root = Path.Combine(Path.GetTempPath(), "goldbox-tiny-" + Guid.NewGuid().ToString("N"));
        new ModuleManifest
        {
            FormatVersion = "0.1", Id = "tiny", Game = "por", Rules = "por-1.3", Vm = EclProfiles.Por13Name,
        }.Save(root);

        // Script 0: the prefix, five vectors at the first command, LOADFILES 0,0,0 and EXIT.
        var p = EclProfiles.Por13;
        var code = (ushort)(p.ScriptBase + 4 * p.VectorCount);
        List<byte> block = [0, 0];
        for (var v = 0; v < p.VectorCount; v++) block.AddRange([0, 2, (byte)code, (byte)(code >> 8)]);
        block.AddRange([EclOpcodes.LoadFiles, 0, 0, 0, 0, 0, 0, EclOpcodes.Exit]);
        var (ecl, sidecar) = PorModuleCodec.SplitScript([.. block], 1, 0);
        File.WriteAllBytes(Ensure(root, ResourceKey.Script(0).RelativePath(".ecl")), ecl);
        ModuleJson.Write(Ensure(root, ResourceKey.Script(0).RelativePath(".json")), sidecar);

        // Map 0: a GEO block whose only wall is the north side of (WallX, WallY).
        var geo = new byte[1026];
        geo[1] = 4;
        geo[2 + WallY * 16 + WallX] = WallType << 4;
        ModuleJson.Write(Ensure(root, ResourceKey.Map(0).RelativePath(".json")), PorModuleCodec.MapFromGeo(geo, 1, 0));

        // Two 16-byte item types after the 2-byte header.
        var items = new byte[2 + 32];
        items[2] = 11; items[18] = 3;
        ModuleJson.Write(Path.Combine(root, ItemTypesDocument.RelativePath), PorModuleCodec.ItemTypes(items));

        var ds = new byte[1024];
        for (var i = 0; i < 40; i++) ds[AiSteps + i] = (byte)(i % 5 + 1);
        for (var k = 1; k <= 10; k++)
        {
            var name = "TOWN" + k;
            ds[Temples + 41 * k] = (byte)name.Length;
            System.Text.Encoding.ASCII.GetBytes(name).CopyTo(ds, Temples + 41 * k + 1);
        }
        ModuleJson.Write(Path.Combine(root, ProgramRulesDocument.RelativePath), new ProgramRulesDocument
        {
            DataSegment = ds,
            Offsets = new() { AiSteps = AiSteps, TempleNames = Temples },
            View = new ViewTablesDocument
            {
                // Ten rows of three cells at distance 5 or 6: 3 × 52 = 156 cells.
                Start = [0, 15, 30, 45, 60, 75, 90, 105, 120, 138],
                Width = [3, 3, 3, 3, 3, 3, 3, 3, 3, 3],
                Height = [5, 5, 5, 5, 5, 5, 5, 5, 6, 6],
                Column = new int[10], Row = new int[10],
                SkyColours = [.. Enumerable.Range(0, 16).Select(c => (byte)c)],
                ExploreCommands = ["Area", "Cast", "View"],
            },
        });

        // The view art: tiles for blocks 1, 202 and 203, and a four-glyph font as block 201.
        byte[] Tile(byte colour) => [.. Enumerable.Repeat(colour, 64)];
        foreach (var (id, tiles) in new[] { (1, 2), (202, 1), (203, 2) })
            PorArtCodec.Write(root, "dos", "8X8D1", id,
                DaxPicture.Create(8, 8, 0, 0, Enumerable.Range(1, tiles).Select(t => Tile((byte)t))).Encode(), true);
        PorArtCodec.Write(root, "dos", "8X8D1", 201, new byte[32], false);
        return root;
    }

    private static string Ensure(string root, string relative)
    {
        var path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }
}
