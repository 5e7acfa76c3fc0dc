using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;

namespace GoldBox.Data.Module.Por;

/// <summary>Bidirectional codec for a fixed-size record, driven by a field table.
/// Nodes are keyed by field name; dotted names nest into sub-objects.</summary>
public sealed class RecordFieldCodec(int recordSize, IReadOnlyList<FieldSpec> fields)
{
    public int RecordSize { get; } = recordSize;
    public IReadOnlyList<FieldSpec> Fields { get; } = fields;

    /// <summary>Record bytes → a JSON object keyed by field name.</summary>
    public JsonObject Decode(ReadOnlySpan<byte> r)
    {
        // Every field's offset plus width must lie inside RecordSize, or the Slice below throws
        // ArgumentOutOfRangeException for that table.
        if (r.Length != RecordSize) throw new ArgumentException($"record is {r.Length} bytes, expected {RecordSize}");
        var o = new JsonObject();
        foreach (var f in Fields)
        {
            // The length byte is clamped to the field: a 16-byte PString whose length byte reads
            // 20 yields 15 characters.
            var s = r.Slice(f.Offset, Size(f));
            JsonNode node = f.Type switch
            {
                FieldType.U8 => (int)s[0],
                FieldType.S8 => (int)(sbyte)s[0],
                FieldType.U16 => (int)BinaryPrimitives.ReadUInt16LittleEndian(s),
                FieldType.U32 => (long)BinaryPrimitives.ReadUInt32LittleEndian(s),
                FieldType.Sixty => 60 - s[0],
                FieldType.PString => Latin1(s.Slice(1, 1 + Math.Min(s[0], s.Length - 1) - 1)),
                FieldType.Bytes => new JsonArray([.. s.ToArray().Select(b => (JsonNode)(int)b)]),
                _ => throw new InvalidOperationException()
            };
            Put(o, f.Name, node);
        }
        return o;
    }

    /// <summary>JSON object + the original record bytes → record bytes. Fields not named in the
    /// JSON keep their original bytes.</summary>
    public byte[] Encode(JsonObject fields, ReadOnlySpan<byte> raw)
    {
        // Work on a copy of the original. Bytes that no field covers, and fields absent from the
        // JSON, pass through unchanged.
        var buf = raw.ToArray();
        foreach (var f in Fields)
        {
            var node = Get(fields, f.Name);
            if (node is null) continue; // not named in the JSON: original bytes stand
            var s = buf.AsSpan(f.Offset, Size(f));
            switch (f.Type)
            {
                // The byte cast wraps, so both -1 and 255 store 0xFF, and 256 stores 0.
                case FieldType.U8: case FieldType.S8: s[0] = (byte)node.GetValue<int>(); break;
                case FieldType.U16: BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)node.GetValue<int>()); break;
                // U32 values are read as long because values of 2^31 or more do not fit in an int.
                case FieldType.U32: BinaryPrimitives.WriteUInt32LittleEndian(s, (uint)node.GetValue<long>()); break;
                case FieldType.Sixty: s[0] = (byte)(60 - node.GetValue<int>()); break;
                case FieldType.PString:
                    // Re-emit through Latin-1, the inverse of Latin1(): every char is already
                    // 0-255 (GetString maps bytes 1:1), so this round-trips non-ASCII bytes.
                    var str = Encoding.Latin1.GetBytes(node.GetValue<string>());
                    // Longer strings are cut to the field: a 20-character name in a 16-byte field
                    // keeps 15.
                    var len = Math.Min(str.Length, s.Length - 1);
                    // Unchanged value: keep the original bytes verbatim.
                    if (s[0] == len && s.Slice(1, len).SequenceEqual(str.AsSpan(0, len))) break;
                    // Zero the old tail so a shorter name leaves no stale characters after its
                    // length.
                    s.Clear();
                    s[0] = (byte)len;
                    str.AsSpan(0, len).CopyTo(s[1..]);
                    break;
                case FieldType.Bytes:
                    var arr = node.AsArray();
                    // A shorter array overwrites only the leading bytes. Extra elements are
                    // ignored.
                    for (int k = 0; k < s.Length && k < arr.Count; k++) s[k] = (byte)arr[k]!.GetValue<int>();
                    break;
            }
        }
        return buf;
    }

    /// <summary>
    /// U16 and U32 have fixed widths and U8, S8 and Sixty are one byte, so f.Size counts only for
    /// PString and Bytes.
    /// </summary>
    private static int Size(FieldSpec f) => f.Type switch { FieldType.U16 => 2, FieldType.U32 => 4, FieldType.PString or FieldType.Bytes => f.Size, _ => 1 };

    /// <summary>ASCII decodes as-is; any byte >0x7F maps 1:1 to the same codepoint (0–255)
    /// rather than Encoding.ASCII's lossy '?' — Encode's Encoding.Latin1.GetBytes inverts this.</summary>
    private static string Latin1(ReadOnlySpan<byte> b) => Encoding.Latin1.GetString(b);

    private static void Put(JsonObject root, string path, JsonNode value)
    {
        var parts = path.Split('.');
        var cur = root;
        for (int i = 0; i < parts.Length - 1; i++)
            cur = cur[parts[i]] as JsonObject ?? (JsonObject)(cur[parts[i]] = new JsonObject());
        cur[parts[^1]] = value;
    }

    private static JsonNode? Get(JsonObject root, string path)
    {
        JsonNode? cur = root;
        foreach (var p in path.Split('.'))
        {
            // A missing key, a non-object along the path, or an explicit JSON null all yield null,
            // so Encode keeps that field's original bytes.
            if (cur is not JsonObject o || !o.TryGetPropertyValue(p, out cur)) return null;
        }
        return cur;
    }
}
