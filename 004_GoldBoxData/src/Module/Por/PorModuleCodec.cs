using System;
using System.Collections.Generic;
using System.Linq;
using GoldBox.Data.Por;

namespace GoldBox.Data.Module.Por;

/// <summary>
/// The per-kind codec of the Pool of Radiance module: it splits the disk containers into
/// one portable document per resource and reassembles them byte-for-byte.
///
/// Every block is a value you are handed whole, so no kind here has a stream form.
/// </summary>
public static class PorModuleCodec
{
    /// <summary>
    /// The 9 layer names of a map document: four 4-bit wall layers, four 2-bit barrier
    /// layers, and the event layer.
    /// </summary>
    public static readonly string[] MapLayers =
        ["wallN", "wallE", "wallS", "wallW", "barrierN", "barrierE", "barrierS", "barrierW", "event"];

    // ----- ECL scripts ----------------------------------------------------------------

    /// <summary>
    /// Split one ECL/GCL block — 2-byte length prefix + bytecode — into the bytecode and what the
    /// prefix was, so neither is lost and the prefix is read back rather than recomputed.
    /// </summary>
    public static (byte[] Ecl, ScriptSidecar Sidecar) SplitScript(byte[] block, int disk, int id)
    {
        // Exactly two bytes is accepted and gives empty bytecode.
        if (block.Length < 2) throw new FormatException($"ECL{disk} block {id} is shorter than its prefix");
        // The prefix is stored as read, so ScriptBlock restores it even when it does not equal the
        // bytecode length.
        return (block[2..], new ScriptSidecar
        {
            Prefix = block[..2],
            Meta = new ResourceMeta { Disk = disk },
            Source = new SourceRef { Container = $"ECL{disk}.DAX", Block = id },
        });
    }

    /// <summary>The exact block that was split.</summary>
    public static byte[] ScriptBlock(byte[] ecl, ScriptSidecar sidecar) =>
        [.. sidecar.Prefix, .. ecl];

    // ----- maps -----------------------------------------------------------------------

    /// <summary>
    /// A GEO block as a map document: the 2-byte marker as a raw header and the block's four
    /// 256-byte planes as nibble/byte rasters no longer cross-coupled inside it.
    /// </summary>
    public static MapDocument MapFromGeo(byte[] block, int disk, int id)
    {
        if (block.Length != PorGeo.BlockSize)
            throw new FormatException($"GEO{disk} block {id} is {block.Length} bytes, expected {PorGeo.BlockSize}");
        // The planes start after the 2-byte marker. Plane 0 holds wallN/wallE, plane 1
        // wallS/wallW, plane 2 the events and plane 3 the barriers, which is not the order of
        // MapLayers.
        var planes = block.AsSpan(2);
        // Each layer gets its own array, so writing one never changes another.
        var layers = MapLayers.ToDictionary(l => l, _ => new int[256]);
        for (var i = 0; i < 256; i++)
        {
            layers["wallN"][i] = planes[i] >> 4;
            layers["wallE"][i] = planes[i] & 0x0F;
            layers["wallS"][i] = planes[256 + i] >> 4;
            layers["wallW"][i] = planes[256 + i] & 0x0F;
            layers["event"][i] = planes[512 + i];
            var barrier = planes[768 + i];
            layers["barrierN"][i] = barrier & 0x3;
            layers["barrierE"][i] = barrier >> 2 & 0x3;
            layers["barrierS"][i] = barrier >> 4 & 0x3;
            // No mask is needed: a byte shifted right by 6 is already 0–3.
            layers["barrierW"][i] = barrier >> 6;
        }
        return new MapDocument
        {
            Width = 16,
            Height = 16,
            Edges = "wrap",
            Layers = layers,
            Raw = new MapRaw { Header = block[..2] },
            Meta = new ResourceMeta { Disk = disk },
            Source = new SourceRef { Container = $"GEO{disk}.DAX", Block = id },
        };
    }

    /// <summary>The 1024-byte body of a GEO block, re-coupled from the 9 layers.</summary>
    public static byte[] MapPlanes(MapDocument m)
    {
        // The size check comes first, because the layers hold exactly 256 values only for a 16 ×
        // 16 map.
        if (m.Width != 16 || m.Height != 16)
            throw new FormatException($"a PoR map is 16 × 16, not {m.Width} × {m.Height}");
        // All nine layers are checked before anything is written, so a missing or short layer
        // throws before a partial body exists.
        int[] L(string name) => m.Layers.TryGetValue(name, out var v) && v.Length == 256
            ? v : throw new FormatException($"map layer {name} missing or not {256} values");
        var wallN = L("wallN"); var wallE = L("wallE"); var wallS = L("wallS"); var wallW = L("wallW");
        var barN = L("barrierN"); var barE = L("barrierE"); var barS = L("barrierS"); var barW = L("barrierW");
        var evt = L("event");
        var body = new byte[1024];
        for (var i = 0; i < 256; i++)
        {
            body[i] = (byte)((wallN[i] & 0xF) << 4 | wallE[i] & 0xF);
            body[256 + i] = (byte)((wallS[i] & 0xF) << 4 | wallW[i] & 0xF);
            body[512 + i] = (byte)evt[i];
            body[768 + i] = (byte)(barN[i] & 0x3 | (barE[i] & 0x3) << 2 | (barS[i] & 0x3) << 4 | (barW[i] & 0x3) << 6);
        }
        return body;
    }

    /// <summary>The exact GEO block that was decoded.</summary>
    public static byte[] GeoBlock(MapDocument m) => [.. m.Raw?.Header ?? [0x00, 0x04], .. MapPlanes(m)];

    // ----- record-sized bodies --------------------------------------------------------

    /// <summary>
    /// A record-sized body as a list of records and the bytes past the last whole record.
    /// Every record is decoded through <paramref name="codec"/> and keeps its raw bytes.
    /// </summary>
    public static RecordListDocument RecordList(byte[] block, RecordFieldCodec codec, SourceRef source)
    {
        var size = codec.RecordSize;
        // Whole records only, rounded down: a 100-byte block with 30-byte records gives 90 bytes
        // of records and 10 trailing. A record size of zero throws DivideByZeroException.
        var whole = block.Length / size * size;
        var records = new List<RecordDocument>();
        for (var at = 0; at < whole; at += size)
        {
            var raw = block[at..(at + size)];
            // Raw is kept next to the decoded fields because Records and Block rebuild the bytes
            // from Raw alone.
            records.Add(new RecordDocument { Fields = codec.Decode(raw), Raw = raw });
        }
        return new RecordListDocument
        {
            RecordSize = size,
            Records = records,
            Trailing = whole < block.Length ? block[whole..] : null,
            Source = source,
        };
    }

    /// <summary>The records alone, in order.</summary>
    public static List<byte[]> Records(RecordListDocument d) =>
        [.. d.Records.Select(r => r.Raw)];

    /// <summary>The exact block that was decoded.</summary>
    public static byte[] Block(RecordListDocument d) =>
        [.. d.Records.SelectMany(r => r.Raw), .. d.Trailing ?? []];

    // ----- ITEMS ----------------------------------------------------------------------

    /// <summary>
    /// The ITEMS file as a table: a 2-byte header kept raw and one fixed-size entry per item
    /// type, type number kept as the entry's index.
    /// </summary>
    public static ItemTypesDocument ItemTypes(byte[] file)
    {
        var codec = PorRecordFields.ItemType;
        var size = codec.RecordSize;
        // A file shorter than two bytes keeps what it has as the header instead of throwing, and
        // then yields no types.
        var lead = Math.Min(2, file.Length);
        // Entries are counted after the header: a 2-byte header and 50 bytes of 16-byte entries
        // give 48 bytes, three types, and 2 trailing.
        var after = (file.Length - lead) / size * size;
        var types = new List<ItemTypeDocument>();
        for (var at = 0; at < after; at += size)
        {
            var raw = file[(lead + at)..(lead + at + size)];
            types.Add(new ItemTypeDocument
            {
                Type = at / size, // the slot number: the entry's table index
                Fields = codec.Decode(raw),
                Raw = raw,
            });
        }
        return new ItemTypesDocument
        {
            EntrySize = size,
            Header = file[..lead],
            Types = types,
            Trailing = lead + after < file.Length ? file[(lead + after)..] : null,
            Source = new SourceRef { Container = "ITEMS" },
        };
    }

    /// <summary>The exact ITEMS file that was decoded.</summary>
    public static byte[] ItemsFile(ItemTypesDocument d) =>
        [.. d.Header ?? [], .. d.Types.OrderBy(t => t.Type).SelectMany(t => t.Raw), .. d.Trailing ?? []];

    // ----- overland -------------------------------------------------------------------

    /// <summary>
    /// The overland chart + locations document from a parsed <see cref="GoldBox.Core.Explore.OverlandMap"/>:
    /// the tileset and the offsets that put it back into START.EXE.
    /// </summary>
    public static OverlandDocument Overland(GoldBox.Core.Explore.OverlandMap map, PorOverlandOffsets at,
        PorOverlandRecoveryOffsets? recoveryAt = null) => new()
    {
        Width = map.Width,
        Height = map.Height,
        Tiles = [.. map.Tiles.Select(b => (int)b)],
        SpecialLocations = [.. map.Sites.Select(s => new OverlandSiteDocument { X = s.X, Y = s.Y, Tile = s.Tile })],
        Recovery = map.Recovery is { } r ? new OverlandRecoveryDocument
        {
            ListA = [.. r.ListA.Select(b => (int)b)],
            ListB = [.. r.ListB.Select(b => (int)b)],
            From = [.. r.From.Select(b => (int)b)],
            ToA = [.. r.ToA.Select(b => (int)b)],
            ToB = [.. r.ToB.Select(b => (int)b)],
            First = new OverlandSquareDocument { X = r.First.Item1, Y = r.First.Item2 },
            Last = new OverlandSquareDocument { X = r.Last.Item1, Y = r.Last.Item2 },
            Pan = [.. r.Pan.Select(p => new OverlandSquareDocument { X = p.Item1, Y = p.Item2 })],
            Source = recoveryAt is { } c ? new OverlandRecoverySource
            {
                Container = "START.EXE",
                ListA = c.ListA,
                ListB = c.ListB,
                From = c.From,
                ToA = c.ToA,
                ToB = c.ToB,
                PanX = c.PanX,
                PanY = c.PanY,
            } : null,
        } : null,
        Source = new OverlandSource
        {
            Container = "START.EXE",
            Tiles = at?.Tiles,
            SpecialLocations = at?.Sites,
        },
    };

    /// <summary>
    /// The parsed map back out of its document — the inverse of <see cref="Overland(GoldBox.Core.Explore.OverlandMap,PorOverlandOffsets,PorOverlandRecoveryOffsets)"/>.
    /// A byte out of 0–255 or a word out of 0–65535 is refused as a format error rather than
    /// wrapped, and the recovery tables are checked by the core's own rules, so a document the
    /// exe could not read back never becomes one.
    /// </summary>
    public static GoldBox.Core.Explore.OverlandMap Overland(OverlandDocument d)
    {
        // Refusing rather than casting matters here, because a plain (byte) cast would turn 256
        // into 0 and write a different exe.
        byte Byte(int v) => v is < 0 or > 255 ? throw new FormatException($"overland tile {v} is not a byte") : (byte)v;
        ushort Word(int v) => v is < 0 or > 0xFFFF ? throw new FormatException($"overland value {v} is not a word") : (ushort)v;
        GoldBox.Core.Explore.OverlandRecoveryTables? recovery = null;
        if (d.Recovery is { } r)
        {
            recovery = new GoldBox.Core.Explore.OverlandRecoveryTables(
                [.. r.ListA.Select(Byte)], [.. r.ListB.Select(Byte)],
                [.. r.From.Select(Byte)], [.. r.ToA.Select(Byte)], [.. r.ToB.Select(Byte)],
                (r.First.X, r.First.Y), (r.Last.X, r.Last.Y),
                [.. r.Pan.Select(p => (p.X, p.Y))]);
            // Problem returns null for valid tables. It runs after every value has passed Byte, so
            // range errors are reported before table-rule errors.
            var problem = recovery.Problem();
            if (problem is not null) throw new FormatException("overland recovery: " + problem);
        }
        var w = d.Width;
        var h = d.Height;
        return new GoldBox.Core.Explore.OverlandMap(w, h, [.. d.Tiles.Select(Byte)],
            [.. d.SpecialLocations.Select(s => new GoldBox.Core.Explore.OverlandSite(Word(s.X), Word(s.Y), Word(s.Tile)))])
        {
            // Left null when the document has no recovery section, matching Overland(map, …),
            // which writes none in that case.
            Recovery = recovery,
        };
    }
}
