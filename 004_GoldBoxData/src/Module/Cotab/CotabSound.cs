using GoldBox.Core.Sound;
using GoldBox.Data.Module.Por;
using GoldBox.Data.Por;

namespace GoldBox.Data.Module.Cotab;

/// <summary>
/// Curse of the Azure Bonds' PC speaker: the driver in START.EXE and its cue word table in the
/// program's data segment, under the same rules as PoR's import: taken only when the bytes really are
/// this driver and its cue table, so a different or modified START.EXE imports without sound.
/// </summary>
public static class CotabSound
{
    /// <summary>START.EXE's PC speaker driver and cue table, or null when what the file holds is not the driver or its cue table.</summary>
    public static (PorSound Sound, int CueTable)? FromProgram(byte[] startExe)
    {
        var (z, load, entry) = PorProgram.LoadImage(startExe);
        // Both the driver and the data segment must be found; either missing gives null.
        if (PorSoundDriver.Read(z) is not { } driver || PorProgram.FindDataSegment(z, load, entry) is not { } dsBase) return null;
        var ds = z.AsSpan(dsBase); // its own data segment
        // The returned cue table offset is relative to the data segment, not the file.
        if (PorSoundDriver.CueTable(ds) is not { } textBase || PorSound.CueWordsAt(ds, textBase) is not { } words) return null;
        return (new(driver, words, PcSoundCommandUnit.Word), textBase);
    }

    /// <summary>The PcSoundDocument the extractor writes: the driver, the cue table's offset, its cue words and their unit.</summary>
    public static PcSoundDocument Document(PorSound sound, int cueTable) => PcSoundDocument.From(sound.Driver, cueTable, sound.CueWords, sound.Unit);
}
