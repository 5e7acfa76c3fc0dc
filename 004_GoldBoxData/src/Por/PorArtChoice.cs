namespace GoldBox.Data.Por;

/// <summary>
/// Dos is zero, so a default choice means the DOS art.
/// </summary>
public enum PorArtChoice
{
    Dos = 0,
    Best = 1,
    Amiga = 2,
}
