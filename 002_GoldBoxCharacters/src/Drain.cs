namespace GoldBox.Characters;

/// <summary>
/// Both counts default to zero, and no range is checked here.
/// </summary>
public sealed record Drain
{
    public int Levels { get; init; }
    public int HitPoints { get; init; }

    /// <summary>
    /// No drain: null, which the codecs write as zero levels and zero hit points and the JSON
    /// leaves out.
    /// </summary>
    public static Drain? None => null;
}
