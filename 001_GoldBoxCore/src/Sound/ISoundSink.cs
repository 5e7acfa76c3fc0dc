namespace GoldBox.Core.Sound;

/// <summary>
/// Receives the game's sound cues; <see cref="BeginResident"/> and <see cref="EndResident"/>
/// bracket a run of them.
/// </summary>
public interface ISoundSink
{
    void Cue(SoundCue cue);

    void BeginResident();

    void EndResident();

    /// <summary>
    /// A single cue in a bracket of its own.
    /// </summary>
    public void EmptyResident(SoundCue cue)
    {
        // A default interface method is reachable only through an ISoundSink reference, not as a
        // member of NoSound or SoundLog.
        BeginResident();
        Cue(cue);
        EndResident();
    }
}

/// <summary>Throws it away.</summary>
public sealed class NoSound : ISoundSink
{
    /// <summary>
    /// One shared instance; it holds no state.
    /// </summary>
    public static readonly NoSound Instance = new();
    public void Cue(SoundCue cue) { }

    public void BeginResident() { }

    public void EndResident() { }
}

/// <summary>A log of what went by, for the tests.</summary>
public sealed class SoundLog : ISoundSink
{
    public List<string> Calls { get; } = [];

    public void Cue(SoundCue cue) => Calls.Add(cue.ToString());

    /// <summary>
    /// The brackets log as "(" and ")" around the cue strings, so a test can compare the whole
    /// list.
    /// </summary>
    public void BeginResident() => Calls.Add("(");

    public void EndResident() => Calls.Add(")");
}
