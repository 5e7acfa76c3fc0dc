/*
 * Reads character-creation tables out of one byte array, with each named constant giving a table's
 * offset.
 */
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;

namespace GoldBox.Core.Game;

/// <summary>
/// Offsets into the character-creation data: class sets, ability limits, hit dice,
/// starting gold and age, alignment sets.
/// </summary>
public sealed class CreationTables
{
    public required byte[] Data { get; init; }
    public required LevelStatsTables Levels { get; init; }

    public const int ClassesByRace = 0x3E17;
    public const int AlignmentsByClass = 0x3FE7;
    public const int StartingAge = 0x3E5B;
    public const int AgeSteps = 0x3F2F;
    public const int RaceLimits = 0x3DA3;
    public const int ClassMinimums = 0x3F81;
    public const int GoldDice = 0x4263;
    public const int IconColours = 0x3CF5;
    public const int Usability = 0x05D6;
    public const int HpDiceCount = 0x08B6;
    public const int HpDiceSides = 0x08BE;
    public const int ClassBits = 0x05DE;
    public const int ConHp = 0x408E;

    /// <summary>
    /// Offsets outside the data read as 0, so Word near the end just pads with zero bytes.
    /// </summary>
    public byte At(int offset) => offset < 0 || offset >= Data.Length ? (byte)0 : Data[offset];
    /// <summary>
    /// Little-endian: the byte at offset is the low half.
    /// </summary>
    public ushort Word(int offset) => (ushort)(At(offset) | At(offset + 1) << 8);
}
