/*
 * Reads bytes, little-endian dwords and per-class experience thresholds from a raw data image at
 * offsets that can be overridden; TrainingOffer pairs a refusal reason with a train byte.
 */
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

public sealed class TrainingTables
{
    public int Experience { get; init; } = 0x409B;
    public int ClassBits { get; init; } = 0x05DE;
    public int HitDiceCount { get; init; } = 0x08B6;
    public int HitDiceSides { get; init; } = 0x08BE;
    public int ConBonus { get; init; } = 0x408E;
    public int CoinValues { get; init; } = 0x0D24;
    /// <summary>
    /// Offsets outside Data read as 0, so a dword straddling the end keeps only its in-range bytes.
    /// </summary>
    public byte At(int offset) => offset >= 0 && offset < Data.Length ? Data[offset] : (byte)0;
    public int Dword(int offset) =>
        At(offset) | At(offset + 1) << 8 | At(offset + 2) << 16 | At(offset + 3) << 24;
    /// <summary>
    /// Each class spans 56 bytes, fourteen dwords, one per level: class 1 level 2 reads Experience
    /// + 64.
    /// </summary>
    public int Threshold(int cls, int level) => Dword(Experience + cls * 56 + level * 4);
    public required byte[] Data { get; init; }
    public required LevelStatsTables Levels { get; init; }
}

public readonly record struct TrainingOffer(TrainingRefusal Refusal, byte Train)
{
    public bool Refused => Refusal != TrainingRefusal.None;
}
