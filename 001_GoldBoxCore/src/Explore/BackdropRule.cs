/*
 * Derives the backdrop colours from game memory. The sky colour comes through a lookup table; the
 * horizon and ground colours come from the last values written to two special cells, or from
 * initial defaults.
 */
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Explore;

public static class BackdropRule
{
    public const byte InitC059 = 0x41;
    public const byte InitC05F = 0x09;

    public static byte Horizon1(byte c05F) => c05F is 0x08 or 0x41 ? (byte)0 : (byte)0x0F;
    public static byte Horizon2(byte c05F) => c05F == 0x08 ? (byte)0x08 : (byte)0x07;
    public static byte Ground(byte c059) => c059 == 0x06 ? (byte)0x01 : c059 == 0x0B ? (byte)0x08 : (byte)0x06;

    /// <summary>
    /// Only the low nibble of the sky value is used, so skyColours needs 16 entries. Unwritten
    /// cells give horizons 0x0F and 0x07 and ground 0x06.
    /// </summary>
    public static Backdrop For(EclMemory memory, IReadOnlyList<byte> skyColours, int eventByte)
    {
        int sky = eventByte >= 0x80 ? memory.Read(0x49FE) : memory.Read(0x49FD);
        byte c059 = memory.SpecialWriteValues.TryGetValue(0xC059, out var v059) ? (byte)v059 : InitC059;
        byte c05F = memory.SpecialWriteValues.TryGetValue(0xC05F, out var v05F) ? (byte)v05F : InitC05F;
        return new Backdrop(skyColours[sky & 0x0F], Horizon1(c05F), Horizon2(c05F), Ground(c059));
    }
}
