using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Data.Dax;
using GoldBox.Data.Games;
using static GoldBox.Data.Por.PorOverland;

namespace GoldBox.Data.Por;

/// <summary>The POR file layout in a directory the user has pointed us at.</summary>
public sealed class PorGameDirectory(string root) : DaxGameDirectory(root, GameProfiles.Por)
{
    public override EclProfile VmProfile => EclProfiles.Default;

    private PorProgramData? _program;
    private bool _programRead;
    /// <summary>
    /// The flag is needed because a null result is cached too, so Open runs at most once; the tuple
    /// sets the flag, stores the result and returns it.
    /// </summary>
    public override PorProgramData Program() => _programRead ? _program! : (_programRead = true, _program = PorProgramData.Open(this)).Item2;

    private PorSound? _sound;
    private bool _soundRead;

    /// <summary>Sounds read from START.EXE; null if the directory has no START.EXE or it is not the layout we know.</summary>
    public PorSound? Sound() => _soundRead ? _sound : (_soundRead = true,
        _sound = Find("START.EXE") is { } p ? PorSound.FromProgram(File.ReadAllBytes(p)) : null).Item2;

    /// <summary>
    /// Only scripts 0 and 10 answer true.
    /// </summary>
    public override bool NoWrapOffMap(int script) => script is 0 or 10;
}
