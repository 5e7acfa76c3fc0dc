using GoldBox.Core.Ecl;
using GoldBox.Data;
using GoldBox.Data.Module;
using GoldBox.Data.Module.Por;
using GoldBox.Data.Por;

namespace GoldBox.Characters;

/// <summary>A Pool of Radiance party loaded the game's way: the 285-byte record and the
/// item and effect tables named <c>&lt;name&gt;.itm</c> / <c>&lt;name&gt;.spc</c>
/// ([por IBM_AD2_DC74][por AD2_AC42_cmd_load_rec]).</summary>
public static class PorCharacterFiles
{
    /// <summary>A character file with its <c>.itm</c> and <c>.spc</c> tables beside it.</summary>
    public static NativeCharacter Read(string recordPath) => Read(recordPath, "itm", "spc");

    /// <summary>A character file with its tables under the given extensions.</summary>
    public static NativeCharacter Read(string recordPath, string itemExt, string effectExt)
    {
        // The full path is taken first so that a bare file name still yields the current folder.
        string dir = Path.GetDirectoryName(Path.GetFullPath(recordPath))!;
        string stem = Path.GetFileNameWithoutExtension(recordPath);
        // A missing table file gives an empty list instead of an error.
        return new NativeCharacter(File.ReadAllBytes(recordPath),
            Records(Find(dir, stem + "." + itemExt), PorCharacterCodec.ItemSize),
            Records(Find(dir, stem + "." + effectExt), PorCharacterCodec.EffectSize));
    }

    /// <summary>A saved game's party ([por IBM_AD2_DE28]): the save names each member's file,
    /// read from the save's folder in party order, only as many as the party size says; a member
    /// whose file is missing is skipped.</summary>
    public static List<NativeCharacter> ReadSaveGameParty(string savgamPath)
    {
        var save = new PorSaveGame(File.ReadAllBytes(savgamPath));
        string dir = Path.GetDirectoryName(Path.GetFullPath(savgamPath))!;
        var party = new List<NativeCharacter>();
        // Only the first PartySize stems are read. A member with no file is skipped, so the list
        // can be shorter than the party and later members move up.
        foreach (string file in save.PartyFileStems.Take(save.PartySize))
            if (Find(dir, file + ".sav") is { } path) party.Add(Read(path));
        return party;
    }

    /// <summary>An engine save's party: each saved member as a character; a save with no party
    /// is an empty one.</summary>
    public static List<NativeCharacter> ReadEngineSaveParty(string path)
        => (PorEngineSave.Read(path).Party ?? new List<SavedCharacter>())
            .Select(FromSaved).ToList();

    /// <summary>A character from an installed game's roster ([por_party]), or null when there is not
    /// one of that name.</summary>
    public static NativeCharacter? ReadEngineRoster(string folder, string name)
        => new PorRoster(folder).Load(name) is { } character ? FromEcl(character) : null;

    /// <summary>Adds or replaces a character in an installed game's roster ([por poawrsh] [por
    /// poardsh]).</summary>
    public static void WriteEngineRoster(string folder, NativeCharacter c)
        => new PorRoster(folder).Save(ToEcl(c));

    /// <summary>One saved member, in the shape every reader here returns ([por poardsh]).</summary>
    public static NativeCharacter FromSaved(SavedCharacter m)
        => FromEcl(PorEngineSave.Character(m));

    public static NativeCharacter FromEcl(EclCharacter c)
    {
        // The arrays are copied, so the result shares no buffers with the ECL character.
        IReadOnlyList<byte[]> items = [.. c.Items.Select(i => i.ToArray())];
        IReadOnlyList<byte[]> effects = [.. c.Effects.Select(e => e.ToArray())];
        return new NativeCharacter(c.Record.ToArray(), items, effects);
    }

    public static EclCharacter ToEcl(NativeCharacter n)
    {
        // The record is copied, and so is each table entry, so later changes to either side do not
        // reach the other.
        var character = new EclCharacter(n.Record.ToArray(), PorCharacterCodec.RecordSize);
        foreach (byte[] item in n.Items) character.Items.Add(item.ToArray());
        foreach (byte[] effect in n.Effects) character.Effects.Add(effect.ToArray());
        return character;
    }

    /// <summary>A tables file cut into its records; a missing file is an empty list. A file that
    /// is not a whole number of records is refused.</summary>
    public static List<byte[]> Records(string? path, int size)
    {
        if (path == null) return new List<byte[]>();
        byte[] bytes = File.ReadAllBytes(path);
        // A table of 126 bytes holds two 63-byte items, while 130 bytes is refused.
        if (bytes.Length % size != 0)
            throw new FormatException($"{path}: {bytes.Length} bytes is not a whole number of {size}-byte records");
        return Enumerable.Range(0, bytes.Length / size).Select(i => bytes[(i * size)..((i + 1) * size)]).ToList();
    }

    /// <summary>A file's full name in a folder, matched without regard to case.</summary>
    public static string? Find(string dir, string name)
    {
        // The exact name is tried first. The case-insensitive search is the fallback on
        // case-sensitive file systems, and when several names differ only by case the first
        // enumerated wins.
        string path = Path.Combine(dir, name);
        if (File.Exists(path)) return path;
        // A missing folder gives null instead of letting EnumerateFiles throw.
        if (!Directory.Exists(dir)) return null;
        return Directory.EnumerateFiles(dir).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
    }
}
