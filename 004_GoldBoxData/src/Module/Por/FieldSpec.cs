using System.Text.Json;
using System.Text.Json.Serialization;

namespace GoldBox.Data.Module.Por;

/// <summary>
/// One named field inside a fixed-size record.
/// </summary>
/// <param name="Name">The field's name inside the v0 JSON document.</param>
/// <param name="Offset">Where the field starts inside the record, in bytes.</param>
/// <param name="Type">How its bytes are stored and read back.</param>
/// <param name="Size">
/// For <see cref="FieldType.Str"/> the slot width (the NUL terminator plus its padding); for
/// <see cref="FieldType.Bytes"/> the region's length; one by default.
/// </param>
public sealed record FieldSpec(string Name, int Offset, FieldType Type, int Size = 1);
