using GoldBox.Data.Module.Por;

namespace GoldBox.Characters;

/// <summary>Pool of Radiance Amiga's character files: a record with its <c>.itm</c> item records and <c>.spc</c> effect records beside it, and party saves that name their members' roster stems.</summary>
public static class PorAmigaCharacterFiles
{
    /// <summary>The exact size of an Amiga party save.</summary>
    public const int SaveGameSize = 13141;

    /// <summary>The roster file stem of a character.</summary>
    public static string RosterStem(NativeCharacter c) => PorAmigaLayout.RosterStem(c.Record);

    public static NativeCharacter Read(string recordPath)
    {
        // The full path gives a folder even for a bare file name.
        var dir = Path.GetDirectoryName(Path.GetFullPath(recordPath))!;
        var stem = Path.GetFileNameWithoutExtension(recordPath);
        // The .itm and .spc files share the record's stem and are split into 65- and 10-byte
        // records.
        return new NativeCharacter(File.ReadAllBytes(recordPath),
            PorCharacterFiles.Records(PorCharacterFiles.Find(dir, stem + ".itm"), PorAmigaCharacterCodec.ItemSize),
            PorCharacterFiles.Records(PorCharacterFiles.Find(dir, stem + ".spc"), PorAmigaCharacterCodec.EffectSize));
    }

    /// <summary>The roster stems of a party save's members: the member count at <see cref="PartySizeAt"/> (at most 8), then one NUL-terminated stem of <see cref="StemSize"/> bytes each from <see cref="StemsAt"/>.</summary>
    public static List<string> PartyStems(byte[] b) => [.. Enumerable.Range(0, Math.Min((int)b[PartySizeAt], 8))
        .Select(i => StemsAt + StemSize * i).Select(o => { var n = 0; while (n < StemSize && b[o + n] != 0) n++; return System.Text.Encoding.Latin1.GetString(b, o, n); })];

    /// <summary>
    /// Eight stems end exactly at the end of a save: 12813 + 8 × 41 = 13141.
    /// </summary>
    public const int PartySizeAt = 12812;
    public const int StemsAt = 12813;
    public const int StemSize = 41;

    /// <summary>An Amiga party save's members, through their roster records and companion files.</summary>
    public static List<NativeCharacter> ReadSaveGameParty(string savgamPath)
    {
        var b = File.ReadAllBytes(savgamPath);
        // The exact size keeps every stem PartyStems reads inside the file.
        if (b.Length != SaveGameSize) throw new FormatException($"{savgamPath}: an Amiga save game is {SaveGameSize} bytes, this one {b.Length}");
        var dir = Path.GetDirectoryName(Path.GetFullPath(savgamPath))!;
        // A member whose .sav file is not found is dropped, so the list can be shorter than the
        // count in the save.
        return [.. PartyStems(b).Select(stem => PorCharacterFiles.Find(dir, stem + ".sav")).OfType<string>().Select(Read)];
    }

    /// <summary>The icon colour bytes read from the Amiga <c>program</c> file in a folder (see <see cref="PorAmigaCharacterCodec.IconPairs"/>).</summary>
    public static byte[] IconPairs(string dir)
    {
        var path = PorCharacterFiles.Find(dir, "program") ?? throw new FileNotFoundException(dir + ": no Amiga 'program'");
        return PorAmigaArt.IconPairs(File.ReadAllBytes(path)) ?? throw new FormatException(path + ": not Pool of Radiance Amiga v1.0 (no icon pair bytes)");
    }
}
