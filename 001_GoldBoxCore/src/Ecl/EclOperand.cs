namespace GoldBox.Core.Ecl;

/// <summary>
/// ECL operand type bytes: the slot size and byte order follow the type,
/// not the opcode.
///   0 immediate u8 | 1 value u16 LE | 2 indirect value[value] u16 LE
///   3 address u16 LE (kept distinct from type 1 despite identical
///   decoding) | 0x80 inline string | 0x81 immediate u16 LE.
/// Any other type reads as a single data byte.
/// </summary>
public sealed class EclOperand
{
    /// <summary>
    /// The four two-byte operand types are 1 value LE, 2 indirect LE,
    /// 3 address LE, 129 immediate u16 LE. Type 3 is kept distinct from 1
    /// despite identical decoding.
    /// </summary>
    public byte Type { get; init; }
    /// <summary>Low byte: immediate / little-endian value / inline-string length.</summary>
    public byte Lo { get; init; }
    /// <summary>High byte for the three LE types and for 129 (immediate u16 LE); null otherwise.</summary>
    public byte? Hi { get; init; }
    /// <summary>Raw data bytes for an inline string (type 0x80); null otherwise.</summary>
    public byte[]? Data { get; init; }
    /// <summary>
    /// Bytes consumed including the type byte: 3 for types 1, 2, 3 and 129; 2 + length for an
    /// inline string (a 5-byte string gives 7); 2 for every other type.
    /// </summary>
    public int Size { get; init; }
    /// <summary>The operand as a 16-bit address, when it is one (LE, or 129's u16).</summary>
    public ushort? Word => Hi is { } h ? (ushort)(Lo | (h << 8)) : null;
    /// <summary>Whether the operand dereferences working memory (types 1 and 3).</summary>
    public bool IsMemory => Type is 1 or 3;
    /// <summary>Whether the operand type is one the loader defines.</summary>
    public bool IsKnownType => Type is 0 or 1 or 2 or 3 or 128 or 129;
    /// <summary>The displayable text of a type-<c>0x80</c> inline string; null otherwise.</summary>
    public string? Text => Type == 0x80 && Data != null ? EclText.Unpack(Data) : null;
}
