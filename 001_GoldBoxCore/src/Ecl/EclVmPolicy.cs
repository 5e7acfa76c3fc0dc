namespace GoldBox.Core.Ecl;

/// <summary>
/// The semantics the 8086 bytes themselves do not decide.
/// </summary>
public sealed class EclVmPolicy
{
    /// <summary>
    /// Each access builds a new instance, so changing one caller's settings never alters another's
    /// defaults.
    /// </summary>
    public static EclVmPolicy Default => new();

    public byte SpellFoundResidue { get; set; } = 1;

    /// <summary>
    /// The longest MemoryText string, in bytes.
    /// </summary>
    public int MaxMemoryTextLength { get; set; } = 255;

    public UnhandledOpcodeMode UnhandledOpcode { get; set; }

    /// <summary>
    /// What an unassigned-local read produces.
    /// </summary>
    public ushort UndefinedValue { get; set; } = 0;
}
