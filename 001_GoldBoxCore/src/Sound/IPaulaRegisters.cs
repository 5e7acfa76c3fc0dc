namespace GoldBox.Core.Sound;

/// <summary>
/// The Amiga's audio registers as the players write them: a word to a register, or a long (a
/// sample pointer) to a register pair. Register numbers are the custom chip offsets (see
/// <see cref="AmigaSfx"/>).
/// </summary>
public interface IPaulaRegisters
{
    void Word(int register, int value);

    void Long(int register, int address);
}

/// <summary>
/// The custom chip offsets of the audio registers: the DMA control word and the four channels'
/// blocks of 16 bytes from <see cref="Ch"/>, with the offsets inside a block.
/// </summary>
public static class AmigaSfx
{
    /// <summary>DMACON: bit 15 sets or clears the named bits, bits 0 to 3 the four voices.</summary>
    public const int Dma = 0x96;
    /// <summary>Channel 0's first register; channel n starts 16 bytes per channel further on.</summary>
    public const int Ch = 0xA0;
    /// <summary>The sample pointer, a long.</summary>
    public const int Ptr = 0;
    /// <summary>The sample length in words.</summary>
    public const int Len = 4;
    /// <summary>The period in clock ticks per sample byte.</summary>
    public const int Per = 6;
    /// <summary>The volume, 0 to 64.</summary>
    public const int Vol = 8;
}
