namespace GoldBox.Data.Por;

/// <summary>
/// Dos is zero, so a default choice means the DOS art.
/// </summary>
public enum PorArtChoice
{
    Dos = 0,
    Best = 1,
    Amiga = 2,

    /// <summary>The DOS art alone, with nothing taken from the Amiga set.</summary>
    Off = Dos,
    /// <summary>The original DOS pictures.</summary>
    Original = Dos,
    /// <summary>The engine's own DOS drawing (no Amiga font or frame).</summary>
    Engine = Dos,
    /// <summary>Amiga art preferred wherever it exists.</summary>
    Prefer = Amiga,
}
