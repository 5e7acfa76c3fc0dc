namespace GoldBox.Core.Sound;

/// <summary>The PC sound output a tune is programmed for.</summary>
public enum PcSoundDevice
{
    /// <summary>The PC speaker, driven through timer 2 and port 0x61.</summary>
    Speaker,
    /// <summary>The Tandy three-voice sound chip with its noise channel.</summary>
    Tandy,
    /// <summary>The client's name for <see cref="Speaker"/>.</summary>
    Pc = Speaker,
}

/// <summary>
/// How the player reads the command words a cue sends: the 1.3 words, which run one-shot with the
/// driver installed for two BIOS chain signals or resident inside a bracket, or the COTAB unit,
/// which keeps the driver in and drops unknown commands.
/// </summary>
public enum PcSoundCommandUnit
{
    /// <summary>The 1.3 words (absent or <c>por-1.3</c> in the sound document).</summary>
    Por13,
    /// <summary>The COTAB unit (<c>cotab-1.3</c> in the sound document).</summary>
    Cotab13,
    /// <summary>The name the COTAB import gives <see cref="Cotab13"/>.</summary>
    Word = Cotab13,
    /// <summary>The name the game's program sound gives <see cref="Por13"/>, its default.</summary>
    Millisecond = Por13,
}

/// <summary>
/// The Tandy sound chip's two variants, which differ in the noise generator's shift register.
/// </summary>
public enum TandyChip
{
    /// <summary>The NCR 8496 of the Tandy machines: a 16-bit noise register.</summary>
    Ncr8496,
    /// <summary>The TI SN76489 of the early machines (and the PCjr): a 15-bit noise register.</summary>
    Sn76489,
    /// <summary>The client's name for <see cref="Ncr8496"/>, its plain "tandy" setting.</summary>
    Original = Ncr8496,
    /// <summary>The client's name for <see cref="Sn76489"/>, its "tandy-early" setting.</summary>
    Early = Sn76489,
}
