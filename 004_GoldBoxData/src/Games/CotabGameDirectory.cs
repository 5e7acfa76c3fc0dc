using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Data.Module.Cotab;
using GoldBox.Data.Por;

namespace GoldBox.Data.Games;

/// <summary>
/// An installed Curse of the Azure Bonds: PoR's DAX containers, no program image to decode, and the
/// PC speaker driver with its cue table read from START.EXE by <see cref="Sound"/>.
/// </summary>
public sealed class CotabGameDirectory(string root) : DaxGameDirectory(root, GameProfiles.Cotab), IGameContent, GoldBox.Core.Ecl.IEclScriptSource, GoldBox.Core.Explore.IAreaMapSource
{
    /// <summary>START.EXE's PC speaker driver and cue words, read once.</summary>
    private PorSound? _sound;
    /// <summary>
    /// The flag is kept apart from _sound so that a null result is cached too, and START.EXE is
    /// read at most once.
    /// </summary>
    private bool _soundRead;
    public override GoldBox.Data.Por.PorProgramData? Program() => null;

    /// <summary>
    /// The tuple sets the flag, assigns _sound and yields it through Item2.
    /// </summary>
    public PorSound? Sound()
        => _soundRead ? _sound : (_soundRead = true, _sound = Find("START.EXE") is { } startExe && CotabSound.FromProgram(File.ReadAllBytes(startExe)) is ({ } sound, _) ? sound : null).Item2;

    /// <summary>
    /// This returns false for every script, whereas the importer writes scripts 0 and 10 with
    /// NoWrapOffMap set.
    /// </summary>
    public override bool NoWrapOffMap(int script) => false;
}
